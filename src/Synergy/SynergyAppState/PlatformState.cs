/*
 * Derives platform flags once, in the constructor, from the platform type, sub-state, a
 * simulate-iPhone switch and Unity's device model string, and exposes them as broadcast fields.
 * Several flags read flags set earlier in the constructor, so the order of the Set calls matters.
 * UserFormattedPlatformName turns the flags into a short display name. A static hook registered at
 * runtime load sets IsQuitting when the Unity player quits.
 */
using Synergy.StateManager;
using UnityEngine;


namespace Synergy.SynergyAppState
{
    public class PlatformState : StateHolder<PlatformState>
    {
        public enum Type
        {
            Unknown,
            PC,
            VR,
            iOS,
            Mac,
            WebGL
        }

        public enum SubState
        {
            Virtual,
            AR,
            Modals
        }

        /// <summary>
        /// Static, so it is shared by every instance; in this code only Quit sets it.
        /// </summary>
        public static bool IsQuitting = false;

        [SetAndBroadcast]
        public StateField<Type> PlatformType = new StateField<Type>();

        [SetAndBroadcast]
        public StateField<SubState> PlatformSubState = new StateField<SubState>();

        [SetAndBroadcast]
        public StateField<bool> IsVR = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsPC = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsIOS = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsMac = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsEditor = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsMeshSubsystemSupported = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> Is2dPlatform = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsARQuickARCreationFlow = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsIntegrationTest = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsProcedureBuilderSupportedOnPlatform = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsARSupported = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsIphone = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsIpad = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsOculusQuest = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsVelbebexHeadset = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<bool> IsVisionOS = new StateField<bool>();

        public PlatformState(Type platformType, SubState subState, bool simulateIphone)
        {
            this.PlatformType.Set(platformType, false);
            this.IsVR.Set(platformType == Type.VR, false);
            this.IsPC.Set(platformType == Type.PC, false);
            this.IsIOS.Set(platformType == Type.iOS, false);
            this.IsMac.Set(platformType == Type.Mac, false);
            this.IsMeshSubsystemSupported.Set(false, false);
            this.PlatformSubState.Set(subState, false);
            // Every type other than VR counts as 2D, including Unknown and WebGL.
            this.Is2dPlatform.Set(!(platformType == Type.VR), false);
            this.IsIntegrationTest.Set(false, false);
            // Only PC and Mac qualify; iOS, VR, WebGL and Unknown get false.
            this.IsProcedureBuilderSupportedOnPlatform.Set(platformType == Type.PC || platformType == Type.Mac, false);
            var deviceModel = UnityEngine.SystemInfo.deviceModel;
            // Reads IsIOS and Is2dPlatform set above. It is true on an iOS device whose model
            // starts with iPhone, or in the editor when simulating on any 2D type. For example, PC
            // with simulateIphone in the editor gives IsIphone true while IsIOS stays false.
            this.IsIphone.Set((this.IsIOS && deviceModel.StartsWith("iPhone")) || (simulateIphone && this.Is2dPlatform && UnityEngine.Application.isEditor), false);
            this.IsIpad.Set((this.IsIOS && deviceModel.StartsWith("iPad")), false);
            this.IsVisionOS.Set(false, false);
            // IsVisionOS is set false just above, so in the editor any VR platform counts as
            // Oculus Quest; on a device, the model prefix decides.
            this.IsOculusQuest.Set(this.IsVR && (deviceModel.StartsWith("Oculus Quest") || (UnityEngine.Application.isEditor && !IsVisionOS.Value)), false);
            this.IsVelbebexHeadset.Set(this.IsVR && deviceModel.StartsWith("Velbebex"), false);
            this.IsARQuickARCreationFlow.Set(false, false);
            // AR counts as supported on both VR and iOS, whatever the sub-state.
            this.IsARSupported.Set(this.IsVR || this.IsIOS, false);
        }

        /// <summary>
        /// Checks flags in a fixed order and returns the first match. With the constructor's
        /// values, a simulated iPhone on PC returns PC because IsPC is tested first. An iOS device
        /// whose model starts with neither iPhone nor iPad returns Unknown, since IsIOS itself is
        /// not tested. VR returns Android.
        /// </summary>
        public string UserFormattedPlatformName()
        {
            if (IsPC)
            {
                return "PC";
            }

            if (IsIpad || IsIphone)
            {
                return "iOS";
            }

            if (IsMac)
            {
                return "Mac";
            }

            // The constructor sets IsVisionOS false, so this branch is reached only if the flag is
            // changed afterwards.
            if (IsVisionOS)
            {
                return "VisionOS";
            }

            if (IsVR)
            {
                return "Android";
            }

            return "Unknown";
        }

        static void Quit()
        {
            IsQuitting = true;
            UnityEngine.Debug.Log("Quitting the Player");
        }

        /// <summary>
        /// Unity calls this once when the runtime loads, subscribing Quit to Application.quitting.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod]
        static void RunOnStart()
        {
            UnityEngine.Application.quitting += Quit;
        }
    }
}
