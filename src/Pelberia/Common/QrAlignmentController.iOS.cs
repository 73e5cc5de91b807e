using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Synergy.Common;
using Synergy.Platforms.AugmentedReality;
using Synergy.SynergyAppState;
using Unity.Collections;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using BelvoTo.Utilities;
using ZXing;
using Debug = UnityEngine.Debug;

namespace Pelberia.Common
{
    public class QrAlignmentControllerIos : QrAlignmentController
    {
        /// <summary>
        /// Set back to true at the start of each device scan and cleared by the first frame that
        /// reaches a world position; its earlier value is passed to the surface estimator as
        /// clearExistingFeaturePoints.
        /// </summary>
        private bool _isFirstFrame = true;

        private ARCameraManager _cameraManager;

        private ARRaycastManager _raycastManager;
        /// <summary>
        /// Fetched from the session origin and only read when no plane hit gives the surface
        /// normal.
        /// </summary>
        private ARPointCloudManager _pointCloudManager;

        public override async Task<QrCodeInfo> GetQrCodePoseAsync()
        {
            // The editor has no camera, so guidance steps LookingForQr, HoldStill, Aligned with
            // 2-second waits; each step runs only if the guidance still holds the value set
            // before, so a change made elsewhere during a wait ends the sequence and returns null.
            if (Application.isEditor)
            {
                AnchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.LookingForQr);
                await Task.Delay(2000);

                if (AnchorAlignmentState.AnchorGuidance.Value == AnchorAlignmentState.EAnchorGuidance.LookingForQr)
                {
                    AnchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.HoldStill);
                    await Task.Delay(2000);
                }

                if (AnchorAlignmentState.AnchorGuidance.Value == AnchorAlignmentState.EAnchorGuidance.HoldStill)
                {
                    AnchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.Aligned);
                }


                return AnchorAlignmentState.AnchorGuidance.Value == AnchorAlignmentState.EAnchorGuidance.Aligned
                    ? new QrCodeInfo(new Vector3(0, 1.5f, 7), Quaternion.identity, 1.5f, null, true, (int)QrConfidence.Medium)
                    : null;
            }

            // The managers must be assigned here before the base call, because OnScanStarted
            // subscribes to _cameraManager.
            _isFirstFrame = true;

            var arFoundationObjects = ArManager.Instance.GetArFoundationObjects();
            _cameraManager = arFoundationObjects.ARCameraManager;
            _raycastManager = arFoundationObjects.ARRaycastManager;
            _pointCloudManager = arFoundationObjects.ARSessionOrigin.GetComponent<ARPointCloudManager>();

            if (_cameraManager == null || _raycastManager == null)
            {
                Debug.LogError("[QR] Failed to find ARCameraManager or ARRaycastManager");
                return null;
            }

            QrCodeInfo result = await base.GetQrCodePoseAsync();

            return result;
        }


        /// <summary>
        /// Frames reach OnCameraFrameReceived only while this subscription is held.
        /// </summary>
        protected override void OnScanStarted()
        {
            _cameraManager.frameReceived += OnCameraFrameReceived;
        }

        protected override void StopScanning()
        {
            base.StopScanning(); 

            // _cameraManager stays null when only the editor path has run.
            if (_cameraManager != null)
            {
                _cameraManager.frameReceived -= OnCameraFrameReceived;
            }
            
            // The texture is reused across frames and only released here.
            if (CameraImageTexture != null)
            {
                Destroy(CameraImageTexture);
                CameraImageTexture = null;
            }
        }
        
        /// <summary>
        /// ProcessingFrame makes this async handler drop frames that arrive while an earlier frame
        /// is still being converted or decoded; they are not queued, and the finally block clears
        /// the flag on every exit.
        /// </summary>
        private async void OnCameraFrameReceived(ARCameraFrameEventArgs eventArgs)
        {
            if (ProcessingFrame || !IsScanning)
            {
                return;
            }

            ProcessingFrame = true;

            try
            {
                // Captured before any await so the pose matches this frame even if the device
                // moves during conversion and decoding.
                var frameCameraPose = new Pose(ARCamera.transform.position, ARCamera.transform.rotation);

                if (!_cameraManager.TryAcquireLatestCpuImage(out var image))
                {
                    return;
                }

                // Cropping to the screen's aspect ratio lets the decoded centre map straight onto
                // screen coordinates later.
                RectInt inputRect = VisibleCameraRect(image.width, image.height);

                // The height is fixed at 500 and the width keeps the crop's aspect; for a 665x1440
                // crop, 500*665/1440 gives 230, so the output is 230x500 after integer division.
                var outputDimensions = new Vector2Int(500 * inputRect.width / inputRect.height, 500);
                Debug.Log($"[QR] OutputDimensions: {outputDimensions}");

                var conversionParams = new XRCpuImage.ConversionParams
                {
                    inputRect = inputRect,
                    outputDimensions = outputDimensions,
                    outputFormat = TextureFormat.RGBA32,
                    transformation = XRCpuImage.Transformation.None
                };

                // Turns the conversion callback into something awaitable.
                var conversionTcs = new TaskCompletionSource<bool>();
                // Stays Failed unless the callback reports otherwise.
                var status = XRCpuImage.AsyncConversionStatus.Failed;

                image.ConvertAsync(conversionParams, (s, _, data) =>
                {
                    status = s;
                    // The callback's data is copied into a persistent array so it can be used
                    // after the callback returns.
                    if (s == XRCpuImage.AsyncConversionStatus.Ready) RawDataBuffer = new NativeArray<byte>(data, Allocator.Persistent);
                    conversionTcs.SetResult(true);
                });
                
                await conversionTcs.Task;

                // The image is released only after conversion has finished with it.
                image.Dispose();

                if (status != XRCpuImage.AsyncConversionStatus.Ready)
                {
                    Debug.LogError($"[QR] Async conversion failed with status: {status}");
                    return;
                }

                // A new texture is made only when the output size changes.
                if (CameraImageTexture == null ||
                    CameraImageTexture.width != conversionParams.outputDimensions.x ||
                    CameraImageTexture.height != conversionParams.outputDimensions.y)
                {
                    if (CameraImageTexture != null) Destroy(CameraImageTexture);
                    CameraImageTexture = new Texture2D(conversionParams.outputDimensions.x,
                        conversionParams.outputDimensions.y, conversionParams.outputFormat, false);
                }

                CameraImageTexture.LoadRawTextureData(RawDataBuffer);
                CameraImageTexture.Apply();

                // Only reached when status was Ready, the only case where the buffer was
                // allocated.
                RawDataBuffer.Dispose();

                // The pixels and size are read out before the decode await.
                Color32[] cameraPixels = CameraImageTexture.GetPixels32();
                int cameraImageWidth = CameraImageTexture.width;
                int cameraImageHeight = CameraImageTexture.height;

                FilterSamples();

                Result result = await DecodeQrCode(cameraPixels, cameraImageWidth, cameraImageHeight, true);

                // At least three result points are needed before rotation and centre are derived.
                if (result?.ResultPoints == null || result.ResultPoints.Length < 3)
                {
                    return;
                }

                SamplesCollected++;

                // The first two successful decodes are discarded, so the third is the first one
                // used.
                if (SamplesCollected <= 2)
                {
                    return;
                }

                float qrRotationDegrees = GetQrRotation(result);
                Vector2 qrCenterCameraImageSpace = GetQrCenter(result, cameraImageWidth, cameraImageHeight);

                // The centre is in 0 to 1 image coordinates, so a centre x of 0.62 gives a
                // horizontal offset of 0.12, which is checked against HorizontalThreshold.
                float horizontalDistanceFromCenter = Mathf.Abs(qrCenterCameraImageSpace.x - 0.5f);
                float verticalDistanceFromCenter = Mathf.Abs(qrCenterCameraImageSpace.y - 0.5f);

                if (horizontalDistanceFromCenter > HorizontalThreshold ||
                    verticalDistanceFromCenter > VerticalThreshold)
                {
                    return;
                }

                AnchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.HoldStill);

                // This mapping only holds because the crop shares the screen's aspect ratio.
                Vector2 qrCenterScreenSpace = new(qrCenterCameraImageSpace.x * Screen.width, qrCenterCameraImageSpace.y * Screen.height);

                var hits = new List<ARRaycastHit>();
                const TrackableType trackableTypes = TrackableType.PlaneWithinPolygon | TrackableType.FeaturePoint;

                // Raycast returns false when nothing is hit.
                if (!_raycastManager.Raycast(qrCenterScreenSpace, hits, trackableTypes))
                {
                    Debug.LogError("[QR] Raycast failed.");
                    return;
                }

                (ARRaycastHit? anyHit, ARRaycastHit? planeHit) = GetBestHit(hits);

                // GetBestHit gives null here whenever no plane was hit.
                if (anyHit == null)
                {
                    Debug.LogError("[QR] No QR code world position found.");
                    return;
                }

                // The earlier value is kept for the estimator before the flag is cleared for later
                // frames.
                bool isFirstFrameBeforeValueChange = _isFirstFrame;
                _isFirstFrame = false;

                // The position may come from a nearby feature point, while orientation prefers the
                // plane pose.
                var qrWorldCenterPosition = anyHit.Value.pose.position;
                var referencePose = planeHit?.pose ?? anyHit.Value.pose;
                var floorRotationParallelToUpVector = referencePose.up;


                Vector3 qrCodeForward;
                bool isWall;

                if (planeHit != null)
                {
                    qrCodeForward = planeHit.Value.pose.up;
                    // A dot product of 0.707 or less means the normal is at least 45 degrees from
                    // vertical, so the surface counts as a wall.
                    isWall = Mathf.Abs(Vector3.Dot(qrCodeForward, Vector3.up)) <= 0.707f;
                }
                else if (!TryEstimateQrCodeForward(qrWorldCenterPosition, out qrCodeForward, out isWall,
                             isFirstFrameBeforeValueChange))
                {
                    Debug.LogWarning("[QR] Not enough feature points to estimate plane.");
                    return;
                }


                Quaternion candidateRotation;
                QrConfidence qrConfidence;
                float candidateHeight;

                // A wall code gets a yaw-only rotation facing along its horizontal normal; High
                // confidence with a plane, Medium from feature points.
                if (isWall)
                {
                    bool hasPlaneHit = planeHit != null;

                    // The vector runs from the QR centre to the camera, so a negative dot product
                    // means the normal points away from the viewer and is flipped.
                    Vector3 cameraToQr = ARCamera.transform.position - qrWorldCenterPosition;
                    if (Vector3.Dot(qrCodeForward, cameraToQr) < 0)
                    {
                        qrCodeForward = -qrCodeForward; 
                    }

                    candidateRotation =
                        Quaternion.LookRotation(Vector3.ProjectOnPlane(qrCodeForward, Vector3.up).normalized,
                            Vector3.up);
                    qrConfidence = hasPlaneHit ? QrConfidence.High : QrConfidence.Medium;
                    Debug.Log(
                        $"[QR] Estimating from {(hasPlaneHit ? "plane" : "feature points")}. Wall rotation: {candidateRotation.eulerAngles:F2}");
                }
                else
                {
                    // For a floor code, the camera's up vector is turned about the camera's
                    // forward axis by the code's rotation in the image, giving the code's own up
                    // direction.
                    qrCodeForward = Quaternion.AngleAxis(qrRotationDegrees, frameCameraPose.forward) * frameCameraPose.rotation * Vector3.up;

                    var floorRotation = Quaternion.LookRotation(
                        Vector3.ProjectOnPlane(qrCodeForward, floorRotationParallelToUpVector).normalized,
                        floorRotationParallelToUpVector);
                    // Only the yaw is kept, so a surface that is slightly tilted does not tilt the
                    // result.
                    candidateRotation = Quaternion.Euler(0, floorRotation.eulerAngles.y, 0);
                    qrConfidence = QrConfidence.High;
                    Debug.Log($"[QR] Estimating from QR code points. Floor rotation: {candidateRotation.eulerAngles:F2}");
                }

                // A downward ray from the QR centre finds the first feature point whose up is
                // within 60 degrees of vertical; if hits exist but none qualify the height stays
                // 0, and if there are no hits it defaults to 1.5.
                candidateHeight = 0f;
                Ray ray = new Ray(qrWorldCenterPosition, Vector3.down);
                var hitsForHeight = new List<ARRaycastHit>();

                if (_raycastManager.Raycast(ray, hitsForHeight, TrackableType.FeaturePoint))
                {
                    for (int i = 0; i < hitsForHeight.Count; i++)
                    {
                        if (Mathf.Abs(Vector3.Dot(hitsForHeight[i].pose.up, Vector3.up)) >= 0.5f)
                        {
                            candidateHeight = Vector3.Distance(qrWorldCenterPosition, hitsForHeight[i].pose.position);
                            break;
                        }
                    }
                }
                else
                {
                    candidateHeight = 1.5f;
                }

                bool added = AddSample(result, qrWorldCenterPosition, candidateRotation, candidateHeight, isWall,
                    qrConfidence);

                // A rejected sample ends this frame without changing the pending result.
                if (!added)
                {
                    return;
                }

                (bool success, Vector3 finalPos, Quaternion finalRot, float finalHeight) = CalculateConsensusPose();

                // Without consensus, later frames keep adding samples.
                if (!success)
                {
                    return;
                }

                Debug.Log($"[QR] Final QR consensus pose: Pos {finalPos}, Rot {finalRot.eulerAngles.y:F2}, Height {finalHeight}");
                // TrySetResult keeps a frame that finishes after completion from throwing; the QR
                // result and wall flag come from the latest sample, and confidence is reported as
                // Medium.
                QrCodePoseTaskCompletionSource.TrySetResult(new QrCodeInfo(finalPos, finalRot, finalHeight, SampleBuffer.Last().QrCodeResult, SampleBuffer.Last().WallCode, (int)QrConfidence.Medium));
            }
            catch (Exception ex)
            {
                Debug.LogError($"[QR] Error during QR processing: {ex.Message}");
                Debug.LogException(ex);
            }
            finally
            {
                ProcessingFrame = false;
            }
        }
        
        
        /// <summary>
        /// Compares height-to-width ratios and keeps a centred crop; for a 1920x1440 image and a
        /// 1170x2532 screen, 0.75 is below 2.164, so the crop is 665x1440 starting at x 627.
        /// </summary>
        private static RectInt VisibleCameraRect(int cameraImageWidth, int cameraImageHeight)
        {
            float textureAspect = (float)cameraImageHeight / cameraImageWidth;
            float screenAspect = (float)Screen.height / Screen.width;
            
            (int visibleWidth, int visibleHeight) = textureAspect > screenAspect ? (cameraImageWidth, (int)(cameraImageWidth * screenAspect)) : ((int)(cameraImageHeight / screenAspect), cameraImageHeight);

            return new RectInt((cameraImageWidth - visibleWidth) / 2, (cameraImageHeight - visibleHeight) / 2,
                visibleWidth, visibleHeight);
        }

        /// <summary>
        /// Returns nothing unless at least one plane hit exists, so a feature-point-only raycast
        /// yields no position. The plane hit is always returned as the second value; the first value
        /// is a feature point whose distance along the ray is within 0.15 m of the plane hit, the
        /// closest such point winning, or the plane hit when there is none.
        /// </summary>
        private (ARRaycastHit? anyHit, ARRaycastHit? planeHit) GetBestHit(List<ARRaycastHit> hits)
        {
            if (hits.Count == 0)
            {
                return (null, null);
            }

            var planeHits = hits.Where(hit => (hit.hitType & TrackableType.PlaneWithinPolygon) != 0).ToList();
            var featurePointHits = hits.Where(hit => (hit.hitType & TrackableType.FeaturePoint) != 0).ToList();

            if (planeHits.Count == 0)
            {
                return (null, null);
            }

            // The first plane hit in list order is the reference.
            ARRaycastHit bestPlaneHit = planeHits[0];
            if (featurePointHits.Count == 0)
            {
                return (bestPlaneHit, bestPlaneHit);
            }

            ARRaycastHit? bestFeatureHit = null;
            float minDist = float.MaxValue;
            foreach (var fp in featurePointHits)
            {
                float dist = Mathf.Abs(fp.distance - bestPlaneHit.distance);
                // A candidate must both beat the best distance so far and be under 0.15 m.
                if (!(dist < minDist) || !(dist < 0.15f))
                {
                    continue;
                }

                bestFeatureHit = fp;
                minDist = dist;
            }

            return (bestFeatureHit ?? bestPlaneHit, bestPlaneHit);
        }

        /// <summary>
        /// Gathers every point cloud's positions in world space, skipping clouds without positions,
        /// narrows them around the QR centre, and passes them with the camera to
        /// QrSurfaceNormalEstimator.
        /// </summary>
        private bool TryEstimateQrCodeForward(Vector3 qrWorldCenterPosition, out Vector3 planeForward, out bool isWall,
            bool clearExistingFeaturePoints)
        {
            var worldFeaturePoints = new List<Vector3>();
            foreach (var pc in _pointCloudManager.trackables)
            {
                if (!pc.positions.HasValue)
                {
                    continue;
                }

                foreach (var localPoint in pc.positions.Value)
                {
                    Vector3 worldPoint = pc.transform.TransformPoint(localPoint);
                    worldFeaturePoints.Add(worldPoint);
                }
            }

            List<Vector3> filteredFeaturePoints = GetFilteredFeaturePoints(worldFeaturePoints, qrWorldCenterPosition);

            return QrSurfaceNormalEstimator.TryGetSurfaceForward(
                qrWorldCenterPosition,
                filteredFeaturePoints,
                ARCamera,
                out planeForward,
                out isWall,
                clearExistingFeaturePoints
            );
        }
    }
}
