/*
 * Drives the process-and-save screen. The controller toggles it through HasBecomeActive as the
 * Save sub-state starts or ends, and forwards scan-processing progress to
 * ProcessScanProgressUpdated, which fills the slider and picks a stage label. The button setters
 * are empty because this screen holds no buttons.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VRMeetingRoom.CreateArSpaceUI
{
    public class ProcessEnvironmentScanUiState : MonoBehaviour, Synergy.SynergyAppState.CreateArSpaceUiState.ICallbackHandler
    {
        [SerializeField] private GameObject _rootGameObject;
        
        [SerializeField] private Slider _progressBar;
        [SerializeField] private TMP_Text _processScanProgressText;

        /// <summary>
        /// Progress and text are reset only on deactivation, so a new run starts from zero.
        /// </summary>
        public void HasBecomeActive(bool active)
        {
            _rootGameObject.SetActive(active);
            
            if(!active)
            {
                _progressBar.value = 0;
                _processScanProgressText.text = "";
            }
        }
        public void AnchorProgressUpdate(float progress) { }

        /// <summary>
        /// Below the divider the text shows the image-applying stage, otherwise the saving stage.
        /// </summary>
        public void ProcessScanProgressUpdated(float progress)
        {
            // Re-shows the root if it is hidden, so a progress event that arrives after
            // deactivation makes the screen visible again.
            if (!_rootGameObject.activeSelf)
                _rootGameObject.SetActive(true);
            _progressBar.value = progress;
            
            // The comparison is strict, so exactly 0.5 already shows "Saving scan", while 0.49
            // still shows "Applying images to surfaces".
            _processScanProgressText.text = progress < CreateArSpaceUiController.ProcessingPercentageDivider ? "Applying images to surfaces" : "Saving scan";
        }
        
        public void SetAbortScanButtonOnClick(Action onAbortScanButtonPressed) { }

        public void SetSetupFinishedButtonOnClick(Action onProcessButtonPressed) { }

        public void SetSetupFinishedButtonInteractable(bool interactable) { }

        public void SetFinishedButtonText(string text) { }

        public void SetFinishedButtonActive(bool active) { }
    }
}
