/*
 * Shows a panel with a title, a description and a clickable link taken from the first content
 * setup's file metadata, and tracks whether the panel is open. Setup fills the texts, hides the
 * empty parts and adjusts the margins. It also registers the toggle on the viewer root's info
 * button event and on the OK button, and restores the saved open state without analytics. Toggling
 * goes through SetPanelStateLocal and then raises UpdateInfoPanelActiveState, while outside
 * callers can set the state directly through the public method. Every frame, Update copies the
 * panel's position and size onto a separate background rect whenever their sizes differ.
 */
using System;
using System.Collections.Generic;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using BelvoTo.ContentSystem.Viewers;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.UI
{
    /// <summary>
    /// InfoPanel for displaying meta information about the content.
    /// The panel can show a title, description and multiple 
    /// urls that can be clicked to open a browser.
    /// </summary>
    public class ContentInfoPanelUI : MonoBehaviour, IContentUI
    {
        [SerializeField]
        private GameObject _infoPanel;
        [SerializeField]
        private RectTransform _backgroundPanel;
        [SerializeField]
        private TextMeshProUGUI _titleText;
        [SerializeField]
        private TextMeshProUGUI _descriptionText;
        [SerializeField]
        private TextMeshProUGUI _urlText;
        [SerializeField]
        private Button _urlButton;
        [SerializeField]
        private Button _okButton;

        private ViewerRoot _viewerRoot;
        private ContentEditMenu _contentEditMenu;
        private ContentSpaceManager _contentSpaceManager;

        /// <summary>
        /// Cached RectTransform of _infoPanel; it stays null until Setup runs, which keeps Update
        /// idle before then.
        /// </summary>
        private RectTransform panelrect;
        /// <summary>
        /// Also invoked if panel state set from outside
        /// </summary>
        public event Action<bool> UpdateInfoPanelActiveState;
        
        /// <summary>
        /// Check if info panel is currently active.
        /// </summary>
        public bool PanelActive { get; private set; }

        /// <summary>
        /// Filled inside the WaitForSingleton callback, so it may still be null right after Setup
        /// returns.
        /// </summary>
        private PlatformState _platformState;

        public void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer contentViewer)
        {
            panelrect = _infoPanel.GetComponent<RectTransform>();

            if (_platformState == null)
            {
                // The singleton is read only inside the callback; OnDestroy calls
                // ClearAllSubscriptions for this object.
                SynergyStateManager.WaitForSingleton<PlatformState>(this, () =>
                {
                    _platformState = SynergyStateManager.GetSingleton<PlatformState>(false);

                });
               
            }
            _viewerRoot = rootViewer as ViewerRoot;
            if (_viewerRoot != null)
            {
                // UIRoot is dereferenced without a check, so the ViewerRoot must have its UI root
                // set before this panel is set up.
                _contentEditMenu = _viewerRoot.UIRoot.GetComponentInChildren<ContentEditMenu>();
                _viewerRoot.OnShowInfoPanelClicked += ShowOrHideInfoPanel;
            }

            if (_contentSpaceManager == null)
            {
                _contentSpaceManager = MonoSingleton<ContentSpaceManager>.Instance;
            }

            // Only the first content setup's file is used; the ?. guards a null entry, but an
            // empty list still throws on the index.
            BackendFileInfo backendFileInfo = rootViewer.GetContentSetups()[0]?.File;
            if (backendFileInfo != null)
            {
                // With no URL, title or description there is nothing to show, so the menu's info
                // button is disabled and the texts are left as they are in the prefab.
                if (string.IsNullOrEmpty(backendFileInfo.MetaData.InfoUrl) &&
                    string.IsNullOrEmpty(backendFileInfo.MetaData.Title) &&
                    string.IsNullOrEmpty(backendFileInfo.MetaData.Description))
                {
                    if (_contentEditMenu != null)
                    {
                        _contentEditMenu.SetInfoPanelBtnInactiveForAllViewerTypes();
                    }
                }
                else
                {
                    // The setters hide the empty parts and AdjustTextMargins reads those active
                    // flags, so it must run last.
                    SetUrlText(backendFileInfo);
                    SetTitleText(backendFileInfo);
                    SetDescriptionText(backendFileInfo);
                    AdjustTextMargins();
                }
            }

            //Disable modellayer button for all viewer types
            if (_contentEditMenu != null)
            {
                // Runs whether or not any metadata exists.
                _contentEditMenu.SetModelLayerUiBtnInactiveForAllViewerTypes();
            }

            _okButton.onClick.AddListener(ShowOrHideInfoPanel);
            // The initial state is the viewer setup's saved InfoPanelState when present, otherwise
            // the current PanelActive, which is false on a fresh instance; passing true skips the
            // open/close analytics event.
            bool panelActive = PanelActive;
            if (_viewerRoot != null && _viewerRoot.ContentViewerSetup != null) panelActive = _viewerRoot.ContentViewerSetup.InfoPanelState;
            
            SetPanelStateLocal(panelActive, true);
        }

        /// <summary>
        /// Adjusts the anchor points of the text objects based on the visibility of some of them.
        /// </summary>
        private void AdjustTextMargins()
        {
            var vector4 = Vector4.one;
            // TMP margins are left, top, right, bottom; with only the title visible, its bottom
            // margin is set equal to its top margin.
            if (!_descriptionText.gameObject.activeSelf && !_urlText.gameObject.activeSelf)
            {
                vector4 = _titleText.margin;
                vector4.w = vector4.y;
                _titleText.margin = vector4;
            }
            else if (_titleText.gameObject.activeSelf && _descriptionText.gameObject.activeSelf &&
                     !_urlText.gameObject.activeSelf)
            {
                vector4 = _descriptionText.margin;
                vector4.w = 50;
                _descriptionText.margin = vector4;
            }
        }

        private void SetUrlText(BackendFileInfo backendFileInfo)
        {
            if (!string.IsNullOrEmpty(backendFileInfo.MetaData.InfoUrl))
            {
                _urlText.text = backendFileInfo.MetaData.InfoUrl;
                // Each call adds a listener; a click opens a browser for the shown URL, passing
                // this panel's transform, then toggles the panel, which closes it if it was open.
                _urlButton.onClick.AddListener(() =>
                { 
                    _contentSpaceManager.RequestWebBrowserFromInfoPanel(_urlText.text, transform);
                    ShowOrHideInfoPanel();
                    var analyticsEvent = new CustomAnalyticsEvent("ContentDescription",  new Dictionary<string, object>{{ "Action", "UrlClicked"} });
                });
            }
            else
            {
                _urlText.gameObject.SetActive(false);
            }
        }

        private void SetTitleText(BackendFileInfo backendFileInfo)
        {
            // Falls back to the original file name, so the title is always set whenever this runs.
            _titleText.text = string.IsNullOrEmpty(backendFileInfo.MetaData.Title)
                ? backendFileInfo.originalFileName
                : backendFileInfo.MetaData.Title;
        }

        private void SetDescriptionText(BackendFileInfo backendFileInfo)
        {
            if (!string.IsNullOrEmpty(backendFileInfo.MetaData.Description))
            {
                _descriptionText.text = backendFileInfo.MetaData.Description;
            }
            else
            {
                _descriptionText.gameObject.SetActive(false);
            }
        }

        private void ShowOrHideInfoPanel()
        {
            // Toggle first, then notify with the new state; SetPanelStateLocal on its own does not
            // raise the event.
            SetPanelStateLocal(!PanelActive);
            UpdateInfoPanelActiveState?.Invoke(PanelActive);
        }

        public void SetPanelStateLocal(bool state, bool calledFromSetup = false)
        {
            // An analytics event is created only for a real change made after setup; the change is
            // judged against the object's activeSelf, not against PanelActive.
            if (state != _infoPanel.activeSelf && !calledFromSetup)
            {
                string contentString = state ? "Opened" : "Closed";

                var analyticsEvent = new CustomAnalyticsEvent("ContentInfoPanelUi",  new Dictionary<string, object>{{ "Action", contentString} });
            }
            
            PanelActive = state;
            _infoPanel.SetActive(PanelActive); 
            
            if (PanelActive)
            {
                // Moving the panel to the last sibling makes uGUI draw the open panel above its
                // siblings.
                transform.SetAsLastSibling();
            }
        }
        
        private void OnDestroy()
        {
            SynergyStateManager.ClearAllSubscriptions(this);
        }
        
        void Update()
        {
            // Polled every frame: when the panel's size differs from the background's, the
            // background takes the panel's position and size, and a log line is written each time.
            if(panelrect != null && panelrect.sizeDelta != _backgroundPanel.sizeDelta)
            {
                Debug.Log("Updating background panel");
                UpdateBackgroundpanel();
            }
        }

        private void UpdateBackgroundpanel()
        {
            // Reads the same RectTransform that is cached in panelrect.
            RectTransform rectTransform = _infoPanel.GetComponent<RectTransform>();
            _backgroundPanel.transform.position = rectTransform.position;
            _backgroundPanel.sizeDelta = rectTransform.sizeDelta;
        }
    }
}
