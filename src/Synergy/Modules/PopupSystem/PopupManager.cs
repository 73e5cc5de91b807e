using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using BelvoTo.Utilities;

namespace Synergy.Modules.PopupSystem
{
    /// <summary>
    /// Central class for the PopupSystem, manages instantiation of Popups in queues.
    /// Allows to open several distinct types of popups, e.g. FadePopup and Request.
    /// </summary>
    // ReSharper disable once CheckNamespace
    public class PopupManager : MonoSingleton<PopupManager>
    {
        public enum MessageType
        {
            generic,
            warning,
            error,
            message,
            request,
            duplicate,
            edit,
            remove,
            feature,
            unfeature,
            save,
            swapMeasurement
        }

        [SerializeField] private SynergyPopup _fadePopupPrefab;
        [SerializeField] private SynergyPopup _fadePopupButtonsPrefab;
        [SerializeField] private SynergyPopup _requestPopupPrefab;
        [SerializeField] private SynergyPopup _inputPopupPrefab;
        [SerializeField] private SynergyPopup _progressPopupPrefab;
        [SerializeField] private SynergyPopup _progressPopupFloatingPrefab;
        [SerializeField] private SynergyPopup _graphicsPopupPrefab;

        [Header("Popup Canvas / Parent")]
        [SerializeField] private GameObject _popupCanvasPrefab;

        [Header("Default Popup Icons")]
        [SerializeField] private Sprite _warningSprite;
        [SerializeField] private Sprite _errorSprite;
        [SerializeField] private Sprite _messageSprite;
        [SerializeField] private Sprite _requestSprite;
        [SerializeField] private Sprite _duplicateSprite;
        [SerializeField] private Sprite _editSprite;
        [SerializeField] private Sprite _removeSprite;
        [SerializeField] private Sprite _featureSprite;
        [SerializeField] private Sprite _unFeatureSprite;
        [SerializeField] private Sprite _saveSprite;
        [SerializeField] private Sprite _measurementSprite;

        [Header("Request Popup Blocking Layer")]
        [SerializeField] private GameObject _blockingBackground;

        [Header("Input popup dependencies")]
        [SerializeField] private GameObject _keyboardPrefab;

        // current popups
        private readonly Dictionary<string, SynergyPopup> _popups = new Dictionary<string, SynergyPopup>();
        private readonly Dictionary<string, TaskCompletionSource<int>> _pendingRequests = new Dictionary<string, TaskCompletionSource<int>>();
        private readonly Dictionary<string, TaskCompletionSource<string>> _pendingInputRequests = new Dictionary<string, TaskCompletionSource<string>>();
        private SynergyPopup _currentCountdownPopup;
        private SynergyPopup _currentInputPopup;
        private SynergyPopup _currentCustomPopup;

        // the canvas containing all popups
        public PopupCanvas _instantiatedPopupCanvas;

        private readonly Dictionary<SynergyPopup, GameObject> _blockingBackgrounds = new Dictionary<SynergyPopup, GameObject>();

        public const float FadePopupStartSize = 0.2f;
        public const float RequestPopupStartSize = 0.48f;
        public const float PopupFadeSpeed = 0.15f;

        // precached sprites for every popup type
        private Dictionary<MessageType, Sprite> _spriteDict;

        private void Awake()
        {
            // Built in Awake so the serialized sprite fields are already assigned. Every
            // MessageType needs an entry here, or the _spriteDict lookups by type throw
            // KeyNotFoundException.
            _spriteDict = new Dictionary<MessageType, Sprite>()
            {
                // empty sprite for generic, so no icon will be visible
                { MessageType.generic, null},

                { MessageType.warning, _warningSprite},
                { MessageType.error, _errorSprite},

                { MessageType.message, _messageSprite},
                { MessageType.request, _requestSprite},

                { MessageType.duplicate, _duplicateSprite},
                { MessageType.edit, _editSprite},
                { MessageType.remove, _removeSprite},

                { MessageType.feature, _featureSprite},
                { MessageType.unfeature, _unFeatureSprite},

                { MessageType.save, _saveSprite},
                { MessageType.swapMeasurement, _measurementSprite }
            };

            // Runs after the sprite table is filled, so popups requested from here on find both
            // the canvas and the icons.
            SetupPopupSystem();
        }

        /// <summary>
        /// Call this to setup the PopupSystem.
        /// </summary>
        public void SetupPopupSystem()
        {
            // clean old canvas
            ClearPopups();
            if (_instantiatedPopupCanvas != null)
            {
                Destroy(_instantiatedPopupCanvas.gameObject);
            }

            // create new popup canvas
            _instantiatedPopupCanvas = Instantiate(_popupCanvasPrefab).GetComponent<PopupCanvas>();
            // GetComponent returns null when the prefab lacks a PopupCanvas. Every method that
            // places popups on the canvas checks for null, so popups then get created but not
            // parented to any canvas.
            if (_instantiatedPopupCanvas == null)
            {
                Debug.LogWarning("Current Popup Canvas is missing a 'PopupCanvas' - script component. Did you spawn the wrong Popup Canvas prefab?");
            }
        }

        /// <summary>
        /// Deletes all popups immediately.
        /// </summary>
        public void ClearPopups()
        {
            if (_instantiatedPopupCanvas != null)
            {
                _instantiatedPopupCanvas.ClearPopups();
            }

            foreach (GameObject blocking in _blockingBackgrounds.Values)
            {
                Destroy(blocking);
            }

            // The map is cleared after the loop because removing entries inside the foreach over
            // Values would invalidate the enumeration.
            _blockingBackgrounds.Clear();
        }

        public void ClearBlockingBackground(SynergyPopup popup)
        {
            if (!_blockingBackgrounds.TryGetValue(popup, out GameObject obj))
                return;

            Destroy(obj);
            _blockingBackgrounds.Remove(popup);
        }

        public bool IsShowingProgressPopups()
        {
            if (_instantiatedPopupCanvas == null)
            {
                return false;
            }

            return _instantiatedPopupCanvas.IsShowingProgressPopups();
        }

        /// <summary>
        /// Sets whether all popups of the manager should be visible or not.
        /// InputPopups only get dismissed instantly, not on condition.
        /// </summary>
        /// <param name="visible">True to make visible.</param>
        public void SetVisibility(bool visible)
        {
            if (visible)
            {
                ShowCanvas();
            }
            else
            {
                HideCanvas();
            }
        }

        public void ShowCanvas()
        {
            if (_instantiatedPopupCanvas != null)
            {
                _instantiatedPopupCanvas.ShowCanvas();
            }
        }

        public void HideCanvas()
        {
            if (_instantiatedPopupCanvas != null)
            {
                _instantiatedPopupCanvas.HideCanvas();
            }
        }

        public void ClosePopupWithId(string id)
        {
            if (id == null)
            {
                return;
            }

            // Remove with an out parameter takes the entry out of the map before closing. The id
            // is therefore gone even if ClosePopup triggers further callbacks.
            if (_popups.Remove(id, out SynergyPopup popupToClose))
            {
                popupToClose.ClosePopup();
            }
        }

        public void ClosePopupsWithIdPrefix(string prefix)
        {
            // ToList takes a snapshot of the keys because ClosePopupWithId removes entries, and
            // removing while enumerating the live key collection would throw. A null prefix makes
            // StartsWith throw.
            foreach (string id in _popups.Keys.Where(id => id.StartsWith(prefix)).ToList())
            {
                ClosePopupWithId(id);
            }
        }

        #region Fade Popups

        /// <summary>
        /// Creates the single line fade popup. Text and Font Size are adjusted automatically.
        /// </summary>
        /// <param name="settings">Popup settings that allow to configure the popup as fits the message.</param>
        /// <returns>Returns the popup gameObject.</returns>
        public SynergyPopup CallFadePopup(PopupSettings settings)
        {
            // Uses the fade prefab without buttons when PrefabOverride is set and true, or when it
            // is unset and there are no buttons. If PrefabOverride is set and false, the buttons
            // prefab is used even when no buttons are given.
            SynergyPopup popup = Instantiate(((object)settings.PrefabOverride != null ? (bool)settings.PrefabOverride : settings.Buttons == null || settings.Buttons.Count == 0) ? _fadePopupPrefab : _fadePopupButtonsPrefab);

            // set popup sprite corresponding to the message type
            Sprite sprite = settings.Sprite == null ? _spriteDict[settings.MessageType] : settings.Sprite;

            // initialize popup gameObject and close method
            popup.CallFadePopup(settings, sprite, FadePopupStartSize, PopupFadeSpeed, PopupClosed);

            // place popup onto the canvas
            if (settings.ParentTransform != null) SetParent(popup, settings);
            else if (_instantiatedPopupCanvas != null) _instantiatedPopupCanvas.AddPopupToCanvas(popup, settings);

            return popup;
        }

        public SynergyPopup CallProgressSpinner(string message, bool blockBackground = false,
            SynergyPopup.ColorTheme colorTheme = SynergyPopup.ColorTheme.Bright,
            SynergyPopup.ClosePopupFunction onPopupClose = null, Action updateProgress = null)
        {
            SynergyPopup progressPopup = Instantiate(_progressPopupFloatingPrefab);

            // The default close handler only destroys the popup. A caller-supplied handler is
            // chained after it, so the popup's object is already scheduled for destruction when
            // onPopupClose runs.
            SynergyPopup.ClosePopupFunction closeEvent = PopupClosed;
            if (onPopupClose != null)
            {
                closeEvent = popupToClose =>
                {
                    PopupClosed(popupToClose);
                    onPopupClose(popupToClose);
                };
            }
            // initialize popup gameObject and close method
            progressPopup.CallProgressPopup(message, RequestPopupStartSize, PopupFadeSpeed, colorTheme, closeEvent, updateProgress);

            if (_instantiatedPopupCanvas != null)
            {
                _instantiatedPopupCanvas.AddPopupToCanvas(progressPopup);
                // The blocking layer is only created when a canvas exists, because
                // InstantiateBlockingBackground falls back to the canvas transform as its parent.
                if (blockBackground)
                    InstantiateBlockingBackground(progressPopup);
            }

            return progressPopup;
        }

        /// <summary>
        /// Creates the progress popup and attaches it to the given parent.
        /// </summary>
        /// <param name="message">The message that shows up on the popup.</param>
        /// <param name="parentObject">The gameobject to parent the popup to. If null, the popup is stretched over the popupCanvas.</param>
        /// <param name="offsetZ">The amount to offset the popup from the parenting gameobject. No offset for z, so the popup is placed into the center.</param>
        /// <param name="offsetY">The amount to offset the popup from the parenting gameobject. If left equal or smaller than zero, the popup is placed above this element.</param>
        /// <param name="colorTheme">Theme to apply to popup.</param>
        /// <returns>Returns the popup gameObject.</returns>
        public SynergyPopup CallProgressSpinnerWithParent(string message, Transform parentObject,
            float offsetZ = -1f, float offsetY = 0f,
            SynergyPopup.ColorTheme colorTheme = SynergyPopup.ColorTheme.Bright)
        {
            // create popup in canvas
            SynergyPopup progressPopup = Instantiate(_progressPopupPrefab);

            // initialize popup gameObject and close method
            progressPopup.CallProgressPopup(message, RequestPopupStartSize, PopupFadeSpeed, colorTheme, PopupClosed);

            // place popup onto the canvas
            SetParent(progressPopup, parentObject, offsetZ, offsetY);

            return progressPopup;
        }
        #endregion

        #region Request Popup

        /// <summary>
        /// Creates a custom request popup. Configure the settings as needed.
        /// </summary>
        /// <param name="settings">Request-popup settings that allow to configure the popup as fits the requested message</param>
        /// <param name="id">Optional id that allows closing the popup without keeping a reference. Popup must not be closed manually.</param>
        /// <returns>Returns the index of the clicked button.</returns>
        public async Task<int> CallRequestPopupAsync(RequestPopupSettings settings, string id = null)
        {
            // Any popup still registered under the same id is closed first and its pending task is
            // cancelled, so one id maps to at most one open popup. When id is null, ClosePopupWithId returns at once.
            if (id != null && _pendingRequests.Remove(id, out TaskCompletionSource<int> previousTcs))
            {
                previousTcs.TrySetCanceled();
            }
            ClosePopupWithId(id);

            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();

            List<PopupButton> newButtons = new List<PopupButton>();
            for (int i = 0; i < settings.Buttons.Count; i++)
            {
                int capturedIndex = i;
                PopupButton button = settings.Buttons[i];
                if (button.OnClick != null)
                {
                    Debug.LogError("[PopupManager] Disregarding OnClick action on popup. You're not supposed to add a OnClick action when using the async method!");
                }

                //Button that signals user request and passes on the pressed button
                newButtons.Add(new PopupButton(button.Text, () =>
                {
                    if (id != null)
                    {
                        _popups.Remove(id);
                        _pendingRequests.Remove(id);
                    }
                    // SetResult throws if the task was already completed, so a second click on any
                    // button of the same popup would throw here. Each button captures its own
                    // index copy so that the loop variable is not shared between the lambdas.
                    tcs.SetResult(capturedIndex);
                }, button.Color));

            }
            // This replaces the caller's button list in place, so a settings object reused for the
            // synchronous CallRequestPopup afterwards keeps these task-completing buttons.
            settings.Buttons = newButtons;

            SynergyPopup popupToClose = CallRequestPopup(settings);

            if (id != null)
            {
                // This registers the popup only after it is created, so a button pressed before
                // this point cannot have removed the id yet. The button handler removes the id so
                // that a later ClosePopupWithId on it does nothing.
                _popups[id] = popupToClose;
                _pendingRequests[id] = tcs;
            }

            // The await finishes when a button is pressed, or is cancelled when a new request uses
            // the same id. If the popup is closed by id or destroyed another way, this task never completes.
            return await tcs.Task;
        }

        /// <summary>
        /// Creates a custom request popup. Configure the settings as needed.
        /// </summary>
        /// <param name="settings">Request-popup settings that allow to configure the popup as fits the requested message</param>
        /// <returns>Returns the popup gameObject.</returns>
        public SynergyPopup CallRequestPopup(RequestPopupSettings settings)
        {
            SynergyPopup newPopup = Instantiate(settings.PrefabOverride ?? _requestPopupPrefab);

            // set popup sprite corresponding to the message type
            Sprite sprite = settings.Sprite == null ? _spriteDict[settings.MessageType] : settings.Sprite;

            // initialize popup gameObject and close method
            newPopup.CallRequestPopup(settings, sprite, RequestPopupStartSize, PopupFadeSpeed, PopupClosed);

            // place popup onto the canvas and initialize buttons
            if (settings.ParentTransform != null)
            {
                SetParent(newPopup, settings);
            }
            else if (_instantiatedPopupCanvas != null)
            {
                _instantiatedPopupCanvas.AddPopupToCanvas(newPopup, settings);
            }

            return SetRequestTypeSettings(settings, newPopup);
        }
        #endregion

        #region Graphic Popups

        public SynergyPopup CallGraphicsPopup(GraphicPopupSettings settings)
        {
            var prefab = settings.PrefabOverride ?? _graphicsPopupPrefab;

            if (prefab == null)
            {
                return null;
            }

            SynergyPopup popup = Instantiate(prefab);

            // set popup sprite corresponding to the message type
            Sprite sprite = settings.Sprite == null ? _spriteDict[settings.MessageType] : settings.Sprite;

            // initialize popup gameObject and close method
            popup.CallGraphicsPopup(settings, sprite, RequestPopupStartSize, PopupFadeSpeed, PopupClosed);

            // place popup onto the canvas and initialize buttons
            if (settings.ParentTransform != null)
            {
                SetParent(popup, settings);
            }
            else if (_instantiatedPopupCanvas != null)
            {
                _instantiatedPopupCanvas.AddPopupToCanvas(popup, settings);
            }

            return SetRequestTypeSettings(settings, popup);
        }
        #endregion

        #region Common for Request and Graphic Popups

        private SynergyPopup SetRequestTypeSettings(PopupSettings settings, SynergyPopup popup)
        {
            // The blocking layer is parented next to the popup. Without a ParentTransform it goes
            // on the canvas, which must exist here or the transform access throws.
            if (settings.BlockingBackgroundSettings != null && settings.BlockingBackgroundSettings.DisplayBlockingBackground)
            {
                GameObject blockingBackground = InstantiateBlockingBackground(popup,
                    settings.ParentTransform != null ? settings.ParentTransform : _instantiatedPopupCanvas.transform);

                // A sibling index of 0 counts as "not set", so an override cannot move the layer
                // to the very first slot.
                if (settings.BlockingBackgroundSettings.OverrideSiblingIndex != 0)
                {
                    blockingBackground.transform.SetSiblingIndex(settings.BlockingBackgroundSettings.OverrideSiblingIndex);
                }

                // Offsets are applied only if at least one is non-zero, which keeps the prefab's
                // own stretch when both are zero. If the prefab has no RectTransform or Image,
                // blockingRect or blockingImage is null and the assignment throws.
                if (settings.BlockingBackgroundSettings.OffsetMin != Vector2.zero ||
                    settings.BlockingBackgroundSettings.OffsetMax != Vector2.zero)
                {
                    blockingBackground.TryGetComponent(out RectTransform blockingRect);
                    blockingRect.offsetMin = settings.BlockingBackgroundSettings.OffsetMin;
                    blockingRect.offsetMax = settings.BlockingBackgroundSettings.OffsetMax;
                }

                if (settings.BlockingBackgroundSettings.OverrideBlockingSprite != null)
                {
                    blockingBackground.TryGetComponent(out Image blockingImage);
                    blockingImage.sprite = settings.BlockingBackgroundSettings.OverrideBlockingSprite;
                    // Sliced mode is set so that an override sprite with borders stretches without
                    // distorting its corners.
                    blockingImage.type = Image.Type.Sliced;
                }
            }

            return popup;
        }

        #endregion

        #region Input Popup

        /// <summary>
        /// Shows a popup with a text area where the user can input anything.
        /// </summary>
        /// <param name="header">The message that shows up at the top.</param>
        /// <param name="defaultInputString">The pre defined input text if needed. Can be null.</param>
        /// <param name="type">The message type that defines what type of message it is. Affects the displayed icon (if there is one).</param>
        /// <param name="buttons">The buttons the popup has and their function. If you pass in null, no buttons will be generated.</param>
        /// <param name="colorTheme">Color theme to use for the popup.</param>
        /// <param name="id">Optional id that allows closing the popup without keeping a reference. Popup must not be closed manually.</param>
        /// <param name="blockBackground">True to show a blocking background behind the popup.</param>
        /// <returns>A string with an input or null if no input was given</returns>
        public async Task<string> CallInputPopupAsync(string header, string defaultInputString,
            MessageType type, List<PopupButton> buttons,
            SynergyPopup.ColorTheme colorTheme = SynergyPopup.ColorTheme.Bright, string id = null,
            bool blockBackground = false)
        {
            if (id != null && _pendingInputRequests.Remove(id, out TaskCompletionSource<string> previousTcs))
            {
                previousTcs.TrySetCanceled();
            }
            ClosePopupWithId(id);

            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();

            List<PopupButton> newButtons = new List<PopupButton>();
            string enteredString = null;

            for (int i = 0; i < buttons.Count; i++)
            {
                int capturedIndex = i;
                PopupButton button = buttons[i];
                if (button.OnClick != null)
                {
                    Debug.LogError("[PopupManager] Disregarding OnClick action on popup. You're not supposed to add a OnClick action when using the async method!");
                }

                //Button that signals user request and passes on the pressed button
                newButtons.Add(new PopupButton(button.Text, () =>
                {
                    if (id != null)
                    {
                        _popups.Remove(id);
                        _pendingInputRequests.Remove(id);
                    }
                    //With more than one button, the first button is assumed to be the cancel button and returns null
                    tcs.SetResult(buttons.Count > 1 && capturedIndex <= 0 ? null : enteredString);
                }, button.Color));

            }

            var popup = CallInputPopup(header, defaultInputString, str => { enteredString = str; }, type, newButtons,
                colorTheme);

            if (blockBackground)
            {
                InstantiateBlockingBackground(popup);
            }

            if (id != null)
            {
                _popups[id] = popup;
                _pendingInputRequests[id] = tcs;
            }

            return await tcs.Task;
        }


        /// <summary>
        /// Shows a popup with a text area where the user can input anything.
        /// </summary>
        /// <param name="header">The message that shows up at the top.</param>
        /// <param name="defaultInputString">The pre defined input text if needed. Can be null.</param>
        /// <param name="userInput">Returns the user input.</param>
        /// <param name="type">The message type that defines what type of message it is. Affects the displayed icon (if there is one).</param>
        /// <param name="buttons">The buttons the popup has and their function. If you pass in null, no buttons will be generated.</param>
        /// <param name="colorTheme">Color theme to use for the popup.</param>
        /// <returns>Returns the popup gameObject.</returns>
        public SynergyPopup CallInputPopup(string header, string defaultInputString, Action<string> userInput,
            MessageType type, List<PopupButton> buttons, SynergyPopup.ColorTheme colorTheme = SynergyPopup.ColorTheme.Bright)
        {
            return CallInputPopup(header, defaultInputString, userInput, _spriteDict[type], buttons, colorTheme);
        }

        /// <summary>
        /// Shows a popup with a text area where the user can input anything.
        /// </summary>
        /// <param name="header">The message that shows up at the top.</param>
        /// <param name="defaultInputString">The pre defined input text if needed. Can be null.</param>
        /// <param name="userInput">Returns the user input.</param>
        /// <param name="icon">The sprite that is shown as icon on the popup. Is null if no icon is needed.</param>
        /// <param name="buttons">The buttons the popup has and their function. If you pass in null, no buttons will be generated.</param>
        /// <param name="colorTheme">Color theme to use for the popup.</param>
        /// <returns>Returns the popup gameObject.</returns>
        private SynergyPopup CallInputPopup(string header, string defaultInputString, Action<string> userInput,
            Sprite icon, List<PopupButton> buttons, SynergyPopup.ColorTheme colorTheme = SynergyPopup.ColorTheme.Bright)
        {
            // Only one input popup exists at a time. Opening a new one closes the previous one,
            // which leaves any awaiting CallInputPopupAsync on it unresolved.
            if (_currentInputPopup != null)
            {
                _currentInputPopup.ClosePopup();
            }

            _currentInputPopup = Instantiate(_inputPopupPrefab);

            // initialize popup gameObject and close method
            _currentInputPopup.CallInputPopup(header, defaultInputString, icon, RequestPopupStartSize,
                PopupFadeSpeed, colorTheme, buttons, userString => { userInput?.Invoke(userString); }, PopupClosed);

            // place popup onto the canvas and initialize buttons
            if (_instantiatedPopupCanvas != null)
            {
                _instantiatedPopupCanvas.AddPopupToCanvas(_currentInputPopup);
            }

            return _currentInputPopup;
        }

        /// <summary>
        /// Shows a popup with a text area where the user can input anything.
        /// </summary>
        /// <param name="header">The message that shows up at the top.</param>
        /// <param name="defaultInputString">The pre defined input text if needed. Can be null.</param>
        /// <param name="userInput">Returns the user input.</param>
        /// <param name="type">The message type that defines what type of message it is. Affects the displayed icon (if there is one).</param>
        /// <param name="buttons">The buttons the popup has and their function. If you pass in null, no buttons will be generated.</param>
        /// <param name="parentObject">The gameobject to parent the popup to. If null, the popup is stretched over the popupCanvas.</param>
        /// <param name="offsetZ">The amount to offset the popup from the parenting gameobject. No offset for z, so the popup is placed into the center.</param>
        /// <param name="offsetY">The amount to offset the popup from the parenting gameobject. If left equal or smaller than zero, the popup is placed above this element.</param>
        /// <param name="colorTheme">Color theme to use for the popup.</param>
        /// <returns>Returns the popup gameObject.</returns>
        public SynergyPopup CallInputPopupWithParent(string header, string defaultInputString, Action<string> userInput,
            MessageType type, List<PopupButton> buttons, Transform parentObject,
            float offsetZ = -1f, float offsetY = 0f,
            SynergyPopup.ColorTheme colorTheme = SynergyPopup.ColorTheme.Bright)
        {
            return CallInputPopupWithParent(header, defaultInputString, userInput, _spriteDict[type], buttons,
                parentObject, offsetZ, offsetY, colorTheme);
        }

        /// <summary>
        /// Shows a popup with a text area where the user can input anything.
        /// </summary>
        /// <param name="header">The message that shows up at the top.</param>
        /// <param name="defaultInputString">The pre defined input text if needed. Can be null.</param>
        /// <param name="userInput">Returns the user input.</param>
        /// <param name="icon">The sprite that is shown as icon on the popup. Is null if no icon is needed.</param>
        /// <param name="buttons">The buttons the popup has and their function. If you pass in null, no buttons will be generated.</param>
        /// <param name="parentObject">The gameobject to parent the popup to. If null, the popup is stretched over the popupCanvas.</param>
        /// <param name="offsetZ">The amount to offset the popup from the parenting gameobject. No offset for z, so the popup is placed into the center.</param>
        /// <param name="offsetY">The amount to offset the popup from the parenting gameobject. If left equal or smaller than zero, the popup is placed above this element.</param>
        /// <param name="colorTheme">Color theme to use for the popup.</param>
        /// <returns>Returns the popup gameObject.</returns>
        private SynergyPopup CallInputPopupWithParent(string header, string defaultInputString, Action<string> userInput,
            Sprite icon, List<PopupButton> buttons, Transform parentObject,
            float offsetZ = -1f, float offsetY = 0f,
            SynergyPopup.ColorTheme colorTheme = SynergyPopup.ColorTheme.Bright)
        {
            // Uses the same single-instance rule as the canvas variant, so both overloads replace
            // each other's popup.
            if (_currentInputPopup != null)
            {
                _currentInputPopup.ClosePopup();
            }

            _currentInputPopup = Instantiate(_inputPopupPrefab);

            // initialize popup gameObject and close method
            _currentInputPopup.CallInputPopup(header, defaultInputString, icon, RequestPopupStartSize,
                PopupFadeSpeed, colorTheme, buttons, userString => { userInput?.Invoke(userString); }, PopupClosed);

            // place popup onto the canvas and initialize buttons
            SetParent(_currentInputPopup, parentObject, offsetZ, offsetY);

            return _currentInputPopup;
        }
        #endregion

        #region Countdown Popup

        /// <summary>
        /// Shows a popup that counts down from the given number.
        /// </summary>
        /// <param name="message">The message that shows up above the countdown number.</param>
        /// <param name="type">The message type that defines what type of message it is. Affects the displayed icon (if there is one).</param>
        /// <param name="countDownFrom">The number the countdown starts.</param>
        /// <param name="colorTheme">Color theme to use for the popup.</param>
        /// <returns>Returns the popup gameObject.</returns>
        public SynergyPopup CallCountdownPopup(string message, MessageType type, int countDownFrom,
            SynergyPopup.ColorTheme colorTheme = SynergyPopup.ColorTheme.Bright)
        {
            // The public overload always uses an active time of 2 rather than the private default,
            // which is also 2.
            return CallCountdownPopup(message, _spriteDict[type], countDownFrom, 2, colorTheme);
        }

        /// <summary>
        /// Shows a popup that counts down from the given number.
        /// </summary>
        /// <param name="message">The message that shows up above the countdown number.</param>
        /// <param name="icon">The sprite that is shown as icon on the popup. Is null if no icon is needed.</param>
        /// <param name="countDownFrom">The number the countdown starts.</param>
        /// <param name="colorTheme">Color theme to use for the popup.</param>
        /// <returns>Returns the popup gameObject.</returns>
        private SynergyPopup CallCountdownPopup(string message, Sprite icon, int countDownFrom, float activeTime = 2f,
            SynergyPopup.ColorTheme colorTheme = SynergyPopup.ColorTheme.Bright)
        {
            // The countdown popup is reused while it is alive. After it is destroyed, Unity's
            // overloaded == makes the field compare equal to null, so a new one is created.
            if (_currentCountdownPopup == null)
            {
                _currentCountdownPopup = Instantiate(_fadePopupPrefab);
            }

            // initialize popup gameObject and close method
            _currentCountdownPopup.CallCountdownPopup(message, countDownFrom, icon, RequestPopupStartSize,
                activeTime, PopupFadeSpeed, colorTheme, PopupClosed);

            // place popup onto the canvas and initialize buttons
            if (_instantiatedPopupCanvas != null)
            {
                // This runs on every call, even when the existing popup is reused, so the canvas
                // receives the same popup again.
                _instantiatedPopupCanvas.AddPopupToCanvas(_currentCountdownPopup);
            }

            return _currentCountdownPopup;
        }

        #endregion
      
        #region Custom Popup
        public T CallCustomPopup<T>(T customPrefab, List<Action> callbacks, PopupSettings popupSettings = null) where T : Component
        {
            T newPopup = Instantiate(customPrefab);
            // On a missing SynergyPopup the instance is not destroyed and stays in the scene while
            // default(T), which is null, is returned.
            if (!newPopup.TryGetComponent(out SynergyPopup popup))
            {
                Debug.LogError("Instantiated GameObject has no " + nameof(SynergyPopup) +
                               " component attached to it.");
                return default(T);
            }

            // Closing the previous custom popup only happens after the new one is validated, so a
            // failed call leaves the current one open.
            if (_currentCustomPopup != null)
            {
                _currentCustomPopup.ClosePopup();
            }

            _currentCustomPopup = popup;
            popup.CallCustomPopup(callbacks, popupSettings);

            // place popup onto the canvas and initialize buttons
            if (_instantiatedPopupCanvas != null)
            {
                _instantiatedPopupCanvas.AddPopupToCanvas(popup, popupSettings);
            }

            if (popupSettings?.BlockingBackgroundSettings != null &&
                popupSettings.BlockingBackgroundSettings.DisplayBlockingBackground)
            {
                InstantiateBlockingBackground(popup);
            }

            // Returns the requested component type, while the SynergyPopup is tracked internally.
            return newPopup;
        }
        #endregion

        #region Popup Parenting Helpers

        /// <summary>
        /// Pivot is set to (0,0), so the popup is centred horizontally by shifting it left by half
        /// its width. Scale and rotation are reset because SetParent with false keeps local values
        /// from the prefab.
        /// </summary>
        private void SetParent(SynergyPopup popup, PopupSettings settings)
        {
            popup.transform.SetParent(settings.ParentTransform, false);

            RectTransform popupRect = popup.GetComponent<RectTransform>();

            popupRect.anchorMin = settings.AnchorMin ?? new Vector2(0.5f, 0.5f);
            popupRect.anchorMax = settings.AnchorMax ?? new Vector2(0.5f, 0.5f);
            popupRect.pivot = new Vector2(0f, 0f);

            float offsetY = settings.OffsetY;
            float offsetZ = settings.OffsetZ;

            Transform popupTransform = popup.transform;
            popupTransform.localScale = Vector3.one;
            popupTransform.localEulerAngles = Vector3.zero;

            Rect rect = popupRect.rect;
            float width = rect.width;
            float height = rect.height;

            // An OffsetY of exactly 0 means "place below". For example, a height of 100 gives a
            // yOffset of -100, so localPosition.y is -50 and then anchoredPosition.y is -100. Any
            // non-zero value is used as given.
            float yOffset = offsetY == 0f ? -height : offsetY;

            popupTransform.localPosition = new Vector3(-width / 2, yOffset / 2, offsetZ);

            Vector2 someAnchoredPosition = popupRect.anchoredPosition;
            // This overwrites the y set by localPosition, so the final vertical position comes
            // from anchoredPosition. The z value from offsetZ is kept.
            someAnchoredPosition.y = yOffset;
            popupRect.anchoredPosition = someAnchoredPosition;
        }

        /// <summary>
        /// Unlike the settings overload, anchoredPosition is not reassigned here, so the vertical
        /// offset stays at half of actOffsetY.
        /// </summary>
        private void SetParent(SynergyPopup popup, Transform parentObject, float offsetZ, float offsetY)
        {
            popup.transform.SetParent(parentObject, false);

            RectTransform popupRect = popup.GetComponent<RectTransform>();
            popupRect.anchorMin = new Vector2(0.5f, 0.5f);
            popupRect.anchorMax = new Vector2(0.5f, 0.5f);
            popupRect.pivot = new Vector2(0f, 0f);

            popup.transform.localScale = Vector3.one;
            popup.transform.localEulerAngles = Vector3.zero;

            float width = popupRect.rect.width;
            float height = popupRect.rect.height;

            float actOffsetY;
            if (offsetY == 0f)
            {
                actOffsetY = -height;
            }
            else
            {
                actOffsetY = offsetY;
            }

            popup.transform.localPosition = new Vector3(-width / 2, actOffsetY / 2, offsetZ);
        }
        #endregion

        #region Blocking Background

        private GameObject InstantiateBlockingBackground(SynergyPopup popup, Transform parent = null)
        {
            // The sibling index is set to the popup's own index, which pushes the popup one slot
            // later. The layer is then drawn just before, and therefore behind, the popup. This
            // only holds when both share the same parent.
            GameObject instantiatedBlockingBackground = Instantiate(_blockingBackground,
                parent != null ? parent : _instantiatedPopupCanvas.transform);
            int ownSiblingIndex = popup.transform.GetSiblingIndex();
            instantiatedBlockingBackground.transform.SetSiblingIndex(ownSiblingIndex);
            int sibling = popup.transform.GetSiblingIndex();
            int own = instantiatedBlockingBackground.transform.GetSiblingIndex();
            Debug.Log($"Blocking Background Instantiated at index {ownSiblingIndex} sibling {sibling} own {own}");
            // TryAdd keeps the first layer per popup. A second layer for the same popup is not
            // tracked in the map, and only its OnPopupClose handler removes it.
            _blockingBackgrounds.TryAdd(popup, instantiatedBlockingBackground);
            // This ties the layer's lifetime to the popup's close event, in addition to the
            // cleanup done in PopupClosed. Destroying an object that is already destroyed does not
            // throw.
            popup.OnPopupClose += _ =>
            {
                Destroy(instantiatedBlockingBackground);
                _blockingBackgrounds.Remove(popup);
            };
            return instantiatedBlockingBackground;
        }

        #endregion

        #region Popup Closing

        /// <summary>
        /// Closes the popup and removes it from the canvas.
        /// </summary>
        /// <param name="popup">The popup to close.</param>
        private void PopupClosed(SynergyPopup popup)
        {
            // The ?. on popup does not see Unity's destroyed-object null. The check works only
            // because Unity's == on gameObject reports destroyed objects as null.
            if (popup?.gameObject != null)
            {
                Destroy(popup.gameObject); // Destroy the instantiated popup GameObject
            }

            // ContainsKey throws on a null key, so popup must not be a plain null reference here.
            if (_blockingBackgrounds.ContainsKey(popup))
            {
                Destroy(_blockingBackgrounds[popup]);
                _blockingBackgrounds.Remove(popup);
            }
        }
        #endregion
    }
}
