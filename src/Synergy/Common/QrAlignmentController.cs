/*
 * Runs a multi-sample QR scan for anchor alignment. GetQrCodePoseAsync resets the sampling state,
 * sets guidance to LookingForQr and awaits a TaskCompletionSource; in this class that source is
 * only ever cancelled, so a result must be set from elsewhere. DecodeQrCode runs ZXing on a worker
 * thread and can retry on binarized copies of the frame. AddSample and FilterSamples fill the
 * shared SampleBuffer and age it out. CalculateConsensusPose reduces the buffer to a position
 * taken from the newest sample and a circular-mean yaw. Scanning stops when the task ends, when
 * the component is disabled, or when the alignment system becomes None.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Serialization;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using Debug = UnityEngine.Debug;

namespace Synergy.Common
{
    public class QrAlignmentController : MonoBehaviour
    {
        [FormerlySerializedAs("_arCamera")] [Header("Camera")]
        public Camera ARCamera;

        /// <summary>
        /// Half-width of the centered detection area as a fraction of screen width; 0.14 spans 0.36
        /// to 0.64 of the width.
        /// </summary>
        [Header("Detection Area")]
        [Range(0, 0.5f)]
        public float HorizontalThreshold = 0.14f;

        /// <summary>
        /// Half-height as a fraction of screen height; 0.3 spans 0.2 to 0.8 of the height.
        /// </summary>
        [Range(0, 0.5f)]
        public float VerticalThreshold = 0.3f;

        [Header("Debug")]
        [SerializeField] private bool _showDebugGui = true;

        /// <summary>
        /// AddSample drops samples until SamplesCollected exceeds this value, and FilterSamples
        /// only resets guidance past it; SamplesCollected is zeroed at each scan start.
        /// </summary>
        protected const int InitialScanSamples = 2;
        /// <summary>
        /// AddSample reports ready only once the buffer holds at least this many samples.
        /// </summary>
        protected const int SamplesToCollect = 6;
        /// <summary>
        /// The oldest buffered sample must be at least this many seconds old before AddSample
        /// reports ready.
        /// </summary>
        private const float MinDetectionTime = 1f;
        private const int MinSamplesRequiredForStablePose = 3;
        /// <summary>
        /// A single sample whose yaw differs from the reference by more than this many degrees
        /// aborts the whole consensus.
        /// </summary>
        private const float MaxRotationOutlierThreshold = 10f;
        /// <summary>
        /// Only samples within this many degrees of the reference enter the average; those between
        /// 3 and 10 degrees are skipped without aborting.
        /// </summary>
        private const float RotationFilterThreshold = 3f;
        /// <summary>
        /// Seconds a sample stays in SampleBuffer before FilterSamples removes it.
        /// </summary>
        private const float MaxSampleLifetime = 3f;

        protected Texture2D CameraImageTexture;
        protected NativeArray<byte> RawDataBuffer;
        protected int SamplesCollected;
        protected bool IsScanning;
        protected bool ProcessingFrame;

        protected readonly List<QrCodeInfo> SampleBuffer = new List<QrCodeInfo>();
        protected AnchorAlignmentState AnchorAlignmentState;
        protected TaskCompletionSource<QrCodeInfo> QrCodePoseTaskCompletionSource;

        /// <summary>
        /// Binarization thresholds tried in order; a threshold that decodes successfully moves to
        /// the front so the next frame tries it first.
        /// </summary>
        private readonly List<byte> _imageThresholds = new() { 170, 210, 130 };
        /// <summary>
        /// Reused by ToGrayscale across frames; StopScanning releases it so the next scan allocates
        /// it again.
        /// </summary>
        private byte[] _grayscaledPixelBuffer;

        public virtual async Task<QrCodeInfo> GetQrCodePoseAsync()
        {
            // A pending earlier request is cancelled so its awaiter gets a cancellation instead of
            // waiting forever on a source that is about to be replaced.
            if (QrCodePoseTaskCompletionSource != null && !QrCodePoseTaskCompletionSource.Task.IsCompleted)
            {
                try
                {
                    QrCodePoseTaskCompletionSource.TrySetCanceled();
                }
                finally
                {
                    QrCodePoseTaskCompletionSource = null;
                }
            }

            QrCodePoseTaskCompletionSource = new TaskCompletionSource<QrCodeInfo>();

            // Resets sampling so samples from an earlier scan cannot count toward this one.
            IsScanning = true;
            ProcessingFrame = false;
            SamplesCollected = 0;
            SampleBuffer.Clear();

            AnchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.LookingForQr);
            OnScanStarted();

            try
            {
                // A null result sets guidance to None. Cancellation throws out of this await and
                // skips the guidance update, but the finally block still runs.
                var result = await QrCodePoseTaskCompletionSource.Task;
                AnchorAlignmentState.AnchorGuidance.Set(result != null
                    ? AnchorAlignmentState.EAnchorGuidance.Aligned
                    : AnchorAlignmentState.EAnchorGuidance.None);

                return result;
            }
            finally
            {
                // Runs on success, on a null result and on cancellation, so IsScanning is cleared
                // on every exit path.
                StopScanning();
            }
        }


        protected virtual void OnScanStarted() { }

        protected virtual void StopScanning()
        {
            IsScanning = false;
            _grayscaledPixelBuffer = null;
        }

        /// <summary>
        /// Sets guidance to None and cancels the pending task, so an awaiting GetQrCodePoseAsync
        /// caller sees a cancellation.
        /// </summary>
        public void CancelScanning()
        {
            StopScanning();
            AnchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.None);
            if (QrCodePoseTaskCompletionSource != null)
            {
                QrCodePoseTaskCompletionSource?.TrySetCanceled();
                QrCodePoseTaskCompletionSource = null;
            }
        }

        /// <summary>
        /// AnchorAlignmentState is only assigned after this await completes, so members that read
        /// it need the singleton lookup to have finished first.
        /// </summary>
        private async void OnEnable()
        {
            AnchorAlignmentState = await SynergyStateManager.GetSingletonAsync<AnchorAlignmentState>(this);
            SynergyStateManager.Subscribe<QrAlignmentController>(this, AlignmentSystemChange, AnchorAlignmentState.AlignmentSystem);
        }
        
        /// <summary>
        /// Subscription callback for AlignmentSystem changes; switching the system to None cancels
        /// any scan in progress.
        /// </summary>
        private void AlignmentSystemChange()
        {
            if (AnchorAlignmentState.AlignmentSystem == AnchorAlignmentState.EAlignmentSystem.None)
            {
                CancelScanning();
            }
        }

        private void OnDisable()
        {
            CancelScanning();
            SynergyStateManager.ClearAllSubscriptions<QrAlignmentController>(this);
        }

        private void OnDestroy()
        {
            if (CameraImageTexture != null)
            {
                Destroy(CameraImageTexture);
            }
        }

        /// <summary>
        /// Draws the detection area while scanning. On a 1920x1080 screen with the defaults, the
        /// box starts at (691.2, 216) and is 537.6 by 648 pixels.
        /// </summary>
        private void OnGUI()
        {
            if (!_showDebugGui || !IsScanning)
            {
                return;
            }

            var detectionAreaWidth = HorizontalThreshold * 2f * Screen.width;
            var detectionAreaHeight = VerticalThreshold * 2f * Screen.height;
            var xMin = (0.5f - HorizontalThreshold) * Screen.width;
            var yMin = (0.5f - VerticalThreshold) * Screen.height;
            var detectionRect = new Rect(xMin, yMin, detectionAreaWidth, detectionAreaHeight);

            // The previous GUI color is restored so other OnGUI drawing is not tinted.
            var prevColor = GUI.color;
            GUI.color = Color.white;
            GUI.Box(detectionRect, "Detection Area");
            GUI.color = prevColor;
        }

        /// <summary>
        /// Returns isValid false until the buffered samples agree on yaw. The caller keeps
        /// collecting and retries.
        /// </summary>
        protected (bool isValid, Vector3 worldPos, Quaternion rotation, float heightFromFloor) CalculateConsensusPose()
        {
            if (SampleBuffer.Count == 0)
            {
                return (false, Vector3.zero, Quaternion.identity, 0f);
            }

            var wallCodes = SampleBuffer.Where(s => s.WallCode).ToList();
            var floorCodes = SampleBuffer.Where(s => !s.WallCode).ToList();
            

            // The larger of the wall and floor groups wins. On a tie, the group that holds the
            // newest sample wins; for example 3 wall and 3 floor with a floor sample last picks
            // floor.
            var chosenList = wallCodes.Count > floorCodes.Count ? wallCodes : floorCodes;
            if (wallCodes.Count == floorCodes.Count)
            {
                chosenList = SampleBuffer[^1].WallCode ? wallCodes : floorCodes;
            }
            
            // The chosen group is never empty here, so First is safe. Only samples sharing the
            // highest confidence value survive, so a few high-confidence samples outweigh many
            // lower ones.
            var highestConfidence = chosenList.OrderByDescending(s => s.SampleConfidence).First().SampleConfidence;
            
            chosenList = chosenList.Where(s => s.SampleConfidence == highestConfidence).ToList();
            
            Debug.Log($"$[QR] We have {chosenList.Count} samples of confidence {highestConfidence}");

            // Only logs; low-confidence samples are still used.
            if (highestConfidence <= (int)QrConfidence.Low)
            {
                Debug.LogWarning("$[QR] Low confidence detected");
            }

            if (chosenList.Count <= 0)
            {
                return (false, Vector3.zero, Quaternion.identity, 0f);
            }

            // The newest sample's yaw, normalized through Atan2 into the range -180 to 180. For
            // example, 350 degrees becomes -10.
            var referenceRotationY = chosenList[^1].Rotation.eulerAngles.y * Mathf.Deg2Rad;
            var filteredReferenceRotationY = Mathf.Atan2(Mathf.Sin(referenceRotationY), Mathf.Cos(referenceRotationY)) * Mathf.Rad2Deg;
            var rotationWeightedSum = 0f;
            var rotationTotalWeight = 0f;
            var validSamples = new List<QrCodeInfo>();

            foreach (var sample in chosenList)
            {
                var useSampleRot = sample.Rotation.eulerAngles.y;
                // DeltaAngle handles wraparound. A sample at 358 against a reference of -10 gives
                // a difference of -8, so it is kept out of the average but does not abort.
                var angleDifference = Mathf.DeltaAngle(useSampleRot, filteredReferenceRotationY);

                if (Mathf.Abs(angleDifference) > MaxRotationOutlierThreshold)
                {
                    Debug.Log($"$[QR] Rejecting because of outlier rotation {useSampleRot} vs {filteredReferenceRotationY} (diff: {angleDifference})");
                    return (false, Vector3.zero, Quaternion.identity, 0f);
                }

                // Summing sines and cosines gives a circular mean: yaws of 359 and 1 average to 0
                // instead of 180.
                if (Mathf.Abs(angleDifference) <= RotationFilterThreshold)
                {
                    var radians = useSampleRot * Mathf.Deg2Rad;
                    rotationWeightedSum += Mathf.Sin(radians);
                    rotationTotalWeight += Mathf.Cos(radians);
                    validSamples.Add(sample);
                }
            }

            // At least three samples must lie within 3 degrees of the reference.
            if (validSamples.Count < MinSamplesRequiredForStablePose)
            {
                Debug.LogWarning($"$[QR] We only have {validSamples.Count} samples after filtering rotation outliers. That not enough for a stable pose. Waiting for more samples.");
                return (false, Vector3.zero, Quaternion.identity, 0f);
            }

            var averageYAngle = Mathf.Atan2(rotationWeightedSum, rotationTotalWeight) * Mathf.Rad2Deg;
            var stableRotation = Quaternion.Euler(0f, averageYAngle, 0f);
            // Position and height are taken from the newest surviving sample, not averaged. The
            // rotation keeps only yaw.
            var stablePosition = validSamples[^1].Position;
            var stableHeight = validSamples[^1].HeightFromFloor;

            return (true, stablePosition, stableRotation, stableHeight);
        }

        /// <summary>
        /// Returns the image-space angle of the edge from point 1 to point 2, in degrees from -180
        /// to 180. Points (100,100) and (200,100) give 0; (100,100) and (100,200) give 90. With
        /// fewer than three points it returns 0.
        /// </summary>
        protected static float GetQrRotation(Result result)
        {
            if (result.ResultPoints.Length < 3)
            {
                return 0f;
            }

            var p1 = result.ResultPoints[1]; // top-left
            var p2 = result.ResultPoints[2]; // top-right

            var deltaY = p2.Y - p1.Y;
            var deltaX = p2.X - p1.X;

            return Mathf.Atan2(deltaY, deltaX) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Returns the center as a fraction of image size, or zero for a null or empty point list.
        /// For points (0,100), (0,0), (100,0) in a 200x200 image, p0 to p2 is the longest span, so
        /// the center is (50,50), returned as (0.25,0.25).
        /// </summary>
        protected static Vector2 GetQrCenter(Result result, int imageWidth, int imageHeight)
        {
            if (result?.ResultPoints == null || result.ResultPoints.Length == 0)
            {
                return Vector2.zero;
            }

            var points = result.ResultPoints;

            // For QR codes, ResultPoints usually contains corner points
            // We need to find the center by calculating the centroid or using specific corner logic
            if (points.Length >= 3)
            {
                var p0 = new Vector2(points[0].X, points[0].Y);
                var p1 = new Vector2(points[1].X, points[1].Y);
                var p2 = new Vector2(points[2].X, points[2].Y);

                // For a QR code, the center is typically the midpoint of the diagonal
                // Find the two points that are furthest apart (should be diagonal corners)
                var d01 = (p0 - p1).sqrMagnitude;
                var d02 = (p0 - p2).sqrMagnitude;
                var d12 = (p1 - p2).sqrMagnitude;

                Vector2 center;
                // The comparisons use >=, so when distances tie the earlier branch wins.
                if (d01 >= d02 && d01 >= d12)
                {
                    // p0 and p1 are diagonal
                    center = (p0 + p1) * 0.5f;
                }
                else if (d02 >= d01 && d02 >= d12)
                {
                    // p0 and p2 are diagonal
                    center = (p0 + p2) * 0.5f;
                }
                else
                {
                    // p1 and p2 are diagonal
                    center = (p1 + p2) * 0.5f;
                }

                var normalizedX = center.x / imageWidth;
                var normalizedY = center.y / imageHeight;

                return new Vector2(normalizedX, normalizedY);
            }

            // Fallback to simple average
            var avgX = 0f;
            var avgY = 0f;
            foreach (var point in points)
            {
                avgX += point.X;
                avgY += point.Y;
            }

            var fallbackPoint = new Vector2(avgX / points.Length, avgY / points.Length);

            // Add normalized coordinates
            var fallbackNormalizedX = fallbackPoint.x / imageWidth;
            var fallbackNormalizedY = fallbackPoint.y / imageHeight;

            return new Vector2(fallbackNormalizedX, fallbackNormalizedY);
        }

        /// <summary>
        /// Returns a new list and leaves the input untouched. The plane test uses the plane through
        /// the QR center perpendicular to the camera's forward axis, not a plane fitted to the
        /// code.
        /// </summary>
        protected List<Vector3> GetFilteredFeaturePoints(List<Vector3> featurePoints, Vector3 qrWorldCenterPosition)
        {
            // Filter: within 15cm of 3D center, and near the same plane (distance from plane < 3cm)
            var filteredPoints = new List<Vector3>();
            foreach (var point in featurePoints)
            {
                // Check distance from QR center
                if (Vector3.Distance(point, qrWorldCenterPosition) > 0.15f)
                {
                    continue;
                }

                // Check if near the plane facing the camera
                var camForward = ARCamera.transform.forward;
                var pointToPlaneDist = Mathf.Abs(Vector3.Dot(point - qrWorldCenterPosition, camForward));
                if (pointToPlaneDist > 0.03f)
                {
                    continue;
                }

                // Check if behind camera
                var depth = ARCamera.WorldToScreenPoint(point).z;
                if (depth <= 0f)
                {
                    continue;
                }

                filteredPoints.Add(point);
            }

            return filteredPoints;
        }

        /// <summary>
        /// Ages samples against Time.time. If the buffer empties after the initial-sample stage,
        /// guidance returns to LookingForQr to prompt the user again.
        /// </summary>
        protected void FilterSamples()
        {
            var currentTime = Time.time;
            SampleBuffer.RemoveAll(sample => currentTime - sample.Timestamp > MaxSampleLifetime);

            if (SampleBuffer.Count == 0 && SamplesCollected > InitialScanSamples)
            {
                AnchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.LookingForQr);
            }
        }

        /// <summary>
        /// Returns true only when the buffer holds at least six samples and the oldest is at least
        /// 1 second old. With six samples taken from t=0.0 to t=0.5, a call at t=0.5 returns false
        /// and a seventh sample at t=1.0 returns true. The buffer is not capped here; only
        /// FilterSamples trims it.
        /// </summary>
        protected bool AddSample(Result result, Vector3 worldCenter, Quaternion rotation, float heightFromFloor, bool wallCode, QrConfidence sampleConfidence)
        {
            if (SamplesCollected > InitialScanSamples)
            {
                SampleBuffer.Add(new QrCodeInfo(worldCenter, rotation, heightFromFloor, result, wallCode, (int)sampleConfidence));
                Debug.Log($"[QR] Collected sample {SampleBuffer.Count}/{SamplesToCollect}...");
            }
            else
            {
                return false;
            }

            if (SampleBuffer.Count < SamplesToCollect)
            {
                return false;
            }

            if (Time.time - SampleBuffer[0].Timestamp < MinDetectionTime)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decoding runs on a thread-pool thread. When thresholding is used, the caller's
        /// pixelBuffer is overwritten with a binarized image, so callers must not rely on its
        /// contents afterwards.
        /// </summary>
        protected async Task<Result> DecodeQrCode(Color32[] pixelBuffer, int width, int height, bool useAdditionalThresholding = false)
        {
            var stopWatch1 = Stopwatch.StartNew();
            var stopWatch2 = Stopwatch.StartNew();
            var qrCodeResult = await Task.Run(() =>
            {
                var reader = new BarcodeReader()
                {
                    AutoRotate = false,
                    Options = new DecodingOptions
                    {
                        TryInverted = true,
                        PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }
                    }
                };

                var result = reader.Decode(pixelBuffer, width, height);
                stopWatch1.Stop();

                if (result != null)
                {
                    return result;
                }
                if (!useAdditionalThresholding)
                {
                    return null;
                }
                // Grayscale is computed once from the untouched pixels, before ApplyThreshold
                // overwrites the buffer; each threshold pass starts from the same gray values.
                var gray = ToGrayscale(pixelBuffer);
                // The loop iterates a copy because a successful threshold reorders
                // _imageThresholds during the loop.
                foreach (var t in new List<byte>(_imageThresholds))
                {
                    ApplyThreshold(pixelBuffer, gray, t);
                    result = reader.Decode(pixelBuffer, width, height);
                    if (result != null)
                    {
                        // Moving the winning threshold to the front makes later frames try it
                        // first.
                        _imageThresholds.Remove(t);
                        _imageThresholds.Insert(0, t);
                        return result;
                    }
                }

                return null;
            });
            stopWatch2.Stop();

            return qrCodeResult;
        }

        private byte[] ToGrayscale(Color32[] pixels)
        {
            if (_grayscaledPixelBuffer == null || _grayscaledPixelBuffer.Length != pixels.Length)
            {
                _grayscaledPixelBuffer = new byte[pixels.Length];
            }

            for (var i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // Integer luma weights summing to 1000, so the result stays within 0 to 255 and
                // the int arithmetic cannot overflow.
                _grayscaledPixelBuffer[i] = (byte)((299 * p.r + 587 * p.g + 114 * p.b) / 1000);
            }

            return _grayscaledPixelBuffer;
        }
        
        private void ApplyThreshold(Color32[] output, byte[] gray, byte threshold)
        {
            for (var i = 0; i < gray.Length; i++)
            {
                // Pixels at or above the threshold become white and all others black, with full
                // alpha.
                var val = gray[i] >= threshold ? (byte)255 : (byte)0;
                output[i] = new Color32(val, val, val, 255);
            }
        }
    }


    /// <summary>
    /// A single pose sample. The timestamp drives sample expiry in FilterSamples and the minimum
    /// detection time check in AddSample.
    /// </summary>
    public class QrCodeInfo
    {
        public Result QrCodeResult;
        public Vector3 Position;
        public Quaternion Rotation;
        public float HeightFromFloor;
        public bool WallCode;
        public float Timestamp;
        /// <summary>
        /// Stored as the int value of QrConfidence. Consensus prefers the highest value.
        /// </summary>
        public int SampleConfidence;

        public QrCodeInfo(Vector3 position, Quaternion rotation, float heightFromFloor, Result qrCodeResult, bool wallCode, int sampleConfidence = (int)QrConfidence.High)
        {
            Position = position;
            Rotation = rotation;
            HeightFromFloor = heightFromFloor;
            QrCodeResult = qrCodeResult;
            WallCode = wallCode;
            SampleConfidence = sampleConfidence;
            // Time.time is read here, so samples are created on Unity's main thread.
            Timestamp = Time.time;
        }
    }
}
