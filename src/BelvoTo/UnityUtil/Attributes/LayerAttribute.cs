using UnityEngine;

namespace BelvoTo.UnityUtil.Attributes
{
    /// <summary>
    /// Inspector marker for layer fields; toolTip stays null with the parameterless constructor.
    /// </summary>
    public class LayerAttribute : PropertyAttribute
    {
        public readonly string toolTip;

        public LayerAttribute()
        {
            toolTip = null;
        }

        public LayerAttribute(string toolTip)
        {
            this.toolTip = toolTip;
        }
    }
}
