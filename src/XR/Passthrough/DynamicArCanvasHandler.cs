/*
 * Keeps a world-space canvas in front of the player while passthrough is on. Each LateUpdate gates
 * on passthrough state and a coarse distance check. On the first active frame after enabling, it
 * snaps the canvas in front of the camera at full alpha. After that it records timestamped camera
 * positions, fades the canvas out once the player leaves its spot, and re-places it only when
 * fully faded and the player has stood still for about a second.
 */
using System.Collections.Generic;
using Microsoft.MixedReality.Toolkit.Utilities;
using Synergy.Platform.Shared;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.Utilities;

namespace XR.Passthrough
{
    /// <summary>
    /// Automatically places the canvas in front of the player and makes a canvas transparent when the player is too far away.
    /// Optional support to scale the canvas to be more consistent in passthrough
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class DynamicArCanvasHandler : MonoBehaviour
    {
        private const float WantedDistanceFromCanvas = 1.5f;
        private const float MaxDistanceFromFrontOfCanvas = 0.5f;
        private const float FadeSpeed = 2;
        private const float MinimumStaleTimeBeforeRepositioning = 1;
        private const float MinimumStaleRadiusBeforeRepositioning = 0.2f;
        private const float TooFarAwayToReposition = 90f;

        [Header("Position")]
        [SerializeField] private float _overwriteDistanceToCanvas;

        [Header("Scale")]
        [SerializeField] private bool _scaleCanvas = true;
        [SerializeField] private float _canvasScaleMultiplier = 0.65f;

        private CanvasGroup _canvasGroup;
        private float _placementDistance;
        /// <summary>
        /// Samples of (Time.time, camera world position), oldest first; trimmed each frame to
        /// roughly the last second.
        /// </summary>
        private readonly List<(float, Vector3)> _lastPlayerPositions = new();
        private bool _justEnabled; // OnEnable is called before LateUpdate, so we can't use OnEnable to enable it. This pollutes LateUpdate a bit, but it's fine.
        private PlatformState _platformState;
        private SynergyUserState _userState;

        private async void Awake()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            // A zero or negative override falls back to 1.5 m.
            _placementDistance = _overwriteDistanceToCanvas > 0 ? _overwriteDistanceToCanvas : WantedDistanceFromCanvas;
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            // Runs after both awaits, so the scale-down happens a few frames late at most, and
            // only once per component instance.
            if (_scaleCanvas && !_platformState.Is2dPlatform)
            {
                transform.localScale *= _canvasScaleMultiplier;
            }
        }

        private void OnEnable()
        {
            _justEnabled = true;
        }

        private void OnDisable()
        {
            // Dropping old samples stops a stale history from satisfying the stand-still test
            // right after re-enabling.
            _lastPlayerPositions.Clear();
        }

        private void LateUpdate()
        {
            if (!IsPassthroughCurrentlyEnabled())
            {
                return;
            }

            if (GetDistanceToPlayer() > TooFarAwayToReposition)
            {
                return;
            }

            UpdateCanvas();

            // Cleared only after UpdateCanvas runs, so if passthrough is off when enabled, the
            // forced placement waits until it turns on.
            _justEnabled = false;
        }

        private void UpdateCanvas()
        {
            var playerTransform = Camera.main.transform;

            if (_justEnabled)
            {
                if (_canvasGroup != null)
                {
                    _canvasGroup.alpha = 1;
                }

                MoveCanvasInFrontOfPlayer(playerTransform, true);
                return;
            }

            UpdatePositionHistory(playerTransform);

            // Repositioning is attempted only while the canvas is invisible; otherwise the history
            // simply accumulates.
            if (UpdateCanvasTransparency())
            {
                MoveCanvasInFrontOfPlayer(playerTransform);
            }

            TrimPositionHistory();
        }

        /// <returns>True if the canvas can be repositioned</returns>
        private bool UpdateCanvasTransparency()
        {
            var shouldBeVisible = IsWithinRange();

            if (_canvasGroup == null)
            {
                // Without a CanvasGroup there is no fade, so the player being out of range alone
                // allows repositioning.
                return !shouldBeVisible;
            }

            var newAlpha = _canvasGroup.alpha + Time.deltaTime * FadeSpeed * (shouldBeVisible ? 1 : -1);
            // Uses the alpha from before this frame's change, so the canvas must already sit at 0
            // when the frame starts. With FadeSpeed 2, a full fade takes 0.5 s.
            var canBeRepositioned = _canvasGroup.alpha <= 0;
            _canvasGroup.alpha = Mathf.Clamp01(newAlpha);

            return canBeRepositioned;
        }

        private void MoveCanvasInFrontOfPlayer(Transform playerTransform, bool force = false)
        {
            if (!force)
            {
                if (_lastPlayerPositions.Count <= 0)
                {
                    return;
                }

                // The oldest sample must be at least 1 s old, so there is at least a second of
                // history to judge.
                if (Time.time - _lastPlayerPositions[0].Item1 < MinimumStaleTimeBeforeRepositioning)
                {
                    return;
                }

                // Moving more than 0.2 m horizontally since that oldest sample counts as still
                // walking.
                if ((playerTransform.position - _lastPlayerPositions[0].Item2).XZ().magnitude >
                    MinimumStaleRadiusBeforeRepositioning)
                {
                    return;
                }
            }

            var wantedPosition = playerTransform.position + playerTransform.forward.WithY(0).normalized * _placementDistance;
            transform.position = wantedPosition.WithY(transform.position.y);
            // After LookAt points forward at the player, the 180° yaw turn makes forward point
            // away from them. GetDistanceToPlayer relies on that direction.
            transform.LookAt(playerTransform.position.WithY(transform.transform.position.y), Vector3.up);
            transform.eulerAngles = transform.eulerAngles.WithY(transform.eulerAngles.y + 180);
        }

        private void UpdatePositionHistory(Transform playerTransform)
        {
            _lastPlayerPositions.Add((Time.time, playerTransform.position));
        }

        private void TrimPositionHistory()
        {
            // Keeps samples no older than 1 s. Because trimming runs after the check, the oldest
            // kept sample can be just over a second old by the next frame.
            while (_lastPlayerPositions.Count > 0 && Time.time - _lastPlayerPositions[0].Item1 > MinimumStaleTimeBeforeRepositioning)
            {
                _lastPlayerPositions.RemoveAt(0);
            }
        }

        private bool IsPassthroughCurrentlyEnabled()
        {
            if (_platformState == null || _userState == null)
            {
                return false;
            }

            return PassthroughController.IsInPassthrough(_platformState, _userState);
        }

        private float GetDistanceToPlayer()
        {
            var t = Camera.main.transform;
            // Steps back from the canvas toward where the player stood when it was placed. If the
            // player walks 0.6 m from that spot, the distance is 0.6, which exceeds 0.5 and starts
            // the fade.
            var canvasPosition = transform.position - transform.forward.WithY(0).normalized * _placementDistance;
            return (t.position.XZ() - canvasPosition.XZ()).magnitude;
        }

        private bool IsWithinRange()
        {
            return GetDistanceToPlayer() <= MaxDistanceFromFrontOfCanvas;
        }
    }
}
