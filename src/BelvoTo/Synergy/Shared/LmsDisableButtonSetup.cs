/*
 * Hides this wrist button while the shared LMS state is in Client mode and shows it otherwise. The
 * state holder is fetched asynchronously in Awake, and its subscriptions are cleared on destroy.
 */
using Synergy;
using Synergy.SynergyAppState;
using Synergy.StateManager;
namespace BelvoTo.Synergy.Shared
{
    public class LmsDisableButtonSetup : WristButtonSetup
    {
        private LmsStateHolder _lmsState;

        protected override async void Awake()
        {
            base.Awake();
            // Setup reads _lmsState, so it relies on this await having finished before Setup runs
            // from OnEnable or a content space activation.
            _lmsState = await SynergyStateManager.GetSingletonAsync<LmsStateHolder>(this);
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            SynergyStateManager.ClearAllSubscriptions(this);
        }

        public override void Setup()
        {
            // we are using button to stop/reset, which we don't want to do on the Client
            bool showDisableButton = _lmsState.LmsMode.Value != LmsMode.Client;
            gameObject.SetActive(showDisableButton);
        }
    }
}
