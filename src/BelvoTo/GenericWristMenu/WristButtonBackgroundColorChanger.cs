/*
 * Swaps a button's ColorBlock between its original colors, used while the toggle is on, and
 * _offColor, used while it is off. Awake applies the toggle's starting state, and the listener
 * tracks later changes. While the toggle is off, Update keeps _targetContainer active every frame.
 */
using Common.CVI;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.GenericWristMenu
{
	public class WristButtonBackgroundColorChanger : MonoBehaviour
	{
		[SerializeField]
		private Toggle _targetToggle;
		[SerializeField]
		private GameObject _targetContainer;
		[SerializeField]
		private StylableButton _stylableButton;
		[SerializeField]
		private Button _button;

		[SerializeField]
		private ColorBlock _offColor;

		private ColorBlock _onColor;

		private void Awake()
		{
			// The original colors are captured before the first swap below, so this line must stay
			// ahead of OnToggleValueChanged.
			_onColor = _button.colors;

			_targetToggle.onValueChanged.AddListener(OnToggleValueChanged);
			OnToggleValueChanged(_targetToggle.isOn);

			_stylableButton.ButtonColorTheme = StylableButton.ColorTheme.Dark;
		}

		private void OnDestroy()
		{
			_targetToggle.onValueChanged.RemoveListener(OnToggleValueChanged);
		}

		private void Update()
		{
			if(!_targetToggle.isOn)
			{
				_targetContainer.SetActive(true);
			}
		}

		private void OnToggleValueChanged(bool on)
		{
			_button.colors = _targetToggle.isOn ? _onColor : _offColor;
		}
	}
}
