// Stand-in for the Meta XR SDK (Meta.XR): there is no headset, so the passthrough camera never plays and gives no
// texture, and environment raycasts hit nothing.
using UnityEngine;

namespace Meta.XR
{
    public class PassthroughCameraAccess : MonoBehaviour
    {
        public struct CameraIntrinsics
        {
            public Pose LensOffset { get; set; }
        }

        public bool IsPlaying => false;
        public CameraIntrinsics Intrinsics => new CameraIntrinsics { LensOffset = new Pose(Vector3.zero, Quaternion.identity) };
        public Texture GetTexture() => null;

        /// <summary>A ray from the camera pose through the viewport point, for a camera with a 90 degree field of view.</summary>
        public Ray ViewportPointToRay(Vector2 viewportPoint, Pose cameraPose)
            => new Ray(cameraPose.position, cameraPose.rotation * new Vector3(viewportPoint.x * 2f - 1f, viewportPoint.y * 2f - 1f, 1f));
    }

    public struct EnvironmentRaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public class EnvironmentRaycastManager : MonoBehaviour
    {
        public bool Raycast(Ray ray, out EnvironmentRaycastHit hit, float maxDistance = 100f)
        {
            hit = default;
            return false;
        }
    }
}
