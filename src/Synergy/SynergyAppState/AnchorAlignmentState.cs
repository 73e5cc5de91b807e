namespace Synergy.SynergyAppState
{
    using System;
    using Synergy.StateManager;

    public class AnchorAlignmentState : StateHolder<AnchorAlignmentState>
    {
        /// <summary>
        /// Starts as Manual; the constructor sets every alignment field without broadcasting, so no
        /// listener fires during construction.
        /// </summary>
        [SetAndBroadcast]
        public StateField<EAlignmentSystem> AlignmentSystem = new StateField<EAlignmentSystem>();

        [SetAndBroadcast]
        public StateField<EAlignmentState> AlignmentState = new StateField<EAlignmentState>();

        [SetAndBroadcast]
        public StateField<EAnchorGuidance> AnchorGuidance = new StateField<EAnchorGuidance>();

        [SetAndBroadcast]
        public StateField<EGuidanceFlow> GuidanceFlow = new StateField<EGuidanceFlow>();

        [SetAndBroadcast]
        public StateField<bool> LockCoordinateSystem = new StateField<bool>();

        // Camera access means that the camera is avaliable for the purpose required for qr-alignment, not to confuse with the permissions required on different platforms.
        [SetAndBroadcast]
        public StateField<bool> QrCamAccess = new StateField<bool>();

        /// <summary>
        /// These QR-unavailable texts can be replaced from JSON; the assigned strings are the
        /// defaults used when nothing overrides them.
        /// </summary>
        [CreateFromJson]
        public string QrNotAvailableHeaderVelbebex = "Firmware update required";
        [CreateFromJson]
        public string QrNotAvailableMessageVelbebex = $@"To use QR code functionality, {Environment.NewLine} please update your VELBEBEX headset firmware to the latest version.";

        [CreateFromJson]
        public string QrNotAvailableHeaderGeneral = "QR code functionality not available on this device";
        [CreateFromJson]
        public string QrNotAvailableMessageGeneral = "You can use manual alignment to set up your space";

        // the constructor gives the fields their initial values.
        public AnchorAlignmentState()
        {
            // The second argument false sets the initial value without broadcasting, since nothing
            // can be subscribed yet.
            AlignmentSystem.Set(EAlignmentSystem.Manual, false);
            AlignmentState.Set(EAlignmentState.None, false);
            AnchorGuidance.Set(EAnchorGuidance.None, false);
            GuidanceFlow.Set(EGuidanceFlow.None, false);
            // Camera access is assumed available until some module reports otherwise.
            QrCamAccess.Set(true, false);
        }

        // What system has been chosen to be the coordinate system
        // The number is port from a serialized field 
        public enum EAlignmentSystem
        {
            /// <summary>
            /// Explicit values must stay fixed because they are stored in serialized fields;
            /// reordering or renumbering would change saved data.
            /// </summary>
            Manual = 0,
            QrAlignment = 1,
            None = 2,
            Anchors = 3,
            Remote = 4,
        }

        // What is the current state of the coordiante system
        // The number is port from a serialized field 
        public enum EAlignmentState
        {
            /// <summary>
            /// Only None is pinned to 0; inserting a member in the middle shifts every later value,
            /// which are serialized.
            /// </summary>
            None = 0,
            Aligning,
            Aligned,
            RequestingManual,
            RequestingManualRealignment,
            RequestingQr,
            RequestingQrRealignment,
        }

        // How should the user move to align the QR code
        // The number is port from a serialized field 
        public enum EAnchorGuidance
        {
            /// <summary>
            /// Members are implicitly numbered from 0 in order, so append new steps at the end to
            /// keep serialized values stable.
            /// </summary>
            None = 0,
            LookingForQr,
            HoldStill,
            Aligned,
        }

        // Initial flag to start the flow, this helps different ui flow.
        // realignment: indecates that we can show the "Realignment is only done on created spaces"
        // The number is port from a serialized field 
        public enum EGuidanceFlow
        {
            /// <summary>
            /// Append new flows at the end; existing serialized numbers depend on the member order.
            /// </summary>
            None = 0,
            QrCodeLauncher,
            CreateSpace,
            InitialAlignment,
            Realignment,
            ScanAndDeleteOnly,
        }

    }
}
