/*
 * Syncs the current page of a PdfViewer between session members; zoom and position values are sent
 * but never applied. On Document load the host points the viewer's RequestNewState at
 * BroadcastNewState, so each page request is applied locally and sent as AllChanged with the page,
 * a zero position and scale 1. A client instead asks the host for its state, and installs the same
 * hook only after the first page arrives through SetPdfViewerState. OnRequestPDFViewerState
 * answers such requests with the current page.
 */
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;

namespace Synergy.Common.Multiplayer
{
    [RequireComponent(typeof(ViewerRoot))]
    public class NetworkedPDFViewerController : MonoBehaviour
    {
        public enum PDFViewerAction
        {
            ZoomChanged = 0,
            PositionChanged = 1,
            AllChanged = 2
        }

        private MultiplayerManager _multiplayerManager;
        private MultiplayerStateManager _multiplayerStateManager;
        private ViewerRoot _root;
        private PdfViewer _pdfViewer;
        /// <summary>
        /// True once RequestNewState is routed to BroadcastNewState; it is cleared on disable, so a
        /// client reinstalls the hook when the next page arrives.
        /// </summary>
        private bool _isInitialized;
        private bool _hasSetupCallbacks;

        private void Awake()
        {
            // Get MultiplayerStateManager Instance. Will have no effect in single user sessions
            _multiplayerStateManager = MultiplayerStateManager.Instance;
            _multiplayerManager = MultiplayerStateManager.MultiplayerManager;

            // Get the viewer root and Subscribe to the MediaContentLoaded event
            _root = GetComponent<ViewerRoot>();
            _root.OnMediaContentLoaded += OnMediaContentLoaded;
        }

        private void OnMediaContentLoaded(ContentType obj)
        {
            // Only tracking PDF Content
            if (obj != ContentType.Document)
            {
                return;
            }

            _pdfViewer = _root.Viewer as PdfViewer;

            if (_pdfViewer == null)
            {
                // Logged rather than thrown, so the load event handler returns normally and the
                // controller stays uninitialized.
                Debug.LogException(new System.Exception("NetworkedPDFViewer can not find PdfViewer on " + gameObject.name));
                return;
            }

            Initialize();
        }

        private void OnEnable()
        {
            if (_hasSetupCallbacks || _pdfViewer == null)
            {
                return;
            }

            _hasSetupCallbacks = true;
        }

        private void OnDisable()
        {
            _isInitialized = false;

            if (!_hasSetupCallbacks || _pdfViewer == null)
            {
                return;
            }

            _hasSetupCallbacks = false;
        }

        /// <summary>
        /// For PositionChanged and AllChanged, newValues[0] must hold a boxed int page, or the
        /// unboxing cast throws; for example, AllChanged with 3 applies page 3. ZoomChanged is
        /// accepted and ignored.
        /// </summary>
        public void SetPdfViewerState(PDFViewerAction action, params object[] newValues)
        {
            switch (action)
            {
                case PDFViewerAction.PositionChanged:
                    SetNewPdfViewerPosition((int) newValues[0]);
                    break;

                case PDFViewerAction.AllChanged:
                    SetNewPdfViewerPosition((int) newValues[0]);
                    break;

                case PDFViewerAction.ZoomChanged:
                    break;

                default:
                    Debug.LogWarning("Unknown PDFViewer action: " + action);
                    break;
            }
        }

        private void Initialize()
        {
            // Rebind after reload
            OnEnable();

            // Host controls state. Broadcast any state changes to the Object ID
            if (_multiplayerManager.IsHost())
            {
                _pdfViewer.RequestNewState = BroadcastNewState;
                _isInitialized = true;
            }
            else
            {
                // A client stays uninitialized until the host's reply reaches
                // SetNewPdfViewerPosition, so its own page requests are not routed to broadcast
                // before it has the host's page.
                _isInitialized = false;
                GetHostState();
            }
        }

        private void BroadcastNewState(int newPage)
        {
            _pdfViewer.ApplyNewState(newPage);

            float scale = 1f;

            //send values to multiplayerStateManager to be serialized
            _multiplayerStateManager.UpdatePDFViewerState(_root, PDFViewerAction.AllChanged, newPage, Vector2.zero, scale);
        }

        private void GetHostState()
        {
            if (_multiplayerStateManager != null)
            {
                _multiplayerStateManager.GetPDFViewerStateFromHost(_root);
            }
        }

        public void OnRequestPDFViewerState()
        {
            // With no viewer loaded, the reply still goes out, carrying page 0 and scale 1.
            int currentPage = 0;
            float currentScale = 1.0f;

            if (_pdfViewer != null)
            {
                currentPage = _pdfViewer.CurrentPage;
            }

            if (_multiplayerStateManager != null)
            {
                _multiplayerStateManager.UpdatePDFViewerState(_root, PDFViewerAction.AllChanged, currentPage, Vector2.zero, currentScale);
            }
        }

        private void SetNewPdfViewerPosition(int newPage)
        {
            if (_pdfViewer == null)
                return;

            _pdfViewer.ApplyNewState(newPage);

            // only if uninitialized (happens for clients)
            if (!_isInitialized)
            {
                // This runs on the first incoming page on a client; from then on this client's own
                // page changes are sent to the session as well.
                _pdfViewer.RequestNewState = BroadcastNewState;
                _isInitialized = true;
            }
        }
    }
}
