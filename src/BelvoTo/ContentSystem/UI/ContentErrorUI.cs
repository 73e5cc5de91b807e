/*
 * Shows an error panel over a content viewer when its media fails to load, and offers to retry or
 * remove it. Setup hooks ShowFileError to the viewer root's load-error event and wires the
 * buttons. ShowFileError hides the viewer's first child and its UI backplate, then sets the icon,
 * the texts and which buttons show from the error type. Retry hides the panel and shows a loading
 * window for a fixed delay. It then restores what ShowFileError hid and asks the viewer root to
 * initialize again.
 */
using BelvoTo.ContentSystem.Viewers;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BelvoTo.InternalBackend;
using BelvoTo.ContentSystem.PermissionSystem;

namespace BelvoTo.ContentSystem.UI
{
    /// <summary>
    /// Content UI implementation of <see cref="IContentUI"/> for error messages/feedback
    /// </summary>
    public class ContentErrorUI : MonoBehaviour, IContentUI
    {
        /// <summary>
        /// Scene references assigned in the inspector; none of them is null-checked before use, so
        /// each must be set on the prefab.
        /// </summary>
        [Header("References")]
        [SerializeField]
        private GameObject _errorPanelRoot;

        [SerializeField]
        private Image _imgIcon;

        [SerializeField]
        private TextMeshProUGUI _header;

        [SerializeField]
        private TextMeshProUGUI _body;

        [SerializeField]
        private Button _refreshButton;

        [SerializeField]
        private Button _deleteContentButton;

        [SerializeField]
        private GameObject _manageContentButton;

        [SerializeField]
        private GameObject _loadingWindow;

        [Header("Icons")]
        [SerializeField]
        private Sprite _warningIcon;

        [SerializeField]
        private Sprite _deletedIcon;

        private SynergyHttpError _error;
        private IContentViewer _iContentViewer;
        private ViewerRoot _viewerRoot;
        private GameObject _viewerRootObject;
        /// <summary>
        /// Backplate found under the viewer's UI root during ShowFileError; it stays null if none
        /// was found, and then a retry has no backplate to re-enable.
        /// </summary>
        private GameObject _uiBackplate;
        /// <summary>
        /// Seconds the loading window stays up before re-initializing, counted in scaled game time
        /// because the routine uses WaitForSeconds.
        /// </summary>
        private const float RetryLoadDelay = 2f;

        public void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer viewer)
        {
            _iContentViewer = rootViewer;
            // The cast result is dereferenced on the next line, so rootViewer must be a
            // ViewerRoot.
            _viewerRoot = rootViewer as ViewerRoot;
            _viewerRoot.OnMediaLoadError += ShowFileError;
            // The viewer root's first child is the object hidden on error and shown again on
            // retry.
            _viewerRootObject = _viewerRoot.transform.GetChild(0).gameObject;

            _loadingWindow.SetActive(false);
            _errorPanelRoot.SetActive(false);

            // Listeners are added, not replaced, so each further Setup call adds one more run of
            // retry and delete per click.
            _refreshButton.onClick.AddListener(RetryLoad);
            _deleteContentButton.onClick.AddListener(DestroyViewer);
        }

        public void ShowFileError(ContentSetup contentSetup, SynergyHttpError error, FileLoadError errorType)
        {
            _error = error;
            _loadingWindow.SetActive(false);
            _errorPanelRoot.SetActive(true);
            
            // Hide the content and the backplate so only the error panel shows; the references are
            // kept for RetryLoadRoutine to restore.
            if (_viewerRootObject != null)
            {
                _viewerRootObject.SetActive(false);
            }
            
            if (_viewerRoot != null && _viewerRoot.UIRoot != null)
            {
                var uiBackplate = _viewerRoot.UIRoot.GetComponentInChildren<ViewerUIBackplate>();
                if (uiBackplate != null)
                {
                    _uiBackplate = uiBackplate.gameObject;
                    _uiBackplate.gameObject.SetActive(false);
                }
            }

        // Each case picks the icon, the wording and the actions offered: a missing or oversized
        // file can only be deleted, while memory and generic errors offer a refresh.
        switch (errorType)
        {
            case FileLoadError.FileMissing:
                _imgIcon.sprite = _deletedIcon;
                _header.text = "File missing";
                _body.text = "We couldn't load the file. It  may have been deleted or moved."; 
                _deleteContentButton.gameObject.SetActive(true);
                _manageContentButton.gameObject.SetActive(false);
                _refreshButton.gameObject.SetActive(false);
                break;
            case FileLoadError.OutOfBounds:
                _imgIcon.sprite = _warningIcon;
                _header.text = "Model size is too big";
                _body.text = "The model you are trying to spawn is too big for the current room. Try another model or another room.";
                _deleteContentButton.gameObject.SetActive(true);
                _manageContentButton.gameObject.SetActive(false);
                _refreshButton.gameObject.SetActive(false);
                break;
            case FileLoadError.NotEnoughMemory:
                _imgIcon.sprite = _warningIcon;
                _header.text = "Out of active memory";
                _body.text = "Your device is starting to feel the weight of all the work you're doing. Consider removing some content or closing some apps and try loading your content again";
                _deleteContentButton.gameObject.SetActive(false);
                _manageContentButton.gameObject.SetActive(true);
                _refreshButton.gameObject.SetActive(true);
                break;
            // Only the refresh button is switched on here, so the delete and manage buttons keep
            // whatever visibility they already had.
            case FileLoadError.LoadingTimeout:
                _imgIcon.sprite = _warningIcon;
                _header.text = "Loading timed out";
                _body.text = "There was an issue loading this piece of content. You can retry loading it or simply carry on in your session without it.";
                _refreshButton.gameObject.SetActive(true);
                break;
            case FileLoadError.Other:
            default:
                _imgIcon.sprite = _warningIcon;
                _header.text = "Something went wrong";
                _body.text = "We encountered an error while loading the content. Please try again later, or contact our support team if the issue persists. Thank you for your understanding.";
                _deleteContentButton.gameObject.SetActive(false);
                _manageContentButton.gameObject.SetActive(false);
                _refreshButton.gameObject.SetActive(true);
                break;
        }

        // Panel height is the wrapped body text's preferred height plus a fixed 200 units, e.g. a
        // text height of 180 gives a panel 380 tall; the width is kept.
        float textHeight = _body.preferredHeight + 200;

        // Update size
        var rectTransform = _errorPanelRoot.GetComponent<RectTransform>();
        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, textHeight);
        }

        private void RetryLoad()
        {
            StartCoroutine(RetryLoadRoutine(RetryLoadDelay));
        }

        /// <summary>
        /// Destroys the viewer and everything that comes with it.
        /// </summary>
        private void DestroyViewer()
        {
            _iContentViewer.DestroyViewer(false);
        }

        private IEnumerator RetryLoadRoutine(float delay)
        {
            // Swap the error panel for the loading window while waiting.
            _errorPanelRoot.SetActive(false);
            _loadingWindow.SetActive(true);

            yield return new WaitForSeconds(delay);

            _loadingWindow.SetActive(false);

            if (_viewerRootObject != null)
            {
                _viewerRootObject.SetActive(true);
            }
            
            if (_uiBackplate != null)
            {
                _uiBackplate.SetActive(true);
            }
            // Content visibility is restored before re-initializing; if the viewer root raises
            // OnMediaLoadError again, ShowFileError reopens the panel.
            _viewerRoot.RetryInitialize();
        }
    }
}
