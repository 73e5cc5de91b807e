/*
 * Bridges the multiplayer state manager to Photon PUN. Each Send/Request override packs its
 * arguments into an RPC on this object's PhotonView and picks the target: Others, All, the master
 * client, or a single player found by actor number. The matching [PunRPC] methods on receiving
 * clients turn the call back into the base class's On* handlers, often after finding the content
 * viewer by its unique id. Content-space state requests wait in a queue on the master until a
 * space loads, and a coroutine started by name watches for a master change until the reply comes
 * back. Three popup fields keep at most one mute request, one unit-swap notice and one generic
 * popup open at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.CVI;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using BelvoTo.VRVoiceConnector;
using Synergy.Modules.PopupSystem;

namespace Synergy.Common.Multiplayer
{
    /// <summary>
    /// Every RPC in this class goes through the PhotonView on the same GameObject, so the attribute
    /// makes Unity add one whenever this component is added.
    /// </summary>
    [RequireComponent(typeof(PhotonView))]
    public class PhotonStateManager : MultiplayerStateManager
    {
        /// <summary>
        /// Actor numbers of players who asked for the content-space state before this client had a
        /// content space loaded. RPCRequestContentSpaceState fills it and
        /// OnContentSpaceLoading_SendStates drains it in arrival order.
        /// </summary>
        private readonly Queue<int> _stateRequestQueue = new Queue<int>();

        /// <summary>
        /// Set in Start and passed to every PhotonMessageManager.SendMessage call, so RPCs only go
        /// out once Start has run.
        /// </summary>
        private PhotonView _photonView;
        /// <summary>
        /// The open unmute-request popup. RPCPlayerUnmuteRequest opens a new one only when this is
        /// null, and OnMicToggle closes it when the mic is turned on.
        /// </summary>
        private SynergyPopup _muteRequestPopup;
        /// <summary>
        /// The last measurement-system notice, closed before a new one opens so repeated swaps show
        /// only one.
        /// </summary>
        private SynergyPopup _swapMeasurementPopup;
        /// <summary>
        /// The popup from RpcShowPopup, closed and replaced by each new one.
        /// </summary>
        private SynergyPopup _popup;

        /// <summary>
        /// Resolves the PhotonView, then subscribes to content-space loading so queued state
        /// requests get answered, and to mic toggles so an open unmute request can close itself.
        /// </summary>
        private void Start()
        {
            _photonView = GetComponent<PhotonView>();
            ContentSpaceManager.Instance.ContentSpaceLoading += OnContentSpaceLoading_SendStates;
            PlayerAudio.OnMicToggleEvent += OnMicToggle;
        }

        /// <summary>
        /// Only a mic turned on closes the unmute request. Turning it off leaves the popup open.
        /// </summary>
        private void OnMicToggle(bool micToggle)
        {
            if (_muteRequestPopup != null)
                if (micToggle)
                    _muteRequestPopup.ClosePopup();
        }

        public override void SendIotDashboardUpdateMessage(string uniqueId, string payload)
        {
            // Others only: the sender has already applied the dashboard update locally.
            PhotonMessageManager.SendMessage<string, string>(_photonView, RPCIotDashboardUpdate, RpcTarget.Others, uniqueId, payload);
        }

        public override void SendSharedSessionStateChangedMessage(string stateJson)
        {
            // RpcTarget.All runs the handler on the sender as well, so every client, including
            // this one, applies the change through RPCSharedSessionStateChanged.
            PhotonMessageManager.SendMessage<string>(_photonView, RPCSharedSessionStateChanged, RpcTarget.All, stateJson);
        }


        public override void SendSharedSessionStateRequestedMessage()
        {
            // Asks every other client for its shared session state. The sender is left out because
            // it is the one lacking the state.
            PhotonMessageManager.SendMessage(_photonView, RPCSharedSessionStateRequested, RpcTarget.Others);
        }

        public override void SendPrepareToJumpToRoom(string sessionSpaceId)
        {
            // AllViaServer sends the message through the Photon server, so every client, the
            // sender included, gets it in the same order as other server-relayed RPCs before the
            // jump.
            PhotonMessageManager.SendMessage<string>(_photonView, RPCPrepareToJumpToRoom, RpcTarget.AllViaServer, sessionSpaceId);
        }

        public override void BroadcastMasterAnchor(string anchorId, string masterAnchorIdentifier, int anchorVersion)
        {
            PhotonMessageManager.SendMessage<string, string, int>(_photonView, RPCBroadcastMasterAnchor, 
                RpcTarget.Others, anchorId, masterAnchorIdentifier, anchorVersion);
        }

        public override void SendHostAlignRequest(string userRequest)
        {
            // The master client is the align host, so on the master this method sends nothing.
            // Other clients send the request to the master only.
            if (!PhotonNetwork.IsMasterClient)
                PhotonMessageManager.SendMessage<string>(
                    _photonView, 
                    RPCHostAlignRequest, 
                    RpcTarget.MasterClient, 
                    userRequest);
        }

        public override void SendQuickARKicksAllPlayers()
        {
            PhotonMessageManager.SendMessage(_photonView, RPCQuickARKickPlayers, RpcTarget.Others);
        }
        
        public override void SendArPlanesUpdate(string json)
        {
            // The plane JSON is compressed before sending. RPCArPlanesUpdate on the receiving side
            // decompresses it and trims it back to the first '{'.
            var compressedBytes = CompressionUtil.Compress(json);
            
            PhotonMessageManager.SendMessage<byte[]>(
                _photonView, 
                RPCArPlanesUpdate, 
                RpcTarget.Others,
                compressedBytes);
        }

        protected override void SendUpdateVideoViewerMessage(string uniqueId, byte[] videoViewerState)
        {
            // The video viewer state is already serialized to bytes, and the id lets receivers
            // find the viewer through ContentViewerUniqueIdManager.
            PhotonMessageManager.SendMessage<string, byte[]>(_photonView, RPCUpdateVideoPlayer, RpcTarget.Others, uniqueId, videoViewerState);
        }

        protected override void RequestUpdateVideoViewerMessage(string uniqueId)
        {
            // Requests like this one go only to the master client. RPCRequestVideoViewer there
            // finds the viewer and calls OnRequestVideoViewerState.
            PhotonMessageManager.SendMessage<string>(_photonView, RPCRequestVideoViewer, RpcTarget.MasterClient, uniqueId);
        }

        protected override void SendUpdateAnimationControllerMessage(string uniqueId, string animationUiState)
        {
            PhotonMessageManager.SendMessage<string, string>(_photonView, RPCUpdateAnimationController, RpcTarget.Others, uniqueId, animationUiState);
        }

        protected override void SendUpdateVisibilityEntryState(string uniqueId, string EntryID, bool state)
        {
            PhotonMessageManager.SendMessage<string, string, bool>(_photonView, RPCUpdateVisibilityEntryState, RpcTarget.Others, uniqueId, EntryID, state);
        }

        /// <summary>
        /// Replies to one player with the visibility model. The player is looked up among the other
        /// players only, so an unknown actor number, or the local one, logs an error in
        /// GetPlayerFromActorNumber and nothing is sent.
        /// </summary>
        protected override void SendRequestedVisibilityModel(string uniqueId, byte[] visibilityModel, int actornumber)
        {
            var player = GetPlayerFromActorNumber(actornumber);
            if (player == null)
            {
                return;
            }
            
            PhotonMessageManager.SendMessage<string, byte[]>(_photonView, RPCUpdateVisibilityModel, player, uniqueId, visibilityModel);
        }

        protected override void SendUpdateInfoPanelState(string uniqueId, bool state)
        {
            PhotonMessageManager.SendMessage<string, bool>(_photonView, RPCUpdateInfoPanelState, RpcTarget.Others, uniqueId, state);
        }

        protected override void RequestUpdateAnimationControllerMessage(string uniqueId)
        {
            PhotonMessageManager.SendMessage<string>(_photonView, RPCRequestAnimationController, RpcTarget.MasterClient, uniqueId);
        }

        protected override void RequestUpdateVisibilityModel(string uniqueID, int actornumber)
        {
            // The requester's actor number goes along so the master can address its reply through
            // SendRequestedVisibilityModel.
            PhotonMessageManager.SendMessage<string, int>(_photonView, RPCRequestVisibilityModel, RpcTarget.MasterClient, uniqueID, actornumber);
        }

        protected override void SendAgoraConnectionUpdate(byte[] connectionInfo)  
        {
            PhotonMessageManager.SendMessage<byte[]>(_photonView, RPCSendAgoraConnectionUpdate, RpcTarget.Others, connectionInfo);
        }

        protected override void SendRemoteVideoConnectionUpdate(int actorNumber, byte[] connectionInfo)  
        {
            // GetPlayerFromActorNumber searches the other players only and returns null for an
            // actor number it cannot find.
            var person = GetPlayerFromActorNumber(actorNumber);
            PhotonMessageManager.SendMessage<byte[]>(_photonView, RPCSendRemoteVideoConnectionUpdate, person, connectionInfo);
        }

        protected override void RequestUpdateInfoPanelState(string uniqueId)
        {
            PhotonMessageManager.SendMessage<string>(_photonView, RPCRequestInfoPanelSate, RpcTarget.MasterClient, uniqueId);
        }

        protected override void SendRequestActiveBrowser(string uniqueId, int activeRole, int sendingPlayerId,string url)
        {
            // The master decides who gets the active browser role. The sender's id and the URL go
            // with the request so the master can answer through SendUpdateActiveBrowserState.
            PhotonMessageManager.SendMessage<string, int, int, string>(_photonView, RPCRequestActiveBrowserRole, RpcTarget.MasterClient, uniqueId, activeRole, sendingPlayerId,url);
        }

        protected override void SendUpdateActiveBrowserState(string activeBrowserId, int activeRole, int activePlayerId, 
            int receivingPlayer, string url, string pageTitle)
        {
            
            // A receivingPlayer of 0 means broadcast. The state goes to All, sender included, so
            // every client runs RPCSendUpdateActiveBrowserState the same way.
            if (receivingPlayer == 0)
            { 
                PhotonMessageManager.SendMessage<string, int, int, string, string>(_photonView, RPCSendUpdateActiveBrowserState, RpcTarget.All, activeBrowserId,
                    activeRole, activePlayerId, url, pageTitle);
            }
            else
            {
                // Any other value names one player, for example the actor number from
                // RequestGetActiveBrowserState. If that player is no longer among the others, the
                // update is dropped.
                var target = GetPlayerFromActorNumber(receivingPlayer);
                if (target == null)
                {
                    return;
                }
                
                PhotonMessageManager.SendMessage<string, int, int, string, string>(_photonView, RPCSendUpdateActiveBrowserState, target, activeBrowserId,
                    activeRole, activePlayerId, url, pageTitle);
            }
            
            
            
        }

        protected override void RequestGetActiveBrowserState(int sendingPlayer)
        {
            // The sending player's id lets the master send the current browser state back to that
            // client alone.
            PhotonMessageManager.SendMessage<int>(_photonView, RPCRequestGetActiveBrowserState, RpcTarget.MasterClient, sendingPlayer);
        }

        protected override void SendSynchronizeBrowserData(string uniqueId, string url, string title)
        {
            PhotonMessageManager.SendMessage<string, string, string>(_photonView, RPCSendSynchronizeBrowserData, RpcTarget.Others, uniqueId, url, title);
        }

        protected override void SendSetActiveBrowserIdle()
        {
            PhotonMessageManager.SendMessage(_photonView, RPCSendSetActiveBrowserIdle, RpcTarget.Others);
        }

        protected override void SendUpdateTextViewerMessage(string uniqueId, params object[] newValues)
        {
            // The values are sent as one object[] argument after the id. RPCUpdateTextViewer
            // receives them as its params array, and each value must be a type Photon can
            // serialize.
            PhotonMessageManager.SendMessage<string, object[]>(_photonView, RPCUpdateTextViewer, RpcTarget.Others, uniqueId, newValues);
        }

        protected override void SendUpdatePDFViewerMessage(string uniqueId, int action, params object[] newValues)
        {
            
            
            // The action code goes ahead of the values so the receiving PDF viewer knows how to
            // read them.
            PhotonMessageManager.SendMessage<string, int, object[]>(_photonView, RPCUpdatePDFViewer, RpcTarget.Others,
                uniqueId,
                action,
                newValues);
        }

        protected override void SendUpdateViewerState(string uniqueId, ViewerState viewerState)
        {
            
            // ViewerState is turned into bytes here, and RPCUpdateViewerState passes those bytes
            // to OnReceiveViewerState unchanged.
            PhotonMessageManager.SendMessage<string, byte[]>(_photonView, RPCUpdateViewerState, RpcTarget.Others,
                uniqueId,
                viewerState.ToByteArray());
        }
        
        protected override void SendRequestViewerState(string uniqueId)
        {
            PhotonMessageManager.SendMessage<string>(_photonView, RPCRequestViewerState, RpcTarget.MasterClient, uniqueId);
        }

        protected override void RequestUpdateTextViewerMessage(string uniqueId)
        {
            PhotonMessageManager.SendMessage<string>(_photonView, RPCRequestTextViewer, RpcTarget.MasterClient, uniqueId);
        }
        
        protected override void RequestUpdatePDFViewerMessage(string uniqueId)
        {
            PhotonMessageManager.SendMessage<string>(_photonView, RPCRequestPDFViewer, RpcTarget.MasterClient, uniqueId);
        }

        protected override void SendCreateNewScenarioOnMaster(string scenarioTitle, int sendingPlayerId)
        {
            // Only the master creates scenarios. RPCCreateNewScenarioOnMaster checks whether one
            // may be created and answers the sender with RPCScenarioCreatedResponse.
            PhotonMessageManager.SendMessage<string, int>(_photonView, RPCCreateNewScenarioOnMaster, RpcTarget.MasterClient, scenarioTitle, sendingPlayerId);
        }

        protected override void SendChangeScenarioDescription(string description)
        {
            PhotonMessageManager.SendMessage<string>(_photonView, RPCChangeScenarioDescription, RpcTarget.Others, description);
        }

        protected override void SendStartScenarioPlay(string scenarioId)
        {
            PhotonMessageManager.SendMessage<string>(_photonView, RPCStartScenarioPlay, RpcTarget.Others, scenarioId);
        }

        protected override void SendRequestFullScenarioStateFromHost(int sendingPlayerId)
        {
            // The master answers the requester alone through RPCFullScenarioStateResponse with the
            // content, space and UI state.
            PhotonMessageManager.SendMessage<int>(_photonView, RPCRequestFullScenarioStateFromHost, RpcTarget.MasterClient, sendingPlayerId);
        }

        protected override void SendStartScenarioPlayOnMaster(byte[] data, int sendingPlayerId)
        {
            PhotonMessageManager.SendMessage<string>(_photonView, RPCStartScenarioPlay, RpcTarget.MasterClient, data, sendingPlayerId);
        }

        protected override void SendSetViewerLockedOnMaster(byte[] data, int sendingPlayerId)
        {
            // The serialized ModelViewerSetup is spawned on the master by
            // RPCSetViewerLockedOnMaster as a permanent viewer.
            PhotonMessageManager.SendMessage<byte[], int>(_photonView, RPCSetViewerLockedOnMaster, RpcTarget.MasterClient, data, sendingPlayerId);
        }

        protected override void SendDeleteScenario(string scenarioId)
        {
            PhotonMessageManager.SendMessage<string>(_photonView, RPCDeleteScenario, RpcTarget.Others, scenarioId);
        }

        protected override void SendStopScenarioPlay()
        {
            PhotonMessageManager.SendMessage(_photonView, RPCStopScenarioPlay, RpcTarget.Others);
        }

        protected override void SendStepScenarioPlay(int scenarioStep)
        {
            PhotonMessageManager.SendMessage<int>(_photonView, RPCStepScenarioPlay, RpcTarget.Others, scenarioStep);
        }

        protected override void SendSwapScenarioSteps(int indexA, int indexB, string stepACheckId)
        {
            // The id of step A goes with both indexes so receivers can check which step they are
            // moving before they swap.
            PhotonMessageManager.SendMessage<int, int, string>(_photonView, RPCSwapScenarioSteps, RpcTarget.Others, indexA, indexB, stepACheckId);
        }

        protected override void SendDeleteScenarioStep(int index)
        {
            PhotonMessageManager.SendMessage<int>(_photonView, RPCDeleteScenarioStep, RpcTarget.Others, index);
        }
        
        protected override void SendAddScenarioStep(string uniqueId)
        {
            PhotonMessageManager.SendMessage<string>(_photonView, RPCAddScenarioStep, RpcTarget.Others, uniqueId);
        }

        protected override void SendScenarioSaved(byte[] data)
        {
            PhotonMessageManager.SendMessage<byte[]>(_photonView, RPCScenarioSaved, RpcTarget.Others, data);
        }

        /// <summary>
        /// Searches PlayerListOthers, so the local player is never returned. A miss logs an error
        /// and returns null, and each caller checks for null before it sends.
        /// </summary>
        private static Player GetPlayerFromActorNumber(int actorNumber)
        {
            var player = PhotonNetwork.PlayerListOthers.FirstOrDefault(p => p.ActorNumber == actorNumber);
            if (player == null)
            {
                Debug.LogError("PhotonStateManager: Couldn't find the remote player in the session to send request to");
                return null;
            }

            return player;
        }

        protected override void SendSetAnchorAligningState(bool isAligning)
        {
            PhotonMessageManager.SendMessage<bool>(_photonView, RPCSetAnchorAligningState, RpcTarget.Others, isAligning);
        }

        /// <summary>
        /// The coroutine is started and stopped by this string. In Unity, StopCoroutine(string)
        /// stops only coroutines that were started with the same string, so both calls must use
        /// this name.
        /// </summary>
        const string SEND_CONTENT_SPACE_REQUEST_CHECK_SAME_MASTER_CLIENT_COROUTINE_NAME = "SendContentSpaceRequest_CheckSameMasterClientCoroutine";
        /// <summary>
        /// Starts the watchdog before sending. If there is no master client, the coroutine runs to
        /// its end at once and reports the error before the request goes out.
        /// </summary>
        protected override void SendContentSpaceRequest()
        {
            StartCoroutine(SEND_CONTENT_SPACE_REQUEST_CHECK_SAME_MASTER_CLIENT_COROUTINE_NAME);

            // The local actor number is sent so the master can reply with RpcSendContentSpaceState
            // to this client alone.
            PhotonMessageManager.SendMessage<int>(_photonView, RPCRequestContentSpaceState, RpcTarget.MasterClient,
                PhotonNetwork.LocalPlayer.ActorNumber);
        }

        /// <summary>
        /// Yields one frame at a time until the master client at request time leaves or changes.
        /// Then it reports an error, since the old master's reply can no longer arrive.
        /// RpcSendContentSpaceState stops it when the state arrives. Example: if master 1 leaves
        /// and actor 3 takes over, ActorNumber no longer equals 1, the loop ends, and
        /// ContentSpaceStateError runs.
        /// </summary>
        IEnumerator SendContentSpaceRequest_CheckSameMasterClientCoroutine()
        {
            // If there was a master client at the time of request, check if the same master client disconnects
            if (PhotonNetwork.MasterClient != null)
            {
                int oldMasterClientId = PhotonNetwork.MasterClient.ActorNumber;

                // Keep checking while the master client is the same if it doesn't go null
                while(PhotonNetwork.MasterClient != null && PhotonNetwork.MasterClient.ActorNumber == oldMasterClientId)
                    yield return null;
            }

            // Reached when there was no master client at all, or once the original master is gone.
            ContentSpaceStateError();
        }

        protected override void SendContentSpaceNameChanged(string newName)
        {
            // All includes the sender, so the renaming client also applies the name through
            // RpcSendContentSpaceName.
            PhotonMessageManager.SendMessage<string>(_photonView, RpcSendContentSpaceName, RpcTarget.All, newName);
        }

        /// <summary>
        /// The actor number picks one of three paths. If it matches no player, for example -1, the
        /// mute state goes to every other client. If it is the local player, the voice setting
        /// changes directly. Otherwise that one player is targeted.
        /// </summary>
        public override void SendMuteMic(int actorNumber, bool mute)
        {
            var person = PhotonNetwork.PlayerList.FirstOrDefault(p => p.ActorNumber == actorNumber);
            if (person == null)
            {
                // With no matching player, the mute state goes to all other clients at once.
                PhotonMessageManager.SendMessage<bool>(_photonView, RPCMuteMic, RpcTarget.Others, mute);
                return;
            }
            
            if ( person == PhotonNetwork.LocalPlayer)
            {
                // The local player is changed directly with no RPC, and no "You are muted" popup
                // appears.
                PlayerAudio.SetIsVoiceEnabled(!mute);
                return;
            }

            if (!mute)
            {
                // A remote player is never unmuted directly. They get a request popup and must
                // accept it themselves.
                PhotonMessageManager.SendMessage(_photonView, RPCPlayerUnmuteRequest, person);
            }
            else
            {
                PhotonMessageManager.SendMessage<bool>(_photonView, RPCMuteMic, person, mute);
            }
        }

        public override void SendSwapToInches(bool useInches)
        {
            // All includes the sender, so every client, including the one that toggled it, sets
            // the unit flag and sees the same notice.
            PhotonMessageManager.SendMessage<bool>(_photonView, RPCSwapMeasureSystem, RpcTarget.All, useInches);
        }

        [PunRPC]
        void RPCSwapMeasureSystem(bool useInches)
        {
            // The flag is stored on the current content space before the popup is shown.
            ContentSpaceManager.Instance.CurrentContentSpace.UsingInches = useInches;
            DisplaySwappedSystemPopup(useInches);
        }

        void DisplaySwappedSystemPopup(bool useInches)
        {
            var measureSystem = useInches ? "imperial" : "metric";
            var message = "Switched to " + measureSystem + " units";
            
            // Closes the earlier notice so quick repeated swaps leave only the latest one on
            // screen.
            if (_swapMeasurementPopup != null)
            {
                _swapMeasurementPopup.ClosePopup();
            }

            _swapMeasurementPopup = PopupManager.Instance.CallFadePopup(new PopupSettings()
            {
                Message = message,
                MessageType = PopupManager.MessageType.swapMeasurement
            });
        }

        [PunRPC]
        private void RPCMuteMic(bool mute)
        {
            // The popup appears only when a mute changes something. Muting an already muted
            // player, or an unmute, changes the setting with no popup.
            if (mute && PlayerAudio.GetIsVoiceEnabled())
            {
                var popup = new RequestPopupSettings()
                {
                    Header = "You are muted",
                    Message = "You have been muted by a presenter",
                    MessageType = PopupManager.MessageType.message,
                    Buttons = new List<PopupButton>()
                    {
                        new PopupButton("Ok", () => { }, StylableButton.ColorTheme.Bright)
                    }
                };
                PopupManager.Instance.CallRequestPopup(popup);
            }

            // Runs in every case. mute true turns voice off and mute false turns it on.
            PlayerAudio.SetIsVoiceEnabled(!mute);
        }

        
        [PunRPC]
        private void RPCPlayerUnmuteRequest()
        {
            var popup = new RequestPopupSettings()
            {
                Header = "Unmute request",
                Message = "A presenter has requested that you unmute yourself",
                MessageType = PopupManager.MessageType.request,
                Buttons = new List<PopupButton>()
                {
                    new PopupButton("Decline", () => { }, StylableButton.ColorTheme.Bright),
                    new PopupButton("Accept", () => PlayerAudio.SetIsVoiceEnabled(true), StylableButton.ColorTheme.Bright),
                }
            };
            // At most one unmute request is shown. While _muteRequestPopup still holds a popup,
            // further requests are ignored.
            if (_muteRequestPopup == null)
              _muteRequestPopup = PopupManager.Instance.CallRequestPopup(popup);
        }

        [PunRPC]
        void RPCIotDashboardUpdate(string id, string payload)
        {
            // The viewer is resolved by unique id through a callback, and the payload is captured
            // in the lambda to reach OnIotDashboardUpdated.
            ContentViewerUniqueIdManager.GetGameObject(id, (obj) => OnIotDashboardUpdated(obj, payload));
        }

        [PunRPC]
        private void RPCSharedSessionStateChanged(string stateJson)
        {
            OnSharedSessionStateChanged(stateJson);
        }


        [PunRPC]
        private void RPCSharedSessionStateRequested()
        {
            OnSharedSessionStateRequested();
        }

        [PunRPC]
        void RPCPrepareToJumpToRoom(string sessionSpaceId)
        {
            OnPrepareToJumpRoom(sessionSpaceId);
        }

        [PunRPC]
        private void RPCBroadcastMasterAnchor(string anchorId, string masterAnchorIdentifier, int anchorVersion)
        {
            OnMasterAnchorReceived(anchorId, masterAnchorIdentifier, anchorVersion);
        }

        [PunRPC]
        void RPCHostAlignRequest(string userRequest)
        {
            OnHostAlignRequest(userRequest);
        }

        [PunRPC]
        void RPCQuickARKickPlayers()
        {
            QuickARKickedPlayer();
        }

        [PunRPC]
        void RPCArPlanesUpdate(byte[] bytes)
        {
            string json = CompressionUtil.Decompress(bytes);
            // Everything before the first '{' in the decompressed text is dropped, so only the
            // JSON object reaches OnArPlanesUpdated.
            json = json.Substring(json.IndexOf("{", StringComparison.Ordinal));
            
            OnArPlanesUpdated(json);
        }        

        [PunRPC]
        void RPCUpdateVideoPlayer(string id, byte[] videoViewerState)
        {
            ContentViewerUniqueIdManager.GetGameObject(id, (obj) => OnUpdateVideoPlayer(obj, videoViewerState));
        }

        [PunRPC]
        void RPCRequestVideoViewer(string id)
        {
            // Runs on the master. The method group gets the resolved viewer object and hands it to
            // the base handler that serves the video state.
            ContentViewerUniqueIdManager.GetGameObject(id, OnRequestVideoViewerState);
        }

        [PunRPC]
        void RPCUpdateAnimationController(string id, string animationUiState)
        {
            ContentViewerUniqueIdManager.GetGameObject(id, (obj) => OnUpdateAnimationController(obj, animationUiState));
        }

        [PunRPC]
        void RPCUpdateVisibilityModel(string id, byte[] visibilityModel)
        {
            ContentViewerUniqueIdManager.GetGameObject(id, (contentViewer) => OnUpdateVisibilityModel(contentViewer, visibilityModel));
        }

        [PunRPC]
        void RPCUpdateVisibilityEntryState(string id, string entry, bool toggled)
        {
            ContentViewerUniqueIdManager.GetGameObject(id, (contentViewer) => OnUpdateVisibilityState(contentViewer, entry, toggled));
        }

        [PunRPC]
        void RPCUpdateInfoPanelState(string id, bool state)
        {
            ContentViewerUniqueIdManager.GetGameObject(id, (obj) => OnUpdateInfoPanelState(obj, state));
        }

        [PunRPC]
        void RPCRequestAnimationController(string id)
        {
            ContentViewerUniqueIdManager.GetGameObject(id, OnRequestAnimationControllerState);
        }

        [PunRPC]
        void RPCRequestVisibilityModel(string id, int actornumber)
        {
            // The requester's actor number is carried through the lookup so the reply reaches only
            // that player.
            ContentViewerUniqueIdManager.GetGameObject(id, (obj) => OnRequestUpdatedVisibilityModel(obj, actornumber));
        }
        [PunRPC]
        void RPCSendAgoraConnectionUpdate(byte[] connectionInfo)
        {
            OnSendAgoraConnectionUpdate(connectionInfo);
        }
        [PunRPC]
        void RPCSendRemoteVideoConnectionUpdate(byte[] connectionInfo)
        {
            OnSendRemoteVideoConnectionUpdate(connectionInfo);
        }

        [PunRPC]
        void RPCRequestInfoPanelSate(string id)
        {
            ContentViewerUniqueIdManager.GetGameObject(id, OnRequestInfoPanelState);
        }

        [PunRPC]
        void RPCRequestActiveBrowserRole(string id, int activeRole, int sendingPlayerId, string url)
        {
            // Runs on the master. The requested role, the requester and the URL go to
            // OnRequestActiveBrowserRole with the resolved browser viewer.
            ContentViewerUniqueIdManager.GetGameObject(id, (obj) => OnRequestActiveBrowserRole(obj, activeRole, sendingPlayerId, url));
        }

        [PunRPC]
        void RPCSendUpdateActiveBrowserState(string activeBrowserId, int activeRole, int activePlayerId, string url, string pageTitle)
        {
            OnSendUpdateActiveBrowserState(activeBrowserId, activeRole, activePlayerId, url, pageTitle);
        }

        [PunRPC]
        void RPCSendSynchronizeBrowserData(string activeBrowserId, string url, string title)
        {
            OnSendSynchronizeBrowserData(activeBrowserId, url, title);
        }

        [PunRPC]
        void RPCSendSetActiveBrowserIdle()
        {
            OnSendSetActiveBrowserIdle();
        }

        [PunRPC]
        void RPCRequestGetActiveBrowserState(int sendingPlayerId)
        {
            OnRequestGetActiveBrowserState(sendingPlayerId);
        }

        [PunRPC]
        private void RPCUpdateTextViewer(string id, params object[] newValues)
        {
            ContentViewerUniqueIdManager.GetGameObject(id, (obj) => OnUpdateTextViewer(obj, newValues));
        }

        [PunRPC]
        private void RPCUpdatePDFViewer(string id, int action, params object[] newValues)
        {

            ContentViewerUniqueIdManager.GetGameObject(id, (obj) => OnUpdatePDFViewer(obj, action, newValues));
        }
        
        [PunRPC]
        private void RPCUpdateViewerState(string id, byte[] viewerStateData)
        {
            // The raw bytes go to the viewer as received. Decoding them back into a ViewerState is
            // left to OnReceiveViewerState.
            ContentViewerUniqueIdManager.GetGameObject(id, 
                obj => OnReceiveViewerState(obj, viewerStateData));
        }

        [PunRPC]
        private void RPCRequestViewerState(string id)
        {
            ContentViewerUniqueIdManager.GetGameObject(id, OnRequestViewerState);
        }

        [PunRPC]
        private void RPCRequestTextViewer(string id)
        {
            ContentViewerUniqueIdManager.GetGameObject(id, OnRequestTextViewerState);
        }
        
        [PunRPC]
        private void RPCRequestPDFViewer(string id)
        {
            ContentViewerUniqueIdManager.GetGameObject(id, OnRequestPDFViewerState);
        }

        [PunRPC]
        void RPCStartScenarioPlay(string scenarioId)
        {
            OnStartScenarioPlay(scenarioId);
        }

        [PunRPC]
        void RPCCreateNewScenarioOnMaster(string scenarioTitle, int sendingPlayerId)
        {
            // The master refuses while a scenario is loading or one is already active, and answers
            // the sender with false.
            var mgr = ContentSpaceManager.Instance.GetScenarioManager();
            if (mgr.scenarioIsLoading || mgr.GetCurrentScenario() != null)
            {
                PhotonMessageManager.SendMessage<bool>(_photonView, RPCScenarioCreatedResponse, 
                    PhotonNetwork.LocalPlayer.Get(sendingPlayerId), false);
            }
            else
            {
                // On success the create message goes to All, so the master also spawns the
                // scenario, then the requester is told true.
                PhotonMessageManager.SendMessage<string>(_photonView, RPCCreateNewScenario, RpcTarget.All, scenarioTitle);
                PhotonMessageManager.SendMessage<bool>(_photonView, RPCScenarioCreatedResponse, 
                    PhotonNetwork.LocalPlayer.Get(sendingPlayerId), true);
            }
        }

        [PunRPC]
        void RPCCreateNewScenario(string scenarioTitle)
        {
            ContentSpaceManager.Instance.SpawnNewScenario(scenarioTitle);
        }

        [PunRPC]
        void RPCChangeScenarioDescription(string scenarioDescription)
        {
            OnChangeScenarioDescription(scenarioDescription);
        }
        
        [PunRPC]
        private void RPCRequestFullScenarioStateFromHost(int sendingPlayerId)
        { 
            var mgr = ContentSpaceManager.Instance.GetScenarioManager();
            // The scenario manager writes three JSON strings out. Each one may be empty.
            mgr.GetScenarioState(out var contentJson, out var spaceJson, out var uiStateJson);

            var contentBytes = SafeSerializeJson(contentJson);
            var spaceBytes = SafeSerializeJson(spaceJson);
            var uiStateBytes = SafeSerializeJson(uiStateJson);

            // The requester is resolved from its actor number through the local player's room.
            var player = PhotonNetwork.LocalPlayer.Get(sendingPlayerId);

            // This is OK since the scenario is relatively small and thus not requring compression
            PhotonMessageManager.SendMessage<byte[], byte[], byte[]>(
                _photonView, RPCFullScenarioStateResponse,
                player,
                contentBytes, spaceBytes, uiStateBytes
            );
        }

        /// <summary>
        /// Null, empty or whitespace-only JSON becomes a zero-length array, so a missing part is
        /// still sent as an argument. Example: "   " gives 0 bytes, which
        /// RPCFullScenarioStateResponse decodes back to "".
        /// </summary>
        private static byte[] SafeSerializeJson(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? new byte[0] : Encoding.UTF8.GetBytes(json);
        }

        [PunRPC]
        private void RPCFullScenarioStateResponse(byte[] contentJson, byte[] spaceJson, byte[] uiStateJson)
        {
            // Each part is decoded as UTF-8, matching SafeSerializeJson, so an empty array gives
            // an empty string.
            var contentStr = Encoding.UTF8.GetString(contentJson);
            var spaceStr = Encoding.UTF8.GetString(spaceJson);
            var uiStateStr = Encoding.UTF8.GetString(uiStateJson);

            ContentSpaceManager.Instance.GetScenarioManager()
                .OnReceivedFullScenarioState(contentStr, spaceStr, uiStateStr);
        }

        [PunRPC]
        void RPCStartScenarioPlay(byte[] data, int sendingPlayerId)
        {
            // Same busy check as scenario creation: while loading or while one is active, the
            // sender gets false at once.
            var mgr = ContentSpaceManager.Instance.GetScenarioManager();
            if (mgr.scenarioIsLoading || mgr.GetCurrentScenario() != null)
            {
                PhotonMessageManager.SendMessage<bool>(_photonView, RPCScenarioPlayResponse, 
                    PhotonNetwork.LocalPlayer.Get(sendingPlayerId), false);
            }
            else
            {
                // The backend file info is read from the JSON bytes. The success reply is sent
                // only when PlayScenario invokes its completion callback.
                var file = data.FromJsonBytes<BackendFileInfo>();
                ContentSpaceManager.Instance.PlayScenario(file,
                    () => PhotonMessageManager.SendMessage<bool>(_photonView, RPCScenarioPlayResponse, 
                        PhotonNetwork.LocalPlayer.Get(sendingPlayerId), true));
            }
        }

        [PunRPC]
        private void RPCSetViewerLockedOnMaster(byte[] data, int sendingPlayerId)
        {
            // The viewer setup is rebuilt from JSON and spawned under the permanent viewer parent
            // of the active content space.
            var viewerSetup = data.FromJsonBytes<ModelViewerSetup>();
            var spawner = ContentSpaceManager.Instance;
            var contentSpace = spawner.ActiveContentSpace;
            
            var parent = contentSpace.GetViewerParent(ViewerCategory.Permanent);
            
            // The null-conditional operator makes contentViewer null when spawning returns
            // nothing, and that value is still passed to AddContentViewer.
            var contentViewer =  spawner.GetContentViewerSpawner().SpawnContentViewerFromSetup(viewerSetup, parent, 
                contentSpace)?.GetComponent<IContentViewer>();
            contentSpace.AddContentViewer(contentViewer, ViewerCategory.Permanent);
        }

        [PunRPC]
        private void RPCScenarioCreatedResponse(bool createdSuccesfully)
        {
            ScenarioCreatedResponse(createdSuccesfully);
        }
        
        [PunRPC]
        private void RPCScenarioPlayResponse(bool startedSuccesfully)
        {
            ScenarioSpawnResponse(startedSuccesfully);
        }

        [PunRPC]
        void RPCDeleteScenario(string scenarioId)
        {
            OnDeleteScenario(scenarioId);
        }

        [PunRPC]
        void RPCStopScenarioPlay()
        {
            OnStopScenarioPlay();
        }

        [PunRPC]
        void RPCStepScenarioPlay(int scenarioStep)
        {
            OnStepScenarioPlay(scenarioStep);
        }

        [PunRPC]
        void RPCSwapScenarioSteps(int indexA, int indexB, string stepACheckId)
        {
            OnSwapScenarioSteps(indexA, indexB, stepACheckId);
        }

        [PunRPC]
        void RPCDeleteScenarioStep(int index)
        {
            OnDeleteScenarioStep(index);
        }

        [PunRPC]
        void RPCAddScenarioStep(string uniqueId)
        {
            OnAddScenarioStep(uniqueId);
        }

        [PunRPC]
        void RPCScenarioSaved(byte[] data)
        {
            // The saved file info comes as JSON bytes and is deserialized before the base handler
            // is told.
            var file = data.FromJsonBytes<BackendFileInfo>();
            OnScenarioSaved(file);
        }

        [PunRPC]
        private void RPCSendEnterSpace(string spaceName)
        {
        }

        [PunRPC]
        private void RPCSendExitSpace()
        {
        }

        [PunRPC]
        private void RPCSetAnchorAligningState(bool isAligning)
        {
            OnSetAnchorAligningState(isAligning);
        }

        [PunRPC]
        async void RPCRequestContentSpaceState(int playerId)
        {
            // Only respond if we have a content space loaded to send (otherwise we'd send null to our caller)
            if (ContentSpaceManager.Instance.CurrentContentSpace == null)
            {
                _stateRequestQueue.Enqueue(playerId);
                return;
            }
            
            // Exports the space, uploads it to temporary storage, and sends only the returned URI
            // to the requester.
            var contentSpaceData = await ExportContentSpaceState();
            var cloudUri = await _storageManager.TemporarilyStoreData(contentSpaceData);

            PhotonMessageManager.SendMessage<string>(_photonView, RpcSendContentSpaceState, PhotonNetwork.LocalPlayer.Get(playerId), cloudUri);
        }

        /// <summary>
        /// Handles ContentSpaceLoading. It returns at once when nobody is waiting. Otherwise it
        /// exports the state once and answers each queued player in order.
        /// </summary>
        private async void OnContentSpaceLoading_SendStates(ContentSpace contentSpace)
        {
            if (_stateRequestQueue.Count == 0)
                return;

            var exportContentSpaceData = await ExportContentSpaceState();

            // Spawn the content for everyone that requested it while we were loading the content space
            while (_stateRequestQueue.Count > 0)
            {
                var playerId = _stateRequestQueue.Dequeue();
                // Each waiting player gets its own temporary upload of the same exported data, for
                // example three queued ids mean three uploads and three RPCs.
                var cloudUri = await _storageManager.TemporarilyStoreData(exportContentSpaceData);
                    
                PhotonMessageManager.SendMessage<string>(_photonView, RpcSendContentSpaceState, 
                    PhotonNetwork.LocalPlayer.Get(playerId), cloudUri);
            }
        }

        [PunRPC]
        async void RpcSendContentSpaceState(string tempStorageUri)
        {
            // A reply has arrived, so the master-change watchdog stops. It stops by name, which
            // matches how SendContentSpaceRequest started it.
            StopCoroutine(SEND_CONTENT_SPACE_REQUEST_CHECK_SAME_MASTER_CLIENT_COROUTINE_NAME);

            // The RPC carries only the temporary storage URI, and the state itself is downloaded
            // from the backend.
            var jsonBytes = await _storageManager.GetBackend().GetTemporaryStoredData(tempStorageUri);
            var contentSpaceData = jsonBytes.FromJsonBytes<string>();

            // An empty or null download is dropped without a call, and ContentSpaceStateReceived
            // runs only with data.
            if (!string.IsNullOrEmpty(contentSpaceData))
                ContentSpaceStateReceived(contentSpaceData);
        }

        [PunRPC]
        void RpcSendContentSpaceName(string newName)
        {
            ContentSpaceNameChanged(newName);
        }

        public override void ShowPopup(int destinationPlayerId, string header, string message)
        {
            // Goes to All. Each receiver filters on destinationPlayerId, where -1 addresses
            // everyone.
            PhotonMessageManager.SendMessage<int, string, string>(_photonView, RpcShowPopup, RpcTarget.All, destinationPlayerId, header, message);
        }

        [PunRPC]
        private void RpcShowPopup(int destinationPlayerId, string header, string message)
        {
            // Returns unless the message is for everyone (-1) or for this client's actor number.
            // Example: destination 4 on actor 2 does nothing.
            if (destinationPlayerId != -1 && destinationPlayerId != PhotonNetwork.LocalPlayer.ActorNumber)
                return;

            // Any earlier generic popup is closed and forgotten before the new one is opened.
            if(_popup != null)
            {
                _popup.ClosePopup();
                _popup = null;
            }

            _popup = PopupManager.Instance.CallRequestPopup(new RequestPopupSettings()
            {
                Header = header,
                Message = message,
                MessageType = PopupManager.MessageType.generic,
                Buttons = new List<PopupButton>()
                {
                    new PopupButton("Ok", () => { }, StylableButton.ColorTheme.Bright)
                }
            });
        }
    }
}
