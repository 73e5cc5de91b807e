/*
 * Synchronizes a text viewer's content and font point size across players. Once the parent root
 * reports that text content has loaded, it takes the root's viewer as a TextViewer. It then routes
 * input field edits and font size changes through RequestNewState, which applies the state locally
 * and sends it as a string and float pair. The host is ready at once, while other players ask the
 * host for its state. The state manager calls back into OnRequestTextViewerState to read the
 * current pair, and into SetNewTextViewerContent to apply a remote one.
 */
using System;
using Photon.Pun;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.UnityUtil;
using Photon.Realtime;
using UnityEngine.Events;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;

namespace Synergy.Common.Multiplayer
{
    /// <summary>
    /// NetworkedTextViewerController is the glue between a local text viewer and the multiplayer state manager by getting
    /// callbacks from the MultiplayerStateManager when the state is changed and sending out updates when the text viewer's
    /// state is changed
    /// </summary>
    public class NetworkedTextViewerController : MonoBehaviour
    {
        private TextViewer _textViewer;
        private MultiplayerManager _multiplayerManager;
        private MultiplayerStateManager _multiplayerStateManager;
        private ViewerRoot _root;
        private bool _isInitialized = false;
        private bool _hasSetupCallbacks;

        private void Awake()
        {
            _multiplayerStateManager = MultiplayerStateManager.Instance;
            _multiplayerManager = MultiplayerStateManager.MultiplayerManager;
            _root = GetComponentInParent<ViewerRoot>();
            _root.OnMediaContentLoaded += OnMediaContentLoaded;
        }

        private void OnMediaContentLoaded(ContentType contentType)
        {
            // For any other content type _textViewer stays null, so both public callbacks below
            // fall back to their null paths.
            if (contentType != ContentType.Text)
                return;
            
            // The direct cast throws if the root is not a CommonViewerRoot. The as cast yields
            // null for a non-text viewer, which Initialize then logs as an exception.
            _textViewer = ((CommonViewerRoot)_root).Viewer as TextViewer; 
            Initialize();
        }

        private void OnEnable()
        {
            if (_hasSetupCallbacks || _textViewer == null)
                return;
            _hasSetupCallbacks = true;
        }

        private void OnDisable()
        {
            _isInitialized = false;
            if (!_hasSetupCallbacks || _textViewer == null)
                return;
            _hasSetupCallbacks = false;
        }

        private void Initialize()
        {
            OnEnable();
            if (_textViewer == null)
            {
                Debug.LogException(new Exception("NetworkedTextViewer can not find TextViewer on " + gameObject.name));
                return;
            }
            // Assigned, not added, so it replaces any delegate the viewer held before.
            _textViewer.RequestNewState = RequestNewState;
            _textViewer.TextContentInputField.onValueChanged.AddListener(TextContentChanged);
            _textViewer.OnFontSizeChanged += TextSizeChanged; 
            
            // setup text viewer state
            if (_multiplayerManager.IsHost())
            {
                _isInitialized = true;
            }
            else
            {
                GetHostState();
            }
        }

        // ----------------------------------------------------------------------------
        // LOCAL CHANGED state functions
        // ----------------------------------------------------------------------------

        // update state if control of this viewer is not locked
        private void RequestNewState(string textContent, float textPointSize)
        {
            _textViewer.ApplyNewState(textContent, textPointSize);
            // The local apply always happens first. Sending is skipped while the viewer is network
            // locked or the input field is inactive; for example, a size change with an inactive
            // field updates only this client.
            if (!_textViewer.NetworkLocked && _textViewer.TextContentInputField.IsActive())
            {
                _multiplayerStateManager.UpdateTextViewerState(_root, new object[] {textContent, textPointSize}); 
            }
        }

        private void TextContentChanged(string newTextContent)
        {
            // When the validator returns true, the string passed by ref has been cleaned. That
            // string is written back without firing onValueChanged, and nothing is sent for this
            // edit.
            if (InputTextCharacterValidator.RemoveAllInvalidChars(ref newTextContent))
            {
                // prevent emitting a new event
                _textViewer.TextContentInputField.SetTextWithoutNotify(newTextContent);
                return;
            }
            // The point size is read from the field, so a text edit resends the current size
            // unchanged.
            RequestNewState(_textViewer.TextContentInputField.text, _textViewer.TextContentInputField.pointSize);
        }

        private void TextSizeChanged(float newTextSize)
        {
            // State always travels as a text and size pair, so a size change resends the current
            // text with it.
            RequestNewState(_textViewer.TextContentInputField.text, newTextSize);
        }

        // ----------------------------------------------------------------------------
        // INITIAL Setup
        // ----------------------------------------------------------------------------
        private void GetHostState()
        {
            // This only sends the request, and no state is applied here.
            _multiplayerStateManager?.GetTextViewerStateFromHost(_root);
        }

        //called from the MultiplayerStateManager
        public void OnRequestTextViewerState()
        {
            // reset values to default
            string textContent = "";
            // If the viewer isn't set up yet, an empty string and size 0 are sent, so the
            // requester still gets a well-formed pair.
            float textPointSize = 0f;
            
            // set values to current state if textViewer has already been initialized
            if (_textViewer != null)
            {
                textContent = _textViewer.TextContentInputField.text;
                textPointSize = _textViewer.TextContentInputField.pointSize;
            }

            _multiplayerStateManager?.UpdateTextViewerState(_root, 
                new object[] {textContent, textPointSize }); 
        }

        //called from the MultiplayerStateManager
        public void SetNewTextViewerContent(params object[] newValues)
        {
            if (_textViewer == null)
                return;
            // Remote content is skipped while the local user's field is active, so incoming edits
            // don't overwrite typing. It is also skipped once after the viewer was cloned.
            if (!_textViewer.IsTextInputFieldActive && !_textViewer.WasCloned)
            {
                // Index 0 must hold a string and index 1 a boxed float, matching the arrays sent
                // by UpdateTextViewerState. Any other type throws when cast.
                _textViewer.ApplyNewState((string) newValues[0], (float) newValues[1]);
            }
            if (_textViewer.WasCloned)
            {
                _textViewer.WasCloned = false;
            }
        }
    }
}
