/*
 * Synchronizes a video viewer's playback state between players. Awake waits for the PlatformState
 * singleton before subscribing to media loads. On load it resolves the VideoViewer, its
 * AbstractVideoController and the first ContentVideoControlUI, and subscribes
 * OnRequestVideoViewerState to the broadcast events of all three. Any local change then sends the
 * full state to the state manager as JSON bytes. A client that is not the host also asks the host
 * for state, and SetVideoPlayerState applies bytes received from the state manager with a Remote
 * broadcast flag.
 */
using System;
using Photon.Pun;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.UnityUtil;
using Newtonsoft.Json;
using Photon.Realtime;
using BelvoTo.Multiplayer;

namespace Synergy.Common.Multiplayer
{
    [RequireComponent(typeof(ViewerRoot))]
    public class NetworkedVideoPlayerController : MonoBehaviour
    {
        private MultiplayerManager _multiplayerManager;
        private MultiplayerStateManager _multiplayerStateManager;
        private ViewerRoot _root;
        private VideoViewer _videoViewer;
        private AbstractVideoController _videoController;
        private ContentVideoControlUI _videoUi;
        private Synergy.SynergyAppState.PlatformState _platformState;
        private bool _hasSetupCallbacks;

        private async void Awake()
        {
            // The media-load subscription below runs only after this await completes, so content
            // loaded before then does not reach this component.
            _platformState = await SynergyStateManager.GetSingletonAsync<Synergy.SynergyAppState.PlatformState>(this);
            _root = GetComponent<ViewerRoot>();
            _root.OnMediaContentLoaded += OnMediaContentLoaded;
        }

        private void OnMediaContentLoaded(ContentType type)
        {
            // If any reference is missing, no callbacks are subscribed and no host request is
            // made.
            if (!InitializeReferences())
                return;
            // Called directly because Unity may already have run OnEnable before these references
            // existed, and it returned early then.
            OnEnable();
            if (!_multiplayerManager.IsHost())
                GetHostState();
        }

        private bool InitializeReferences()
        {
            _videoViewer = ((CommonViewerRoot)_root).Viewer as VideoViewer;
            if (_videoViewer == null)
            {
                // A root holding a non-video viewer disables this component. The resulting
                // OnDisable returns at once because _videoViewer is null.
                enabled = false;
                return false;
            }
            _multiplayerStateManager = MultiplayerStateManager.Instance;
            _multiplayerManager = MultiplayerStateManager.MultiplayerManager;
            _videoController = _videoViewer.GetComponent<AbstractVideoController>();
            if (_videoController == null)
            {
                return false;
            }
            // The first ContentVideoControlUI among the root's UI objects is used.
            foreach (var uiObject in _root.UIObjects)
            {
                _videoUi = uiObject as ContentVideoControlUI;
                if (_videoUi != null)
                    break;
            }
            if (_videoUi == null)
            {
                return false;
            }
            return true;
        }

        private void OnEnable()
        {
            // _hasSetupCallbacks stops double subscription when both OnMediaContentLoaded and
            // Unity call this method.
            if (_videoViewer == null || _hasSetupCallbacks)
                return;
            if (_videoUi == null)
            {
                return;
            }
            _videoViewer.OnBroadcastUpdate += OnRequestVideoViewerState;
            _videoController.OnBroadcastUpdate += OnRequestVideoViewerState;
            _videoUi.OnBroadcastUpdate += OnRequestVideoViewerState;

            _hasSetupCallbacks = true;
        }

        private void OnDisable()
        {
            if (_videoViewer == null)
                return;
            // The implicit bool of a Unity object also treats a destroyed UI component as missing.
            if (!_videoUi)
            {
                return;
            }
            _videoViewer.OnBroadcastUpdate -= OnRequestVideoViewerState;
            _videoController.OnBroadcastUpdate -= OnRequestVideoViewerState;
            _videoUi.OnBroadcastUpdate -= OnRequestVideoViewerState;
            _hasSetupCallbacks = false;
        }
        
        private static byte[] VideoViewerSetupToByteArray(VideoViewerSetup videoViewerSetup)
        {
            // With no child setups, the setup is serialized as it is. Otherwise the child list is
            // cleared on a copy before serializing, so the sent JSON carries no child setups.
            if (videoViewerSetup.ChildViewerSetups.IsNullOrEmpty())
            {
                return JsonHelper.ToJsonBytes(videoViewerSetup);
            }
            
            // clone object return as byte array
            ContentViewerSetup cv = ContentViewerSetup.GetCopy(videoViewerSetup);
            cv.ChildViewerSetups.Clear();
            return JsonHelper.ToJsonBytes(cv);
        }
        
        private static VideoViewerSetup VideoViewerSetupFromByteArray(byte[] videoViewerSetup)
        {
            return JsonHelper.FromJsonBytes<VideoViewerSetup>(videoViewerSetup);
        }
        

        // ----------------------------------------------------------------------------
        // LOCAL CHANGED state functions
        // ----------------------------------------------------------------------------

        // SET from multiplayerStateManager
        public void SetVideoPlayerState(byte[] videoViewerState)
        {
            // The viewer is resolved here as well, so remote state can be applied even if it
            // arrives before OnMediaContentLoaded has set the field.
            if (_videoViewer == null)
            {
                _videoViewer = ((CommonViewerRoot)_root).Viewer as VideoViewer;
                if (_videoViewer == null)
                {
                    return;
                }
            }
            VideoViewerSetup vvs = VideoViewerSetupFromByteArray(videoViewerState);
            // use remote control flag to prevent conflicting info being send out from local changed state functions
            _videoViewer.ApplyVideoViewerStatesAsync(vvs, true, VideoViewer.BroadcastFlags.Remote);// broadcast Remote only to prevent feedback loop
        }

        // ----------------------------------------------------------------------------
        // Initial Setup functions
        // ----------------------------------------------------------------------------
        
        private void GetHostState()
        {
            if (_multiplayerStateManager == null)
            {
                return;
            }
            _multiplayerStateManager.GetVideoViewerStateFromHost( _root);
        }
        
        // REQUEST from callback
        public async void OnRequestVideoViewerState()
        {
            // Each missing dependency makes the request return without sending. _platformState
            // stays null until the await in Awake finishes.
            if (_platformState == null)
            {
                return;
            }
            if (_videoViewer == null)
            {
                return;
            }
            if (_multiplayerStateManager == null)
            {
                return;
            }
            
            // The Local and ChildStates flags are combined bitwise to select what is read before
            // serializing.
            byte[] vvs = VideoViewerSetupToByteArray(await _videoViewer.GetVideoViewerStatesAsync( VideoViewer.BroadcastFlags.Local| VideoViewer.BroadcastFlags.ChildStates));
            _multiplayerStateManager.UpdateVideoState(_root, vvs); 
        }
    }
}
