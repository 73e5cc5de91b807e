/*
 * Groups the current Tip, an image as raw bytes and a Tips collection as state fields, each
 * constructed with null arguments.
 */
using Synergy.StateManager;
using BelvoTo.InternalBackend;

namespace Synergy.SynergyAppState
{
    public class TipState : StateHolder<TipState>
    {
        public StateField<Tip> Tip = new StateField<Tip>(null, null);
        public StateField<byte[]> Image = new StateField<byte[]>(null, null);
        public StateField<Tips> Tips = new StateField<Tips>(null, null);
    }
}
