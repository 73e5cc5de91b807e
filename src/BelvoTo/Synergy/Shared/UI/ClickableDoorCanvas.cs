/*
 * Shows a door's button area in one of three looks (available, loading or hidden) and relays
 * clicks of its button through OnClickEvent. A click with no subscribers does nothing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BelvoTo.Synergy.Shared.UI
{
    public class ClickableDoorCanvas : MonoBehaviour
    {
        [SerializeField] private GameObject _availableContainer;
        [SerializeField] private TMP_Text _availableText;
        [SerializeField] private TMP_Text _inProgressText;
        [SerializeField] private Button _availableButton;
        [SerializeField] private GameObject _synergyLoadingSpinner;
        public event Action OnClickEvent;

        void Awake()
        {
            _availableButton.onClick.AddListener(() => { OnClickEvent?.Invoke(); });
        }

        public void SetAvailable()
        {
            _synergyLoadingSpinner.SetActive(false);
            _availableContainer.SetActive(true);
            _availableButton.interactable = true;
            _availableText.enabled = true;
            _inProgressText.enabled = false;
        }

        public void SetLoading()
        {
            _synergyLoadingSpinner.SetActive(true);
            _availableContainer.SetActive(true);
            // While loading, the button stays visible but cannot be clicked, so OnClickEvent
            // cannot fire.
            _availableButton.interactable = false;
            _availableText.enabled = false;
            _inProgressText.enabled = true;
        }

        public void SetDisabled()
        {
            _synergyLoadingSpinner.SetActive(false);
            // Only the container and spinner are toggled here; the button and text settings stay
            // as the previous call left them.
            _availableContainer.SetActive(false);
        }
    }
}
