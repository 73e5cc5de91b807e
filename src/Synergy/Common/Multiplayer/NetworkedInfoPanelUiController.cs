using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;

namespace Synergy.Common.Multiplayer
{
    /// <summary>
    /// Keeps the host's info panel open or closed state the same on every client of the session,
    /// keyed by this viewer root.
    /// </summary>
    [RequireComponent(typeof(ViewerRoot))]
    public class NetworkedInfoPanelUiController : MonoBehaviour
    {
        private MultiplayerManager _multiplayerManager;
        private MultiplayerStateManager _multiplayerStateManager;
        private ViewerRoot _root;
        private ContentInfoPanelUI _infoPanel;

        private void Awake()
        {
            // Get MultiplayerStateManager Instance. Will have no effect in single user sessions
            _multiplayerStateManager = MultiplayerStateManager.Instance;
            _multiplayerManager = MultiplayerStateManager.MultiplayerManager;

            // Pre-Cache our viewer root and Subscribe to the MediaContentLoaded event
            _root = GetComponent<ViewerRoot>();
            _root.OnMediaContentLoaded += OnMediaContentLoaded;
        }

        // Will only be called when our root is loaded or reloaded
        private void OnMediaContentLoaded(ContentType obj)
        {
            // The panel is looked up only once, so a reload does not subscribe the same handler a
            // second time.
            if (_infoPanel == null)
            {
                GetInfoPanelInstance();
            }

            // Only clients ask for the host's state, since the host's state is the one that
            // counts.
            if (!_multiplayerManager.IsHost())
            {
                GetHostState();
            }
        }

        /// <summary>
        /// Stops at the first ContentInfoPanelUI found, and only that one is subscribed. If none
        /// exists, _infoPanel stays null and the remaining methods do nothing.
        /// </summary>
        private void GetInfoPanelInstance()
        {
            // search through viewer list and find the info panel
            foreach (IContentUI contentUI in _root.UIObjects)
            {
                // Try convert to ContentInfoPanelUI and subscribe on valid conversion
                _infoPanel = contentUI as ContentInfoPanelUI;

                if (_infoPanel != null)
                {
                    _infoPanel.UpdateInfoPanelActiveState += OnUpdateInfoPanelActiveState;

                    // The task is done, return out of the function
                    return;
                }
            }
        }

        private void GetHostState()
        {
            _multiplayerStateManager?.GetInfoPanelStateFromHost(_root);
        }

        // State is only broadcast from the host, otherwise clients recursively update each other's infoPanels
        // The client is polling the host here, to make sure their infoPanel state is synced
        public void OnRequestInfoPanelState()
        {
            // No private _infoPanel, retry prevention
            if (_infoPanel == null)
                return;

            // Send Object ID and infoPanel state
            _multiplayerStateManager?.UpdateInfoPanelState(_root, _infoPanel.PanelActive);
        }

        /// <summary>
        /// Any local toggle is sent out, whether it happens on the host or on a client.
        /// </summary>
        private void OnUpdateInfoPanelActiveState(bool updatedState)
        {
            // Send Object ID and infoPanel state
            _multiplayerStateManager?.UpdateInfoPanelState(_root, updatedState);
        }

        /// <summary>
        /// Applies a state received from the network. The second argument is false, presumably so
        /// the change is not raised again as a local update and sent back out.
        /// </summary>
        public void SetInfoPanelActiveState(bool state)
        {
            if (_infoPanel == null)
                return;

            _infoPanel.SetPanelStateLocal(state, false);
        }
    }
}
