/*
 * Builds a physical AR space when the user's flow state becomes CreateARSpace with no sub-state.
 * It ends any active content space session, starts a new session with the backend's AR replacement
 * environment and waits until the user is connected, a content space is active and the loading box
 * is left. It then asks the user how to align the space and sets the master position, space flags
 * and XR device pose to match. It keeps at most one PhysicalSpaceHolder under the current content
 * space, rebuilt on each activation and removed on deactivation or destroy. A failed creation, or
 * a session that ends during the flow, resets the flow state and leaves the matchmaking room.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening;
using Synergy.Modules.PopupSystem;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.Multiplayer;
using BelvoTo.Utilities;
using BelvoTo.XRCore;

namespace Pelberia.Common
{
    public class PcArSpaceController : MonoBehaviour
    {
        /// <summary>
        /// Prefab instantiated under the current content space, once per activation.
        /// </summary>
        [SerializeField] private PhysicalSpaceHolder _physicalSpacePrefab;

        /// <summary>
        /// The single live holder instance; null whenever none exists.
        /// </summary>
        private PhysicalSpaceHolder _physicalSpaceHolder;
        
        private SynergyUserState _userState;
        private PlatformState _platformState;
        private SynergySessionState _sessionState;
        private SynergyBackendUserSettings _pelberiaBackendUserSettings;

        /// <summary>
        /// Every state singleton is resolved before any subscription is made, because the handlers
        /// read all of these fields.
        /// </summary>
        private async void Start()
        {
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            _sessionState = await SynergyStateManager.GetSingletonAsync<SynergySessionState>(this);
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            _pelberiaBackendUserSettings = await SynergyStateManager.GetSingletonAsync<SynergyBackendUserSettings>(this);
            SynergyStateManager.Subscribe(this, OnUserStateChanged, _userState.UserFlowState, _userState.UserCreateArSpaceSubState);
            SynergyStateManager.Subscribe(this, OnSessionStateChanged, _sessionState.UserInSessionState);

            MonoSingleton<ContentSpaceManager>.Instance.OnContentSpaceActivatedEvent += SetupPhysicalSpaceHolder;
            MonoSingleton<ContentSpaceManager>.Instance.OnContentSpaceDeactivatedEvent += DestroyPhysicalSpaceHolder;
        }

        private void OnDestroy()
        {
            MonoSingleton<ContentSpaceManager>.Instance.OnContentSpaceActivatedEvent -= SetupPhysicalSpaceHolder;
            MonoSingleton<ContentSpaceManager>.Instance.OnContentSpaceDeactivatedEvent -= DestroyPhysicalSpaceHolder;
            // Removes the holder so it does not outlive this controller.
            DestroyPhysicalSpaceHolder();
        }

        /// <summary>
        /// Creation starts only when the flow is CreateARSpace and the sub-state is None; every
        /// other combination is ignored.
        /// </summary>
        private async void OnUserStateChanged()
        {
            if (_userState.UserFlowState.Value != SynergyUserState.FlowState.CreateARSpace)
                return;
            if (_userState.UserCreateArSpaceSubState.Value == SynergyUserState.CreateArSpaceSubState.None)
                await CreateARSpace();
        }

        /// <summary>
        /// A session that ends while the creation flow is still active sends the user back to the
        /// lobby.
        /// </summary>
        private void OnSessionStateChanged()
        {
            if (!_sessionState.UserInSessionState.Value && _userState.UserFlowState.Value == SynergyUserState.FlowState.CreateARSpace)
            {
                ReturnToLobby();
            }
        }

        private void OnDisable()
        {
            // Removes the state subscriptions made in Start; the content space events stay hooked
            // until OnDestroy.
            SynergyStateManager.ClearAllSubscriptions(this);
        }
        
        private void DestroyPhysicalSpaceHolder()
        {
            // The null check makes repeated calls harmless, and clearing the field lets
            // SetupPhysicalSpaceHolder tell that no holder exists.
            if (_physicalSpaceHolder != null)
            {
                Destroy(_physicalSpaceHolder.gameObject);
                _physicalSpaceHolder = null;
            }
        }

        private void SetupPhysicalSpaceHolder()
        {
            // Any earlier holder is removed first, so at most one exists at a time.
            DestroyPhysicalSpaceHolder();
            // This returns only when the space is known and not physical. If the manager or the
            // space is null, null == false is false, so the code goes on to instantiate.
            if (MonoSingleton<ContentSpaceManager>.SafeInstance?.CurrentContentSpace?.IsPhysicalSpace == false) return;  // we are in the wrong space already, so no need to create the physical space holder
            _physicalSpaceHolder = Instantiate(_physicalSpacePrefab, MonoSingleton<ContentSpaceManager>.Instance.CurrentContentSpace.transform);
            // Resetting the local transform places the holder exactly on the content space's
            // origin.
            _physicalSpaceHolder.transform.localPosition = Vector3.zero;
            _physicalSpaceHolder.transform.localRotation = Quaternion.identity;
            _physicalSpaceHolder.transform.localScale = Vector3.one;
        }

        private async Task CreateARSpace()
        {
            // An active space is ended before a new session is requested.
            if (MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace != null)
                MonoSingleton<ContentSpaceManager>.Instance.EndSession();

            BackendFileInfo arReplacementEnv = await MonoSingleton<ContentSpaceManager>.Instance.GetARReplacementEnvironment();
            _sessionState.CallbackHandler.StartNewContentSpaceSession(arReplacementEnv, $"{_pelberiaBackendUserSettings.UserDisplayName}'s session", "");

            await TaskUtil.WaitForCondition(
                    () => _userState?.ConnectionState.Value == SynergyUserState.NetworkState.Connected);
            await TaskUtil.WaitForCondition(
                    () => MonoSingleton<ContentSpaceManager>.SafeInstance?.ActiveContentSpace != null);
            // These waits run in order. The active space is checked again afterwards because it
            // can be gone by the time the loading box is left.
            await TaskUtil.WaitForCondition(
                    () => _userState.UserLoadingBoxState.Value != SynergyUserState.LoadingBoxState.InsideLoadingBox);

            if (MonoSingleton<ContentSpaceManager>.SafeInstance?.ActiveContentSpace == null)
            {
                Debug.LogWarning("Error creating AR space");
                if (_userState.UserFlowState.Value != SynergyUserState.FlowState.Normal)
                    ReturnToLobby();
                return;
            }

            // The result is the index of the pressed button: 0 Manually, 1 floor, 2 wall.
            int choice = await MonoSingleton<PopupManager>.Instance.CallRequestPopupAsync(new RequestPopupSettings()
            {
                Header = "Physical space",
                Message = "How do you want to align your space?",
                MessageType = PopupManager.MessageType.request,
                BlockingBackgroundSettings = new BlockingBackgroundSettings()
                {
                    DisplayBlockingBackground = true,
                },
                OverridePosition = CanvasPosition.FrontOfCamera,
                Buttons = new List<PopupButton>
                {
                    new PopupButton("Manually", null),
                    new PopupButton("QR code on floor", null),
                    new PopupButton("QR code on wall", null),
                },
            });

            // Any index other than 1 or 2, including 0, gives manual alignment (None).
            ContentSpaceSetup.EQrCodeType qrCodeMode = choice switch
            {
                1 => ContentSpaceSetup.EQrCodeType.Floor,
                2 => ContentSpaceSetup.EQrCodeType.Wall,
                _ => ContentSpaceSetup.EQrCodeType.None
            };

            // Wall codes get a height of 1.5 and the others 0. For a wall, the master position
            // becomes (0, 1.5, 0), and 1.5 is also passed as the third argument.
            var t = qrCodeMode == ContentSpaceSetup.EQrCodeType.Wall ? 1.5f : 0;

            // The position is reported as found and then as stabilized, before the space's AR and
            // QR flags are set.
            MonoSingleton<ContentSpaceManager>.Instance.OnMasterPositionFound(Vector3.up * t, Quaternion.identity, t);
            MonoSingleton<ContentSpaceManager>.Instance.OnMasterPositionStabilized();
            MonoSingleton<ContentSpaceManager>.Instance.CurrentContentSpace.IsARSpace = true;
            MonoSingleton<ContentSpaceManager>.Instance.CurrentContentSpace.IsQrSpace = qrCodeMode != ContentSpaceSetup.EQrCodeType.None; ;
            MonoSingleton<ContentSpaceManager>.Instance.CurrentContentSpace.QrCodeType = qrCodeMode;

            SetupPhysicalSpaceHolder();
            
            // For a wall, the device is placed one unit forward and turned 180 degrees about Y.
            // For a floor, it is placed two units back and pitched 15 degrees about X. Manual
            // alignment leaves the pose unchanged.
            if (qrCodeMode == ContentSpaceSetup.EQrCodeType.Wall)
            {
                MonoSingleton<BaseXRDeviceManager>.Instance.OverridePositionAndRotation(Vector3.forward, Quaternion.Euler(0, 180, 0));
            }

            if (qrCodeMode == ContentSpaceSetup.EQrCodeType.Floor)
            {
                MonoSingleton<BaseXRDeviceManager>.Instance.OverridePositionAndRotation(Vector3.back * 2, Quaternion.Euler(15, 0, 0));
            }
            
            // The event object is created and then discarded; no reference to it is kept.
            _ = new CustomAnalyticsEvent("CreatePhysicalSpace", new Dictionary<string, object>
            {
                { "QrCodeMode", qrCodeMode }
            });
        }

        private void ReturnToLobby()
        {
            // Sub-state None together with flow Normal means OnUserStateChanged will not start a
            // new creation, since it requires CreateARSpace.
            SynergyStateManager.CallbackAsOne(() =>
            {
                _userState.UserFlowState.Set(SynergyUserState.FlowState.Normal);
                _userState.UserCreateArSpaceSubState.Set(SynergyUserState.CreateArSpaceSubState.None);
                _platformState.IsARQuickARCreationFlow.Set(false);
            });
            // The room is left only after the flow state has been reset.
            MatchMakerReference.Implementation.LeaveRoom();
        }
    }
}
