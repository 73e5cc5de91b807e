// Stand-in for AR Foundation (UnityEngine.XR.ARFoundation, UnityEngine.XR.ARSubsystems): there is no AR device.
// The camera plays only the image a test's own call gives it (ARCameraManager.StandInSetFrame), and the session
// tracks only while it does; otherwise the session reports Unsupported. Raycasts hit only the real surface a
// test's own call places (ARRaycastManager.StandInSetSurface); no plane or point cloud is tracked.
// Settings the code makes on the managers are kept.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.XR.ARSubsystems;

namespace UnityEngine.XR.ARSubsystems
{
    [Flags]
    public enum TrackableType
    {
        None = 0, PlaneWithinPolygon = 1, FeaturePoint = 16
    }

    [Flags]
    public enum PlaneDetectionMode
    {
        None = 0, Horizontal = 1, Vertical = 2
    }

    public struct TrackableId
    {
        ulong _subId1, _subId2;
        public override string ToString() => $"{_subId1:X16}-{_subId2:X16}";
    }

    /// <summary>A camera image on the CPU: the frame's pixels, rows as the frame's texture keeps them.</summary>
    public struct XRCpuImage : IDisposable
    {
        readonly Color32[] _pixels;

        public XRCpuImage(Texture2D frame)
        {
            _pixels = frame.GetPixels32();
            (width, height) = (frame.width, frame.height);
        }

        public enum Transformation { None }
        public enum AsyncConversionStatus { Ready, Failed }

        public struct ConversionParams
        {
            public RectInt inputRect { get; set; }
            public Vector2Int outputDimensions { get; set; }
            public TextureFormat outputFormat { get; set; }
            public Transformation transformation { get; set; }
        }

        public int width { get; }
        public int height { get; }

        /// <summary>The input rectangle scaled to the output size (nearest pixel), as RGBA32; other formats fail.</summary>
        public void ConvertAsync(ConversionParams conversionParams, Action<AsyncConversionStatus, ConversionParams, NativeArray<byte>> onComplete)
        {
            RectInt rect = conversionParams.inputRect;
            Vector2Int size = conversionParams.outputDimensions;
            if (_pixels == null || conversionParams.outputFormat != TextureFormat.RGBA32)
            {
                onComplete?.Invoke(AsyncConversionStatus.Failed, conversionParams, default);
                return;
            }
            var data = new byte[size.x * size.y * 4];
            for (int y = 0; y < size.y; y++)
                for (int x = 0; x < size.x; x++)
                {
                    Color32 p = _pixels[(rect.y + y * rect.height / size.y) * width + rect.x + x * rect.width / size.x];
                    int i = (y * size.x + x) * 4;
                    (data[i], data[i + 1], data[i + 2], data[i + 3]) = (p.r, p.g, p.b, p.a);
                }
            onComplete?.Invoke(AsyncConversionStatus.Ready, conversionParams, new NativeArray<byte>(data, Allocator.Persistent));
        }

        public void Dispose() { }
    }
}

namespace UnityEngine.XR.ARFoundation
{
    public enum ARSessionState
    {
        None, Unsupported, NeedsInstall, SessionTracking
    }

    public class ARSession : MonoBehaviour
    {
        public static ARSessionState state =>
            Object.FindObjectsOfType<ARCameraManager>().Any(c => c.permissionGranted) ? ARSessionState.SessionTracking : ARSessionState.Unsupported;
    }

    public class ARSessionOrigin : MonoBehaviour { }

    public abstract class ARTrackable : MonoBehaviour
    {
        public TrackableId trackableId { get; }
    }

    public class ARPlane : ARTrackable { }

    public class ARPointCloud : ARTrackable
    {
        public NativeArray<Vector3>? positions => null;
    }

    public abstract class ARTrackableManager<TTrackable> : MonoBehaviour where TTrackable : ARTrackable
    {
        readonly List<TTrackable> _trackables = new List<TTrackable>();
        public IReadOnlyList<TTrackable> trackables => _trackables;
    }

    public struct ARPlanesChangedEventArgs
    {
        public List<ARPlane> added { get; }
        public List<ARPlane> updated { get; }
        public List<ARPlane> removed { get; }
    }

    public class ARPlaneManager : ARTrackableManager<ARPlane>
    {
        public GameObject planePrefab { get; set; }
        public PlaneDetectionMode requestedDetectionMode { get; set; }
        public event Action<ARPlanesChangedEventArgs> planesChanged;
    }

    public class ARPointCloudManager : ARTrackableManager<ARPointCloud> { }

    public struct ARCameraFrameEventArgs { }

    public class ARCameraManager : MonoBehaviour
    {
        Texture2D _frame;

        public bool permissionGranted => _frame != null;
        public event Action<ARCameraFrameEventArgs> frameReceived;

        void Update()
        {
            if (_frame != null)
            {
                frameReceived?.Invoke(new ARCameraFrameEventArgs());
            }
        }

        public bool TryAcquireLatestCpuImage(out XRCpuImage cpuImage)
        {
            cpuImage = _frame != null ? new XRCpuImage(_frame) : default;
            return _frame != null;
        }

        /// <summary>The image the camera sees from now on (null: the camera stops).</summary>
        public void StandInSetFrame(Texture2D frame) => _frame = frame;
    }

    public class AROcclusionManager : MonoBehaviour { }

    public struct ARRaycastHit
    {
        public TrackableType hitType { get; set; }
        public Pose pose { get; set; }
        public float distance { get; set; }
    }

    public class ARRaycastManager : MonoBehaviour
    {
        bool _hasSurface;
        Vector3 _surfacePoint, _surfaceNormal;

        /// <summary>The ray from the main camera through the screen point.</summary>
        public bool Raycast(Vector2 screenPoint, List<ARRaycastHit> hitResults, TrackableType trackableTypes)
        {
            hitResults.Clear();
            return _hasSurface && Raycast(Camera.main.ScreenPointToRay(screenPoint), hitResults, trackableTypes);
        }

        /// <summary>Hits the surface where the ray meets it from its front: as a plane and as a feature point on
        /// it, each when asked for. A hit's pose's up is the surface normal.</summary>
        public bool Raycast(Ray ray, List<ARRaycastHit> hitResults, TrackableType trackableTypes)
        {
            hitResults.Clear();
            float facing = Vector3.Dot(ray.direction, _surfaceNormal);
            float distance = Vector3.Dot(_surfacePoint - ray.origin, _surfaceNormal) / facing;
            if (!_hasSurface || facing >= 0 || distance < 0)
            {
                return false;
            }
            var pose = new Pose(ray.origin + ray.direction * distance, Quaternion.FromToRotation(Vector3.up, _surfaceNormal));
            foreach (TrackableType type in new[] { TrackableType.PlaneWithinPolygon, TrackableType.FeaturePoint })
            {
                if ((trackableTypes & type) != 0)
                {
                    hitResults.Add(new ARRaycastHit { hitType = type, pose = pose, distance = distance });
                }
            }
            return hitResults.Count > 0;
        }

        /// <summary>The real surface the phone's tracking finds from now on: an endless plane through the point.</summary>
        public void StandInSetSurface(Vector3 point, Vector3 normal) => (_hasSurface, _surfacePoint, _surfaceNormal) = (true, point, normal.normalized);
    }
}
