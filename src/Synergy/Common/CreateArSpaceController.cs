using System.Threading.Tasks;
using Synergy.Common.Setup;
using Synergy.Modules.PopupSystem;
using Synergy.Platforms;
using Synergy.Platforms.AugmentedReality;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer;
using BelvoTo.Utilities;

namespace Synergy.Common
{
    public class CreateArSpaceController : MonoBehaviour
    {
        // Inspector-assigned
        [SerializeField]
        private ArManager _arManager;
        
        // State references
        private SynergyUserState _userState;
        private PlatformState _platformState;
        private SpaceListState _spaceListState;
        private SynergySessionState _sessionState;
        private SynergyBackendUserSettings _synergyBackendUserSettings;
        private AnchorAlignmentState _anchorAlignmentState;

        private IMatchMaker _matchMaker;

        private readonly string tempSpace = "Space (temp)";
        
        private SynergyPopup _hintPopup;

        private void Start()
        {
            InitStateHolders();
        }

        //Handles all state references, ensuring their assignment is completed before any dependent logic executes
        private async void InitStateHolders()
        {
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            _spaceListState = await SynergyStateManager.GetSingletonAsync<SpaceListState>(this);
            _sessionState = await SynergyStateManager.GetSingletonAsync<SynergySessionState>(this);
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            _synergyBackendUserSettings = await SynergyStateManager.GetSingletonAsync<SynergyBackendUserSettings>(this);
            _anchorAlignmentState = await SynergyStateManager.GetSingletonAsync<AnchorAlignmentState>(this);
            
            // Subscribing only after every singleton above has resolved means the callbacks never
            // run while a state field is still null.
            SynergyStateManager.Subscribe<CreateArSpaceController>(this,
                OnUserStateChanged, 
                _userState.UserFlowState, 
                _userState.UserCreateArSpaceSubState);
            
            SynergyStateManager.Subscribe<CreateArSpaceController>(this,
                OnSessionStateChanged, 
                _sessionState.UserInSessionState);
        }
        
        private async void OnUserStateChanged()
        {
            if (_userState.UserFlowState.Value != SynergyUserState.FlowState.CreateARSpace)
            {
                return;
            }

            // Creation starts only from the None substate. CreateARSpace moves it past None before
            // its first await, and ReturnToLobby resets it to None, so repeated flow notifications
            // while this runs do not start a second creation.
            if (_userState.UserCreateArSpaceSubState.Value == SynergyUserState.CreateArSpaceSubState.None)
            {
                await CreateARSpace();
            }
        }

        private void OnSessionStateChanged()
        {
            // Leaving a session only resets things while the user is still in the CreateArSpace
            // flow. Leaving from any other flow is ignored here.
            if (!_sessionState.UserInSessionState.Value 
                && _userState.UserFlowState.Value == SynergyUserState.FlowState.CreateARSpace)
            {
                // reset session
                StopAnchorSystem();

                ReturnToLobby();
            } 
        }
        
        private void OnDisable()
        {
            SynergyStateManager.ClearAllSubscriptions(this);
        }

        private async Task CreateARSpace()
        {
            _userState.UserCreateArSpaceSubState.Set(SynergyUserState.CreateArSpaceSubState.RunningARSetup);
            // Any space that is still active is ended first, so the temporary space is not created
            // on top of it.
            if (MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace != null)
            {
                //clean up previous space
                MonoSingleton<ContentSpaceManager>.Instance.EndSession();
            }
            
            // The placeholder title is compared against in ARCreatedReadyToPlace to detect when
            // the real metadata has arrived.
            MonoSingleton<ContentSpaceManager>.Instance.CreateContentSpace(tempSpace, null);
            
            // start AR in AR mode
            if (_arManager != null)
            {
                var result = await _arManager.ChangeToArMode(false);
                if (result != ArManager.ARChangeResult.Success)
                {
                    // The user is sent back to the lobby first, then the error popup is awaited.
                    ReturnToLobby();
                    await ARStartupError();
                    return;
                }
            }

            //ask for qr space
            bool qrChoice = await AskIfQrSpace();

            // check if user is still in CreateArSpace flow state
            if (_userState.UserFlowState.Value == SynergyUserState.FlowState.CreateARSpace)
            {
                _platformState.IsARQuickARCreationFlow.Set(true);

                await ARCreatedReadyToPlace();
                
                // These flags are set only after the joined session has loaded, so they apply to
                // the space that carries the session metadata.
                MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.IsARSpace = true;
                MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.IsQrSpace = qrChoice;

                if (qrChoice)
                {
                    // start QR anchoring flow
                    _anchorAlignmentState.AlignmentState.Set(AnchorAlignmentState.EAlignmentState.RequestingQr);
                    _anchorAlignmentState.GuidanceFlow.Set(AnchorAlignmentState.EGuidanceFlow.CreateSpace);

                    //wait for QR code to be scanned
                    await TaskUtil.WaitForCondition(() =>
                    {
                        var alignmentState = _anchorAlignmentState.AlignmentState.Value;
                        return alignmentState == AnchorAlignmentState.EAlignmentState.Aligned ||
                               alignmentState == AnchorAlignmentState.EAlignmentState.None;
                    });
                    
                   // if canceled
                    if (_anchorAlignmentState.AlignmentState.Value == AnchorAlignmentState.EAlignmentState.None)
                    {
                        Debug.Log("Alignment flow cancelled");
                        // On cancel, the method exits before the placement hint and the wrist
                        // browser. The session that has already started is left running.
                        return;
                    }
                    
                    // This extra pause follows a successful scan, before the shared delay and the
                    // placement hint.
                    await Task.Delay(1000);   
                }

                await Task.Delay(500);
                
                MonoSingleton<PopupManager>.Instance.CallFadePopup(new PopupSettings
                {
                    Message = "You can start placing your content",
                });

                // VR users also get a browser frame spawned from the wrist menu to place content
                // with.
                if (_platformState.IsVR.Value)
                {
                    CommonSetupScript.StaticReference.WristMenu.SpawnBrowser(CommonWristMenuSetup.SpawnBrowserType.Frame);
                }
            }
        }

        private async Task ARCreatedReadyToPlace()
        {
            _userState?.UserCreateArSpaceSubState?.Set(SynergyUserState.CreateArSpaceSubState.FinishedARSetup);

            SubscribeToSessionEvents(true);

            // A fresh id is generated for every creation. The tags mark the session as a physical
            // space created without a scan.
            var backendFileInfo = new BackendFileInfo()
            {
                id = System.Guid.NewGuid().ToString(),
                tags = new ()
                {
                    "|milarex|physical_space",
                    "|milarex|ar_without_scan"
                }
            };
            // The session is titled with the user's display name followed by "'s session".
            string s = _synergyBackendUserSettings.UserDisplayName + "'s session";
            _sessionState.CallbackHandler.StartNewContentSpaceSession(
                backendFileInfo, //using this to have a list of tags that pertain to our qr space
                 s, "", 10, true);

            //wait for backend to post metadata and start joining a room
            await TaskUtil.WaitForCondition(() => _userState?.ConnectionState.Value == SynergyUserState.NetworkState.TryingToCreate);

            //and waiting for it to finish, joining the room and loading metadata
            await TaskUtil.WaitForCondition(() => MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.Title != tempSpace);
        }

        /// <summary>
        /// Pass true to attach the join handlers and false to detach them. Both join outcomes
        /// detach, so the handlers fire at most once per creation.
        /// </summary>
        private void SubscribeToSessionEvents(bool subscribe)
        {
            //  hold off until the room is joined and the scene swap has occurred
            // get our information from the metadata
            if (_matchMaker == null)
    {
        // The matchmaker is looked up lazily on first use and cached afterwards.
        _matchMaker = MatchMakerReference.Implementation;
    }

            if (_matchMaker == null)
{
        Debug.LogError("MatchMaker reference not set!");
                return;
            }

            if (subscribe)
            {
                Debug.Log("Quick AR: subscribing to matchmakers");
                _matchMaker.EventJoinRoomSucceeded += OnJoinRoomSucceededEvent;
                _matchMaker.EventJoinRoomFailed += OnJoinRoomFailedEvent;
            }
            else
            {
                _matchMaker.EventJoinRoomSucceeded -= OnJoinRoomSucceededEvent;
                _matchMaker.EventJoinRoomFailed -= OnJoinRoomFailedEvent;
            }
        }
        
  
        private void StopAnchorSystem()
        {
            // stop anchor system
            MonoSingleton<ContentSpaceManager>.Instance.StopAnchorSystem();
        }

        private void ReturnToLobby(string error = null)
        {
            // Both state changes are made inside one CallbackAsOne call, so subscribers are called
            // back once for the pair rather than for each change.
            SynergyStateManager.CallbackAsOne(() =>
            {
                _userState.UserFlowState.Set(SynergyUserState.FlowState.Normal);
                _userState.UserCreateArSpaceSubState.Set(SynergyUserState.CreateArSpaceSubState.None);
            });           

            // end current session
            MonoSingleton<ContentSpaceManager>.Instance.EndSession();

            // refresh the room list
            _spaceListState.CallbackHandler.UserRequestReloadOfSpaceList();
            // return to lobby and show error (not used for now)
            _arManager?.ExitArModeReturnToLobby(error);
        }

        //Waits while showing popup to ask user choice if they want to pair a QR code now or later
        //Returns true if user chose to pair now, false if later
        private async Task<bool> AskIfQrSpace()
        {
            //if no qr camera pair this is always false
            if (!_anchorAlignmentState.QrCamAccess)
            {
                return false;
            }

            var requestPopupSettings = new RequestPopupSettings
            {
                Header = "Pair QR code",
                Message = "Do you want to pair a QR code?",
                MessageType = PopupManager.MessageType.request,
                Buttons = new System.Collections.Generic.List<PopupButton>
                {
                    new PopupButton("Continue without QR", null),
                    new PopupButton("Pair QR", null)
                }
            };

            // The result is the index of the pressed button, so 1 means "Pair QR". Changing the
            // button order changes the meaning of the result.
            return await PopupManager.Instance.CallRequestPopupAsync(requestPopupSettings) == 1;
        }
        
        //Waits while showing popup to show error in setting up AR mode
        private async Task ARStartupError()
        {
            var requestPopupSettings = new RequestPopupSettings
            {
                Header = "Error",
                Message = "An error occurred while enabling AR mode",
                MessageType = PopupManager.MessageType.request,
                Buttons = new System.Collections.Generic.List<PopupButton>
                {
                    new PopupButton("Ok", null),
                }
            };

            await PopupManager.Instance.CallRequestPopupAsync(requestPopupSettings);
        }

        private void OnJoinRoomSucceededEvent()
        {
            FadeSwapCamera();
        }

        private void OnJoinRoomFailedEvent(short errorCode, string errorMsg)
        {
            FadeSwapCamera();
        }

        private void FadeSwapCamera()
        {
            SubscribeToSessionEvents(false);
        }
     }
}
