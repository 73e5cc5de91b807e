using Microsoft.MixedReality.Toolkit.Input;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    /// <summary>
    /// The project's hand ray pointer; subclasses decide after each line update whether the ray
    /// and cursor show.
    /// </summary>
    public class MRTK_ShellHandRayPointer_SynergySubclass : ShellHandRayPointer
    {
    }
}
