/*
 * Holds one read-only broadcast flag telling whether an SSO browser sign-in request is active,
 * starting false.
 */
using Synergy.StateManager;

namespace Synergy.SynergyAppState
{
    public class SsoAuthBrowserState : StateHolder<SsoAuthBrowserState>
    {
        [SetAndBroadcast]
        [Description("App Hint only, may be invalid if user uses native browser without notification from Xpress")]
        public readonly StateField<bool> IsRequestActive = new(default, null);

    }
}
