// Stand-in for the Meta XR SDK (Meta.XR): there is no headset, so the passthrough camera plays only the image a
// test's own call gives it (StandInSetFrame), and environment raycasts hit only the real surface a test's own call
// places (StandInSetSurface); otherwise the camera gives no texture and raycasts hit nothing.
using UnityEngine;

namespace Meta.XR
{
    public class PassthroughCameraAccess : MonoBehaviour
    {
        public struct CameraIntrinsics
        {
            public Pose LensOffset { get; set; }
        }

        Texture _frame;

        public bool IsPlaying => _frame != null;
        public CameraIntrinsics Intrinsics => new CameraIntrinsics { LensOffset = new Pose(Vector3.zero, Quaternion.identity) };
        public Texture GetTexture() => _frame;

        /// <summary>A ray from the camera pose through the viewport point, for a camera with a 90 degree field of view.</summary>
        public Ray ViewportPointToRay(Vector2 viewportPoint, Pose cameraPose)
            => new Ray(cameraPose.position, cameraPose.rotation * new Vector3(viewportPoint.x * 2f - 1f, viewportPoint.y * 2f - 1f, 1f));

        /// <summary>The image the camera sees from now on (null: the camera stops).</summary>
        public void StandInSetFrame(Texture frame) => _frame = frame;
    }

    public struct EnvironmentRaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public class EnvironmentRaycastManager : MonoBehaviour
    {
        bool _hasSurface;
        Vector3 _surfacePoint, _surfaceNormal;

        /// <summary>Hits the surface where the ray meets it from its front, within maxDistance.</summary>
        public bool Raycast(Ray ray, out EnvironmentRaycastHit hit, float maxDistance = 100f)
        {
            hit = default;
            float facing = Vector3.Dot(ray.direction, _surfaceNormal);
            if (!_hasSurface || facing >= 0)
            {
                return false;
            }
            float distance = Vector3.Dot(_surfacePoint - ray.origin, _surfaceNormal) / facing;
            if (distance < 0 || distance > maxDistance)
            {
                return false;
            }
            hit = new EnvironmentRaycastHit { point = ray.origin + ray.direction * distance, normal = _surfaceNormal };
            return true;
        }

        /// <summary>The real surface the headset's depth finds from now on: an endless plane through the point.</summary>
        public void StandInSetSurface(Vector3 point, Vector3 normal) => (_hasSurface, _surfacePoint, _surfaceNormal) = (true, point, normal.normalized);
    }
}
