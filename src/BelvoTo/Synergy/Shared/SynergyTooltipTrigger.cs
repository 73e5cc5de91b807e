/*
 * Connects a UI element to the shared tooltip manager. Pointer enter and exit ask the manager to
 * show or hide this element's tooltip for that pointer id, and text changes are pushed while a
 * pointer is over the element. The shown text is the main text followed by a disable note. The
 * main text is the wrist button's alternate text when set and allowed, otherwise the configured
 * tooltip. The manager calls back OnOpenTooltipDisplay and OnCloseTooltipDisplay, which raise the
 * shown and hidden events.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.GenericWristMenu;

namespace BelvoTo.Synergy.Shared
{
    public class SynergyTooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] [TextArea] private string _toolTip = "";
        [SerializeField] private bool _useAlternateText = true;
        /// <summary>
        /// Set from the parent wrist button's event. When non-empty, it replaces _toolTip in the
        /// shown text.
        /// </summary>
        private string _alternateText;

        [SerializeField] private string _disableComment;
        private string _explicitDisableText;

        [Header("Layout")]
        public Vector2 Pivot = new Vector2(1,1);
        public bool WordWrap = true;
        public TextAlignmentOptions TextAlignment = TextAlignmentOptions.Center;
        public bool DisableTimeOut = false;
        
        public bool OverrideDefaultFontSize = false;
        public float FontSize = 30.0f;
    
        public bool UseRectRotation = false;
        
        [Header("Trigger behaviour")]
        public bool TriggerImmediately = false;
        /// <summary>
        /// Delay before a held touch opens the tooltip. Zero or less turns the delayed show off and
        /// also keeps UpdateIosTouch from closing the tooltip when touches end.
        /// </summary>
        [SerializeField] private float _iOSWaitBeforeTriggeringToolTip = 2.5f;

        public event Action OnTooltipHidden;
        public event Action OnTooltipShown;
        public void OnPointerEnter(PointerEventData eventData)
        {
            // Stored before showing because TryShowToolTip and UpdateTooltip do nothing without a
            // current pointer.
            _currentPointerEventData = eventData;
            TryShowToolTip();
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            // Hiding runs before the pointer is cleared because TryHideToolTip needs its pointer
            // id.
            TryHideToolTip();
            _currentPointerEventData = null;
        }

        private RectTransform _myRectT;

        private WristButton _wristButton;
        private PointerEventData _currentPointerEventData;
        private Selectable _selectable;
        private PermissionInteractable _permissionInteractable;
        
        private Coroutine _iOSTriggerTooltipCoroutine;

        void Awake()
        {
            _myRectT = GetComponent<RectTransform>();
            
            if (_myRectT == null)
            {
                // Disabling makes later show and update calls return early. The rest of Awake
                // still runs.
                this.enabled = false;
            }

            _selectable = GetComponentInChildren<Selectable>();
            if (_selectable != null)
            {
                // Searching upward from the selectable means a permission component on it or any
                // of its parents applies.
                _permissionInteractable = _selectable.GetComponentInParent<PermissionInteractable>();
            }

            _wristButton = GetComponentInParent<WristButton>();
            if (_wristButton != null)
            {
                _wristButton.OnSetAlternateText += OnSetAlternateText;
            }
        }

        /// <summary>
        /// Turns raw touches into pointer enter and exit. Lifting every finger closes an open
        /// tooltip. A new touch first closes the current one, then opens this tooltip with pointer
        /// id 0 if the touch lands inside this rect.
        /// </summary>
        private void UpdateIosTouch()
        {
            if (Input.touchCount == 0 && _currentPointerEventData != null && _iOSWaitBeforeTriggeringToolTip > 0)
            {
                OnPointerExit(_currentPointerEventData);
            }
            else if (Input.touchCount > 0)
            {
                var touch = Input.GetTouch(0);
                if (touch.phase == TouchPhase.Began)
                {
                    var pos = Input.GetTouch(0).position;
                    if (_currentPointerEventData != null)
                    {
                        OnPointerExit(_currentPointerEventData);
                    }
                    if (RectTransformUtility.RectangleContainsScreenPoint(_myRectT, pos))
                    {
                        OnPointerEnter(new PointerEventData(EventSystem.current) { pointerId = 0 });
                    }
                }
            }
        }

        public string GetTooltip()
        {
            return _toolTip;
        }

        public void SetTooltip(string tooltip)
        {
            _toolTip = tooltip;
            UpdateTooltip();
        }

        public void SetDisableText(string disableText)
        {
            _explicitDisableText = disableText;
            UpdateTooltip();
        }
        private void OnSetAlternateText(string alternateText)
        {
            if (!_useAlternateText)
                return;

            _alternateText = alternateText;
            UpdateTooltip();
        }

        void OnDisable()
        {
            _currentPointerEventData = null;

            TooltipManager.Instance?.DisableTrigger(this);
        }

        public void UpdateTooltip()
        {
            // Only a tooltip currently under a pointer is redrawn. Otherwise the new text is used
            // on the next enter.
            if (!enabled || _currentPointerEventData == null)
                return;

            TooltipManager.Instance.UpdateDisplay(this, _currentPointerEventData.pointerId, GetFullText());
        }

        private void TryShowToolTip()
        {
            if (!enabled || _currentPointerEventData == null)
                return;

            TooltipManager.Instance?.EnterTipRect(this, _currentPointerEventData.pointerId, _myRectT, GetFullText());
        }

        private void DelayedShowToolTip()
        {
            if (_iOSWaitBeforeTriggeringToolTip <= 0)
                return;
            
            // Restarting the timer keeps a single pending delayed show, so a second call before
            // the delay ends starts the wait over.
            if (_iOSTriggerTooltipCoroutine != null)
            {
                StopCoroutine(_iOSTriggerTooltipCoroutine);
                _iOSTriggerTooltipCoroutine = null;
            }
            
            _iOSTriggerTooltipCoroutine = StartCoroutine(ShowToolTipIos(_iOSWaitBeforeTriggeringToolTip));
        }

        private IEnumerator ShowToolTipIos(float waitTimeInSeconds)
        {
            yield return new WaitForSeconds(waitTimeInSeconds);
            
            // After the wait, the tooltip opens only if the first touch is still held, meaning it
            // has neither ended nor been cancelled.
            if (Input.touchCount > 0)
            {
                var currentTouch = Input.GetTouch(0);
                if (currentTouch.phase != TouchPhase.Ended && currentTouch.phase != TouchPhase.Canceled)
                {
                    TooltipManager.Instance?.EnterTipRect(this, _currentPointerEventData.pointerId, _myRectT, GetFullText());    
                }
            }
        }

        private string GetMainText()
        {
            // An empty alternate text counts as unset, so _toolTip is shown instead.
            return string.IsNullOrEmpty(_alternateText) ? _toolTip : _alternateText;
        }

        private string GetFullText()
        {
            return GetMainText() + GetDisableComment();
        }

        private string GetDisableComment()
        {
            // Missing permission outranks every other note and comes already prefixed with a
            // newline.
            if (_permissionInteractable != null && !_permissionInteractable.HasPermission)
            {
                return "\n<alpha=#80>(You do not have permission)</color>";
            }
            string text = "";

            // An absent or interactable selectable gives no note even when comments are
            // configured. Otherwise the text set from code takes precedence over the serialized
            // comment.
            if (_selectable == null || _selectable.IsInteractable())
            {
                text = "";
            }
            else if (!string.IsNullOrEmpty(_explicitDisableText))
            {
                // apply explicitly set text from code
                text = _explicitDisableText;
            }
            else if (!string.IsNullOrEmpty(_disableComment))
            {
                text = _disableComment;
            }
            
            // A newline is added unless already present, so the note always sits on its own line;
            // "Locked" becomes a newline followed by "Locked".
            if (!string.IsNullOrEmpty(text) && !text.StartsWith("\n"))
            {
                text = "\n" + text;
            }

            return text;
        }

        private void TryHideToolTip()
        {
            if (_currentPointerEventData == null)
            {
                return;
            }
            
            // A pending delayed show is cancelled so the tooltip cannot appear after the pointer
            // has left.
            if (_iOSTriggerTooltipCoroutine != null)
            {
                StopCoroutine(_iOSTriggerTooltipCoroutine);
                _iOSTriggerTooltipCoroutine = null;
            }
                
            TooltipManager.Instance?.ExitTipRect(this, _currentPointerEventData.pointerId);
        }

        public void OnOpenTooltipDisplay()
        {
            OnTooltipShown?.Invoke();
        }
        public void OnCloseTooltipDisplay()
        {
            OnTooltipHidden?.Invoke();
        }
    }
}
