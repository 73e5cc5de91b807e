using UnityEngine;

namespace BelvoTo.Synergy.Shared.AutoUI
{
    /// <summary>
    /// Base of the layout wrappers.
    /// </summary>
    public abstract class LayoutComponent : MonoBehaviour
    {
    }
}
