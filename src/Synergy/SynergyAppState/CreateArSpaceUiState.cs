/*
 * State holder for the AR-space creation screen with only a callback handler. Code reports
 * activation and scan progress through it, passes in the actions the abort and finish buttons run,
 * and sets the finish button's text, visibility and interactivity.
 */
using System;
using Synergy.StateManager;

namespace Synergy.SynergyAppState
{
    public class CreateArSpaceUiState : StateHolder<CreateArSpaceUiState>
    {
        public ICallbackHandler CallbackHandler;

        public interface ICallbackHandler
        {
            void HasBecomeActive(bool active);
            void ProcessScanProgressUpdated(float progress);

            void SetAbortScanButtonOnClick(Action onAbortScanButtonPressed);
            void SetSetupFinishedButtonOnClick(Action onProcessButtonPressed);
            void SetSetupFinishedButtonInteractable(bool interactable);

            void SetFinishedButtonText(string text);
            void SetFinishedButtonActive(bool active);
        }
    }
}
