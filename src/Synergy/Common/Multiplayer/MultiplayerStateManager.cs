/*
 * Bridges local viewer, browser, scenario and anchor activity to a multiplayer session, and leaves
 * the actual network transport to subclasses through abstract Send and Request hooks. Outgoing
 * calls turn a viewer's GameObject into its id from ContentViewerUniqueIdManager. Depending on the
 * method, the call is then sent at once, dropped, or parked in a queue while the session is not
 * yet synchronized. After the MultiplayerManager reports a joined session, Update runs one queued
 * action per frame and marks the session synchronized once the queue is empty, which notifies
 * OnSynchronized subscribers. Incoming traffic goes the other way: subclasses call the protected
 * handlers, which find the matching networked controller on the target GameObject or raise one of
 * the public events. Leaving the session clears the queue and both flags, so work queued before
 * leaving is discarded.
 */
using Newtonsoft.Json;
using Photon.Pun;
using Synergy.Modules.PopupSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer
{
    /// <summary>
    /// Whichever instance was enabled last becomes the static Instance, so outside code reaches the
    /// session through that one object.
    /// </summary>
    public abstract class MultiplayerStateManager : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned in the inspector. OnEnable and OnDisable dereference it without a null
        /// check, and the static MultiplayerManager property reads it through Instance.
        /// </summary>
        [SerializeField]
        protected MultiplayerManager _multiplayerManager;

        /// <summary>
        /// Set in OnEnable and cleared neither in OnDisable nor in OnDestroy. It therefore keeps
        /// pointing at the last enabled instance even after that instance is disabled.
        /// </summary>
        public static MultiplayerStateManager Instance;

        /// <summary>
        /// Yields null when no instance has been enabled yet; otherwise it yields the serialized
        /// manager of the current Instance.
        /// </summary>
        public static MultiplayerManager MultiplayerManager => Instance?._multiplayerManager;

        /// <summary>
        /// True from OnJoinedSession until OnLeftSession. Update does nothing while it is false, so
        /// queued work waits for a session.
        /// </summary>
        private bool _dispatchMessage = false;
        /// <summary>
        /// True only after a join, once Update has found the queue empty. Most outgoing methods
        /// test it to choose between sending now, queueing and dropping.
        /// </summary>
        private bool _isSynced = false;

        /// <summary>
        /// Each event in this block is raised from one protected handler in this class, because C#
        /// lets only the declaring class invoke an event. Subclasses reach the listeners by calling
        /// those handlers when a network message arrives.
        /// </summary>
        public event Action<bool> AnchorAligningStateChangedEvent;
        public event Action<string> ContentSpaceStateReceivedEvent;
        public event Action ContentSpaceStateErrorEvent;
        public event Action<string> ContentSpaceNameChangedEvent;
        public event Action<bool> ScenarioCreatedResponseEvent;
        public event Action<bool> ScenarioStartResponseEvent;
        public event Action<GameObject, int, int, string> RequestActiveBrowserRoleEvent;
        public event Action<string, int, int, string, string> UpdateActiveBrowserEvent;
        public event Action<int> RequestGetActiveBrowserStateEvent;
        public event Action<string, string, string> SynchronizeBrowserDataEvent;
        public event Action SetActiveBrowserIdleEvent;
        public event Action<string> SharedSessionStateChangedEvent;
        public event Action SharedSessionStateRequestedEvent;
        public event Action<string> PrepareToJumpToRoomEvent;
        public event Action<byte[]> AgoraConnectionUpdatedEvent;
        public event Action<byte[]> RemoteVideoUpdatedEvent;
        public event Action<string, string, int> MasterAnchorReceivedEvent;
        public event Action ARHostKickedPlayer;
        public event Action<string> ArPlanesUpdated;

        /// <summary>
        /// Remembered so that a new host-align request closes the popup still open from the
        /// previous one instead of stacking a second popup on it.
        /// </summary>
        private Synergy.Modules.PopupSystem.SynergyPopup _alignmentPopup;

        /// <summary>
        /// Subscribing while already synchronized runs the handler immediately and also keeps it
        /// subscribed. It therefore runs again on every later transition to synchronized, for
        /// example after leaving and rejoining a session.
        /// </summary>
        public event Action OnSynchronized
        {
            add
            {
                if (_isSynced)
                {
                    value();
                }

                _onSynchronized += value;
            }

            remove => _onSynchronized -= value;
        }

        /// <summary>
        /// Backing delegate for OnSynchronized, invoked by Update when _isSynced turns true.
        /// </summary>
        private Action _onSynchronized;

        /// <summary>
        /// Registers this object as Instance and listens for session join and leave. The matching
        /// unsubscribe is in OnDisable, so a disabled manager stops reacting to session changes but
        /// keeps whatever is queued.
        /// </summary>
        private void OnEnable()
        {
            Instance = this;
            _multiplayerManager.JoinedSession += OnJoinedSession;
            _multiplayerManager.LeftSession += OnLeftSession;
        }

        private void OnDisable()
        {
            _multiplayerManager.JoinedSession -= OnJoinedSession;
            _multiplayerManager.LeftSession -= OnLeftSession;
        }

        /// <summary>
        /// Must be called for exporting to work. The content saver and storage manager are captured
        /// only when ContentSystemInitialized fires after this subscription, which OnDestroy undoes
        /// rather than OnDisable.
        /// </summary>
        public void Init(ContentSystemManager contentSystemManager)
        {
            _contentSystemManager = contentSystemManager;
            _contentSystemManager.ContentSystemInitialized += OnContentSystemInitialized;
        }

        private void OnDestroy()
        {
            if (_contentSystemManager != null)
            {
                _contentSystemManager.ContentSystemInitialized -= OnContentSystemInitialized;
            }
        }

        /// <summary>
        /// Drains at most one queued action per frame, then works out the sync flag again. Example:
        /// three actions queued before joining run on the first three frames after the join. On the
        /// third frame the queue count reaches zero, _isSynced becomes true and OnSynchronized
        /// fires. With an empty queue, the first frame after joining sets the flag at once.
        /// </summary>
        private void Update()
        {
            if (!_dispatchMessage)
            {
                return;
            }

            if (_mainThreadWorkloads.Count > 0)
            {
                Action shiftedWorkload = _mainThreadWorkloads.Dequeue();
                shiftedWorkload?.Invoke();
            }

            // The early return already guarantees _dispatchMessage, so this is true exactly when
            // the queue is empty. If two actions are queued while synced, the first dequeue leaves
            // one behind and the flag drops back to false. Calls made during that time are then
            // queued until the queue empties and OnSynchronized fires again.
            var syncState = _mainThreadWorkloads.Count == 0 && _dispatchMessage;

            // Only a change is acted on, so OnSynchronized fires once per false-to-true transition
            // rather than every frame.
            if (_isSynced != syncState)
            {
                _isSynced = syncState;

                if (_isSynced)
                {
                    _onSynchronized?.Invoke();
                }
            }
        }

        /// <summary>
        /// Live state pushes are dropped, not queued, while unsynchronized, so a change made before
        /// sync is never sent by this method. The parent must be a live object because its
        /// GameObject is read without a null check.
        /// </summary>
        public void UpdateVideoState(MonoBehaviour parent, byte[] videoViewerState)
        {
            if (!_isSynced)
            {
                return;
            }
            SendUpdateVideoViewerMessage(ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject), videoViewerState);
        }

        public void UpdateAnimationState(MonoBehaviour parent, string animationUiState)
        {
            if (!_isSynced)
            {
                return;
            }
            SendUpdateAnimationControllerMessage(ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject), animationUiState);
        }

        public void UpdateVisibilityEntryState(MonoBehaviour parent, string ID, bool state)
        {
            if (!_isSynced)
            {
                return;
            }

            SendUpdateVisibilityEntryState(ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject), ID, state);
        }

        /// <summary>
        /// Answers a visibility model request by passing the requesting actor number through to the
        /// transport. Like the other push methods, it is silently dropped when not synchronized.
        /// </summary>
        public void ReturnRequestVisibilityModel(MonoBehaviour parent, byte[] visibilityModel, int actorNumber)
        {
            if (!_isSynced)
            {
                return;
            }
            SendRequestedVisibilityModel(ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject), visibilityModel, actorNumber);
        }

        public void UpdateInfoPanelState(MonoBehaviour parent, bool state)
        {
            if (!_isSynced)
            {
                return;
            }
            SendUpdateInfoPanelState(ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject), state);
        }

        /// <summary>
        /// Same drop-when-unsynced rule as the other pushes. The ViewerState object itself goes to
        /// the subclass, while OnReceiveViewerState on the other end decodes bytes with
        /// ViewerState.FromByteArray.
        /// </summary>
        public void UpdateViewerState(MonoBehaviour parent, ViewerState viewerState)
        {
            if (!_isSynced)
            {
                return;
            }

            var uniqueId = ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject);
            SendUpdateViewerState(uniqueId, viewerState);
        }

        /// <summary>
        /// The null check sits inside the local function, so it covers both the immediate and the
        /// queued path against a parent destroyed in the meantime. Unity's overloaded null
        /// comparison also treats destroyed objects as null.
        /// </summary>
        public void RequestViewerState(MonoBehaviour parent)
        {
            void action()
            {
                if (parent == null)
                {
                    return;
                }

                var uniqueId = ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject);
                SendRequestViewerState(uniqueId);
            }

            DoOrEnqueue(action);
        }

        /// <summary>
        /// Shared helper for the queue-or-run choice. While unsynchronized, the action is queued
        /// behind any earlier work, so requests keep their call order.
        /// </summary>
        private void DoOrEnqueue(Action action)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(action);
            }
            else
            {
                action?.Invoke();
            }
        }

        /// <summary>
        /// Request pattern used by the Get methods below. When unsynchronized, the id lookup is
        /// deferred into the queue and checks the parent again, since the viewer may be destroyed
        /// before Update reaches it. The immediate path assumes a live parent.
        /// </summary>
        public void GetVideoViewerStateFromHost(MonoBehaviour parent)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    if (parent != null)
                    {
                        RequestUpdateVideoViewerMessage(ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject));
                    }
                });
                return;
            }
            var uniqueId = ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject);
            RequestUpdateVideoViewerMessage(uniqueId);
        }

        public void GetAnimationControllerStateFromHost(MonoBehaviour parent)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    if (parent != null)
                    {
                        RequestUpdateAnimationControllerMessage(ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject));
                    }
                });
                return;
            }
            var uniqueId = ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject);
            RequestUpdateAnimationControllerMessage(uniqueId);
        }

        /// <summary>
        /// The actor number is captured in the closure, so the queued request still targets the
        /// actor passed at call time.
        /// </summary>
        public void GetVisibilityModelFromActor(MonoBehaviour parent, int actorNumber)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    if (parent != null)
                    {
                        RequestUpdateVisibilityModel(ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject), actorNumber);
                    }
                });
                return;
            }
            var uniqueId = ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject);
            RequestUpdateVisibilityModel(uniqueId, actorNumber);
        }

        public void GetInfoPanelStateFromHost(MonoBehaviour parent)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    if (parent != null)
                    {
                        RequestUpdateInfoPanelState(ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject));
                    }
                });
                return;
            }
            var uniqueId = ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject);
            RequestUpdateInfoPanelState(uniqueId);
        }

        /// <summary>
        /// Connection payloads are queued rather than dropped, so an update issued before sync is
        /// still sent once the queue drains.
        /// </summary>
        public void UpdateAgoraConnection(byte[] connectionInfo)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() => { SendAgoraConnectionUpdate(connectionInfo); });
                return;
            }
            SendAgoraConnectionUpdate(connectionInfo);
        }

        /// <summary>
        /// userId is handed on as the actor number argument of the transport hook.
        /// </summary>
        public void UpdateRemoteVideoConnection(int userId, byte[] connectionInfo)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() => { SendRemoteVideoConnectionUpdate(userId, connectionInfo); });
                return;
            }
            SendRemoteVideoConnectionUpdate(userId, connectionInfo);
        }

        /// <summary>
        /// The local actor number is read before the sync check, so a queued request carries the id
        /// the player had at call time rather than at send time.
        /// </summary>
        public void RequestActiveBrowser(string viewerId, int activeRole, string url)
        {
            // get the local player id //
            int requestingPlayer = PhotonNetwork.LocalPlayer.ActorNumber;
            if (!_isSynced)
            {
                // The queued path skips the request if the viewer id no longer resolves to an
                // object through GetGameObjectImmediately; the immediate path sends without that
                // check.
                _mainThreadWorkloads.Enqueue(() =>
                {
                    if (ContentViewerUniqueIdManager.GetGameObjectImmediately(viewerId) != null)
                    {
                        SendRequestActiveBrowser(viewerId, activeRole, requestingPlayer, url);
                    }
                });
                return;
            }
            SendRequestActiveBrowser(viewerId, activeRole, requestingPlayer, url);
        }

        /// <summary>
        /// sendOnlyToThisPlayer is passed through as the receivingPlayer argument of the transport
        /// hook; the other values go out unchanged.
        /// </summary>
        public void UpdateActiveBrowserState(string activeBrowserId, int activeRole, int activePlayerId,
            int sendOnlyToThisPlayer, string url, string pageTitle)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    SendUpdateActiveBrowserState(activeBrowserId, activeRole, activePlayerId, sendOnlyToThisPlayer, url,
                        pageTitle);
                });
                return;
            }
            SendUpdateActiveBrowserState(activeBrowserId, activeRole, activePlayerId, sendOnlyToThisPlayer, url, pageTitle);
        }

        /// <summary>
        /// The request carries the local actor number, read before any queueing, and arrives on the
        /// receiving side through OnRequestGetActiveBrowserState as sendingPlayerId.
        /// </summary>
        public void GetActiveBrowser()
        {
            int requestingPlayer = PhotonNetwork.LocalPlayer.ActorNumber;

            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() => { RequestGetActiveBrowserState(requestingPlayer); });
                return;
            }
            RequestGetActiveBrowserState(requestingPlayer);
        }

        public void SetActiveBrowserIdle()
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() => { SendSetActiveBrowserIdle(); });
                return;
            }
            SendSetActiveBrowserIdle();
        }

        public void SynchronizeBrowserData(string activeBrowserId, string url, string title)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() => { SendSynchronizeBrowserData(activeBrowserId, url, title); });
                return;
            }

            SendSynchronizeBrowserData(activeBrowserId, url, title);
        }

        /// <summary>
        /// newValues is captured by reference in the queued closure. Changes the caller makes to
        /// that same array before the queue drains are what actually get sent.
        /// </summary>
        public void UpdateTextViewerState(MonoBehaviour parent, params object[] newValues)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    if (parent != null)
                    {
                        SendUpdateTextViewerMessage(ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject), newValues);
                    }
                });
                return;
            }
            var uniqueId = ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject);
            SendUpdateTextViewerMessage(uniqueId, newValues);
        }

        public void GetTextViewerStateFromHost(MonoBehaviour parent)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    if (parent != null)
                    {
                        RequestUpdateTextViewerMessage(ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject));
                    }
                });
                return;
            }
            var uniqueId = ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject);
            RequestUpdateTextViewerMessage(uniqueId);
        }

        /// <summary>
        /// The action enum is sent as its int value and cast back to the enum in OnUpdatePDFViewer,
        /// so both ends must agree on the enum's numbering.
        /// </summary>
        public void UpdatePDFViewerState(MonoBehaviour parent, NetworkedPDFViewerController.PDFViewerAction action, params object[] newValues)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    if (parent != null)
                    {
                        SendUpdatePDFViewerMessage(ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject), (int)action, newValues);
                    }
                });
                return;
            }
            var uniqueId = ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject);
            SendUpdatePDFViewerMessage(uniqueId, (int)action, newValues);
        }

        public void GetPDFViewerStateFromHost(MonoBehaviour parent)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    if (parent != null)
                    {
                        RequestUpdatePDFViewerMessage(ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject));
                    }
                });
                return;
            }
            var uniqueId = ContentViewerUniqueIdManager.GetUniqueId(parent.gameObject);
            RequestUpdatePDFViewerMessage(uniqueId);
        }

        /// <summary>
        /// Sent immediately, with no sync check and no queueing, unlike the other scenario calls.
        /// </summary>
        public void RequestFullScenarioStateFromHost()
        {
            var playerId = PhotonNetwork.LocalPlayer.ActorNumber;
            SendRequestFullScenarioStateFromHost(playerId);
        }

        /// <summary>
        /// The caller's actor number is attached to the request and captured before queueing, as in
        /// the other master-directed calls.
        /// </summary>
        public void CreateNewScenarioOnMaster(string scenarioTitle)
        {
            var playerId = PhotonNetwork.LocalPlayer.ActorNumber;
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    SendCreateNewScenarioOnMaster(scenarioTitle, playerId);
                });
                return;
            }
            SendCreateNewScenarioOnMaster(scenarioTitle, playerId);
        }

        /// <summary>
        /// Always queued, even when synchronized, so it runs on a later frame through Update.
        /// Before a join it waits for the session, and leaving the session before it runs discards
        /// it.
        /// </summary>
        public void ChangeScenarioDescription(string scenarioDescription)
        {
            _mainThreadWorkloads.Enqueue(() =>
            {
                SendChangeScenarioDescription(scenarioDescription);
            });
        }

        /// <summary>
        /// The BackendFileInfo is serialized to JSON bytes before the sync check. A queued send
        /// therefore carries the object's state at call time, not at send time.
        /// </summary>
        public void StartScenarioPlayOnMaster(BackendFileInfo scenarioInfo)
        {
            var playerId = PhotonNetwork.LocalPlayer.ActorNumber;
            var data = JsonHelper.ToJsonBytes(scenarioInfo);
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    SendStartScenarioPlayOnMaster(data, playerId);
                });
                return;
            }
            SendStartScenarioPlayOnMaster(data, playerId);
        }

        /// <summary>
        /// Same serialize-first pattern as StartScenarioPlayOnMaster, applied to the viewer setup
        /// together with the local actor number.
        /// </summary>
        public void SetViewerLockedOnMaster(ModelViewerSetup viewerSetup)
        {
            var playerId = PhotonNetwork.LocalPlayer.ActorNumber;
            var data = JsonHelper.ToJsonBytes(viewerSetup);
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    SendSetViewerLockedOnMaster(data, playerId);
                });
                return;
            }
            SendSetViewerLockedOnMaster(data, playerId);
        }

        /// <summary>
        /// Playback start, stop, step and swap share one rule: they queue while unsynchronized and
        /// send immediately otherwise.
        /// </summary>
        public void StartScenarioPlay(string scenarioId)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    SendStartScenarioPlay(scenarioId);
                });
                return;
            }

            SendStartScenarioPlay(scenarioId);
        }

        /// <summary>
        /// Goes through DoOrEnqueue, so it follows the same queue-when-unsynced rule as the
        /// playback calls.
        /// </summary>
        public void DeleteScenario(string scenarioId)
        {
            DoOrEnqueue(() =>
            {
                SendDeleteScenario(scenarioId);
            });
        }

        public void StopScenarioPlay()
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    SendStopScenarioPlay();
                });
                return;
            }

            SendStopScenarioPlay();
        }

        public void StepScenarioPlay(int scenarioStep)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    SendStepScenarioPlay(scenarioStep);
                });
                return;
            }

            SendStepScenarioPlay(scenarioStep);
        }

        public void SwapScenarioSteps(int indexA, int indexB, string stepACheckId)
        {
            if (!_isSynced)
            {
                _mainThreadWorkloads.Enqueue(() =>
                {
                    SendSwapScenarioSteps(indexA, indexB, stepACheckId);
                });
                return;
            }

            SendSwapScenarioSteps(indexA, indexB, stepACheckId);
        }

        /// <summary>
        /// Always queued, like ChangeScenarioDescription. Several of these in one frame while
        /// synchronized make Update clear the sync flag until they have all run.
        /// </summary>
        public void DeleteScenarioStep(int index)
        {
            _mainThreadWorkloads.Enqueue(() =>
            {
                SendDeleteScenarioStep(index);
            });
        }

        public void AddScenarioStep(string uniqueId)
        {
            _mainThreadWorkloads.Enqueue(() =>
            {
                SendAddScenarioStep(uniqueId);
            });
        }

        /// <summary>
        /// The file info is serialized immediately and only the resulting bytes are queued; the
        /// send always goes through the queue.
        /// </summary>
        public void ScenarioSaved(BackendFileInfo backendFileInfo)
        {
            byte[] data = JsonHelper.ToJsonBytes(backendFileInfo);
            _mainThreadWorkloads.Enqueue(() =>
            {
                SendScenarioSaved(data);
            });
        }

        /// <summary>
        /// Unlike most calls here, an aligning-state change made outside a synchronized session is
        /// logged and lost rather than queued.
        /// </summary>
        public void SetAnchorAligningState(bool isAligning)
        {
            if (!_isSynced)
            {
                Debug.Log(
                    $"{nameof(MultiplayerStateManager)}: An anchor aligning state notification was not sent as the client is not in a session");
                return;
            }

            SendSetAnchorAligningState(isAligning);
        }

        /// <summary>
        /// Sent straight to the transport with no sync check, as is the name change below.
        /// </summary>
        public void RequestContentSpaceState()
        {
            SendContentSpaceRequest();
        }

        public void SendContentSpaceNameChange(string newName)
        {
            SendContentSpaceNameChanged(newName);
        }

        /// <summary>
        /// Handler for ContentSystemInitialized. Until it runs, _contentSaver is null and
        /// ExportContentSpaceState cannot save sub-files.
        /// </summary>
        private void OnContentSystemInitialized(StorageManager storageManager, IContentSaver contentSaver)
        {
            _storageManager = storageManager;
            _contentSaver = contentSaver;
        }

        /// <summary>
        /// Turns the current content space setup into JSON. It prefers the active content space and
        /// falls back to the loaded setup of the current one. With neither, it logs an error and
        /// passes null to the compressed callback. Unsaved sub-files are saved first, and the
        /// results reach the callbacks from the tracker's completion callback, not from this call
        /// directly.
        /// </summary>
        public void ExportContentSpaceState(
            Action<byte[]> OnCompressedJsonDataReady,
            Action<byte[]> OnUncompressedJsonDataReady,
            Action<List<object>> OnError
        )
        {
            var contentSpaceManager = MonoSingleton<ContentSpaceManager>.Instance;
            ContentSpace activeContentSpace = contentSpaceManager.ActiveContentSpace;

            ContentSpaceSetup csetup = null;

            if (activeContentSpace == null)
            {
                if (contentSpaceManager.CurrentContentSpace == null)
                {
                    Debug.LogError("No current content space");
                    OnCompressedJsonDataReady(null);
                    return;
                }

                csetup = contentSpaceManager.CurrentContentSpace.GetLoadedSetup();
            }
            else
            {
                csetup = activeContentSpace.GetContentSpaceSetup();
            }

            // The progress callback ignores updates; only completion matters here.
            ProgressTracker progressTracker = new ProgressTracker((progress) => { });

            _contentSaver.SaveUnsavedSubFiles(csetup, progressTracker, true);

            // An empty error list means saving succeeded. The uncompressed callback then gets the
            // JSON first, and the compressed callback gets the CompressionUtil output of the same
            // string. Any errors skip serialization and go only to OnError.
            progressTracker.CallbackWhenComplete((t, errorList) =>
            {
                if (errorList.Count == 0)
                {
                    // TypeNameHandling.Auto writes type names for values whose runtime type
                    // differs from the declared type, so polymorphic members of the setup can be
                    // restored on deserialization. NullValueHandling.Include writes null members
                    // explicitly.
                    string jsonToCompress = JsonHelper.ToJson(csetup, false, TypeNameHandling.Auto, NullValueHandling.Include);

                    OnUncompressedJsonDataReady?.Invoke(JsonHelper.ToJsonBytes(jsonToCompress));

                    byte[] compressedData = CompressionUtil.Compress(jsonToCompress);

                    OnCompressedJsonDataReady?.Invoke(compressedData);
                }
                else
                {
                    OnError?.Invoke(errorList);
                }
            });
        }

        /// <summary>
        /// Awaitable wrapper that returns only the uncompressed JSON bytes. Error entries are cast
        /// to string, so each must be a string, and each becomes an Exception. Awaiting the task
        /// then throws the first of those exceptions.
        /// </summary>
        public async Task<byte[]> ExportContentSpaceState()
        {
            TaskCompletionSource<byte[]> tcs = new TaskCompletionSource<byte[]>();
            ExportContentSpaceState(null,
                (uncompressedData) => { tcs.SetResult(uncompressedData); },
                (errorList) =>
                {
                    IEnumerable<Exception> exceptions = errorList.Cast<string>()
                        .Select(error => new Exception(error))
                        .ToList();

                    tcs.SetException(exceptions);
                }
            );
            return await tcs.Task;
        }

        /// <summary>
        /// Protected raisers like this one let subclasses, which cannot invoke the base class
        /// events themselves, forward received messages to listeners.
        /// </summary>
        protected void ContentSpaceStateReceived(string json)
        {
            ContentSpaceStateReceivedEvent?.Invoke(json);
        }

        protected void ContentSpaceStateError()
        {
            ContentSpaceStateErrorEvent?.Invoke();
        }

        protected void ContentSpaceNameChanged(string newName)
        {
            ContentSpaceNameChangedEvent?.Invoke(newName);
        }

        protected void ScenarioCreatedResponse(bool createdSuccesfully)
        {
            ScenarioCreatedResponseEvent?.Invoke(createdSuccesfully);
        }

        /// <summary>
        /// This method's name differs from its event: it raises ScenarioStartResponseEvent.
        /// </summary>
        protected void ScenarioSpawnResponse(bool startedSuccesfully)
        {
            ScenarioStartResponseEvent?.Invoke(startedSuccesfully);
        }

        /// <summary>
        /// Routes content viewer destruction through DestroyNetworkObject for the rest of the
        /// session and turns on queue draining. An override that skips the base call leaves
        /// _dispatchMessage false, so the queue never drains and the session never counts as
        /// synchronized.
        /// </summary>
        protected virtual void OnJoinedSession()
        {
            MonoSingleton<ContentSpaceManager>.Instance.GetContentViewerSpawner().SetDestroyContentViewerMethod(DestroyNetworkObject);
            _dispatchMessage = true;
        }

        /// <summary>
        /// Requires a PhotonView on the object, and the destroy is delegated to
        /// TakeOwnershipAndDestroy with this manager passed along.
        /// </summary>
        private void DestroyNetworkObject(GameObject networkedObjectToDestroy)
        {
            networkedObjectToDestroy.GetComponent<PhotonView>().TakeOwnershipAndDestroy(this);
        }

        /// <summary>
        /// Undoes OnJoinedSession in full: ids are pruned, the spawner's destroy method is reset,
        /// both flags go false and every queued action is dropped without running. An override that
        /// skips the base call leaves the flags and queue as they were.
        /// </summary>
        protected virtual void OnLeftSession()
        {
            ContentViewerUniqueIdManager.Prune();
            MonoSingleton<ContentSpaceManager>.Instance.GetContentViewerSpawner().ResetDestroyContentViewerMethod();
            _isSynced = false;
            _dispatchMessage = false;
            _mainThreadWorkloads.Clear();
        }

        /// <summary>
        /// Pattern shared by the receive handlers below. A missing target object or a missing
        /// controller component only logs a warning, so a message for a viewer that no longer
        /// exists is ignored.
        /// </summary>
        protected void OnIotDashboardUpdated(GameObject obj, string payload)
        {
            if (obj == null || !obj.TryGetComponent(out NetworkedIotDashboardViewerController iotViewer))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkedIotDashboardViewerController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }

            iotViewer.OnIotDashboardUpdated(payload);
        }

        protected void OnSharedSessionStateChanged(string stateJson)
        {
            SharedSessionStateChangedEvent?.Invoke(stateJson);
        }

        protected void OnSharedSessionStateRequested()
        {
            SharedSessionStateRequestedEvent?.Invoke();
        }

        protected void OnPrepareToJumpRoom(string sessionSpaceId)
        {
            PrepareToJumpToRoomEvent?.Invoke(sessionSpaceId);
        }

        protected void OnMasterAnchorReceived(string anchorId, string masterAnchorIdentifier, int anchorVersion)
        {
            MasterAnchorReceivedEvent?.Invoke(anchorId, masterAnchorIdentifier, anchorVersion);
        }

        /// <summary>
        /// Replaces any popup left from an earlier request and shows a single-button notice. The
        /// user request string is used only in the header.
        /// </summary>
        protected void OnHostAlignRequest(string userRequest)
        {
            if (_alignmentPopup != null)
            {
                _alignmentPopup.ClosePopup();
            }

            // When the data check passes, the message asks to save the space; when it fails, it
            // asks to gather more location data first.
            var popupDescription = CheckIfSufficientQuickARData()
                ? "You must first save the space to add your local location data, \nbefore they can proceed with this action"
                : "You must first gather more location data and save the space";
            var requestPopupSettings = new RequestPopupSettings
            {
                Header = "User request to " + userRequest,
                Message = popupDescription,
                MessageType = PopupManager.MessageType.request,
                Buttons = new List<PopupButton> { new PopupButton("Understood", null, global::Common.CVI.StylableButton.ColorTheme.Dark) }
            };
            _alignmentPopup = MonoSingleton<Synergy.Modules.PopupSystem.PopupManager>.Instance.CallRequestPopup(requestPopupSettings);
        }

        /// <summary>
        /// Returns false only for a QuickAR space that lacks enough data; any active space that is
        /// not QuickAR counts as sufficient. ActiveContentSpace is read without a null check, so an
        /// active space must exist.
        /// </summary>
        protected bool CheckIfSufficientQuickARData()
        {
            if (MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.IsQuickAR &&
                !MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.HasEnoughDataForQuickARSpace)
            {
                return false;
            }

            return true;
        }

        protected void QuickARKickedPlayer()
        {
            ARHostKickedPlayer?.Invoke();
        }

        protected void OnArPlanesUpdated(string json)
        {
            ArPlanesUpdated?.Invoke(json);
        }

        protected void OnUpdateVideoPlayer(GameObject obj, byte[] videoViewerState)
        {
            if (obj == null || !obj.TryGetComponent(out NetworkedVideoPlayerController videoController))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkedVideoPlayerController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }

            videoController.SetVideoPlayerState(videoViewerState);
        }

        /// <summary>
        /// Hands a received state request to the video controller on the target object, which
        /// decides what to send back.
        /// </summary>
        protected void OnRequestVideoViewerState(GameObject obj)
        {
            if (obj == null || !obj.TryGetComponent(out NetworkedVideoPlayerController videoController))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkedVideoPlayerController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }

            videoController.OnRequestVideoViewerState();
        }

        protected void OnUpdateAnimationController(GameObject obj, string animationUiState)
        {
            if (obj == null || !obj.TryGetComponent(out NetworkedModelAnimationController animationController))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkedModelAnimationController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }

            animationController.SetAnimationControllerState(animationUiState);
        }

        protected void OnRequestAnimationControllerState(GameObject obj)
        {
            if (obj == null || !obj.TryGetComponent(out NetworkedModelAnimationController animationController))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkedModelAnimationController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }

            animationController.OnRequestAnimationControllerState();
        }

        protected void OnUpdateVisibilityState(GameObject obj, string entryId, bool toggled)
        {
            if (obj == null || !obj.TryGetComponent(out NetworkVisibilityManagerController visibilityController))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkVisibilityManagerController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }

            visibilityController.UpdateVisibilityModelEntry(entryId, toggled);
        }

        protected void OnUpdateVisibilityModel(GameObject obj, byte[] visibilityModel)
        {
            if (obj == null || !obj.TryGetComponent(out NetworkVisibilityManagerController visibilityController))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkVisibilityManagerController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }

            visibilityController.SetVisibilityModel(visibilityModel);
        }

        protected void OnRequestUpdatedVisibilityModel(GameObject obj, int actorNumber)
        {
            if (obj == null || !obj.TryGetComponent(out NetworkVisibilityManagerController visibilityController))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkVisibilityManagerController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }

            visibilityController.OnRequestVisibilityModelUpdate(actorNumber);
        }

        protected void OnRequestInfoPanelState(GameObject obj)
        {
            if (obj == null || !obj.TryGetComponent(out NetworkedInfoPanelUiController infoPanelController))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkedInfoPanelUiController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }

            infoPanelController.OnRequestInfoPanelState();
        }

        protected void OnUpdateInfoPanelState(GameObject obj, bool state)
        {
            if (obj == null || !obj.TryGetComponent(out NetworkedInfoPanelUiController infoPanelController))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkedInfoPanelUiController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }

            infoPanelController.SetInfoPanelActiveState(state);
        }

        protected void OnSendAgoraConnectionUpdate(byte[] connectionInfo)
        {
            AgoraConnectionUpdatedEvent?.Invoke(connectionInfo);
        }

        protected void OnSendRemoteVideoConnectionUpdate(byte[] connectionInfo)
        {
            RemoteVideoUpdatedEvent?.Invoke(connectionInfo);
        }

        protected void OnRequestActiveBrowserRole(GameObject obj, int activeRole, int sendingPlayerId, string url)
        {
            RequestActiveBrowserRoleEvent?.Invoke(obj, activeRole, sendingPlayerId, url);
        }

        protected void OnSendUpdateActiveBrowserState(string activeBrowserId, int activeRole, int activePlayerId,
            string url, string pageTitle)
        {
            UpdateActiveBrowserEvent?.Invoke(activeBrowserId, activeRole, activePlayerId, url, pageTitle);
        }

        protected void OnSendSynchronizeBrowserData(string activeBrowserId, string url, string title)
        {
            SynchronizeBrowserDataEvent?.Invoke(activeBrowserId, url, title);
        }

        protected void OnSendSetActiveBrowserIdle()
        {
            SetActiveBrowserIdleEvent?.Invoke();
        }

        protected void OnRequestGetActiveBrowserState(int sendingPlayerId)
        {
            RequestGetActiveBrowserStateEvent?.Invoke(sendingPlayerId);
        }

        /// <summary>
        /// Unlike the other handlers, this one also searches child objects through
        /// GetComponentInChildren. OnRequestTextViewerState looks only on the object itself.
        /// </summary>
        protected void OnUpdateTextViewer(GameObject obj, params object[] newValues)
        {
            NetworkedTextViewerController viewerController;
            if (obj == null || (viewerController = obj.GetComponentInChildren<NetworkedTextViewerController>()) == null)
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkedTextViewerController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }

            viewerController.SetNewTextViewerContent(newValues);
        }

        /// <summary>
        /// The int action is cast back to the PDFViewerAction enum, mirroring the int cast made in
        /// UpdatePDFViewerState.
        /// </summary>
        protected void OnUpdatePDFViewer(GameObject obj, int action, params object[] newValues)
        {
            if (obj == null || !obj.TryGetComponent(out NetworkedPDFViewerController viewerController))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkedPDFViewerController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }
            viewerController.SetPdfViewerState((NetworkedPDFViewerController.PDFViewerAction)action, newValues);
        }

        /// <summary>
        /// Answers a state request by having the viewer push its current state again through
        /// ForceSendState.
        /// </summary>
        protected void OnRequestViewerState(GameObject viewer)
        {
            if (viewer == null || !viewer.TryGetComponent(out NetworkedViewerController networkedViewer))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkedViewerController)} on {(viewer != null ? viewer.name : "null")}", viewer);
                return;
            }

            networkedViewer.ForceSendState();
        }

        /// <summary>
        /// Incoming bytes are decoded with ViewerState.FromByteArray before being applied.
        /// </summary>
        protected void OnReceiveViewerState(GameObject viewer, byte[] viewerStateData)
        {
            if (viewer == null || !viewer.TryGetComponent(out NetworkedViewerController networkedViewer))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkedViewerController)} on {(viewer != null ? viewer.name : "null")}", viewer);
                return;
            }

            networkedViewer.ReceiveState(ViewerState.FromByteArray(viewerStateData));
        }

        protected void OnRequestTextViewerState(GameObject obj)
        {
            if (obj == null || !obj.TryGetComponent(out NetworkedTextViewerController viewerController))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkedTextViewerController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }

            viewerController.OnRequestTextViewerState();
        }

        protected void OnRequestPDFViewerState(GameObject obj)
        {
            if (obj == null || !obj.TryGetComponent(out NetworkedPDFViewerController viewerController))
            {
                Debug.LogWarning($"Unable to find {typeof(NetworkedPDFViewerController)} on {(obj != null ? obj.name : "null")}", obj);
                return;
            }

            viewerController.OnRequestPDFViewerState();
        }

        /// <summary>
        /// Scenario handlers from here on forward to the NetworkedScenarioController singleton;
        /// here the second argument is passed as null.
        /// </summary>
        protected void OnStartScenarioPlay(string scenarioId)
        {
            MonoSingleton<NetworkedScenarioController>.Instance.StartScenarioPlay(scenarioId, null);
        }

        protected void OnChangeScenarioDescription(string scenarioDescription)
        {
            MonoSingleton<NetworkedScenarioController>.Instance.ChangeScenarioDescription(scenarioDescription);
        }

        protected void OnDeleteScenario(string scenarioId)
        {
            MonoSingleton<NetworkedScenarioController>.Instance.DeleteScenario(scenarioId);
        }

        protected void OnStopScenarioPlay()
        {
            MonoSingleton<NetworkedScenarioController>.Instance.StopScenarioPlay();
        }

        protected void OnStepScenarioPlay(int scenarioStep)
        {
            MonoSingleton<NetworkedScenarioController>.Instance.StepScenarioPlay(scenarioStep);
        }

        protected void OnSwapScenarioSteps(int indexA, int indexB, string stepACheckId)
        {
            MonoSingleton<NetworkedScenarioController>.Instance.SwapScenarioSteps(indexA, indexB, stepACheckId);
        }

        protected void OnDeleteScenarioStep(int index)
        {
            MonoSingleton<NetworkedScenarioController>.Instance.DeleteScenarioStep(index);
        }

        protected void OnAddScenarioStep(string uniqueId)
        {
            MonoSingleton<NetworkedScenarioController>.Instance.AddScenarioStep(uniqueId);
        }

        protected void OnScenarioSaved(BackendFileInfo backendFileInfo)
        {
            MonoSingleton<NetworkedScenarioController>.Instance.ScenarioSaved(backendFileInfo);
        }

        protected void OnSetAnchorAligningState(bool isAligning)
        {
            AnchorAligningStateChangedEvent?.Invoke(isAligning);
        }

        /// <summary>
        /// Workloads queued until the session is synchronized, processed one per frame in Update
        /// </summary>
        private Queue<Action> _mainThreadWorkloads = new Queue<Action>();
        /// <summary>
        /// Kept so OnDestroy can unsubscribe from ContentSystemInitialized.
        /// </summary>
        private ContentSystemManager _contentSystemManager;
        /// <summary>
        /// Protected so subclasses can reach the storage manager. It stays null until
        /// ContentSystemInitialized has fired after Init.
        /// </summary>
        protected StorageManager _storageManager;
        /// <summary>
        /// Used by ExportContentSpaceState to save unsaved sub-files before serializing.
        /// </summary>
        private IContentSaver _contentSaver;

        /// <summary>
        /// Transport hooks implemented by subclasses; uniqueId arguments are ids from
        /// ContentViewerUniqueIdManager.GetUniqueId.
        /// </summary>
        protected abstract void SendUpdateVideoViewerMessage(string uniqueId, byte[] videoViewerState);
        protected abstract void RequestUpdateVideoViewerMessage(string uniqueId);
        protected abstract void SendUpdateAnimationControllerMessage(string uniqueId, string animationUiState);
        protected abstract void SendUpdateVisibilityEntryState(string uniqueId, string EntryID, bool state);
        protected abstract void SendRequestedVisibilityModel(string uniqueId, byte[] visibilityModel, int actornumber);
        protected abstract void SendUpdateInfoPanelState(string uniqueId, bool state);
        protected abstract void RequestUpdateAnimationControllerMessage(string uniqueId);
        protected abstract void RequestUpdateInfoPanelState(string uniqueId);
        protected abstract void RequestUpdateVisibilityModel(string uniqueId, int actornumber);

        /// <summary>
        /// Called from both the queued and the immediate paths of UpdateAgoraConnection and
        /// UpdateRemoteVideoConnection.
        /// </summary>
        protected abstract void SendAgoraConnectionUpdate(byte[] connectionInfo);
        protected abstract void SendRemoteVideoConnectionUpdate(int actorNumber, byte[] connectionInfo);

        //Requests the specific player to give up their role as the activeBrowser as well as maintains their webview.
        protected abstract void SendRequestActiveBrowser(string uniqueId, int activeRole, int sendingPlayerId,
            string url);

        //Sends the updated state of the active browser to all participants.
        protected abstract void SendUpdateActiveBrowserState(string activeBrowserId, int activeRole, int activePlayerId,
            int receivingPlayer, string url, string pageTitle);

        /// <summary>
        /// sendingPlayer is the local actor number captured in GetActiveBrowser.
        /// </summary>
        protected abstract void RequestGetActiveBrowserState(int sendingPlayer);

        protected abstract void SendSynchronizeBrowserData(string uniqueId, string url, string title);
        protected abstract void SendSetActiveBrowserIdle();


        protected abstract void SendUpdateTextViewerMessage(string uniqueId, params object[] newValues);
        protected abstract void RequestUpdateTextViewerMessage(string uniqueId);

        protected abstract void SendUpdatePDFViewerMessage(string uniqueId, int action, params object[] newValues);
        protected abstract void RequestUpdatePDFViewerMessage(string uniqueId);

        protected abstract void SendStartScenarioPlay(string scenarioId);
        protected abstract void SendRequestFullScenarioStateFromHost(int sendingPlayerId);
        protected abstract void SendCreateNewScenarioOnMaster(string scenarioTitle, int sendingPlayerId);
        protected abstract void SendChangeScenarioDescription(string description);

        /// <summary>
        /// The byte array named scenarioTitle receives the JSON bytes of a BackendFileInfo from
        /// StartScenarioPlayOnMaster.
        /// </summary>
        protected abstract void SendStartScenarioPlayOnMaster(byte[] scenarioTitle, int sendingPlayerId);
        protected abstract void SendSetViewerLockedOnMaster(byte[] data, int sendingPlayerId);
        protected abstract void SendDeleteScenario(string scenarioId);
        protected abstract void SendStopScenarioPlay();

        protected abstract void SendStepScenarioPlay(int scenarioStep);

        protected abstract void SendSwapScenarioSteps(int indexA, int indexB, string stepACheckId);

        protected abstract void SendDeleteScenarioStep(int index);

        protected abstract void SendAddScenarioStep(string uniqueId);

        protected abstract void SendScenarioSaved(byte[] data);

        protected abstract void SendSetAnchorAligningState(bool isAligning);

        /// <summary>
        /// The public hooks here, ShowPopup and those from SendMuteMic on, can be called from
        /// outside and skip this class's sync checks and queue.
        /// </summary>
        public abstract void ShowPopup(int destinationPlayerId, string header, string message);
        protected abstract void SendContentSpaceRequest();
        protected abstract void SendContentSpaceNameChanged(string newName);
        /// <summary>
        /// Receives the ViewerState object, while OnReceiveViewerState on the other side expects
        /// bytes that ViewerState.FromByteArray can decode.
        /// </summary>
        protected abstract void SendUpdateViewerState(string uniqueId, ViewerState viewerState);
        protected abstract void SendRequestViewerState(string uniqueId);
        public abstract void SendMuteMic(int actorNumber, bool mute);
        public abstract void SendSwapToInches(bool useInches);
        public abstract void SendIotDashboardUpdateMessage(string uniqueId, string payload);
        public abstract void SendSharedSessionStateChangedMessage(string stateJson);
        public abstract void SendSharedSessionStateRequestedMessage();
        public abstract void SendPrepareToJumpToRoom(string sessionSpaceId);
        /// <summary>
        /// Carries the same three values that OnMasterAnchorReceived forwards to
        /// MasterAnchorReceivedEvent.
        /// </summary>
        public abstract void BroadcastMasterAnchor(string anchorId, string masterAnchorIdentifier, int anchorVersion);
        public abstract void SendHostAlignRequest(string userRequest);
        public abstract void SendQuickARKicksAllPlayers();
        public abstract void SendArPlanesUpdate(string json);
    }
}
