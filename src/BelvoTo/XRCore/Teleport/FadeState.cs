using UnityEngine;

namespace BelvoTo.XRCore.Teleport
{
    /// <summary>
    /// Phases of the teleport screen fade, in order; NotFading before a fade starts.
    /// </summary>
    public enum FadeState { FadeIn, FullBlack, FadeOut, NotFading };
}
