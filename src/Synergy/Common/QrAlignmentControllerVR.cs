/*
 * Scans passthrough camera frames for a QR code and turns the detections into a world pose on a
 * headset. GetQrCodePoseAsync chooses by platform: the editor returns a fixed pose, Velbebex
 * returns null, and otherwise, after Quest has looked up its camera and environment raycast
 * managers, control goes to the base scan. While IsScanning is set, Update starts at most one
 * ProcessCameraFrame per 0.15 s and never two at once, guarded by ProcessingFrame. Each frame is
 * copied to a CPU pixel array, decoded, checked to be near the image centre, raycast into the
 * scene and oriented from nearby hit points. The result is added as a sample until a valid
 * consensus pose is handed to QrCodePoseTaskCompletionSource.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.Android;

namespace Synergy.Common
{
    public class QrAlignmentControllerVR : QrAlignmentController
    {
        /// <summary>
        /// Non-Quest raycasts only hit physics layer 26; shifting 1 left by 26 sets just that
        /// layer's bit in the mask.
        /// </summary>
        private static readonly int TextureScanLayerMask = 1 << 26;
        private PlatformState _platformState;
        private Meta.XR.PassthroughCameraAccess _cameraAccess;
        private Meta.XR.EnvironmentRaycastManager _envRaycastManager;

        /// <summary>
        /// Image size used by VelbebexViewportPointToRay to turn viewport coordinates into pixels
        /// before the pinhole intrinsics below are applied.
        /// </summary>
        private int _velbebexCamWidth;

        private int _velbebexCamHeight;
        private long _lastCaptureTime;
        /// <summary>
        /// Pinhole intrinsics in pixels: focal lengths and principal point for the Velbebex ray
        /// model.
        /// </summary>
        private float _fx;
        private float _fy;
        private float _cx;
        private float _cy;

        /// <summary>
        /// Time.time before which Update skips work; moved forward by 0.15 s whenever a frame is
        /// started.
        /// </summary>
        private float _nextScanTime;

        private Color32[] _pixelBuffer;
        /// <summary>
        /// GPU target that the Quest camera texture is blitted into so ReadPixels can copy it back.
        /// It is reallocated when the frame size changes and released in StopScanning.
        /// </summary>
        private RenderTexture _renderTexture;

        /// <summary>
        /// In the editor this returns a fixed pose after stepping the guidance states, so no camera
        /// or headset is needed. On Velbebex it returns null at once; only Quest looks up the camera
        /// and raycast managers before scanning.
        /// </summary>
        public override async Task<QrCodeInfo> GetQrCodePoseAsync()
        {
            // Editor path: steps the guidance state with one-second pauses and returns a
            // high-confidence pose 4 m ahead at 1.5 m height, so no device is needed.
            if (Application.isEditor)
            {
                AnchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.LookingForQr);
                await Task.Delay(1000);
                AnchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.HoldStill);
                await Task.Delay(1000);
                AnchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.HoldStill);
                
                return new QrCodeInfo(new Vector3(0f, 1.5f, 4), Quaternion.identity, 1.5f, null, true, (int)QrConfidence.High);
            }
            
            // Every later method branches on _platformState, so it must be set here before any
            // frame is processed.
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);

            if (_platformState.IsOculusQuest)
            {
                // FindAnyObjectByType yields null when no such object exists. A null camera keeps
                // CameraInitialized false, and a null raycast manager makes every Quest raycast
                // miss.
                _cameraAccess = FindAnyObjectByType<Meta.XR.PassthroughCameraAccess>();
                _envRaycastManager = FindAnyObjectByType<Meta.XR.EnvironmentRaycastManager>();
            }
            else if (_platformState.IsVelbebexHeadset)
            {
                return null;
            }

            return await base.GetQrCodePoseAsync();
        }

        /// <summary>
        /// Runs each frame. ProcessingFrame is raised before the await and cleared in finally, so a
        /// thrown frame is logged and the next Update can still start a new one.
        /// </summary>
        private async void Update()
        {
            if (!IsScanning || ProcessingFrame)
            {
                return;
            }

            if (Time.time < _nextScanTime)
            {
                return;
            }

            // A frame started at 2.00 s blocks scanning until Time.time reaches 2.15 s.
            _nextScanTime = Time.time + 0.15f;

            ProcessingFrame = true;
            try
            {
                await ProcessCameraFrame();
            }
            catch (Exception e)
            {
                Debug.LogError("Failed process frame: " + e);
            }
            finally
            {
                ProcessingFrame = false;
            }
        }

        private async Task ProcessCameraFrame()
        {
            if (!CameraInitialized())
            {
                return;
            }

            // Get frame from camera
            var cameraFrame = GetCameraFrame();
            if (!cameraFrame.Success)
            {
                return;
            }

            FilterSamples();
            
            // Decode the QR Code
            var qrResult = await DecodeQrCode(cameraFrame.RawBuffer, cameraFrame.Width, cameraFrame.Height);
            // At least three result points are needed; GetHorizontalQrRotation reads indices 1 and
            // 2.
            if (qrResult?.ResultPoints == null || qrResult.ResultPoints.Length < 3)
            {
                return;
            }

            Vector2 qrCenterImg = GetQrCenter(qrResult, cameraFrame.Width, cameraFrame.Height);
            // Frames whose QR centre lies too far from the image middle are dropped. With a
            // threshold of 0.1, a centre at x = 0.65 is 0.15 off and the frame is skipped.
            if (Mathf.Abs(qrCenterImg.x - 0.5f) > HorizontalThreshold ||
                Mathf.Abs(qrCenterImg.y - 0.5f) > VerticalThreshold)
            {
                return;
            }

            // QR code detected correctly, set guidance to capture
            AnchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.HoldStill);

            // Image y grows downward but viewport y grows upward, so y is flipped: an image centre
            // at y = 0.3 becomes viewport y = 0.7.
            Ray ray = CreateViewportRay(new Vector2(qrCenterImg.x, 1f - qrCenterImg.y), cameraFrame.CamPose);
            Vector3 point;
            Vector3 normal;
            if (_platformState.IsOculusQuest)
            {
                // Quest hits the reconstructed environment through the raycast manager, up to 10 m
                // away.
                if (_envRaycastManager == null || !_envRaycastManager.Raycast(ray, out var envHit, 10f))
                {
                    return;
                }
                
                Debug.Log($"[QR] Raycasted to env hit: {envHit.point}");
                point = envHit.point;
                normal = envHit.normal;
            }
            else
            {
                // Other platforms hit only colliders on the scan layer, up to 10 m away.
                if (!UnityEngine.Physics.Raycast(ray, out var envHit, 10f, TextureScanLayerMask))
                {
                    return;
                }
                
                point = envHit.point;
                normal = envHit.normal;
            }

            // Estimate QR forward
            if (!TryEstimateQrCodeForward(qrCenterImg, point, cameraFrame.CamPose, normal, out var planeForward, out var isWall))
            {
                Debug.Log("[QR] Not enough feature points to estimate wall normal.");
                return;
            }

            // Calculate rotation
            Quaternion rotation;
            // A wall uses the estimated surface normal. A floor code has an upward normal that
            // gives no yaw, so its yaw comes from two QR corner points instead.
            if (isWall)
            {
                Debug.Log("[QR] Estimating from QR code points. QR forward: " + planeForward.ToString("F2"));
                // Flattening keeps the rotation yaw-only with world up: a forward of (0.6, 0.2,
                // 0.8) becomes (0.6, 0, 0.8).
                rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(planeForward, Vector3.up).normalized, Vector3.up);
                Debug.Log("[QR] Estimating from QR code points. Wall rotation: " + rotation.eulerAngles.ToString("F2"));
            }
            else
            {
                rotation = GetHorizontalQrRotation(qrResult, cameraFrame.Width, cameraFrame.Height, cameraFrame.CamPose);
                Debug.Log("[QR] Estimating from QR code points. Floor rotation: " + rotation.eulerAngles.ToString("F2"));
            }

            // The counter grows before AddSample, so it also counts samples that AddSample
            // rejects.
            SamplesCollected++;
            // The hit point's world y is passed as the height argument.
            if (!AddSample(qrResult, point, rotation, point.y, isWall, QrConfidence.High))
            {
                return;
            }

            // If no valid consensus exists yet, the method returns and scanning goes on with later
            // frames.
            var consensusPose = CalculateConsensusPose();
            if (!consensusPose.isValid)
            {
                return;
            }

            // The QR result and wall flag come from the most recent sample, while position,
            // rotation and height come from the consensus.
            QrCodePoseTaskCompletionSource.TrySetResult(new QrCodeInfo(consensusPose.worldPos, consensusPose.rotation,
                consensusPose.heightFromFloor, SampleBuffer.Last().QrCodeResult, SampleBuffer.Last().WallCode,
                (int)QrConfidence.High));
        }

        /// <summary>
        /// When Success is false, the other fields keep their defaults, so callers check Success
        /// first.
        /// </summary>
        internal class CameraFrame
        {
            public Color32[] RawBuffer;
            public int Width;
            public int Height;
            public Pose CamPose;
            public bool Success;

            public CameraFrame(Color32[] rawBuffer, int width, int height, Pose camPose)
            {
                RawBuffer = rawBuffer;
                Width = width;
                Height = height;
                CamPose = camPose;
                Success = true;
            }

            public CameraFrame(bool success)
            {
                Success = success;
            }
        }

        /// <summary>
        /// Only Quest yields pixels: the camera texture is blitted to _renderTexture, read back
        /// into CameraImageTexture, then returned as a Color32 array. ARCamera falls back to
        /// Camera.main when unset.
        /// </summary>
        private CameraFrame GetCameraFrame()
        {
            if (ARCamera == null)
            {
                ARCamera = Camera.main;
            }

            Texture tex;
            int frameWidth;
            int frameHeight;
            Pose camPose;

            if (_platformState.IsOculusQuest)
            {
                tex = _cameraAccess.GetTexture();
                if (tex == null)
                {
                    return new CameraFrame(false);
                }
                
                frameWidth = tex.width;
                frameHeight = tex.height;

                // Both textures are recreated only when missing or when the camera resolution
                // changes, so steady frames reuse them.
                if (_renderTexture == null || _renderTexture.width != frameWidth || _renderTexture.height != frameHeight)
                {
                    if (_renderTexture != null)
                    {
                        RenderTexture.ReleaseTemporary(_renderTexture);
                    }

                    _renderTexture = RenderTexture.GetTemporary(frameWidth, frameHeight, 0, RenderTextureFormat.ARGB32);
                }

                if (CameraImageTexture == null || CameraImageTexture.width != frameWidth ||
                    CameraImageTexture.height != frameHeight)
                {
                    if (CameraImageTexture != null)
                    {
                        Destroy(CameraImageTexture);
                    }

                    CameraImageTexture = new Texture2D(frameWidth, frameHeight, TextureFormat.RGBA32, false);
                }

                // The lens pose is an offset in the head camera's local frame: its position is
                // rotated by the head rotation and added, and the rotations are combined.
                Pose l = _cameraAccess.Intrinsics.LensOffset;
                Vector3 worldPos = ARCamera.transform.position;
                Quaternion worldRot = ARCamera.transform.rotation;
                camPose = new Pose(worldPos + worldRot * l.position, worldRot * l.rotation);

                Graphics.Blit(tex, _renderTexture);
                // ReadPixels reads from RenderTexture.active, so it is switched temporarily and
                // the previous target is restored afterwards.
                var previous = RenderTexture.active;
                RenderTexture.active = _renderTexture;
                CameraImageTexture.ReadPixels(new Rect(0, 0, frameWidth, frameHeight), 0, 0);
                CameraImageTexture.Apply();
                RenderTexture.active = previous;
            }
            else
            {
                return new CameraFrame(false);
            }

            return new CameraFrame(CameraImageTexture.GetPixels32(), frameWidth, frameHeight, camPose);
        }

        /// <summary>
        /// Quest uses the camera access's own projection; every other platform uses the pinhole
        /// model below.
        /// </summary>
        private Ray CreateViewportRay(Vector2 viewportPoint, Pose cameraPose)
        {
            if (!_platformState.IsOculusQuest)
            {
                return VelbebexViewportPointToRay(viewportPoint, cameraPose);
            }

            return _cameraAccess.ViewportPointToRay(viewportPoint, cameraPose);
        }

        private Ray VelbebexViewportPointToRay(Vector2 viewportPoint, Pose cameraPose)
        {
            // Convert viewport coordinates to pixel coordinates.
            float pixelX = viewportPoint.x * _velbebexCamWidth;
            float pixelY = viewportPoint.y * _velbebexCamHeight;

            // Compute the direction using the pinhole model.
            float dirX = (pixelX - _cx) / _fx;
            float dirY = (pixelY - _cy) / _fy;
            Vector3 localDir = new Vector3(dirX, dirY, 1f);

            // Transform the local direction into world space.
            Vector3 worldDir = cameraPose.rotation * localDir;
            return new Ray(cameraPose.position, worldDir);
        }

        /// <summary>
        /// On a miss this returns false with point zero and normal up, and Quest also misses when
        /// the raycast manager is null.
        /// </summary>
        private bool TryRaycast(Ray ray, out Vector3 point, out Vector3 normal, float maxDistance = 10f)
        {
            if (_platformState.IsOculusQuest)
            {
                if (_envRaycastManager != null && _envRaycastManager.Raycast(ray, out var envHit, maxDistance))
                {
                    point = envHit.point;
                    normal = envHit.normal;
                    return true;
                }
            }
            else
            {
                if (Physics.Raycast(ray, out var envHit, maxDistance, TextureScanLayerMask))
                {
                    point = envHit.point;
                    normal = envHit.normal;
                    return true;
                }
            }

            point = Vector3.zero;
            normal = Vector3.up;
            return false;
        }

        /// <summary>
        /// Gets a yaw-only rotation from two QR corner points. If either ray misses, or the two
        /// hits coincide horizontally, the result is identity.
        /// </summary>
        private Quaternion GetHorizontalQrRotation(ZXing.Result result, int imageWidth, int imageHeight, Pose frameCameraPose)
        {
            var rp = result.ResultPoints;
            Vector2 img3 = new Vector2(rp[1].X / imageWidth, rp[1].Y / imageHeight);
            Vector2 img2 = new Vector2(rp[2].X / imageWidth, rp[2].Y / imageHeight);

            Ray ray3 = CreateViewportRay(new Vector2(img3.x, 1f - img3.y), frameCameraPose);
            Ray ray2 = CreateViewportRay(new Vector2(img2.x, 1f - img2.y), frameCameraPose);

            if (TryRaycast(ray3, out var pt3, out _) && TryRaycast(ray2, out var pt2, out _))
            {
                // The edge between the two hits is flattened to the horizontal plane. For an edge
                // of (1, 0, 0), the cross product with up is (0, 0, 1), which gives yaw 0.
                Vector3 horizontalDirection = Vector3.ProjectOnPlane(pt2 - pt3, Vector3.up).normalized;
                if (horizontalDirection.sqrMagnitude > 1e-6f)
                {
                    Vector3 wallTangent = Vector3.Cross(horizontalDirection, Vector3.up).normalized;
                    Quaternion qrWallRotation = Quaternion.LookRotation(wallTangent, Vector3.up);
                    // Only yaw is kept, so the code's rotation stays level with the floor.
                    return Quaternion.Euler(0f, qrWallRotation.eulerAngles.y, 0f);
                }
            }

            return Quaternion.identity;
        }

        /// <summary>
        /// Casts a grid of rays up to ±0.15 viewport units around the QR centre in steps of 0.015,
        /// at most 21 by 21, skipping samples outside the image. The hits go to the surface
        /// estimator. On failure, planeForward stays the fallback normal and isWall stays false.
        /// </summary>
        private bool TryEstimateQrCodeForward(Vector2 qrCenterImg, Vector3 qrWorldCenterPosition, Pose frameCameraPose, Vector3 fallbackNormal, out Vector3 planeForward, out bool isWall)
        {
            planeForward = fallbackNormal;
            isWall = false;

            var points = new System.Collections.Generic.List<Vector3>();
            const float step = 0.15f / 10f;

            // QR code in frame coordinates is 15% of the full width of the frame.
            for (float dx = -0.15f; dx <= 0.15f; dx += step)
            {
                for (float dy = -0.15f; dy <= 0.15f; dy += step)
                {
                    // As with the centre ray, image y is flipped to viewport y.
                    Vector2 sample = new Vector2(qrCenterImg.x + dx, 1f - (qrCenterImg.y + dy));
                    if (sample.x < 0f || sample.x > 1f || sample.y < 0f || sample.y > 1f)
                    {
                        continue;
                    }

                    Ray ray = CreateViewportRay(sample, frameCameraPose);
                    if (TryRaycast(ray, out var hitPoint, out _))
                    {
                        points.Add(hitPoint);
                    }
                }
            }

            var filteredPoints = GetFilteredFeaturePoints(points, qrWorldCenterPosition);

            Debug.Log($"[QR] Points: {points.Count}, filtered points: {filteredPoints.Count}");

            // Fewer than three raw hits cannot define a plane.
            if (points.Count < 3)
            {
                return false;
            }

            // The clear flag makes the estimator use only this frame's points, not ones gathered
            // by earlier calls.
            return QrSurfaceNormalEstimator.TryGetSurfaceForward(qrWorldCenterPosition, filteredPoints, ARCamera, out planeForward, out isWall, true);
        }

        /// <summary>
        /// The temporary render texture is released and nulled, so the next frame allocates a fresh
        /// one.
        /// </summary>
        protected override void StopScanning()
        {
            base.StopScanning();

            if (_renderTexture != null)
            {
                RenderTexture.ReleaseTemporary(_renderTexture);
                _renderTexture = null;
            }
        }

        /// <summary>
        /// Disabling the component stops scanning and drops its state subscriptions.
        /// </summary>
        private void OnDisable()
        {
            StopScanning();
            SynergyStateManager.ClearAllSubscriptions(this);
        }
        
        /// <summary>
        /// Returns at once if camera permission is already granted. Otherwise it requests it and
        /// yields each continuation until any of the three callbacks fires; the granted flag is not
        /// returned.
        /// </summary>
        private async Task EnsureCameraPermission()
        {
            if (!Permission.HasUserAuthorizedPermission(Permission.Camera))
            {
                Debug.Log("[QR] Requesting camera permission...");
                
                var callbacks = new PermissionCallbacks();
                bool granted = false;
                bool responded = false;

                callbacks.PermissionGranted += _ =>
                {
                    granted = true;
                    responded = true;
                };
                callbacks.PermissionDenied += _ =>
                {
                    responded = true;
                };
                callbacks.PermissionDeniedAndDontAskAgain += _ =>
                {
                    responded = true;
                };

                Permission.RequestUserPermission(Permission.Camera, callbacks);

                // Wait until permission dialog completes.
                while (!responded)
                {
                    await Task.Yield();
                }
            }
        }

        /// <summary>
        /// &amp;&amp; binds before ||, so non-Quest platforms always count as ready, and Quest
        /// needs a camera access that is present and playing.
        /// </summary>
        private bool CameraInitialized()
        {
            return !_platformState.IsOculusQuest || _cameraAccess != null && _cameraAccess.IsPlaying;
        }

    }
}
