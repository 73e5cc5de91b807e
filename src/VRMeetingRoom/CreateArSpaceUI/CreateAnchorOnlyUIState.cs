/*
 * Drives the anchor-only setup panel. Activation resets which children show: the finish button is
 * hidden, the primer follows the active flag, the initial progress bar is on and the main bar is
 * off. Deactivation also blanks the finish label and removes every click listener, because the
 * setters add listeners rather than replace them and a reused panel would otherwise run old
 * callbacks too. The abort button hides the root before running its callback.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VRMeetingRoom.CreateArSpaceUI
{
    public class CreateAnchorOnlyUiState : MonoBehaviour, Synergy.SynergyAppState.CreateArSpaceUiState.ICallbackHandler
    {
        [SerializeField] private GameObject _rootGameObject;
        
        [SerializeField] private Button _finishedSetupButton;
        [SerializeField] private Button _abortSetupButton;

        [SerializeField] private TMP_Text _primerText;
        [SerializeField] private TMP_Text _limitReachedText;

        [SerializeField] private GameObject _initialProgressBarGameObject;
        [SerializeField] private GameObject _mainProgressBarGameObject;

        public void HasBecomeActive(bool active)
        {
            _rootGameObject.SetActive(active);
            
            _finishedSetupButton.gameObject.SetActive(false);
            _primerText.gameObject.SetActive(active);
            _limitReachedText.gameObject.SetActive(false);

            // These two bars are set the same way whether activating or deactivating, so a hidden
            // panel already holds the starting bar layout.
            _initialProgressBarGameObject.SetActive(true);
            _mainProgressBarGameObject.SetActive(false);
            
            if (!active)
            {
                // callbacks are saved and transferred between setups.
                _finishedSetupButton.GetComponentInChildren<TMP_Text>().text = "";
                // Without this, the next setup's listener would be added beside the old one and
                // one click would run both.
                _finishedSetupButton.onClick.RemoveAllListeners();
                _abortSetupButton.onClick.RemoveAllListeners();
            }
        }
        public void ProcessScanProgressUpdated(float progress) { }

        public void SetAbortScanButtonOnClick(Action onAbortScanButtonPressed)
        {
            // Each call adds another listener; they pile up until HasBecomeActive(false) clears
            // them.
            _abortSetupButton.onClick.AddListener(() =>
            {
                _rootGameObject.SetActive(false);
                onAbortScanButtonPressed?.Invoke();
            });
        } 
        
        public void SetSetupFinishedButtonOnClick(Action onProcessButtonPressed)
        {
            SetupConfirmButtonCallback(onProcessButtonPressed);
        }

        public void SetSetupFinishedButtonInteractable(bool interactable)
        {
            Debug.Log("[Anchors] Setting Large AR finish button interactable");
            _finishedSetupButton.interactable = interactable;
        }

        public void SetFinishedButtonText(string text)
        {
            // GetComponentInChildren takes the first TMP_Text on the button or below it, which is
            // taken as the button label.
            _finishedSetupButton.GetComponentInChildren<TMP_Text>().text = text;
        }

        public void SetFinishedButtonActive(bool active)
        {
            Debug.Log("[Anchors] Setting Large AR finish button active");
            _finishedSetupButton.gameObject.SetActive(active);
        }

        private void SetupConfirmButtonCallback(Action onConfirmButtonPressed)
        {
            // With no finish button assigned the callback is dropped without error.
            if (_finishedSetupButton == null)
                return;

            _finishedSetupButton.onClick.AddListener(() => { onConfirmButtonPressed?.Invoke(); });
        }
    }
}
