/*
 * Switches the headset view between passthrough and fully immersive rendering from the user's
 * connection, flow and loading-box state. Awake awaits three state singletons, subscribes to those
 * three values, then enters passthrough. Each later change recomputes the mode through
 * IsInPassthrough. SetPassthrough ignores repeat values, so swap side effects run only on
 * transitions. Entering passthrough enables the platform's passthrough object, clears the camera
 * to transparent black, blocks locomotion and locks the coordinate system; going immersive
 * reverses these.
 */
using Synergy.SynergyAppState;
using System;
using UnityEngine;
using VRMeetingRoom;

namespace XR.Passthrough
{
    public class PassthroughController : MonoBehaviour
    {
        [Header("Camera")]
        [SerializeField] private Camera _passthroughCam;
        [Header("Locomotion")]
        [SerializeField] private MRTKLocomotionManager _locomotionManager;
        [Header("Passthrough objects")]
        [SerializeField] private GameObject _metaPassthrough;
        [SerializeField] private GameObject _velbebexPassthrough;
        [Header("Turn off editor")]
        [SerializeField] private Meta.XR.PassthroughCameraAccess _passthroughCameraAccess;

        private DG.Tweening.Tweener _fadeTween;
        private float _fadeDuration = 1f;

        private SynergyUserState _userState;
        private PlatformState _platformState;
        private AnchorAlignmentState _anchorAlignmentState;

        /// <summary>
        /// Starts false so that the SetPassthrough(true) call at the end of Awake counts as a
        /// transition and runs SwapToPassthrough.
        /// </summary>
        private bool _passthroughMode = false;

        private async void Awake()
        {
            // In this async void method the state fields stay null until the awaits complete,
            // which can be after other lifecycle calls.
            _userState = await Synergy.StateManager.SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            _platformState = await Synergy.StateManager.SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            _anchorAlignmentState = await Synergy.StateManager.SynergyStateManager.GetSingletonAsync<AnchorAlignmentState>(this);

            Synergy.StateManager.SynergyStateManager.Subscribe<PassthroughController>(this,
                FlowStateChanged,
                _userState.ConnectionState,
                _userState.UserFlowState,
                _userState.UserLoadingBoxState);

            // The first mode is passthrough without consulting IsInPassthrough; the computed mode
            // applies from the first subscribed change.
            SetPassthrough(true);
        }

        private void FlowStateChanged()
        {
            SetPassthrough(ShouldBePassthrough());
        }

        private void SetPassthrough(bool passthrough)
        {
            // Returning early on an unchanged value keeps locomotion and coordinate-lock calls
            // from repeating.
            if (_passthroughMode == passthrough)
            {
                return;
            }

            _passthroughMode = passthrough;
            if (passthrough)
            {
                SwapToPassthrough();
            }
            else
            {
                SwapToFullyImmersive();
            }
        }

        private void SwapToPassthrough()
        {
            // Quest is checked first. If neither platform flag is set, no passthrough object is
            // activated, but the camera, locomotion and lock changes still apply.
            if (_platformState.IsOculusQuest)
            {
                _metaPassthrough.SetActive(true);
            }
            else if (_platformState.IsVelbebexHeadset)
            {
                _velbebexPassthrough.SetActive(true);
            }

            _passthroughCam.clearFlags = CameraClearFlags.SolidColor;
            _passthroughCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _locomotionManager.SetLocomotionAllowed(false);
            _anchorAlignmentState.LockCoordinateSystem.Set(true);
        }

        private void SwapToFullyImmersive()
        {
            _passthroughCam.clearFlags = CameraClearFlags.Skybox;

            // Both passthrough objects are deactivated whatever the platform.
            DisablePassthroughObjects();
            _locomotionManager.SetLocomotionAllowed(true);
            _anchorAlignmentState.LockCoordinateSystem.Set(false);
        }

        private void DisablePassthroughObjects()
        {
            _metaPassthrough.SetActive(false);
            _velbebexPassthrough.SetActive(false);
        }

        private bool ShouldBePassthrough()
        {
            return IsInPassthrough(_platformState, _userState);
        }

        /// <summary>
        /// Checks run in order: 2D platforms are never in passthrough; being inside the loading box
        /// or in CreateARSpace forces it. When disconnected, the result depends on the current
        /// content space. Any other state yields true. Example: a headset, outside the loading box,
        /// in another flow, and connected, passes each check and returns true.
        /// </summary>
        public static bool IsInPassthrough(PlatformState platformState, SynergyUserState userState)
        {
            if (platformState.Is2dPlatform)
            {
                return false;
            }


            if (userState.UserLoadingBoxState.Value == SynergyUserState.LoadingBoxState.InsideLoadingBox)
            {
                return true;
            }
            if (userState.UserFlowState.Value == SynergyUserState.FlowState.CreateARSpace)
            {
                return true;
            }
            if (userState.ConnectionState.Value == SynergyUserState.NetworkState.Disconnected)
            {
                // Reads the ContentSpaceManager singleton directly, so this static method depends
                // on that instance existing.
                BelvoTo.ContentSystem.ContentSpace currentContentSpaceObj = BelvoTo.Utilities.MonoSingleton<BelvoTo.ContentSystem.ContentSpaceManager>.Instance.CurrentContentSpace;

                // Maintain AR space content after loss of connection
                if (currentContentSpaceObj == null)
                {
                    return true;
                }
                if (currentContentSpaceObj.IsARSpace)
                {
                    return true;
                }
                // Disconnected while in a non-AR content space is the only case that returns false
                // on a headset.
                return false;
            }

            return true;
        }
    }
}
