/*
 * Contract for computing an AvatarPose from the head and both hand transforms.
 */
using UnityEngine;

namespace BelvoTo.Multiplayer.Scripts.PlayerHandling.Implementations
{
    public interface AvatarPoseProvider
    {
        AvatarPose GetPose(Transform headTransform, Transform leftHandTransform, Transform rightHandTransform);
    }
}
