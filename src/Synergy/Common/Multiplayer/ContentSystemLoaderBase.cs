/*
 * Runs the loading of a content space when the local client joins a multiplayer room, and cleans
 * up when it leaves. On join it shows the loading screen, and a coroutine waits for the user
 * state. The master client then reads room properties and either loads a saved space or builds one
 * from an environment file, while other clients request the space state from the
 * MultiplayerStateManager. Once anchors snap and the environment viewer is ready, a minimum
 * tip-display wait runs, then the player is placed and LoadingProcessComplete hides the screen,
 * records analytics and marks the space Loaded. The master publishes the loaded space id in the
 * "LoadedSpace_Key" room property, and other clients read it after they receive the space state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Synergy.Modules.PopupSystem;
using Synergy.SynergyAppState;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.ContentSystem.MenuSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Utilities;
using BelvoTo.Utilities.Physics;

namespace Synergy.Common.Multiplayer
{
    public class ContentSystemLoaderBase : MonoBehaviour
    {
        /// <summary>
        /// Raised from OnJoinedRoomCallback after the manager's load state is set to Loading and
        /// before the loading panel is shown.
        /// </summary>
        public event Action OnLoadingProcessStarted;
        /// <summary>
        /// Raised last in LoadingProcessComplete, after the load state has been set to Loaded
        /// without notification.
        /// </summary>
        public event Action OnLoadingProcessComplete;

        /// <summary>
        /// Taken from the ContentSpaceManager singleton's children, inactive ones included; it can
        /// be null, so the uses below check it or go through ?.
        /// </summary>
        public ContentLoaderUI LoadingScreen { get; private set; }

        protected ContentSpaceManager _contentSpaceManager;
        protected MultiplayerStateManager _multiplayerState;
        /// <summary>
        /// The first environment object of the space; set when anchors snap, and later used for
        /// bounds in FindCenterOfSpace and for the scan material swap.
        /// </summary>
        protected GameObject _environmentViewer;
        /// <summary>
        /// The space being loaded; set to null on load failure, and MovePlayerAndHideLoadingBox
        /// skips all placement when it is null or destroyed.
        /// </summary>
        protected ContentSpace _currentSpace;
        protected IMatchMaker _matchMaker;
        /// <summary>
        /// Prefix joined with the room's "DisplayName" custom property to name a space created from
        /// an environment file.
        /// </summary>
        private const string DefaultContentSpaceName = "MeltaTro_";
        
        /// <summary>
        /// Time.time at room join; the tip wait subtracts the time elapsed since then, and leaving
        /// the room resets it to 0.
        /// </summary>
        private float _loadStartTime;
        private TipState _tipState;
        private PlatformState _platformState;
        private DownloadClockState _downloadClockState;
        private SynergyUserState _userState;

        /// <summary>
        /// Written only by PlacePlayer; the base version stores the values and does nothing else.
        /// </summary>
        public Vector3 playerStartPosition { get; protected set; }
        public Vector3 playerStartLookDirection { get; protected set; }

        /// <summary>
        /// Subscribes to the events first, then awaits four state singletons in sequence, with
        /// _userState assigned last; async void means the caller does not wait for the awaits to
        /// finish.
        /// </summary>
        protected virtual async void Start()
        {
            _contentSpaceManager = MonoSingleton<ContentSpaceManager>.Instance;
            _matchMaker = MatchMakerReference.Implementation;
            
            _contentSpaceManager.LoadingTemplateRoom += OnLoadingTemplateRoom;
            _contentSpaceManager.ContentSpaceLoadFailed += OnContentSpaceLoadFailed;

            // Goes through Instance rather than _contentSpaceManager; the two refer to the same
            // singleton.
            LoadingScreen = MonoSingleton<ContentSpaceManager>.Instance.GetComponentInChildren<ContentLoaderUI>(true);
            
            // These subscriptions and the two above are removed in OnDestroy, not OnDisable, so
            // they keep firing while the component is disabled.
            _matchMaker.EventJoinRoomSucceeded += OnJoinedRoomCallback;
            _matchMaker.EventLeftRoom += OnLeftRoom;

            _platformState = await Synergy.StateManager.SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            _downloadClockState = await Synergy.StateManager.SynergyStateManager.GetSingletonAsync<DownloadClockState>(this);
            _tipState = await Synergy.StateManager.SynergyStateManager.GetSingletonAsync<TipState>(this);
            _userState = await Synergy.StateManager.SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
        }
        
        /// <summary>
        /// Unity runs OnEnable before Start, so the loaded events and _multiplayerState are wired
        /// before any room join. A MultiplayerStateManager must exist in the scene, or the
        /// subscriptions below throw.
        /// </summary>
        protected virtual void OnEnable()
        {
            MonoSingleton<ContentSpaceManager>.Instance.ContentSpaceLoaded += OnContentSpaceLoaded;
            MonoSingleton<ContentSpaceManager>.Instance.ContentSpaceLoadedAnchorsSnapped += OnContentSpaceLoadedAnchorsSnapped;

            _multiplayerState = FindObjectOfType<MultiplayerStateManager>();

            _multiplayerState.ContentSpaceStateReceivedEvent += OnContentSpaceStateReceivedEvent;
            _multiplayerState.ContentSpaceStateErrorEvent += OnContentSpaceStateErrorEvent;
            _multiplayerState.ContentSpaceNameChangedEvent += OnContentSpaceNameChangedEvent;
        }
        
        protected virtual void OnDisable()
        {
            // Unsubscribing goes through SafeInstance with a null check, unlike OnEnable, so it is
            // skipped when no manager is available.
            if (MonoSingleton<ContentSpaceManager>.SafeInstance != null)
            {
                MonoSingleton<ContentSpaceManager>.SafeInstance.ContentSpaceLoaded -= OnContentSpaceLoaded;
                MonoSingleton<ContentSpaceManager>.SafeInstance.ContentSpaceLoadedAnchorsSnapped -= OnContentSpaceLoadedAnchorsSnapped;
            }
            // _multiplayerState is not null-checked here; it relies on OnEnable having found it.
            _multiplayerState.ContentSpaceStateReceivedEvent -= OnContentSpaceStateReceivedEvent;
            _multiplayerState.ContentSpaceStateErrorEvent -= OnContentSpaceStateErrorEvent;
            _multiplayerState.ContentSpaceNameChangedEvent -= OnContentSpaceNameChangedEvent;
        }
        
        protected virtual void OnDestroy()
        {
            // Both fields are assigned only in Start, so they stay null if the object is destroyed
            // before Start ran.
            if (_matchMaker != null)
            {
                _matchMaker.EventJoinRoomSucceeded -= OnJoinedRoomCallback;
                _matchMaker.EventLeftRoom -= OnLeftRoom;
            }

            if (_contentSpaceManager != null)
            {
                _contentSpaceManager.ContentSpaceLoadFailed -= OnContentSpaceLoadFailed;
                _contentSpaceManager.LoadingTemplateRoom -= OnLoadingTemplateRoom;
            }
        }


        private void OnLoadingTemplateRoom()
        {
            // Clears the id locally and sets the room property to null, so a client that later
            // reads "LoadedSpace_Key" gets null rather than a stale id.
            _contentSpaceManager.NetworkLoadedSpaceId = null;
            Dictionary<string, string> properties = new Dictionary<string, string> { { "LoadedSpace_Key", null } };
            MatchMakerReference.Implementation.SetRoomProperties(properties);
        }

        /// <summary>
        /// Stores the space and publishes its id first; each popup below is checked on its own, so
        /// several can be requested for one load.
        /// </summary>
        private void OnContentSpaceLoaded(ContentSpace contentSpace)
        {
            _currentSpace = contentSpace;
            // Does anything only on the master client that has a loaded file id.
            SetLoadedContentSpaceID();

            if (_contentSpaceManager.Loader.ContentLoadFailed)
            {
                PopupManager popupManager = MonoSingleton<PopupManager>.Instance;
                RequestPopupSettings popupSettings = new RequestPopupSettings { Header = "Download timed out" };
                popupSettings.Message = "We experienced issues downloading some of your content.  " +
                                        Environment.NewLine + "If you see some incomplete content, you can always retry loading it directly on the object.";
                popupSettings.MessageType = PopupManager.MessageType.warning;
                popupSettings.Buttons = new List<PopupButton>
                {
                    new PopupButton("Ok", null, global::Common.CVI.StylableButton.ColorTheme.Dark)
                };
                popupManager.CallRequestPopup(popupSettings);
            }

            if (_contentSpaceManager.DeprecatedARSpace)
            {
                PopupManager popupManager = MonoSingleton<PopupManager>.Instance;
                RequestPopupSettings popupSettings = new RequestPopupSettings { Header = "Deprecated AR space detected" };
                popupSettings.Message = $"In MeltaTro version 3.0 we switched to a new AR system.{Environment.NewLine}All your content can still be viewed, but only AR spaces created on version 3.0 and up can be viewed in AR mode.";
                popupSettings.MessageType = PopupManager.MessageType.message;
                popupSettings.Buttons = new List<PopupButton>
                {
                    new PopupButton("Ok", null, global::Common.CVI.StylableButton.ColorTheme.Dark),
                };
                popupManager.CallRequestPopup(popupSettings);
            }
            
            // Quick AR and large-scale AR spaces are left out of both environment popups.
            if (_contentSpaceManager.HealthyEnvironment == false && !contentSpace.IsQuickAR && !contentSpace.IsLargeScaleAR)
            {
                PopupManager popupManager = MonoSingleton<PopupManager>.Instance;
                RequestPopupSettings popupSettings = new RequestPopupSettings { Header = "Environment has been deleted" };
                popupSettings.Message = $"A system admin has deleted this environment.{Environment.NewLine}However, we managed to load your content in a replacement environment.";
                popupSettings.MessageType = PopupManager.MessageType.message;
                popupSettings.Buttons = new List<PopupButton>
                {
                    new PopupButton("Ok", null, global::Common.CVI.StylableButton.ColorTheme.Dark),
                };
                popupManager.CallRequestPopup(popupSettings);
            }
            
            if (_contentSpaceManager.MissingPlatformAdressable && !contentSpace.IsQuickAR && !contentSpace.IsLargeScaleAR)
            {
                PopupManager popupManager = MonoSingleton<PopupManager>.Instance;
                RequestPopupSettings popupSettings = new RequestPopupSettings();
                // Needs _platformState, which is assigned only after the first await in Start.
                popupSettings.Header = $"Environment not built for {_platformState.UserFormattedPlatformName()}";
                popupSettings.Message = $"We placed you in an empty environment instead.{Environment.NewLine}Speak to a system admin about building this environment for {_platformState.UserFormattedPlatformName()}.";
                popupSettings.MessageType = PopupManager.MessageType.warning;
                popupSettings.Buttons = new List<PopupButton>
                {
                    new PopupButton("Ok", null, global::Common.CVI.StylableButton.ColorTheme.Dark),
                };
                popupManager.CallRequestPopup(popupSettings);
            }
        }

        /// <summary>
        /// Called both by the manager's event and directly by FindAndLoadSpace. It disconnects in
        /// every case. The popup appears only for TotalFailure and only when the title or message
        /// is non-empty. Analytics are always sent.
        /// </summary>
        private void OnContentSpaceLoadFailed(global::BelvoTo.ContentSystem.ContentSpaceManager.ContentSpaceLoadFailedReason reason, string title, string message)
        {
            _currentSpace = null;
            _matchMaker.Disconnect();
            if (reason == global::BelvoTo.ContentSystem.ContentSpaceManager.ContentSpaceLoadFailedReason.TotalFailure)
            {
                if (!string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(message))
                {
                    PopupManager popupManager = MonoSingleton<PopupManager>.Instance;
                    RequestPopupSettings popupSettings = new RequestPopupSettings { Header = title };
                    popupSettings.Message = message;
                    popupSettings.MessageType = PopupManager.MessageType.warning;
                    popupSettings.Buttons = new List<PopupButton>
                    {
                        new PopupButton("Ok", null, global::Common.CVI.StylableButton.ColorTheme.Dark),
                    };
                    popupManager.CallRequestPopup(popupSettings);
                }
            }

            // Stops the download clock when a callback handler is registered, so a failed load
            // does not leave it running.
            _downloadClockState.CallbackHandler?.StopDownloadClock();
            
            var analyticsTitle = "ContentSpaceLoadFailed";
            var analyticsProperties = new Dictionary<string, object>()
            {
                {"Error", $"{title}\n{message}"},
                {"Memory", MemoryUtil.AsDictionary()}
            };
            // The event object is created for its side effect and is not kept.
            new CustomAnalyticsEvent(analyticsTitle, analyticsProperties);
        }
        
        /// <summary>
        /// Uses only the first environment. If its viewer already reports MediaReady,
        /// OnEnvironmentLoaded runs at once with ContentType.Model; otherwise it runs when the
        /// viewer raises OnMediaContentLoaded. With no environment, the player goes to the space
        /// start position (isFoot true, hasEnvironment false) and loading completes at once, with
        /// no tip wait.
        /// </summary>
        protected virtual void OnContentSpaceLoadedAnchorsSnapped(ContentSpace contentSpace)
        {
            List<GameObject> environmentList = contentSpace.GetEnvironmentList();
            if (environmentList.Count > 0)
            {
                _environmentViewer = environmentList[0];
                var viewer = _environmentViewer.GetComponent<IContentViewer>();
                if (viewer.MediaReady)
                {
                    OnEnvironmentLoaded(ContentType.Model);
                }
                else
                {
                    // The handler stays subscribed to this viewer after it fires.
                    viewer.OnMediaContentLoaded += OnEnvironmentLoaded;
                }
                
                if(environmentList.Count > 1)
                {
                    Debug.LogWarning("Multiple environments are not supported!");
                }
            }
            else
            {
                Debug.Log("We dont have any loaded environments. If you are on HL this is intentional");
                PlacePlayer(_currentSpace.GetStartPosition(), Vector3.zero, true, false);
                LoadingProcessComplete();
            }
            
            // Runs on both branches; only a PhotonMatchMaker actually changes room visibility.
            SetCurrentRoomVisibility(true);
        }

        /// <summary>
        /// Shared end point of every successful path: hides the panel, stops the clock, sends
        /// analytics, sets the state to Loaded and raises OnLoadingProcessComplete.
        /// </summary>
        private void LoadingProcessComplete()
        {
            if (LoadingScreen != null)
            {
                SetLoadingPanelActive(false);
            }
            _downloadClockState.CallbackHandler?.StopDownloadClock();
            
            var analyticsTitle = "SuccessfullyDownloadedSpace";
            var analyticsProperties = new Dictionary<string, object>()
            {
                {"AverageDownloadRateInKBs", (int)_downloadClockState.TotalAverageDownloadRate.Value},
                {"TotalDownloadTimeInSeconds", (int)_downloadClockState.DownloadClockStopwatch.Value},
            };
            new CustomAnalyticsEvent(analyticsTitle, analyticsProperties);
            
            // SetWithoutNotify sets the load state without raising a change event.
            MonoSingleton<ContentSpaceManager>.Instance.State.LoadState.SetWithoutNotify(ContentSpaceManagerState.SpaceLoadState.Loaded);
            OnLoadingProcessComplete?.Invoke();
        }

        private void SetCurrentRoomVisibility(bool visible)
        {
            if (_matchMaker is PhotonMatchMaker photonMatchMaker)
            {
                photonMatchMaker.SetVisibility(visible);
            }
        }
        
        /// <summary>
        /// Static because it reads only singletons and Photon; non-master clients and loads with a
        /// null or empty file id return without touching room properties.
        /// </summary>
        private static void SetLoadedContentSpaceID()
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            string contentSpaceId = MonoSingleton<ContentSpaceManager>.Instance.LoadedSpaceFile?.id;
            if (String.IsNullOrEmpty(contentSpaceId))
            {
                return;
            }

            MonoSingleton<ContentSpaceManager>.Instance.NetworkLoadedSpaceId = contentSpaceId;

            // update master client so that others will know about the spaceId being loaded :)
            Dictionary<string, string> properties = new Dictionary<string, string>
            {
                {"LoadedSpace_Key", contentSpaceId}
            };

            MatchMakerReference.Implementation.SetRoomProperties(properties);
        }
        
        /// <summary>
        /// _loadStartTime must be set before SetLoadingPanelActive, which passes it to
        /// PresentAnimated along with the tip duration.
        /// </summary>
        private void OnJoinedRoomCallback()
        {
            _loadStartTime = Time.time;

            MonoSingleton<ContentSpaceManager>.Instance.State.LoadState.SetWithoutNotify(ContentSpaceManagerState.SpaceLoadState.Loading);
            OnLoadingProcessStarted?.Invoke();
            SetLoadingPanelActive(true);
            StartCoroutine(WaitAndLoad()); // NB: It seems Unity needs some time when user moves from HL to CR
        }

        /// <summary>
        /// After the end of the frame it polls once per frame until _userState is set. Because
        /// _userState is the last await in Start, the other three state fields are set by then too.
        /// The master loads the space itself; other clients ask for the state, and the answer comes
        /// back through the received or error event.
        /// </summary>
        private IEnumerator WaitAndLoad()
        {
            yield return new WaitForEndOfFrame();
            while (_userState == null) yield return null;
            
            if (PhotonNetwork.IsMasterClient)
            {
                LoadSpace();
            }
            else
            {
                _multiplayerState.RequestContentSpaceState();
            }
        }

        /// <summary>
        /// Non-master path: hands the JSON to the manager with false, then picks up the id the
        /// master published.
        /// </summary>
        private void OnContentSpaceStateReceivedEvent(string contentSpaceSetupJson)
        {
            _contentSpaceManager.OnContentSpaceFileReady(contentSpaceSetupJson, false);
            GetContentSpaceFileId();
        }

        /// <summary>
        /// Clears the loader callbacks and destroys every ViewerRoot in the scene before
        /// disconnecting, so no partly loaded viewers remain, then shows a fixed error popup.
        /// </summary>
        private void OnContentSpaceStateErrorEvent()
        {
            MonoSingleton<ContentSpaceManager>.Instance.Loader?.ClearAllCallbacks();
            foreach (var viewerRoot in FindObjectsOfType<ViewerRoot>())
            {
                Destroy(viewerRoot.gameObject);
            }

            _matchMaker.Disconnect();
            
            PopupManager popupManager = MonoSingleton<PopupManager>.Instance;
            RequestPopupSettings popupSettings = new RequestPopupSettings { Header = "Connection error" };
            popupSettings.Message = "Unable to join session.";
            popupSettings.MessageType = PopupManager.MessageType.warning;
            popupSettings.Buttons = new List<PopupButton>
            {
                new PopupButton("Ok", null, global::Common.CVI.StylableButton.ColorTheme.Dark),
            };
            popupManager.CallRequestPopup(popupSettings);
        }

        /// <summary>
        /// When the key is absent, NetworkLoadedSpaceId keeps its previous value.
        /// </summary>
        private void GetContentSpaceFileId()
        {
            IMatchMaker matchMaker = MatchMakerReference.Implementation;
            if (matchMaker.GetRoomProperties().ContainsKey("LoadedSpace_Key"))
            {
                var contentSpaceId = matchMaker.GetRoomProperties()["LoadedSpace_Key"];
                _contentSpaceManager.NetworkLoadedSpaceId = contentSpaceId;
            }
        }

        private void OnContentSpaceNameChangedEvent(string newName)
        {
            _contentSpaceManager.ActiveContentSpace.Title = newName;
        }

        /// <summary>
        /// Does nothing while the app is quitting. The loading panel stays visible only while the
        /// multiplayer manager reports IsJumping, and it is then presented with a start time of 0
        /// because of the reset above.
        /// </summary>
        private void OnLeftRoom()
        {
            if (PlatformState.IsQuitting) return;

            _contentSpaceManager.CloseWithoutSaving();
            _loadStartTime = 0;
            SetLoadingPanelActive(MonoSingleton<SynergyMultiplayerManager>.Instance.IsJumping);
            CleanupAfterLeftRoom();
            ContentSystemManager.DoGarbageCollect();
        }

        /// <summary>
        /// Subclasses can extend this cleanup; the base version only clears the loader callbacks.
        /// </summary>
        protected virtual void CleanupAfterLeftRoom()
        {
            MonoSingleton<ContentSpaceManager>.Instance.Loader?.ClearAllCallbacks();
        }

        #region Content space loading

        /// <summary>
        /// A non-empty "Conference_Selected_ContentSpace_Key" loads a saved space; otherwise
        /// "Conference_Selected_Location_Key" is read as an environment file id. The download clock
        /// starts before either path.
        /// </summary>
        private void LoadSpace()
        {
            var matchmaker = MatchMakerReference.Implementation;
            string selectedContentSpaceKey;
            matchmaker.TryGetRoomProperty<string>("Conference_Selected_ContentSpace_Key", out selectedContentSpaceKey);
            
            _downloadClockState?.CallbackHandler?.StartDownloadClock();

            if (string.IsNullOrEmpty(selectedContentSpaceKey))
            {
                matchmaker.TryGetRoomProperty<string>("Conference_Selected_Location_Key", out var fileId);
                LoadEnvironmentFromAddressable(fileId);
            }
            else
            {
                matchmaker.TryGetRoomProperty<string>("Conference_Selected_ContentSpace_IncludeSharedWorkSpace_Key", out var shouldShowSharedWorkSpace);
                
                // The shared workspace flag is passed as true here.
                FindAndLoadSpace(selectedContentSpaceKey, true);
            }
        }
        
        /// <summary>
        /// Always creates a new space, named DefaultContentSpaceName + display name, so a room
        /// shown as "Lab" gets DefaultContentSpaceName + "Lab".
        /// </summary>
        private void LoadEnvironmentFromAddressable(string fileId)
        {
            string displayName = (string)PhotonNetwork.CurrentRoom.CustomProperties["DisplayName"];
            _contentSpaceManager.CreateContentSpace(DefaultContentSpaceName + displayName, transform);
            _currentSpace = MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace;
            
            Debug.Log("Quick AR: UserFlowState " + _userState.UserFlowState.Value);
            // Skips the file fetch when the id is empty or the user is in the CreateARSpace flow;
            // an exception is logged only in the first case. The anchors-snapped handler then runs
            // directly on the empty space.
            if (string.IsNullOrEmpty(fileId) || _userState.UserFlowState.Value == SynergyUserState.FlowState.CreateARSpace)
            {
                if (_userState.UserFlowState.Value != SynergyUserState.FlowState.CreateARSpace) //Normal addressable load requests.
                {
                    Debug.LogException(new Exception("Environment Addressable id is invalid: '" + fileId + "'"));
                }
                
                //No file id? No problem really, we can just do what happens on content space load now. ¯\_(ツ)_/¯
                OnContentSpaceLoadedAnchorsSnapped(_currentSpace);
                
                // Marks the space Loaded here too, without notification, before returning.
                MonoSingleton<ContentSpaceManager>.Instance.State.LoadState.SetWithoutNotify(ContentSpaceManagerState.SpaceLoadState.Loaded);
                return;
            }

            // Fetches the newest file info at high priority. On success the environment viewer is
            // placed at the origin with no rotation, and the anchors-snapped path continues. On
            // error the manager abandons the load with the error.
            _contentSpaceManager.StorageManager.GetNewestFileInfo(fileId, priority: OperationPriority.High,
                info =>
                {
                    _contentSpaceManager.ActiveContentSpace.LoadEnvironmentViewer(info, Vector3.zero, Quaternion.identity);
                    OnContentSpaceLoadedAnchorsSnapped(_currentSpace);
                },
                error =>
                {
                    // error handling, eg. if the environment is not present 
                    Debug.LogException(new Exception($"Could not load addressable with error: {error}"));
                    _contentSpaceManager.AbandonLoad(error);
                });
        }

        /// <summary>
        /// Lists all spaces and loads the first one with a matching id. A missing id becomes a
        /// TotalFailure with a fixed non-empty title, so the popup is shown. A listing error is
        /// mapped to a title and message by GetHighLevelDownloadError.
        /// </summary>
        private void FindAndLoadSpace(string spaceId, bool includeSharedWorkSpace = false)
        {
            _contentSpaceManager.ListAllContentSpaces(reply =>
                {
                    if (reply.Any(save => save.id == spaceId))
                    {
                        var contentSpace = reply.FirstOrDefault(save => save.id == spaceId);
                        _contentSpaceManager.LoadContentSpace(contentSpace);
                    }
                    else
                    {
                        Debug.LogError($"No savefile with the ID {spaceId} was found on backend.. This is either due to the users internet or the space being deleted");
                        OnContentSpaceLoadFailed(ContentSpaceManager.ContentSpaceLoadFailedReason.TotalFailure, "Space not found", "The space you're trying to load was not found.");
                    }
                },
                includeSharedWorkSpace,
                errorMsg =>
                {
                    Debug.LogError($"Failed to list savefiles {errorMsg}");
                    var (title, message) = errorMsg.GetHighLevelDownloadError();
                    OnContentSpaceLoadFailed(ContentSpaceManager.ContentSpaceLoadFailedReason.TotalFailure, title, message);
                });
        }
        #endregion
        
        /// <summary>
        /// The base version ignores isFoot and hasEnvironment and only records the position and
        /// direction.
        /// </summary>
        protected virtual void PlacePlayer(Vector3 position, Vector3 direction, bool isFoot = false, bool hasEnvironment = true)
        {
            playerStartPosition = position;
            playerStartLookDirection = direction;
        }
        
        protected virtual void OnEnvironmentLoaded(ContentType type)
        {
            StartCoroutine(WaitForLoadingMinimumTime());
        }

        /// <summary>
        /// Waits for whatever part of the tip duration is left. For example, a 5 s tip with 2 s
        /// already elapsed waits 3 s, and with 7 s elapsed Mathf.Max clamps the wait to 0.
        /// Placement and completion run only if the client is still Joined, so leaving during the
        /// wait skips them.
        /// </summary>
        private IEnumerator WaitForLoadingMinimumTime() {
            if (LoadingScreen != null)
            {
                LoadingScreen.LoadingComplete();
            }
            
            float elapsedTime = Time.time - _loadStartTime;
            float tipDuration = GetTipDuration();
            
            yield return new WaitForSeconds(Mathf.Max(0, tipDuration - elapsedTime));
            
            if (_matchMaker.State == ConnectionState.Joined)
            {
                MovePlayerAndHideLoadingBox();
            }
        }

        /// <summary>
        /// Checks the current tip's duration first, then the tip set's default, then 5 seconds. The
        /// ?. chain also covers _tipState being null before Start has assigned it.
        /// </summary>
        private float GetTipDuration() {
            if (_tipState?.Tip?.Value?.duration != null) {
                return _tipState.Tip.Value.duration.Value;
            } 
            
            if (_tipState?.Tips?.Value?.defaultDuration != null) {
                return _tipState.Tips.Value.defaultDuration.Value;
            }

            return 5; // Fallback.
        }

        /// <summary>
        /// Placement happens only in the Virtual sub-state with a current space; any other case
        /// goes straight to LoadingProcessComplete. The spawn cascade tries, in order: a predefined
        /// spawn point, a raycast at the origin, a raycast at the bounds center, the bounds center
        /// itself, and finally the master anchor or the start position.
        /// </summary>
        private void MovePlayerAndHideLoadingBox()
        {
            // If we're not in setup mode, move player.
            if (_platformState.PlatformSubState.Value == PlatformState.SubState.Virtual && _currentSpace)
            {
                // AR spaces move the player to the first content item and finish early, skipping
                // spawn points.
                if (_currentSpace.IsQuickAR || _currentSpace.IsLargeScaleAR)
                {
                    _contentSpaceManager.MovePlayerToFirstContent();
                    LoadingProcessComplete();
                    return;
                }
                
                if (_currentSpace.IsPhysicalSpace && _contentSpaceManager.ScanMaterial != null && _contentSpaceManager.ScanLineMaterial != null)
                {
                    Debug.LogWarning("Changing Material property for Scanned environment to " + _contentSpaceManager.ScanMaterial.name);
                    // Needs _environmentViewer to be set and to hold a ModelViewer, inactive ones
                    // included; a new MeshTransmogrifier is added on each pass through here.
                    _environmentViewer.GetComponentInChildren<ModelViewer>(true).gameObject.AddComponent<MeshTransmogrifier>().Modify(
                        _contentSpaceManager.ScanMaterial,
                        _contentSpaceManager.ScanLineMaterial,
                        _contentSpaceManager.FlattenScanTriangles,
                        _contentSpaceManager.DrawLinesBetweenScanTriangles);
                }
                
                RoomSpawnPoints roomSpawnPoints = FindObjectOfType<RoomSpawnPoints>();
                var (position, direction, isPreDefined) = GetSpawnPoint(roomSpawnPoints);
                if (isPreDefined)
                {
                    PlacePlayer(position, direction, false, true);
                }
                else
                {
                    if (RaycastToLowestPoint(Vector3.zero, out var raycastHitLowestPoint))
                    {
                        Debug.Log("Found raycast under anchor " + raycastHitLowestPoint);
                        PlacePlayer(raycastHitLowestPoint, Vector3.zero, true, true);
                    }
                    else if (FindCenterOfSpace(out var spaceCenterPos))
                    {
                        Debug.Log("Found center of space " + spaceCenterPos);
                        if (RaycastToLowestPoint(spaceCenterPos, out raycastHitLowestPoint))
                        {
                            Debug.Log("Found raycast under center " + raycastHitLowestPoint);
                            PlacePlayer(raycastHitLowestPoint, Vector3.zero, true, true);
                        }
                        else
                        {
                            Debug.Log("No raycast under center " + raycastHitLowestPoint);
                            raycastHitLowestPoint = spaceCenterPos;
                            PlacePlayer(raycastHitLowestPoint, Vector3.zero, true, true);
                        }
                    }
                    else
                    {
                        var newPlayerPosition = _currentSpace.HasEnoughDataForQuickARSpace ? _currentSpace.GetMasterAnchorPosition() : _currentSpace.GetStartPosition();
                        PlacePlayer(newPlayerPosition, Vector3.zero, true, false); // Because the master anchor position is its footprint
                    }
                }
            }

            LoadingProcessComplete();
        }
        
        /// <summary>
        /// Searches from index ActorNumber - 1 downward for the first non-null spawn point,
        /// clamping to the array. With 3 points and actor 5, i = 4 and i = 3 both clamp to index 2,
        /// then indices 2, 1 and 0 follow. The look direction is the look-at point minus the
        /// position and is not normalized.
        /// </summary>
        private (Vector3, Vector3, bool) GetSpawnPoint(RoomSpawnPoints spawnPointContainer)
        {
            if (spawnPointContainer != null && spawnPointContainer.SpawnPoints.Length > 0)
            {
                // Place player at the defined spawn point related to actor number.
                for (int i = PhotonNetwork.LocalPlayer.ActorNumber - 1; i >= 0; i--)
                {
                    int clampedIndex = Mathf.Clamp(i, 0, spawnPointContainer.SpawnPoints.Length - 1);
                    var spawnPoint = spawnPointContainer.SpawnPoints[clampedIndex];
                    if (spawnPoint != null)
                    {
                        return (spawnPoint.position, spawnPointContainer.SpawnLookAtPoint - spawnPoint.position, true);
                    }
                }
            }

            // The false flag makes the caller ignore these vectors and fall back to raycasts.
            return (Vector3.zero, Vector3.right, false);
        }

        private bool RaycastToLowestPoint(Vector3 referencePoint, out Vector3 lowestPoint)
        {
            // Wraps the shared utility with fixed arguments so both call sites use the same
            // values.
            return RaycastingUtil.RaycastToLowestPoint(referencePoint, out lowestPoint, 1.25f, 0.5f, 10);
        }

        /// <summary>
        /// Uses the x and z of the bounds center with y at the top of the bounds. It returns false
        /// only when the bounds have zero size, though center is still assigned.
        /// </summary>
        private bool FindCenterOfSpace(out Vector3 center)
        {
            Bounds bounds = ColliderUtilities.GetBounds(_environmentViewer, false);
            center = bounds.center;
            center.y = bounds.max.y;
            
            if(bounds.size == Vector3.zero){
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Subclasses can override this; the base version shows the screen from _loadStartTime with
        /// the current tip duration, or hides it, and does nothing when LoadingScreen is null.
        /// </summary>
        protected virtual void SetLoadingPanelActive(bool active)
        {
            if(active)
                LoadingScreen?.PresentAnimated(_loadStartTime, GetTipDuration());
            else  
                LoadingScreen?.UnPresent();
        }

    }
}
