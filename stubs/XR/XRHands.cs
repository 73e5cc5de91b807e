// Stand-in for Unity XR Hands (UnityEngine.XR.Hands): no hand-tracking subsystem runs, so hands read as not tracked
// and joints report no pose.
using UnityEngine.SubsystemsImplementation;

namespace UnityEngine.XR.Hands
{
    public enum Handedness
    {
        Invalid, Left, Right
    }

    public enum XRHandJointID
    {
        Wrist = 1,
        ThumbMetacarpal, ThumbProximal, ThumbDistal, ThumbTip,
        IndexMetacarpal, IndexProximal, IndexIntermediate, IndexDistal, IndexTip,
        MiddleMetacarpal, MiddleProximal, MiddleIntermediate, MiddleDistal, MiddleTip,
        RingMetacarpal, RingProximal, RingIntermediate, RingDistal, RingTip,
        LittleMetacarpal, LittleProximal, LittleIntermediate, LittleDistal, LittleTip
    }

    public struct XRHandJoint
    {
        public XRHandJointID id { get; internal set; }
        public bool TryGetPose(out Pose pose) { pose = new Pose(Vector3.zero, Quaternion.identity); return false; }
    }

    public struct XRHand
    {
        public Handedness handedness { get; internal set; }
        public bool isTracked => false;
        public XRHandJoint GetJoint(XRHandJointID id) => new XRHandJoint { id = id };
    }

    public class XRHandSubsystem : SubsystemWithProvider
    {
        public XRHand leftHand => new XRHand { handedness = Handedness.Left };
        public XRHand rightHand => new XRHand { handedness = Handedness.Right };
    }
}
