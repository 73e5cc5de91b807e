/*
 * Drives manual placement on iOS from the main camera's pose: touching one of the alignment area
 * rectangles starts an adjustment, and releasing all input ends it. CheckForAlignment acts only
 * when the held state changes, calling UserIsAdjustingSpace or NotCurrentlyAdjusting. The
 * alignment button UI is shown for placement, hidden when placement finishes, and hidden when the
 * alignment system switches to Remote.
 */
using System.Collections.Generic;
using Common.CVI;
using Synergy.StateManager;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelvoTo.Utilities;

namespace Synergy.Common
{
    public class ManualAlignmentControllerIos : ManualAlignmentController
    {
        [Header("Alignment Button")]
        [SerializeField] private GameObject _alignmentUi;
        [SerializeField] private List<RectTransform> _alignmentAreaRectTransforms;

        /// <summary>
        /// Kept separately because the base class field is private; it is null until the await in
        /// Start completes.
        /// </summary>
        private SynergyAppState.AnchorAlignmentState _alignmentState;

        private async void Start()
        {
            _alignmentState = await SynergyStateManager.GetSingletonAsync<SynergyAppState.AnchorAlignmentState>(this);
            SynergyStateManager.Subscribe(this, OnAlignmentSystemChange, _alignmentState.AlignmentSystem);
        }

        public override void StartManualPlacement()
        {
            base.StartManualPlacement();
            SetupManualAlignmentUI();
        }

        protected override void FinishManualPlacement(bool aligned)
        {
            base.FinishManualPlacement(aligned);
            HideManualAlignmentUI();
        }

        protected override bool GetPose(out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = default;

            // A missing main camera reports no pose, so adjustments neither start nor move.
            Camera mainCamera = Camera.main;

            if (mainCamera == null)
                return false;

            position = mainCamera.transform.position;
            rotation = mainCamera.transform.rotation;
            return true;
        }

        protected override void CheckForAlignment()
        {
            base.CheckForAlignment();

            var alignButtonHeld = IsAlignmentButtonHeld();
            // Only transitions act: holding for many frames starts one adjustment, and letting go
            // triggers one NotCurrentlyAdjusting.
            if (alignButtonHeld == WasAlignmentButtonHeld) return;

            WasAlignmentButtonHeld = alignButtonHeld;

            if (!alignButtonHeld)
            {
                NotCurrentlyAdjusting();
            }
            else
            {
                UserIsAdjustingSpace();
            }
        }

        private void SetupManualAlignmentUI()
        {
            _alignmentUi.SetActive(true);
        }

        private void HideManualAlignmentUI()
        {
            _alignmentUi.SetActive(false);
        }

        private bool IsAlignmentButtonHeld()
        {
            if (!InputUtil.IsAnyInputDown()) return false;
            // Once an adjustment is under way, any held input keeps it going, so dragging off the
            // button area doesn't stop it; a new press must start inside one of the rectangles.
            if (IsActivelyAligning()) return true;

            foreach (var rt in _alignmentAreaRectTransforms)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(rt, InputUtil.GetInputPosition()))
                {
                    return true;
                }
            }

            return false;
        }

        private void OnAlignmentSystemChange()
        {
            if (_alignmentState.AlignmentSystem.Value == SynergyAppState.AnchorAlignmentState.EAlignmentSystem.Remote)
            {
                HideManualAlignmentUI();
            }
        }

        protected override void DoShowAlignmentControls()
        {
            base.DoShowAlignmentControls();
            // The touch areas appear and disappear together with the popup.
            foreach (RectTransform rt in _alignmentAreaRectTransforms)
            {
                rt.gameObject.SetActive(true);
            }
        }

        protected override void DoHideAlignmentControls()
        {
            base.DoHideAlignmentControls();
            foreach (RectTransform rt in _alignmentAreaRectTransforms)
            {
                rt.gameObject.SetActive(false);
            }
        }

        protected override string GetPopupBodyText()
        {
            return "Hold the side buttons and move\nyour device to adjust content.";
        }
    }
}
