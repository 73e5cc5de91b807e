/*
 * Holds two broadcast joystick flags, whether it is moving now and whether it was moving, both
 * starting false.
 */
using Synergy.StateManager;

namespace Synergy.SynergyAppState
{
    public class IosJoystickState : StateHolder<IosJoystickState>
    {
        [SetAndBroadcast]
        public StateField<bool> IsMoving = new StateField<bool>(false, null);

        [SetAndBroadcast]
        public StateField<bool> WasMoving = new StateField<bool>(false, null);
    }
}
