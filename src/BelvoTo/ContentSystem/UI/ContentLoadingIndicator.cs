/*
 * Shows a loading indicator with the content's name and type icon while a ViewerRoot loads media.
 * Setup hides the indicator, fills the name and icon, and subscribes to the loading-started,
 * loaded and error events. Loading-started shows the indicator, the other two hide it, and
 * OnDestroy removes the subscriptions.
 */
using BelvoTo.ContentSystem.Viewers;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.UI
{
    /// <summary>
    /// UI for displaying a generic loading indicator and to show information about the content.
    /// </summary>
    public class ContentLoadingIndicator : MonoBehaviour, IContentUI
    {
        [SerializeField]
        private GameObject _loadingIndicator;

        [SerializeField]
        private Image _iconType;

        [SerializeField]
        private TextMeshProUGUI _txtName;

        private ViewerRoot _viewerRoot;

        /// <summary>
        /// Refer to <see cref="IContentUI.Setup()"/>
        /// </summary>
        public void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer contentViewer)
        {
            _loadingIndicator.SetActive(false);
            _viewerRoot = rootViewer as ViewerRoot;
            // Without a ViewerRoot nothing is subscribed, and the indicator stays hidden.
            if (_viewerRoot == null)
            {
                Debug.LogWarning("Viewer " + rootViewer.GetType().Name + " is not of expected type 'ViewerRoot'");
                return;
            }

            // The name comes from the first content setup; First throws if that list is empty.
            _txtName.text = rootViewer.GetContentViewerSetup().ContentSetups.First().GetDisplayTitle();
            _iconType.sprite = MonoSingleton<IconLibrary>.Instance.GetContentTypeIcon(rootViewer.GetContentType());

            _viewerRoot.OnMediaContentLoadingStarted += OnMediaContentLoadingStarted;
            _viewerRoot.OnMediaContentLoaded += OnMediaContentLoaded;
            _viewerRoot.OnMediaLoadError += OnMediaLoadError;
        }

        private void OnDestroy()
        {
            // _viewerRoot is null when Setup returned early or never ran, and then there is
            // nothing to unsubscribe.
            if (_viewerRoot == null)
                return;

            _viewerRoot.OnMediaContentLoadingStarted -= OnMediaContentLoadingStarted;
            _viewerRoot.OnMediaContentLoaded -= OnMediaContentLoaded;
            _viewerRoot.OnMediaLoadError -= OnMediaLoadError;
        }

        /// <summary>
        /// <see cref="ViewerRoot.OnMediaContentLoadingStarted"/>
        /// </summary>
        private void OnMediaContentLoadingStarted()
        {
            _loadingIndicator.SetActive(true);
        }

        /// <summary>
        /// Both an error and a successful load end loading, so either one hides the indicator;
        /// ContentErrorUI subscribes to the same error event to show the message.
        /// </summary>
        private void OnMediaLoadError(ContentSetup arg1, SynergyHttpError arg2, FileLoadError errorType)
        {
            _loadingIndicator.SetActive(false);
        }

        private void OnMediaContentLoaded(ContentType obj)
        {
            _loadingIndicator.SetActive(false);
        }
    }
}
