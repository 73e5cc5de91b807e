/*
 * Drives the scan panel: a finish and an abort button plus a warning bar that appears once scan
 * progress reaches 0.8. Activation and deactivation both hide the warning and reset it to 0%, and
 * deactivation also blanks the finish label and removes all click listeners, since the setters add
 * listeners rather than replace them. Progress arrives through ProcessScanProgressUpdated, and the
 * bar only ever rises while the panel stays active. At progress 1 or more the primer text is
 * swapped for the limit-reached text.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VRMeetingRoom.CreateArSpaceUI
{
    public class ScanEnvironmentUiState : MonoBehaviour, Synergy.SynergyAppState.CreateArSpaceUiState.ICallbackHandler
    {
        [SerializeField] private GameObject _rootGameObject;
        
        [SerializeField] private Button _finishedScanButton;
        [SerializeField] private Button _abortScanButton;

        [SerializeField] private TMP_Text _primerText;
        [SerializeField] private TMP_Text _limitReachedText;

        // Warning progress bar
        [SerializeField] private GameObject _limitAlmostReachedUi;
        [SerializeField] private TMP_Text _limitPercentageText;
        [SerializeField] private Slider _limitProgressBar;

        public void HasBecomeActive(bool active)
        {
            _rootGameObject.SetActive(active);

            // The finish button is shown with the panel; the controller then sets its label,
            // interactable state and listener.
            _finishedScanButton.gameObject.SetActive(active);
            _primerText.gameObject.SetActive(active);
            _limitReachedText.gameObject.SetActive(false);

            _limitAlmostReachedUi.SetActive(false);
            // Resetting the bar to 0 lets the next activation start the rise-only check from zero.
            _limitPercentageText.text = $"0%";
            _limitProgressBar.value = 0;

            if (!active)
            {
                // callbacks are saved and transferred between setups.
                _finishedScanButton.GetComponentInChildren<TMP_Text>().text = "";
                _finishedScanButton.onClick.RemoveAllListeners();
                _abortScanButton.onClick.RemoveAllListeners();
            }
        }
        
        public void ScanProgressUpdated(float progress)
        {
            // Show max percentage bar
            if (progress >= 0.8f) {
                _limitAlmostReachedUi.SetActive(true);

                // Values only rise: 0.9 followed by 0.85 leaves the bar at 0.9 and the text at
                // 90%.
                if (progress > _limitProgressBar.value)
                {
                    // The cast truncates, so 0.876 becomes 87.6 and shows as 87%.
                    _limitPercentageText.text = $"{(int)(progress * 100)}" + "%";
                    _limitProgressBar.value = progress;
                }

                // The swap stays until the next HasBecomeActive call restores the primer and hides
                // the limit text.
                if (progress >= 1) {
                    _primerText.gameObject.SetActive(false);
                    _limitReachedText.gameObject.SetActive(true);
                }
            }
        }
        
        public void ProcessScanProgressUpdated(float progress)
        {
            ScanProgressUpdated(progress);
        }

        public void SetAbortScanButtonOnClick(Action onAbortScanButtonPressed)
        {
            // Each call adds another listener; HasBecomeActive(false) removes them all.
            _abortScanButton.onClick.AddListener(() => { onAbortScanButtonPressed?.Invoke(); });
        } 
        
        public void SetSetupFinishedButtonOnClick(Action onProcessButtonPressed)
        {
            SetupConfirmButtonCallback(onProcessButtonPressed);
        }

        public void SetSetupFinishedButtonInteractable(bool interactable)
        {
            _finishedScanButton.interactable = interactable;
        }

        public void SetFinishedButtonText(string text)
        {
            _finishedScanButton.GetComponentInChildren<TMP_Text>().text = text;
        }

        public void SetFinishedButtonActive(bool active)
        {
            _finishedScanButton.gameObject.SetActive(active);
        }

        private void SetupConfirmButtonCallback(Action onConfirmButtonPressed)
        {
            // With no finish button assigned the callback is dropped without error.
            if (_finishedScanButton == null)
                return;

            _finishedScanButton.onClick.AddListener(() => { onConfirmButtonPressed?.Invoke(); });
        }
    }
}
