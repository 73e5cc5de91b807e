/*
 * A button that shows a filter label and colors itself selected or deselected, while the owner's
 * callback decides which state applies after a click.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.ContentSystem.MenuSystem
{
    public class FilterToggle : MonoBehaviour
    {
        [SerializeField] private Button _button;
        [SerializeField] private TextMeshProUGUI _buttonText;
        [SerializeField] private Image _buttonImage;
        
        [SerializeField] private Color _selectedColor = new Color(0.78f, 0.78f, 0.95f);
        [SerializeField] private Color _deselectedColor = new Color(1, 1, 1);

        public void UpdateFilterInfo(string key, bool selected, Func<bool> callback) {
            gameObject.SetActive(true);

            _buttonText.text = key;
            _button.onClick.RemoveAllListeners();
            // The owner's callback makes the change and returns the new state, which sets the
            // color; the selected argument only sets the starting color.
            _button.onClick.AddListener(() => UpdateSelectedState(callback.Invoke()));
            UpdateSelectedState(selected);
        }

        public void UpdateSelectedState(bool selected) {
            _buttonImage.color = selected ? _selectedColor : _deselectedColor;
        }

        public void Hide() {
            gameObject.SetActive(false);
        }
    }
}
