/*
 * Turns head and hand transforms into an AvatarPose of world positions and rotations.
 * StandardAvatarPoseProvider copies each transform that is present and gives null for a missing
 * one. TabletAvatarPoseProvider needs all three. It places the hands beside the head and the head
 * pose behind and above it, facing a point just above the original head. It keeps that head
 * position between calls, so the pose trails its target.
 */
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.Multiplayer.Scripts.PlayerHandling.Implementations
{
    public class Pose
    {
        public Vector3 Position;
        public Quaternion Rotation;
    }

    public class AvatarPose
    {
        public Pose HeadPose;
        public Pose LeftHandPose;
        public Pose RightHandPose;
    }
    public class StandardAvatarPoseProvider : AvatarPoseProvider
    {
        public AvatarPose GetPose(Transform headTransform, Transform leftHandTransform, Transform rightHandTransform)
        {
            AvatarPose avatarPose = new AvatarPose 
            {
                HeadPose = headTransform != null ? new Pose
                {
                    Position = headTransform.position,
                    Rotation = headTransform.rotation,
                } : null,
                LeftHandPose = leftHandTransform != null ? new Pose 
                { 
                    Position = leftHandTransform.position, 
                    Rotation = leftHandTransform.rotation, 
                } : null,
                RightHandPose = rightHandTransform != null ? new Pose 
                { 
                    Position = rightHandTransform.position,
                    Rotation = rightHandTransform.rotation,
                } : null,
            };

            return avatarPose;
        }
    }
    public class TabletAvatarPoseProvider : AvatarPoseProvider
    {
        /// <summary>
        /// Head position carried between calls, separate for each provider instance. Starting at
        /// the origin, the first pose lands 0.025 from the target on the origin's side, unless the
        /// target is already that close.
        /// </summary>
        Vector3 _currentHeadPosition = Vector3.zero;

        public AvatarPose GetPose(Transform headTransform, Transform leftHandTransform, Transform rightHandTransform)
        {
            if(headTransform == null || leftHandTransform == null || rightHandTransform == null)
            {
                return new AvatarPose
                {
                    HeadPose = null,
                    LeftHandPose = null,
                    RightHandPose = null,
                };
            }
            // Transform.right is unit length, so each hand sits 0.15 units to one side of the
            // head, 0.3 apart, keeping its own rotation.
            Vector3 right = headTransform.right * 0.15f;
            Pose leftHandPose = new Pose
            {
                Position = headTransform.position - right,
                Rotation = leftHandTransform.rotation,
            };
            Pose rightHandPose = new Pose
            {
                Position = headTransform.position + right,
                Rotation = rightHandTransform.rotation,
            };

            Vector3 eyeCenter = headTransform.position;
            Vector3 forwardDirection = headTransform.forward;
            
            // Downward looks are flattened before normalizing: the y passed to WithY is half the
            // original, limited to -0.2. For example, -0.6 gives -0.2 and -0.2 gives -0.1.
            if(headTransform.forward.y < 0)
                forwardDirection = (headTransform.forward.WithY(Mathf.Max(headTransform.forward.y / 2, -0.2f))).normalized;

            // The target sits 0.4 units back along the adjusted forward and 0.15 up.
            Vector3 targetPosition = eyeCenter - forwardDirection * 0.4f + Vector3.up * 0.15f;
            
            // Within 0.025 of the target the head stays put. Farther away, it is pulled to exactly
            // 0.025 short of the target on its old side; for example, moving from (0,0,0) toward a
            // target at (1,0,0) it lands at (0.975,0,0).
            if ((targetPosition - _currentHeadPosition).magnitude > 0.025f)
            {
                _currentHeadPosition = targetPosition + ((_currentHeadPosition - targetPosition).normalized * 0.025f);
            }

            // Faces a point 0.05 above the source head position.
            Quaternion targetRotation = Quaternion.LookRotation((eyeCenter + Vector3.up * 0.05f - _currentHeadPosition).normalized, Vector3.up);

            Pose headPose = new Pose
            {
                Position = _currentHeadPosition,
                Rotation = targetRotation,
            };

            return new AvatarPose 
            { 
                HeadPose = headPose,
                LeftHandPose = leftHandPose,
                RightHandPose = rightHandPose,
            };
        }
    }
}
