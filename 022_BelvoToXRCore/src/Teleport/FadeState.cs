using UnityEngine;

namespace BelvoTo.XRCore.Teleport
{
    /// <summary>
    /// Phases of the teleport screen fade, in order.
    /// </summary>
    public enum FadeState { FadeIn, FullBlack, FadeOut };
}
