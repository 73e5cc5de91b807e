// Stand-in for AR Foundation (UnityEngine.XR.ARFoundation, UnityEngine.XR.ARSubsystems): there is no AR device,
// so the session reports Unsupported, the camera gives no frame or image, no plane or point cloud is tracked and
// raycasts hit nothing. Settings the code makes on the managers are kept.
using System;
using System.Collections.Generic;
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

    /// <summary>A camera image on the CPU; none is ever acquired here.</summary>
    public struct XRCpuImage : IDisposable
    {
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

        public void ConvertAsync(ConversionParams conversionParams, Action<AsyncConversionStatus, ConversionParams, NativeArray<byte>> onComplete)
            => onComplete?.Invoke(AsyncConversionStatus.Failed, conversionParams, default);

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
        public static ARSessionState state => ARSessionState.Unsupported;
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
        public bool permissionGranted => false;
        public event Action<ARCameraFrameEventArgs> frameReceived;

        public bool TryAcquireLatestCpuImage(out XRCpuImage cpuImage)
        {
            cpuImage = default;
            return false;
        }
    }

    public class AROcclusionManager : MonoBehaviour { }

    public struct ARRaycastHit
    {
        public TrackableType hitType { get; }
        public Pose pose { get; }
        public float distance { get; }
    }

    public class ARRaycastManager : MonoBehaviour
    {
        public bool Raycast(Vector2 screenPoint, List<ARRaycastHit> hitResults, TrackableType trackableTypes)
        {
            hitResults.Clear();
            return false;
        }

        public bool Raycast(Ray ray, List<ARRaycastHit> hitResults, TrackableType trackableTypes)
        {
            hitResults.Clear();
            return false;
        }
    }
}
