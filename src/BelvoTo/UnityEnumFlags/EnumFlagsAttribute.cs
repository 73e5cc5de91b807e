using UnityEngine;

namespace BelvoTo.UnityEnumFlags
{
    /// <summary>
    /// Carries no data; it only tags a field for inspector drawing.
    /// </summary>
    public class EnumFlagsAttribute : PropertyAttribute
    {
        public EnumFlagsAttribute()
        {
        }
    }
}
