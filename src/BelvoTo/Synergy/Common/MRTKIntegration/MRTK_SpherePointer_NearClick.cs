/*
 * A sphere pointer that moves its raycast origin and sphere-cast radius to match the hand pose
 * announced by MRTK_HandPoseTrigger.OnSetPose. Each pose setup is a child SphereCollider under
 * _poseSetups, named after a HandPose value, with "Default" as the fallback.
 */
using System.Linq;
using UnityEngine;
using BelvoTo.Synergy.Common.MRTKIntegration;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    public class MRTK_SpherePointer_NearClick : MRTK_SpherePointer_SynergySubclass
    {
        #region MRTK_SpherePointer_SynergySubclass

        protected override void OnEnable()
        {
            MRTK_HandPoseTrigger.OnSetPose += SetPose;
            base.OnEnable();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            MRTK_HandPoseTrigger.OnSetPose -= SetPose;
        }

        #endregion

        private void SetPose(global::Synergy.Common.Multiplayer.Avatars.HandPose pose, bool isLeft)
        {
            SetPoseByName(pose.ToString(), isLeft);
        }

        private void SetPoseByName(string poseName, bool isLeft)
        {
            // Handedness is a flag value, so Both passes both checks. A pointer serving one hand
            // ignores poses for the other.
            if ((Handedness & Microsoft.MixedReality.Toolkit.Utilities.Handedness.Left) == 0 && isLeft ||
                (Handedness & Microsoft.MixedReality.Toolkit.Utilities.Handedness.Right) == 0 && isLeft == false)
                return;

            // Colliders, including inactive ones, are cached on the first call. Mirroring x moves
            // the transforms themselves, so it happens only on that first call.
            if (poses == null)
            {
                poses = _poseSetups.GetComponentsInChildren<SphereCollider>(true);
                
                if (isLeft)
                    foreach (var sphereCollider in poses)
                        sphereCollider.transform.localPosition =
                            Vector3.Scale(new Vector3(-1, 1, 1), sphereCollider.transform.localPosition);
            }

            var sphere = poses.FirstOrDefault(sc => sc.name == poseName);
            if (sphere == null)
                sphere = poses.FirstOrDefault(sc => sc.name == "Default");

            if (sphere == null)
                return;

            raycastOrigin = sphere.transform;
            // The radius is scaled into world units by the x scale; for example, radius 0.5 at
            // lossyScale.x 0.04 gives 0.02.
            SphereCastRadius = sphere.radius * sphere.transform.lossyScale.x;
        }

        #region Fields

        [SerializeField] private Transform _poseSetups;
        private SphereCollider[] poses;

        #endregion
    }
}
