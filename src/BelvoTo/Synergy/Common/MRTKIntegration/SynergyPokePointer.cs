using Microsoft.MixedReality.Toolkit.Input;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    /// <summary>
    /// The project's poke pointer, carried by tools such as the pen so their tip can press UI.
    /// </summary>
    public class SynergyPokePointer : PokePointer
    {
    }
}
