using Microsoft.MixedReality.Toolkit.Input;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    /// <summary>
    /// The project's sphere (near grab) pointer; subclasses adjust its cast origin and radius.
    /// </summary>
    public class MRTK_SpherePointer_SynergySubclass : SpherePointer
    {
    }
}
