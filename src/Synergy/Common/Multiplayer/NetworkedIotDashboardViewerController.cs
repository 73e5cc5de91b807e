/*
 * Keeps an IoT dashboard viewer's layout in step across a session. Once IotDashboard content loads
 * under the parent ViewerRoot, each layout update turns the dashboard into JSON and sends it,
 * tagged with the root's unique id, through MultiplayerStateManager. OnIotDashboardUpdated applies
 * payloads that arrive from other members.
 */
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;

namespace Synergy.Common.Multiplayer
{
    public class NetworkedIotDashboardViewerController : MonoBehaviour
    {
        private ViewerRoot _viewerRoot;
        private IotDashboardViewer _iotDashboardViewer;
        private MultiplayerStateManager _multiplayerStateManager;

        private void Awake()
        {
            _multiplayerStateManager = MultiplayerStateManager.Instance;

            _viewerRoot = GetComponentInParent<ViewerRoot>();
            _viewerRoot.OnMediaContentLoaded += OnMediaContentLoaded;
        }

        private void OnMediaContentLoaded(ContentType contentType)
        {
            if (contentType != ContentType.IotDashboard)
                return;

            _iotDashboardViewer = _viewerRoot.Viewer as IotDashboardViewer;

            // Remove first then add, to prevent multiple additions
            _iotDashboardViewer.OnLayoutUpdated -= SendDashboardSetup;
            _iotDashboardViewer.OnLayoutUpdated += SendDashboardSetup;
        }

        private void OnDestroy()
        {
            // Guarded because the viewer is only set once IotDashboard content has loaded.
            if(_iotDashboardViewer != null)
                _iotDashboardViewer.OnLayoutUpdated -= SendDashboardSetup;
        }

        private void SendDashboardSetup()
        {
            _multiplayerStateManager.SendIotDashboardUpdateMessage(ContentViewerUniqueIdManager.GetUniqueId(_viewerRoot.gameObject), _iotDashboardViewer.ToJson());
        }

        /// <summary>
        /// Does nothing before an IotDashboard has loaded, because the viewer field is still null
        /// until then.
        /// </summary>
        public void OnIotDashboardUpdated(string payload)
        {
            _iotDashboardViewer?.SetupDashboard(payload);
        }
    }
}
