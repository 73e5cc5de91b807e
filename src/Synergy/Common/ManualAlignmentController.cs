/*
 * Lets the user move and turn the current content space by hand. StartManualPlacement captures the
 * current content space, draws its outline and shows a popup. From then on, Update calls
 * CheckForAlignment, which subclasses use to start and stop an adjustment, and LateUpdate runs
 * DoPlacement while an adjustment is under way. Starting an adjustment parents the content space
 * under a temporary holder and records baseline yaws; DoPlacement then eases the holder toward the
 * pose from GetPose, keeping its height and tilt. Finishing hides the outline and popup, detaches
 * and destroys the holder, and marks the anchor Aligned only when the Done button ends placement.
 */
using System.Collections;
using System.Collections.Generic;
using Common.CVI;
using Modules.ContentSystem;
using Synergy.Modules.PopupSystem;
using Synergy.StateManager;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.XR;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;
using VRMeetingRoom.MRTKIntegration;

namespace Synergy.Common
{
    public class ManualAlignmentController : MonoBehaviour
    {
        [Header("Elastic Settings")]
        [SerializeField] private bool _enableElastics = true;
        /// <summary>
        /// Per-frame lerp fraction, tuned for 60 fps, used when the target is close; _elasticFar is
        /// used when it is far, and ExpDistanceTo01 blends between the two.
        /// </summary>
        [SerializeField] private float _elasticClose = 0.01f;
        [SerializeField] private float _elasticFar = 0.85f;
        /// <summary>
        /// Distance scale for the easing curve, which reaches 1 when distance times multiplier
        /// equals this value. With the defaults, translation (multiplier 2) hits full strength at
        /// 0.15 and rotation (multiplier 1) at 0.3.
        /// </summary>
        [SerializeField] private float _farMovement = 0.3f;
        [SerializeField] private float _translationMultiplier = 2f;
        [SerializeField] private float _rotationMultiplier = 1f;
        [SerializeField] private float _expCurvature = 2f;

        [Header("Projection")]
        [Tooltip("How far forward we project the pose when measuring distance.")]
        [SerializeField] private float _projectionDistance = 1f;

        [Header("Optional")]
        [SerializeField] private bool _framerateIndependent = true;

        private SynergyAppState.AnchorAlignmentState _alignmentState;
        private SynergyAppState.PlatformState _platformState;
        private ContentSpaceManagerState _cSpaceManagerState;

        /// <summary>
        /// Yaw of the pose and of the holder when the adjustment began; DoPlacement adds the pose's
        /// yaw change since then to the holder's starting yaw.
        /// </summary>
        private float _baselineCtrlYaw;
        private float _baselineSpaceYaw;

        private SynergyPopup _alignPopup;
        private ContentSpace _contentSpace;
        private bool _followUser;
        private bool _placementMode;

        protected bool WasAlignmentButtonHeld;

        [Header("Popup")]
        [SerializeField] protected Sprite _graphics;

        private GameObject _placementHolder;
        private Coroutine _showAlignmentControlsCoroutine;
        private CSpaceOutlineHelper _outlineHelper;

        protected virtual async void Awake()
        {
            _outlineHelper = new CSpaceOutlineHelper();
            // These references stay null until each await completes, so
            // FinishManualPlacement(true) and the popup, which read them, depend on Awake having
            // finished.
            _alignmentState = await SynergyStateManager.GetSingletonAsync<SynergyAppState.AnchorAlignmentState>(this);
            _platformState = await SynergyStateManager.GetSingletonAsync<SynergyAppState.PlatformState>(this);
            _cSpaceManagerState = await SynergyStateManager.GetSingletonAsync<ContentSpaceManagerState>(this);

            // Make it so when we roll back from remote alignment,
            // if we're loading content, we can destroy the outline helper outline gobject (the blue box)
            SynergyStateManager.Subscribe(this, OnLoadStateChanged, _cSpaceManagerState.LoadState);
        }

        protected virtual void OnDestroy()
        {
            SynergyStateManager.ClearAllSubscriptions(this);
        }

        private void OnLoadStateChanged()
        {
            _outlineHelper?.DestroyBounds();
        }

        public virtual void StartManualPlacement()
        {
            _contentSpace = MonoSingleton<ContentSpaceManager>.Instance.CurrentContentSpace;

            _placementMode = true;
            CreateVisualBounds();
            ShowAlignmentControls();
        }

        public void CancelManualPlacement()
        {
            FinishManualPlacement(false);
        }

        /// <summary>
        /// Shared end path for Done and cancel. Only aligned = true writes the Aligned state; on
        /// cancel the content space keeps whatever pose it was last moved to, because the holder
        /// cleanup preserves world position.
        /// </summary>
        protected virtual void FinishManualPlacement(bool aligned)
        {
            HideVisualBounds();
            HideAlignmentControls();

            _placementMode = false;
            _followUser = false;

            if (aligned)
            {
                _alignmentState.AlignmentState.Set(SynergyAppState.AnchorAlignmentState.EAlignmentState.Aligned);
            }

            CleanupPlacementHolder();
        }

        protected virtual bool GetPose(out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = default;
            return false;
        }

        protected void UserIsAdjustingSpace()
        {
            // Without a pose, nothing changes and _followUser stays false, so LateUpdate moves
            // nothing.
            if (!GetPose(out var ctrlPos, out var ctrlRot))
                return;

            HideAlignmentControls();
            CleanupPlacementHolder();

            var spaceTf = _contentSpace.transform;
            var spacePos = spaceTf.position;
            var spaceEuler = spaceTf.eulerAngles;

            // The holder sits under the pose horizontally but at the content space's height.
            // Because the space is reparented keeping its world pose, it doesn't jump when
            // grabbed.
            var holderPos = new Vector3(ctrlPos.x, spacePos.y, ctrlPos.z);
            var holderEuler = new Vector3(spaceEuler.x, ctrlRot.y, spaceEuler.z);

            SetupPlacementHolder(holderPos, holderEuler);

            _baselineCtrlYaw = GetYawFromRotation(ctrlRot);
            _baselineSpaceYaw = _placementHolder.transform.eulerAngles.y;

            _followUser = true;
        }

        protected void NotCurrentlyAdjusting()
        {
            _followUser = false;
            // The popup returns 0.4 s after letting go, and only if no new adjustment has started
            // by then.
            ShowAlignmentControls(0.4f);
        }

        private void Update()
        {
            if (_placementMode)
            {
                CheckForAlignment();
            }
        }

        private void LateUpdate()
        {
            if (IsActivelyAligning())
            {
                DoPlacement();
            }
        }

        protected bool IsActivelyAligning()
        {
            return _placementMode && _followUser;
        }

        protected virtual void CheckForAlignment()
        {

        }

        protected virtual void DoPlacement()
        {
            if (!GetPose(out var ctrlPos, out var ctrlRot))
            {
                return;
            }

            var controller = _placementHolder.transform;

            var targetPos = ctrlPos;
            var currentPos = controller.position;
            var finalPos = new Vector3(targetPos.x, currentPos.y, targetPos.z);

            float ctrlYaw = GetYawFromRotation(ctrlRot);
            // DeltaAngle takes the shortest signed turn, so a baseline of 350 and a current yaw of
            // 10 give +20 rather than -340.
            float yawDelta = Mathf.DeltaAngle(_baselineCtrlYaw, ctrlYaw);
            float targetYaw = _baselineSpaceYaw + yawDelta;

            var finalRot = Quaternion.Euler(0f, targetYaw, 0f);

            if (_enableElastics)
            {
                var startPos = currentPos;
                float currentYaw = controller.eulerAngles.y;
                var startRot = Quaternion.Euler(0f, currentYaw, 0f);

                // --- distances based on projected points (rotation-weighted) ---
                float distPos = GetProjectedDistance(startPos, startRot, finalPos, finalRot, _projectionDistance);
                float distRot = distPos;

                // Example with defaults: a projected distance of 0.075 gives (e^1 - 1)/(e^2 - 1) ≈
                // 0.27 for translation, then a lerp fraction of 0.01 + 0.84 × 0.27 ≈ 0.24.
                float tPos01 = ExpDistanceTo01(distPos, _translationMultiplier, _expCurvature, _farMovement);
                float tRot01 = ExpDistanceTo01(distRot, _rotationMultiplier, _expCurvature, _farMovement);

                float elasticStrengthPos = Mathf.Lerp(_elasticClose, _elasticFar, tPos01);
                float elasticStrengthRot = Mathf.Lerp(_elasticClose, _elasticFar, tRot01);

                if (_framerateIndependent)
                {
                    // Raising the remaining gap to the number of elapsed 60 fps frames keeps the
                    // speed steady across frame rates; for example, 0.24 at 30 fps (dtScale 2)
                    // becomes 1 - 0.76² ≈ 0.42.
                    var dtScale = Time.deltaTime * 60f;
                    elasticStrengthPos = 1f - Mathf.Pow(1f - elasticStrengthPos, dtScale);
                    elasticStrengthRot = 1f - Mathf.Pow(1f - elasticStrengthRot, dtScale);
                }

                finalPos = Vector3.Lerp(startPos, finalPos, elasticStrengthPos);
                finalRot = Quaternion.Slerp(startRot, finalRot, elasticStrengthRot);
            }

            // Height is restored and the rotation reduced to yaw alone, whichever branch ran, so
            // the holder never tilts or changes level.
            finalPos.y = currentPos.y;
            finalRot = Quaternion.Euler(0f, finalRot.eulerAngles.y, 0f);

            controller.SetPositionAndRotation(finalPos, finalRot);
        }

        private float GetYawFromRotation(Quaternion rotation)
        {
            var forward = rotation * Vector3.forward;
            forward.y = 0f;

            // When the forward vector points almost straight up or down (horizontal length under
            // 0.01), the flattened vector has no usable direction, so the Euler yaw is used
            // instead.
            if (forward.sqrMagnitude < 0.0001f)
            {
                return rotation.eulerAngles.y;
            }

            forward.Normalize();
            // Atan2(x, z) measures from +Z toward +X: a forward of (1, 0, 0) gives 90, and
            // negative results are shifted into 0–360.
            float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;

            if (yaw < 0f) yaw += 360f;
            return yaw;
        }

        private float GetProjectedDistance(Vector3 posA, Quaternion rotA, Vector3 posB, Quaternion rotB, float distance)
        {
            var pointA = posA + rotA * Vector3.forward * distance;
            var pointB = posB + rotB * Vector3.forward * distance;
            return Vector3.Distance(pointA, pointB);
        }

        private float ExpDistanceTo01(float distance, float multiplier, float curvature, float farMovement)
        {
            // A zero or tiny scale would divide by zero, so full strength is returned.
            if (farMovement <= 0.0001f) return 1f;

            float numerator = Mathf.Exp(distance * multiplier * curvature / farMovement) - 1f;
            float denominator = Mathf.Exp(curvature) - 1f;

            return Mathf.Clamp01(denominator <= 0.0001f ? 1f : numerator / denominator);
        }

        private void CleanupPlacementHolder()
        {
            if (_placementHolder != null)
            {
                // The content space is detached, keeping its world pose, before the holder is
                // destroyed, since destroying a GameObject also destroys its children.
                if (_contentSpace.transform.parent == _placementHolder.transform)
                {
                    _contentSpace.transform.SetParent(null, true);
                }

                Destroy(_placementHolder);
            }
        }

        private void SetupPlacementHolder(Vector3 position, Vector3 rotation)
        {
            _placementHolder = new GameObject("PlacementHolder") { transform = { position = position, eulerAngles = rotation } };

            // Move
            _contentSpace.transform.SetParent(_placementHolder.transform, true);
        }

        private void CreateVisualBounds()
        {
            _outlineHelper?.CreateBounds();
        }

        private void HideVisualBounds()
        {
            _outlineHelper?.HideVisualBounds();
        }

        private void ShowAlignmentControls(float delaySeconds = 0)
        {
            if (_showAlignmentControlsCoroutine != null)
            {
                StopCoroutine(_showAlignmentControlsCoroutine);
                _showAlignmentControlsCoroutine = null;
            }

            _showAlignmentControlsCoroutine = StartCoroutine(ShowAlignmentControlsAsync(delaySeconds));
        }

        private void HideAlignmentControls()
        {
            if (_showAlignmentControlsCoroutine != null)
            {
                StopCoroutine(_showAlignmentControlsCoroutine);
                _showAlignmentControlsCoroutine = null;
            }

            DoHideAlignmentControls();
        }

        private IEnumerator ShowAlignmentControlsAsync(float delaySeconds)
        {
            // Closes any open popup, then shows a new one only if the user hasn't started
            // adjusting during the delay.
            yield return new WaitForSeconds(delaySeconds);
            HideAlignmentControls();
            if (!_followUser)
            {
                DoShowAlignmentControls();
            }
        }

        protected virtual void DoHideAlignmentControls()
        {
            if (_alignPopup == null)
                return;

            _alignPopup.ClosePopup();
            _alignPopup = null;
        }

        protected virtual void DoShowAlignmentControls()
        {
            _alignPopup = MonoSingleton<PopupManager>.Instance.CallGraphicsPopup(new GraphicPopupSettings()
            {
                Header = GetPopupBodyText(),
                Graphic = _graphics,
                MessageType = PopupManager.MessageType.generic,
                Buttons = GetPopupButtons(),
                OverridePosition = _platformState.Is2dPlatform ? CanvasPosition.HandAnchored : CanvasPosition.Default
            });
        }

        protected virtual string GetPopupBodyText()
        {
            return "Adjust content placement and orientation.";
        }

        protected virtual List<PopupButton> GetPopupButtons()
        {
            // Done is the only button; it ends placement with aligned set, which writes the
            // Aligned state.
            var buttons = new List<PopupButton>
        {
            new PopupButton("Done", () =>
            {
                FinishManualPlacement(true);
            }, StylableButton.ColorTheme.Dark)
        };

            return buttons;
        }
    }
}
