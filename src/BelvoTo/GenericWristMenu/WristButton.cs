/*
 * Forms a tree of menu buttons whose sub-buttons pop out on hover. A group calls Initialize on
 * each main button, and the call recurses through the direct children of _subCategroyRoot. Main
 * buttons are shown, and sub-buttons are hidden and wired to OnClicked. Hover events climb the
 * _parent chain into each ancestor's _childHoverMap. Update collapses the children once neither
 * the button nor any hovered descendant is left and the _hideTimeout countdown has run out.
 * Initialize must run before Show, hover or ForceClose, since it sets _parent, _arrow and
 * _subButtons.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.UnityUtil;

namespace BelvoTo.GenericWristMenu
{
	public class WristButton : MonoBehaviour
	{
		[SerializeField]
		private string _alternateText = "";
		[SerializeField]
		private float _hideTimeout = .25f;

		[SerializeField]
		private GameObject _content;
		[SerializeField]
		private GameObject _3DContent;
		[SerializeField]
		private Transform _subCategroyRoot;
		[SerializeField]
		private Button _button;
		[SerializeField]
		private GameObject _buttonContainer;
		[SerializeField]
		private Image _buttonIcon;
		[SerializeField]
		private TMP_Text _buttonText;
		[SerializeField]
		private GameObject _overlay;
		[SerializeField]
		private GameObject _childBackground;

		[SerializeField]
		[Header("Customization")]
		private Sprite _alternateIcon;
		[SerializeField]
		private bool _collapseMenuOnClick;
		[SerializeField]
		private bool _isDisabled;
		[SerializeField]
		private bool _alwaysShowSubCategory;
		[SerializeField]
		private bool _ignoreArrow;

		public List<WristButton> SubButtons => _subButtons;
		private readonly List<WristButton> _subButtons = new List<WristButton>();
		public bool isShowingChildren { get; private set; }
		public bool IsHoveredOn => _isHoveredOn;


		/// <summary>
		/// Holds every hovered descendant, not only direct children, because ChildHoverEnter
		/// forwards the same child to each ancestor. Any entry keeps this button's children open.
		/// </summary>
		private readonly Dictionary<WristButton, bool> _childHoverMap = new Dictionary<WristButton, bool>();

		private WristButton _parent;
		private PopoutArrow _arrow;
		private Sprite _originalIcon;
		private string _originalText;
		private bool _isHoveredOn;
		private float _hoverTimeout;
		private bool _3DMode;
		/// <summary>
		/// Records whether Show or Hide was called last, even when the button is disabled, so
		/// IsDisabled and Set3DMode can restore visibility later.
		/// </summary>
		private bool _shouldShow;
		public event Action<bool> OnChildrenVisibleStateChanged;

		public void Set3DMode(bool on)
		{
			Debug.Log("Set3DMode " + on + " " + this.name);
			_3DMode = on;
			// Switching modes while visible runs Show again, which swaps between _content and
			// _3DContent.
			if (_shouldShow)
			{
				Show();
			}
		}

		public event Action<string> OnSetAlternateText;

		public bool IsDisabled
		{
			get { return _isDisabled; }
			set
			{
				// Re-enabling makes the object active only if Show was the last call, so a hidden
				// button stays hidden.
				gameObject.SetActive(!value && _shouldShow);
				_isDisabled = value;
			}
		}

		public Button Button => _button;

		public void SetOverlayState(bool state)
		{
			if(_overlay == null)
			{
				return;
			}

			_overlay.SetActive(state);
		}

		private void Awake()
		{
			_buttonContainer.SetActive(false);
		}

		private void OnEnable()
		{
			// In 2D mode, a button with an always-visible sub-category opens its children as soon
			// as it is enabled.
			if(_alwaysShowSubCategory && _subCategroyRoot != null && !_3DMode)
			{
				ShowChildren();
			}
		}

		public void Initialize(bool isMainButton, WristButton parent)
		{
			_parent = parent;
			_arrow = GetComponentInChildren<PopoutArrow>(true);

			if(_ignoreArrow)
			{
				_arrow = null;
			}

			//hidden based on main button.
			_buttonContainer.SetActive(false);

			//look at child objects where arrow may be needed.
			DirectionalLayoutGroup directionalLayoutGroup = GetComponentInChildren<DirectionalLayoutGroup>(true);
			// The arrow is set only when this button has both a DirectionalLayoutGroup beneath it
			// and an arrow that is not ignored.
			if(directionalLayoutGroup != null && _arrow != null)
			{
				//need to setup arrow, look at directional layout group to know what arrow to show.
				PopoutArrow.Direction arrowDirection;

				//short circuit if there are no child objects
				if(directionalLayoutGroup.transform.childCount <= 0)
				{
					arrowDirection = PopoutArrow.Direction.None;
				}
				else
				{
					switch(directionalLayoutGroup.Direction)
					{
						case DirectionalLayoutGroup.LayoutDirection.Up:
							arrowDirection = PopoutArrow.Direction.Up;
							break;
						case DirectionalLayoutGroup.LayoutDirection.Down:
							arrowDirection = PopoutArrow.Direction.Down;
							break;
						case DirectionalLayoutGroup.LayoutDirection.Left:
							arrowDirection = PopoutArrow.Direction.Left;
							break;
						case DirectionalLayoutGroup.LayoutDirection.Right:
							arrowDirection = PopoutArrow.Direction.Right;
							break;
						default:
							arrowDirection = PopoutArrow.Direction.None;
							break;
					}
				}

				//setup arrow
				_arrow.Setup(arrowDirection);
			}

			if(_buttonIcon != null)
			{
				_originalIcon = _buttonIcon.sprite;
			}

			if(_buttonText != null)
			{
				_originalText = _buttonText.text;
			}
			else
			{
				_originalText = "";
			}

			//setup children
			_subButtons.Clear();
			// Only direct children that carry a WristButton become sub-buttons. Deeper buttons are
			// picked up by their own parent's Initialize.
			for(int i = 0; _subCategroyRoot != null && i < _subCategroyRoot.childCount; i++)
			{
				var child = _subCategroyRoot.GetChild(i);
				var childButton = child.GetComponent<WristButton>();
				if(childButton != null)
				{
					_subButtons.Add(childButton);
				}
			}

			foreach(var childButton in _subButtons)
			{
				childButton.Initialize(false, this);
			}

			// Having 3D content forces 3D mode here, overriding any earlier Set3DMode(false).
			if(_3DContent != null)
			{
				_3DMode = true;
			}

			if(isMainButton)
			{
				Show();
			}
			else
			{
				Hide();
				// Only sub-buttons collapse the menu on click, and main buttons are never wired to
				// OnClicked.
				_button.onClick.AddListener(OnClicked);
			}
		}

		private void OnClicked()
		{
			// The parent's ForceClose also closes any hovered descendants and collapses the
			// parent's own children.
			if(_collapseMenuOnClick && _parent != null)
			{
				_parent.ForceClose();
			}
		}

		private void Update()
		{
			// The checks run in order: nothing is open, the button or a descendant is still
			// hovered, the timeout is still counting, then an always-shown sub-category in 2D
			// stays open. Only after all of these do the children collapse.
			if(!isShowingChildren || _subButtons.Count == 0)
			{
				return;
			}

			//check if still being hovered on by button or a child
			if(_isHoveredOn || _childHoverMap.Count > 0)
			{
				return;
			}

			//check timeout
			if(_hoverTimeout > 0)
			{
				_hoverTimeout -= Time.deltaTime;
				return;
			}

			if(_alwaysShowSubCategory && _subCategroyRoot != null && !_3DMode)
			{
				return;
			}

			HideChildren();
		}

		public void Show()
		{
			_shouldShow = true;

			// Show only sets the content objects and never activates this GameObject. Activation
			// is left to IsDisabled and SetButtonActive.
			if(IsDisabled)
			{
				return;
			}

			if(_3DMode)
			{
				if(_3DContent != null)
				{
					_3DContent.SetActive(true);
				}

				if(_content != null)
				{
					_content?.SetActive(false);
				}
			}
			else
			{
				if(_3DContent != null)
				{
					_3DContent.SetActive(false);
				}

				if(_content != null)
				{
					_content.SetActive(true);
				}

				if(_alwaysShowSubCategory && _subCategroyRoot != null)
				{
					_subCategroyRoot.gameObject.SetActive(true);
					ShowChildren();
				}
			}

			if(_arrow != null)
			{
				_arrow.Show();
			}
		}

		public void Hide()
		{
			_shouldShow = false;

			// Collapsing the children first hides every sub-button recursively through their own
			// Hide calls.
			HideChildren();

			if(_3DContent != null)
			{
				_3DContent.SetActive(false);
			}

			if(_content != null)
			{
				_content.SetActive(false);
			}

			if(_alwaysShowSubCategory && _subCategroyRoot != null)
			{
				_subCategroyRoot.gameObject.SetActive(false);
			}

			if(_arrow != null)
			{
				_arrow.Hide();
			}
		}

		private void ShowChildren()
		{
			// With no sub-buttons, only the background is hidden, and the flag and event stay
			// unchanged.
			if(_subButtons != null && _subButtons.Count == 0)
			{
				_childBackground.SetActive(false);
				return;
			}

			_childBackground.SetActive(true);

			// The guard stops sub-buttons from being shown again, but the event below still fires
			// on every call.
			if(!isShowingChildren)
			{
				foreach(var button in _subButtons)
				{
					button.Show();
				}
				isShowingChildren = true;
			}

			//hide arrow when showing children
			if(_arrow != null)
			{
				_arrow.Hide();
			}

			OnChildrenVisibleStateChanged?.Invoke(isShowingChildren);
		}

		private void HideChildren()
		{
			_childBackground.SetActive(false);

			if(_subButtons.Count == 0)
			{
				return;
			}

			// An always-shown sub-category keeps its buttons showing here. Hide removes them by
			// deactivating _subCategroyRoot instead.
			if(_alwaysShowSubCategory)
			{
				return;
			}

			if(isShowingChildren)
			{
				foreach(var button in _subButtons)
				{
					button.Hide();
				}
				isShowingChildren = false;
			}

			//enable button hover when collapsing
			_button.interactable = true;

			//show indicator arrow if available
			if(_arrow != null && _content != null && _content.activeSelf)
			{
				_arrow.Show();
			}

			OnChildrenVisibleStateChanged?.Invoke(isShowingChildren);
		}

		public void SetButtonActive(bool on)
		{
			gameObject.SetActive(on);
			if(!on)
			{
				// Also reports a hover exit, so ancestors stop counting this button as hovered and
				// their hide countdown restarts.
				OnHoverExit();
			}
		}

		public void ChildHoverEnter(WristButton child)
		{
			if(!_childHoverMap.ContainsKey(child))
			{
				_childHoverMap.Add(child, true);
			}
			_parent?.ChildHoverEnter(child);
		}

		public void ChildHoverExit(WristButton child)
		{
			if(_childHoverMap.ContainsKey(child))
			{
				_childHoverMap.Remove(child);
			}
			_parent?.ChildHoverExit(child);
			// Restarting the countdown on a descendant's exit gives the pointer time to move
			// between levels of the menu.
			_hoverTimeout = _hideTimeout;
		}

		public void SetUseAlternateIcon(bool useAlternative)
		{
			if(_alternateIcon == null)
			{
				Debug.LogWarning("No alternative icon to use.");
				return;
			}

			if(useAlternative)
			{
				_buttonIcon.sprite = _alternateIcon;
			}
			else
			{
				_buttonIcon.sprite = _originalIcon;
			}
		}

		public void SetUseAlternateText(bool useAlternative)
		{
			if(string.IsNullOrWhiteSpace(_alternateText))
			{
				Debug.LogWarning($"No alternative text to use on {gameObject.name}", this);
				return;
			}

			var text = useAlternative ? _alternateText : _originalText;
			// Listeners receive the alternate text, or null when switching back to the original.
			if(OnSetAlternateText != null)
			{
				OnSetAlternateText?.Invoke(useAlternative ? _alternateText : null);
			}

			_buttonText.text = text;
		}

		[UsedImplicitly]
		public void OnHoverEnter()
		{
			_isHoveredOn = true;
			_buttonContainer.SetActive(true);

			ShowChildren();

			// Registering with the ancestors keeps every level above this button open while it is
			// hovered.
			_parent?.ChildHoverEnter(this);
		}

		[UsedImplicitly]
		public void OnHoverExit()
		{
			_isHoveredOn = false;
			_hoverTimeout = _hideTimeout;
			_buttonContainer.SetActive(false);

			_parent?.ChildHoverExit(this);
		}

		private void OnDisable()
		{
			ForceClose();
		}

		public void ForceClose()
		{
			// The keys are copied first, because each key's ForceClose calls OnHoverExit, which
			// removes that key from this dictionary through ChildHoverExit.
			foreach(var key in _childHoverMap.Keys.ToArray())
			{
				key.ForceClose();
			}

			OnHoverExit();
			HideChildren();
		}
	}
}
