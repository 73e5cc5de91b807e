/*
 * Tracks which shared web browser in a multiplayer session is active and who controls it, and
 * streams that browser's rendered pixels to the other players. Browser viewers register into a
 * static map keyed by unique id, and requests for control go out through MultiplayerStateManager.
 * The matching update event sets the active id and user and gives every registered viewer a role;
 * on the owning client it also starts a capture coroutine and a memory watcher. The capture loop
 * blits the web view texture into a render texture, reads it back in four strips into one byte
 * buffer, and hands that buffer to the IBrowserStreamingEngine. SetupStreamingEngineConnection
 * joins the streaming channel as active or viewer, or leaves it, whenever membership or the active
 * browser changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Common.CVI;
using Photon.Pun;
using Synergy.Modules.PopupSystem;
using Synergy.SynergyAppState.Avatars;
using Synergy.StateManager;
using BelvoTo.Utilities;
using UnityEngine;
using UnityEngine.Networking;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Multiplayer;
using BelvoTo.Common.Multiplayer;
using Vuplex.WebView;

namespace Synergy.Common.Multiplayer
{
    /// <summary>
    /// Needs an IBrowserStreamingEngine component on the same GameObject, because Init fetches it
    /// with GetComponent and every streaming call goes through it.
    /// </summary>
    public class InternetBrowserManager : MonoBehaviour
    {
        #region Debug

        [Header("Debug")]
        [Space(10)]
        [SerializeField]
        private Texture2D _debugTex;

        #region General Info - Only for visualization

        [Header("General Info - Only for visualization")]
        [SerializeField]
        private string _currentChannelName = "";

        [SerializeField]
        private string _streamingEngineRole = "";

        #endregion

        #endregion

        #region Init

        private IBrowserStreamingEngine _streamingEngine;
        private IMatchMaker _matchMaker;
        private MultiplayerManager _multiplayerManager;
        private MultiplayerStateManager _multiplayerStateManager;
        private AvatarSettings _playerPreferences;
        private PopupManager _popupManager;

        /// <summary>
        /// Web view of the active browser, set by GetStreamingInstance and read by the capture
        /// code; it can still hold a viewer whose web view is not ready yet.
        /// </summary>
        private BaseWebViewPrefab _streamingInstance;
        /// <summary>
        /// Handle of the running BuildPixelBuffer loop; StreamPixelBufferCoroutine checks it for
        /// null, so stopping and nulling it also halts any streaming step still queued.
        /// </summary>
        private Coroutine _browserStreamCoroutine;
        private Coroutine _activeBrowserMemoryWatcherCoroutine;

        private RenderTexture _streamingTexture;
        private Material _materialForBlitting;
        /// <summary>
        /// -1 together with an empty _activeBrowserId means no browser is active;
        /// ResetActiveBrowserInfo restores both, and most checks below test this pair.
        /// </summary>
        private int _activeUser = -1;
        private string _activeBrowserId = "";

        /// <summary>
        /// Static, so every manager instance shares one registry and it outlives any single
        /// instance; Add throws on a duplicate id, and OnLeftSession empties it.
        /// </summary>
        private static Dictionary<string, WebBrowserViewer> _browsersById = new Dictionary<string, WebBrowserViewer>();
        /// <summary>
        /// Headroom passed to MemoryManager.CanUseSafely once per second by
        /// ActiveBrowserMemoryWatcher.
        /// </summary>
        private const long _requiredMemoryOverheadInMb = 10;

        /// <summary>
        /// BGRA32 frame of the cropped render texture, 4 bytes per pixel, rebuilt strip by strip on
        /// every capture cycle.
        /// </summary>
        private byte[] _pixelBuffer;

        /// <summary>
        /// Becomes true after the first low-memory hit restarts the browser; a second hit while
        /// true terminates it and sets the flag back to false.
        /// </summary>
        private bool _memoryLimitReachedOnce;

        #endregion

        #region Popups

        /// <summary>
        /// Request popup currently shown; any previous one is closed before a new one opens, and
        /// each button clears this field.
        /// </summary>
        private SynergyPopup _requestActivePopup;

        #endregion


        private async void Start()
        {
            // Init must run first, because SubscribeToEvents does nothing unless initialization
            // succeeded.
            Init();
            SubscribeToEvents();
        }

        private void OnDestroy()
        {
            UnsubscribeFromEvents();
            SynergyStateManager.ClearAllSubscriptions(this);
            _streamingEngine.DestroyStreamingEngine();
        }

        private bool _initialized;

        private void Init()
        {
            // Idempotent: once fully initialized, later calls return at once, but a failed attempt
            // can be retried.
            if (_initialized) return;

            this._streamingEngine = this.GetComponent<IBrowserStreamingEngine>();

            var initialized = this._streamingEngine.InitializeStreamingEngine();
            this._multiplayerStateManager = MultiplayerStateManager.Instance;
            this._multiplayerManager = MultiplayerStateManager.MultiplayerManager;
            this._matchMaker = BelvoTo.Multiplayer.MatchMakerReference.Implementation;
            this._popupManager = FindObjectOfType<PopupManager>();

            // Succeeds only when the engine reports success and all four dependencies were found;
            // otherwise no events are hooked and SetupStreamingEngineConnection does nothing.
            _initialized = initialized
                           && this._multiplayerManager != null
                           && this._multiplayerStateManager != null
                           && this._matchMaker != null
                           && this._popupManager != null;
            
            Debug.Log($"InternetBrowserManager initialized state: {_initialized}");
        }

        private void SubscribeToEvents()
        {
            // Skipped when not initialized, the same guard UnsubscribeFromEvents uses, so the two
            // always stay symmetric.
            if(!_initialized) return;
            
            this._multiplayerManager.JoinedSession += OnJoinedSession;
            this._multiplayerManager.LeftSession += OnLeftSession;
            this._multiplayerManager.UserLeftSession += OnUserLeftSession;
            this._multiplayerManager.UserJoinedSession += OnUserJoinedSession;
            this._multiplayerManager.Connected += OnConnectedToLobby;

            this._multiplayerStateManager.RequestActiveBrowserRoleEvent += OnRequestActiveBrowserRoleEvent;
            this._multiplayerStateManager.RequestGetActiveBrowserStateEvent += OnRequestGetActiveBrowserStateEvent;
            this._multiplayerStateManager.UpdateActiveBrowserEvent += OnUpdateActiveBrowserEvent;
            this._multiplayerStateManager.SynchronizeBrowserDataEvent += OnSynchronizeBrowserDataEvent;
            this._multiplayerStateManager.SetActiveBrowserIdleEvent += OnSetActiveBrowserIdleEvent;

            this._streamingEngine.ChangedStreamingEngineChannelName += OnChangedStreamingEngineChannelName;
            this._streamingEngine.ChangedStreamingEngineRole += OnChangedStreamingEngineRole;
        }

        private void OnConnectedToLobby()
        {
        }

        private void UnsubscribeFromEvents()
        {
            if(!_initialized) return;
            
            this._multiplayerManager.JoinedSession -= OnJoinedSession;
            this._multiplayerManager.LeftSession -= OnLeftSession;
            this._multiplayerManager.UserLeftSession -= OnUserLeftSession;
            this._multiplayerManager.UserJoinedSession -= OnUserJoinedSession;
            this._multiplayerManager.Connected -= OnConnectedToLobby;

            this._multiplayerStateManager.RequestActiveBrowserRoleEvent -= OnRequestActiveBrowserRoleEvent;
            this._multiplayerStateManager.RequestGetActiveBrowserStateEvent -= OnRequestGetActiveBrowserStateEvent;
            this._multiplayerStateManager.UpdateActiveBrowserEvent -= OnUpdateActiveBrowserEvent;
            this._multiplayerStateManager.SynchronizeBrowserDataEvent -= OnSynchronizeBrowserDataEvent;
            this._multiplayerStateManager.SetActiveBrowserIdleEvent -= OnSetActiveBrowserIdleEvent;

            this._streamingEngine.ChangedStreamingEngineChannelName -= OnChangedStreamingEngineChannelName;
            this._streamingEngine.ChangedStreamingEngineRole -= OnChangedStreamingEngineRole;
        }

        private void OnChangedStreamingEngineChannelName(string channelName)
        {
            _currentChannelName = channelName;
        }

        private void OnChangedStreamingEngineRole(string role)
        {
            _streamingEngineRole = role;
        }

        public string GetActiveChannelName()
        {
            return _streamingEngine.GetChannelName();
        }

        #region Streaming
        
        /// <summary>
        /// Waits frame by frame until the active browser's web view has a texture, then sizes every
        /// buffer once from the render texture. Example: a 1921x1081 texture crops to 1920x1072,
        /// giving 1920x268 strips, a 2,058,240-byte strip buffer and an 8,232,960-byte frame.
        /// Because the cropped height is a multiple of 16, four strips always tile it exactly. Each
        /// cycle waits for the end of the frame, reads one strip per frame, then invokes the
        /// callback, so a full capture spans several frames and never ends on its own.
        /// </summary>
        private IEnumerator BuildPixelBuffer(Action onBuildBufferSuccess, bool debug = true)
        {
            bool streamingInstanceReady = false;
            while(!streamingInstanceReady)
            {
                streamingInstanceReady = GetStreamingInstance();
                yield return null;
            }
            
            CopyBrowserTexToRenderTex();
            
            int totalSections = 4;

            int texWidth = (_streamingTexture.width & ~15);
            int texHeight = (_streamingTexture.height & ~15);
            
            Texture2D helperTex = new Texture2D(texWidth, texHeight / totalSections, TextureFormat.BGRA32, false);

            _pixelBuffer = new byte[texWidth * texHeight * 4];

            byte[] miniBuffer = new byte[_pixelBuffer.Length / totalSections];

            while (true)
            {
                // Refetches the web view when the active id now maps to a different registered
                // viewer.
                if (_browsersById.ContainsKey(_activeBrowserId) && _streamingInstance != _browsersById[_activeBrowserId])
                {
                    GetStreamingInstance();
                }
                
                // Blit and readback happen after the frame has finished rendering, so the captured
                // browser image is complete.
                yield return new WaitForEndOfFrame();
                CopyBrowserTexToRenderTex();
                
                for (int currentSection = 0; currentSection < totalSections; currentSection++)
                {
                    // Strip n is read from row n times the strip height, so copying it to n times
                    // the strip length keeps the same row order as one full-size read.
                    ReadPixelsFromRenderTexture(currentSection, miniBuffer, ref helperTex);

                    // Example with the sizes above: strip 2 lands at byte 2 × 2,058,240 =
                    // 4,116,480.
                    int miniBufferOffset = miniBuffer.Length * currentSection;

                    miniBuffer.CopyTo(_pixelBuffer, miniBufferOffset);

                    yield return null;
                }

                if (debug)
                {
                    if (_debugTex == null)
                    {
                        _debugTex = new Texture2D(texWidth, texHeight, TextureFormat.BGRA32, false);
                    }
                    _debugTex.LoadRawTextureData(_pixelBuffer);
                    _debugTex.Apply();
                }

                yield return null;
                
                // In practice this starts StreamPixelBufferCoroutine, once per completed frame.
                onBuildBufferSuccess();
                yield return null;
            }
        }
        
        private async void WritePixelBufferInVr()
        {
            _pixelBuffer = await _streamingInstance.WebView.GetRawTextureData();
        }

        /// <summary>
        /// ReadPixels reads from the active render target, so the target is switched to the capture
        /// texture first and reset to null afterwards. NativeArray.CopyTo needs equal lengths, so
        /// miniBuffer must be exactly the strip's width × height × 4 bytes.
        /// </summary>
        private void ReadPixelsFromRenderTexture(int currentSection, byte[] miniBuffer, ref Texture2D helperTex)
        {
            Rect sourceReadRect = new Rect(0, helperTex.height * currentSection, helperTex.width, helperTex.height);

            Graphics.SetRenderTarget(_streamingTexture);
            helperTex.ReadPixels(sourceReadRect, 0, 0);
            helperTex.Apply();
            helperTex.GetRawTextureData<byte>().CopyTo(miniBuffer);
            Graphics.SetRenderTarget((RenderTexture)null);
        }

        /// <summary>
        /// Returns true only when the active id maps to a registered viewer whose web view and
        /// texture both exist; _streamingInstance is assigned even when a later check fails.
        /// </summary>
        private bool GetStreamingInstance()
        {
            if (_activeBrowserId == null) { return false; }
            if (!_browsersById.ContainsKey(_activeBrowserId)) { return false; }
            _streamingInstance = _browsersById[_activeBrowserId].GetWebView();
            if (_streamingInstance == null) { return false; }
            if (_streamingInstance.WebView == null || _streamingInstance.WebView.Texture == null) { return false; }
            return true;
        }

        /// <summary>
        /// The render texture is created once, at the size of the first web view texture seen, and
        /// reused after that. The blit converts the browser texture into BGRA32 so it matches the
        /// strip textures' format.
        /// </summary>
        private void CopyBrowserTexToRenderTex()
        {
            if (_streamingInstance == null || _streamingInstance.WebView == null || _streamingInstance.WebView.Texture == null) { return; }

            if (_streamingTexture == null)
            {
                _streamingTexture = new RenderTexture(_streamingInstance.WebView.Texture.width, _streamingInstance.WebView.Texture.height, depth: 0, RenderTextureFormat.BGRA32, RenderTextureReadWrite.Linear);
            }
            Graphics.Blit(_streamingInstance.WebView.Texture, _streamingTexture);
        }

        /// <summary>
        /// Exits at once if capture has been stopped in the meantime. Otherwise it waits for the
        /// end of the frame and sends the buffer with the same cropped width and height used to
        /// size it.
        /// </summary>
        private IEnumerator StreamPixelBufferCoroutine()
        {
            if (_browserStreamCoroutine == null) { yield break; }

            yield return new WaitForEndOfFrame();
            if (_pixelBuffer != null && _pixelBuffer.Length > 0)
            {
                int width = _streamingTexture.width & ~15;
                int height = _streamingTexture.height & ~15;
                _streamingEngine.StreamPixelBuffer(_pixelBuffer, width, height);
            }
        }

        #endregion

        #region Multiplayer

        /// <summary>
        /// Looks up the viewer's unique id through its ViewerRoot and sends the update with player
        /// 0 as target and an empty title; it returns silently if the object lacks a
        /// WebBrowserViewer child or a ViewerRoot.
        /// </summary>
        private void OnRequestActiveBrowserRoleEvent(GameObject browser, int activeRole, int sendingPlayerId, string url)
        {
            Debug.Log($"Active Browser role requested by player with ID {sendingPlayerId}");

            var webBrowserViewer = browser.GetComponentInChildren<WebBrowserViewer>();
            var root = browser.GetComponent<ViewerRoot>();
            if (webBrowserViewer == null || root == null) return;

            var id = ContentViewerUniqueIdManager.GetUniqueId(root.gameObject);
            _multiplayerStateManager.UpdateActiveBrowserState(
                id,
                activeRole,
                sendingPlayerId,
                0,
                url,
                "");
        }
        
        /// <summary>
        /// Answers a player asking for the current state, but only when a browser is active. URL
        /// and title come from the viewer's setup when it is a WebBrowserViewerSetup, and are
        /// otherwise sent empty, with the role Inactive.
        /// </summary>
        private void OnRequestGetActiveBrowserStateEvent(int requestingPlayer)
        {
            if(_activeUser == -1 || _activeBrowserId == "") return;
            
            string activeBrowserUrl = "";
            string activeBrowserTitle = "";
            
            if (_browsersById.TryGetValue(_activeBrowserId, out var browser))
            {
                var setup = browser.GetSpecificContentViewerSetup() as WebBrowserViewerSetup;
                if (setup != null)
                {
                    activeBrowserUrl = setup.Url;
                    activeBrowserTitle = setup.WebPageTitle;
                }
            }
            
            _multiplayerStateManager.UpdateActiveBrowserState(
                _activeBrowserId,
                (int)WebBrowserViewer.WebBrowserRole.Inactive,
                _activeUser,
                requestingPlayer,
                activeBrowserUrl,
                activeBrowserTitle);
        }

        #endregion
        
        #region Session Handling
        
        /// <summary>
        /// Only clients that are not the master ask for the active browser after joining.
        /// </summary>
        private void OnJoinedSession()
        {
            if (PhotonNetwork.IsMasterClient)
            {
                return;
            }
            _multiplayerStateManager.GetActiveBrowser();
        }

        /// <summary>
        /// Clears the active pair and the shared registry and stops both coroutines. With the id
        /// now empty, SetupStreamingEngineConnection leaves the channel.
        /// </summary>
        private void OnLeftSession()
        {
            ResetActiveBrowserInfo();
            _browsersById.Clear();

            if(_browserStreamCoroutine != null)
                StopCoroutine(_browserStreamCoroutine);
            
            if(_activeBrowserMemoryWatcherCoroutine != null)
                StopCoroutine(_activeBrowserMemoryWatcherCoroutine);
            
            _browserStreamCoroutine = null;
            _activeBrowserMemoryWatcherCoroutine = null;
            
            SetupStreamingEngineConnection();
        }

        /// <summary>
        /// The channel is recomputed on every departure, because the player count may have dropped
        /// to one. Browser state is only reset when the leaving user is the owner, matched as a
        /// string, for example "3" against actor 3.
        /// </summary>
        private void OnUserLeftSession(string userId, string userName)
        {
            SetupStreamingEngineConnection();

            if (userId != _activeUser.ToString()) { return; }

            if (_browsersById.ContainsKey(_activeBrowserId))
            {
                _browsersById[_activeBrowserId].ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Inactive);
            }

            ResetActiveBrowserInfo();
        }

        private void OnUserJoinedSession(string userId, string userName)
        {
            SetupStreamingEngineConnection();
        }

        #endregion

        #region Browser Activation

        private void OnUpdateActiveBrowserEvent(string activeBrowserId, int activeRole, int activePlayerId, string url, string pageTitle)
        {
            // Runs before _activeUser is overwritten, because the popup check compares the new
            // owner with the previous one.
            CallInformActiveUserChangedPopup(activePlayerId);

            // The capture coroutines are stopped on every update, so a change of owner or a
            // repeated request never leaves an old capture loop running.
            if (_browserStreamCoroutine != null || _activeBrowserMemoryWatcherCoroutine != null)
            {
                if(_browserStreamCoroutine != null)
                    StopCoroutine(_browserStreamCoroutine);
                _browserStreamCoroutine = null;

                if (_activeBrowserMemoryWatcherCoroutine != null)
                {
                    StopCoroutine(_activeBrowserMemoryWatcherCoroutine);
                    _activeBrowserMemoryWatcherCoroutine = null;
                }
            }

            // Any running capture was stopped above, so the new state starts from a clean slate.
            _activeBrowserId = activeBrowserId;
            _activeUser = activePlayerId;

            // Decides both the role given to the active viewer and whether this client captures
            // and streams it.
            var localClientOwnsActiveBrowser = _activeUser == PhotonNetwork.LocalPlayer.ActorNumber;

            // Called after the active pair is updated so the channel role matches the new owner.
            SetupStreamingEngineConnection();
            
            foreach (var webBrowser in _browsersById)
            {
                if (_activeBrowserId == webBrowser.Key)
                {
                    // Non-owners always see the active browser as Viewer, whatever role was
                    // requested.
                    var roleToSetup = localClientOwnsActiveBrowser ? activeRole : (int)WebBrowserViewer.WebBrowserRole.Viewer;

                    // An empty URL keeps the viewer's current page data.
                    if (url != "")
                    {
                        webBrowser.Value.SetBrowserData(url, pageTitle);
                    }

                    var webBrowserRole = (WebBrowserViewer.WebBrowserRole)roleToSetup;
                    webBrowser.Value.ChangeWebBrowserState(webBrowserRole);

                    // Only the owner captures, and only for the Inactive or ActiveBrowsing roles;
                    // the watcher was stopped above, so here it normally always starts fresh.
                    if (localClientOwnsActiveBrowser &&
                        (webBrowserRole == WebBrowserViewer.WebBrowserRole.Inactive ||
                         webBrowserRole == WebBrowserViewer.WebBrowserRole.ActiveBrowsing))
                    {
                        _browserStreamCoroutine = StartCoroutine(
                            BuildPixelBuffer(() => StartCoroutine(StreamPixelBufferCoroutine())));

                        if (_activeBrowserMemoryWatcherCoroutine == null)
                        {
                            _activeBrowserMemoryWatcherCoroutine = StartCoroutine(ActiveBrowserMemoryWatcher());
                        }
                    }
                }
                else
                {
                    // Every other registered browser is set Inactive, so at most one browser holds
                    // a non-inactive role.
                    webBrowser.Value.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Inactive);
                }
            }
        }

        /// <summary>
        /// Converts the 10 MB headroom to bytes once, then checks once per second. On the first
        /// failure it hands off to a restart and on a repeated failure to termination, clearing its
        /// own handle before doing so.
        /// </summary>
        private IEnumerator ActiveBrowserMemoryWatcher()
        {
            long overheadInBytes = (long)MemoryUtil.ConvertMegabytesToBytes(_requiredMemoryOverheadInMb);
            
            while (true)
            {
                bool memorySafe = MemoryManager.CanUseSafely(overheadInBytes);

                if (!memorySafe && !_memoryLimitReachedOnce)
                {
                    _activeBrowserMemoryWatcherCoroutine = null;
                    StartCoroutine(ResetBrowserOnMemLimitReached());
                    yield break;
                }

                if (!memorySafe && _memoryLimitReachedOnce)
                {
                    _activeBrowserMemoryWatcherCoroutine = null;
                    StartCoroutine(TerminateBrowserOnMemLimitReached());
                    yield break;
                }
                
                yield return new WaitForSeconds(1);
            }
        }
        
        /// <summary>
        /// Sets the flag so the next failure terminates instead of restarting. It stops capture and
        /// flips the browser to Inactive, then after the end of the frame back to ActiveBrowsing,
        /// and restarts capture with a fresh watcher.
        /// </summary>
        private IEnumerator ResetBrowserOnMemLimitReached()
        {
            _memoryLimitReachedOnce = true;

            if (_activeBrowserMemoryWatcherCoroutine != null)
            {
                StopCoroutine(_activeBrowserMemoryWatcherCoroutine);
                _activeBrowserMemoryWatcherCoroutine = null;
            }
            _activeBrowserMemoryWatcherCoroutine = null;
            
            StopCoroutine(_browserStreamCoroutine);
            _browserStreamCoroutine = null;
            _browsersById[_activeBrowserId].ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Inactive);
            
            yield return new WaitForEndOfFrame();
            
            _browsersById[_activeBrowserId].ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.ActiveBrowsing);
            _browserStreamCoroutine = StartCoroutine(BuildPixelBuffer(() => StartCoroutine(StreamPixelBufferCoroutine())));

            _activeBrowserMemoryWatcherCoroutine = StartCoroutine(ActiveBrowserMemoryWatcher());
            yield return null;
        }
        
        /// <summary>
        /// Clears the flag so a later session restarts once again before terminating. It marks the
        /// browser Terminated, then next frame clears the active pair, leaves the channel because
        /// the id is now empty, and asks the state manager to set the browser idle.
        /// </summary>
        private IEnumerator TerminateBrowserOnMemLimitReached()
        {
            _memoryLimitReachedOnce = false;
            
            if (_activeBrowserMemoryWatcherCoroutine != null)
            {
                StopCoroutine(_activeBrowserMemoryWatcherCoroutine);
                _activeBrowserMemoryWatcherCoroutine = null;
            }
            StopCoroutine(_browserStreamCoroutine);
            _browserStreamCoroutine = null;
            _browsersById[_activeBrowserId].ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Terminated);
            
            yield return new WaitForEndOfFrame();

            ResetActiveBrowserInfo();
            SetupStreamingEngineConnection();
            _multiplayerStateManager.SetActiveBrowserIdle();
            yield return null;
        }
        
        /// <summary>
        /// Shows a popup only on the client that owned the browser, when a different real player
        /// takes over. Example: local actor 2 owned it and an update names actor 5, so 5's nickname
        /// is shown. If no player matches, the name is empty.
        /// </summary>
        private void CallInformActiveUserChangedPopup(int activePlayerId)
        {
            
            bool localClientPopupRequired = _activeUser == PhotonNetwork.LocalPlayer.ActorNumber;
            localClientPopupRequired = localClientPopupRequired && activePlayerId != _activeUser;
            localClientPopupRequired = localClientPopupRequired && activePlayerId != -1;
            if (!localClientPopupRequired)
            {
                return;
            }

            string activePlayerName = "";
            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (player.ActorNumber == activePlayerId)
                {
                    activePlayerName = player.NickName;
                }
            }
                    
            _popupManager.CallFadePopup(new PopupSettings()
            {
                Message = $"{activePlayerName} has taken control of the active browser.",
                MessageType = PopupManager.MessageType.message,
                ActiveTime = 4f
            });
        }

        /// <summary>
        /// Applies the URL and title only to the registered browser with that id; unknown ids
        /// change nothing.
        /// </summary>
        private void OnSynchronizeBrowserDataEvent(string browserId, string url, string title)
        {
            foreach (var webBrowser in _browsersById)
            {
                if (browserId == webBrowser.Key)
                {
                    webBrowser.Value.SetBrowserData(url, title);
                }
            }
        }

        /// <summary>
        /// Marks the active browser Inactive, then clears the active pair and leaves the channel.
        /// </summary>
        private void OnSetActiveBrowserIdleEvent()
        {
            foreach (var webBrowser in _browsersById)
            {
                if (webBrowser.Key == _activeBrowserId)
                {
                    webBrowser.Value.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Inactive);
                    break;
                }
            }

            ResetActiveBrowserInfo();
            SetupStreamingEngineConnection();
        }

        /// <summary>
        /// When no browser is active, or when the local player already owns it (for example when
        /// switching viewer or role), the request is sent directly. Otherwise the player is asked
        /// to confirm a takeover from the current owner. "No" only forgets the popup, and "Yes"
        /// sends the same request.
        /// </summary>
        public void RequestActiveBrowser(string viewerId, WebBrowserViewer.WebBrowserRole activeRole = WebBrowserViewer.WebBrowserRole.ActiveBrowsing, string url = "")
        {
            if (_activeUser == -1 && _activeBrowserId == "")
            {
                _multiplayerStateManager.RequestActiveBrowser(viewerId, (int) activeRole, url);
            }
            else
            {
                if (_activeUser == PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    _multiplayerStateManager.RequestActiveBrowser(viewerId, (int) activeRole, url);
                    return;
                }

                string activePlayerName = "";
                foreach (var player in PhotonNetwork.PlayerList)
                {
                    if (player.ActorNumber == _activeUser)
                    {
                        activePlayerName = player.NickName;
                    }
                }

                if (_requestActivePopup != null)
                {
                    _requestActivePopup.ClosePopup();
                }
                
                var settings = new RequestPopupSettings
                {
                    Header = "Take control from other user?",
                    Message = $"{activePlayerName} is using the Browser feature. Do you want to take control from them?",
                    MessageType = PopupManager.MessageType.request,
                    Buttons = new List<PopupButton>()
                    {
                        new PopupButton("No", () =>
                        {
                            _requestActivePopup = null;
                        }, StylableButton.ColorTheme.Dark),
                        new PopupButton("Yes", () => OnPopupConfirmButtonClick(viewerId, activeRole, url), StylableButton.ColorTheme.Dark)
                    },
                };

                // Opened through the PopupManager singleton, not the _popupManager field found in
                // Init.
                _requestActivePopup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(settings);
            }
        }
        
        /// <summary>
        /// Clears the popup reference before sending, so a later request does not try to close a
        /// popup already answered.
        /// </summary>
        private void OnPopupConfirmButtonClick(string viewerId, WebBrowserViewer.WebBrowserRole activeRole, string url = "")
        {
            _requestActivePopup = null;
            _multiplayerStateManager.RequestActiveBrowser(viewerId, (int) activeRole, url);
        }

        #endregion

        #region Browser Management

        /// <summary>
        /// Decision order: not initialized does nothing; no active browser or at most one player in
        /// the room leaves the channel; otherwise the owner joins as Active and everyone else as
        /// Viewer.
        /// </summary>
        private void SetupStreamingEngineConnection()
        {
            if (!_initialized)
            {
                return;
            }
            
            if (_activeBrowserId == "")
            {
                _streamingEngine.LeaveChannel();
                return;
            }

            if (PhotonNetwork.PlayerList.Length <= 1)
            {
                _streamingEngine.LeaveChannel();
                return;
            }

            if (PhotonNetwork.PlayerList.Length > 1)
            {
                if (_activeUser == PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    _streamingEngine.JoinChannelAsRole(WebBrowserViewer.WebBrowserRole.Active);
                    return;
                }
                
                if (_activeUser != PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    _streamingEngine.JoinChannelAsRole(WebBrowserViewer.WebBrowserRole.Viewer);
                    return;
                }
            }
        }
        
        /// <summary>
        /// Adds the viewer under its unique id; Add throws if that id is already registered. If a
        /// browser is already active, the new viewer gets Active, Viewer or Inactive by id and
        /// owner; otherwise its state is left as it is.
        /// </summary>
        public void RegisterBrowserInstance(WebBrowserViewer browser, ViewerRoot viewer)
        {
            if (_browsersById == null)
            {
                Debug.LogError("BrowserById Dictionary not initialized");
                return;
            }

            var id = ContentViewerUniqueIdManager.GetUniqueId(viewer.gameObject);
            
            Debug.Log($"Registering browser with id {id}");
            _browsersById.Add(ContentViewerUniqueIdManager.GetUniqueId(viewer.gameObject), browser);

            int localUserId = PhotonNetwork.LocalPlayer.ActorNumber;

            if (_activeBrowserId != "" && _activeUser != -1)
            {
                if (_activeBrowserId == id && _activeUser == localUserId)
                {
                    browser.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Active);
                }
                else if (_activeBrowserId == id && _activeUser != localUserId)
                {
                    browser.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Viewer);
                }
                else
                {
                    browser.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Inactive);
                }
            }
        }
        
        /// <summary>
        /// Uses the same role rules as registration, but without touching the registry.
        /// </summary>
        public void GetBrowserState(WebBrowserViewer browser, ViewerRoot viewer)
        {
            var id = ContentViewerUniqueIdManager.GetUniqueId(viewer.gameObject);
            
            int localUserId = PhotonNetwork.LocalPlayer.ActorNumber;

            if (_activeBrowserId != "" && _activeUser != -1)
            {
                if (_activeBrowserId == id && _activeUser == localUserId)
                {
                    browser.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Active);
                }
                else if (_activeBrowserId == id && _activeUser != localUserId)
                {
                    browser.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Viewer);
                }
                else
                {
                    browser.ChangeWebBrowserState(WebBrowserViewer.WebBrowserRole.Inactive);
                }
            }
        }

        /// <summary>
        /// The id comes from viewer.UniqueID, so it must equal the id registration computed through
        /// ContentViewerUniqueIdManager for the removal to match. Only the owner has capture
        /// coroutines to stop, but every client resets the active pair and leaves the channel.
        /// Removing an unknown id is a no-op.
        /// </summary>
        public void DeregisterBrowserInstance(ViewerRoot viewer)
        {
            if (_browsersById == null)
            {
                Debug.LogError("BrowserById Dictionary not initialized");
                return;
            }
            
            var id = viewer.UniqueID;
            
            Debug.Log($"Deregistering browser with id {id}");

            if (_activeBrowserId == id)
            {
                if (_activeUser == PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    if (_browserStreamCoroutine != null)
                    {
                        StopCoroutine(_browserStreamCoroutine);
                        _browserStreamCoroutine = null;
                    }

                    if (_activeBrowserMemoryWatcherCoroutine != null)
                    {
                        StopCoroutine(_activeBrowserMemoryWatcherCoroutine);
                        _activeBrowserMemoryWatcherCoroutine = null;
                    }
                }

                ResetActiveBrowserInfo();
                _streamingEngine.LeaveChannel();
            }
            if(_browsersById.ContainsKey(id))
            {
                Debug.Log("Deregistering - Removed");
                _browsersById.Remove(id);
            }
        }

        /// <summary>
        /// Forwards the data to the state manager; every client, including this one, applies it in
        /// OnSynchronizeBrowserDataEvent once that event is raised.
        /// </summary>
        public void SynchronizeBrowserData(ViewerRoot viewer, string url, string title)
        {
            var id = ContentViewerUniqueIdManager.GetUniqueId(viewer.gameObject);
            _multiplayerStateManager.SynchronizeBrowserData(id, url, title);
        }

        /// <summary>
        /// Restores the "no active browser" pair that every check in this class tests.
        /// </summary>
        private void ResetActiveBrowserInfo()
        {
            _activeBrowserId = "";
            _activeUser = -1;
        }

        public int GetActiveUserId()
        {
            return _activeUser;
        }

        #endregion
    }
}
