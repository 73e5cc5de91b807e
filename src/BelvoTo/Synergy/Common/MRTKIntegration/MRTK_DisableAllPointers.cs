using System.Collections.Generic;
using Microsoft.MixedReality.Toolkit.Input;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    /// <summary>
    /// Turns every MRTK pointer off while any key holds them disabled, e.g. while a PC pen draws.
    /// </summary>
    public static class MRTK_DisableAllPointers
    {
        private static readonly HashSet<string> _disablingKeys = new HashSet<string>();

        public static void DisablePointers(string key)
        {
            if (_disablingKeys.Add(key) && _disablingKeys.Count == 1)
            {
                PointerUtils.SetPointerBehavior<IMixedRealityPointer>(PointerBehavior.AlwaysOff);
            }
        }

        public static void EnablePointers(string key)
        {
            if (_disablingKeys.Remove(key) && _disablingKeys.Count == 0)
            {
                PointerUtils.SetPointerBehavior<IMixedRealityPointer>(PointerBehavior.Default);
            }
        }
    }
}
