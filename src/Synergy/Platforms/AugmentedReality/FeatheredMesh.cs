/*
 * Draws an overlay for whatever object is currently being manipulated: while that object's gizmo
 * is active, the renderer swaps to MeshMaterial and the shader receives bounds and gizmo
 * positions, padded scales and a collision colour every LateUpdate. Changes to the active object
 * only raise a flag, and the gizmo controller and bounds override are looked up lazily on the next
 * LateUpdate. When no gizmo is shown, positions are pushed far away, scales reset to one and the
 * original materials come back.
 */
using UnityEngine;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using BelvoTo.Synergy.Common.MRTKIntegration;

namespace Synergy.Platforms.AugmentedReality
{
    [RequireComponent(typeof(Renderer))]
    public class FeatheredMesh : MonoBehaviour
    {
        public Color NormalColor = new Color(0.9f, 1, 0.9f, 1);
        public Color CollisionColor = new Color(1, 0, 0, 1);
        public bool FeatherEdges = true;
        public bool IsPlane = false;
        
        public Material MeshMaterial;

        private Renderer _renderer;
        private LineRenderer _lineRenderer;
        private ObjectInteractionState _objectInteractionState;
        private GameObject _activeObject;
        private GameObject _gizmoObject;
        private BoundsControlOverride _boundsControlOverride;
        private ObjectManipulatorGizmoController _gizmoController;
        /// <summary>
        /// Captured once in Awake and restored whenever the overlay is hidden.
        /// </summary>
        private Material[] _originalMaterials;

        /// <summary>
        /// The subscription exists only after the await completes; before that, UpdateVisibility
        /// resolves nulls through the null-conditional reads and finds no gizmo.
        /// </summary>
        private async void Awake()
        {
            _renderer = GetComponent<Renderer>();
            _lineRenderer = GetComponent<LineRenderer>();
            _originalMaterials = _renderer.materials;
            _objectInteractionState = await SynergyStateManager.GetSingletonAsync<ObjectInteractionState>(this);
            SynergyStateManager.Subscribe<FeatheredMesh>(this, OnActiveObjectChanged, _objectInteractionState.ActiveObject);
        }

        private void OnDestroy()
        {
            // Restores the original materials and disables the renderers if they were shown.
            ToggleRenderers(false);
            SynergyStateManager.ClearAllSubscriptions<FeatheredMesh>(this);
        }

        private void OnDisable()
        {
            ToggleRenderers(false);
        }

        private void OnEnable()
        {
            // Forces the gizmo lookup to run again on the next LateUpdate after re-enabling.
            OnActiveObjectChanged();
        }

        private bool _activeObjectChanged;
        /// <summary>
        /// Only a flag is set, so several changes within one frame cost a single lookup in
        /// UpdateVisibility.
        /// </summary>
        private void OnActiveObjectChanged()
        {
            _activeObjectChanged = true;
        }
        
        private void LateUpdate()
        {
            UpdateVisibility();
            // When hidden, positions sit 100000 units along x so the shader effect lands far from
            // the scene.
            var far = Vector3.right * 100000f;
            var gizmoPosition = _showRenderer && _boundsControlOverride != null ? _boundsControlOverride.BoundsOverride.bounds.center : far;
            var objectPosition = _showRenderer && _gizmoObject != null ? _gizmoObject.transform.position : far;
            // Each axis is extent plus 0.6 with a floor of 0.5; extents (0.2, 1.0, 0.1) give (0.8,
            // 1.6, 0.7).
            var objectScale = _showRenderer && _boundsControlOverride != null ? new Vector3(Mathf.Max(0.5f, _boundsControlOverride.BoundsOverride.bounds.extents.x + 0.6f), Mathf.Max(0.5f, _boundsControlOverride.BoundsOverride.bounds.extents.y + 0.6f), Mathf.Max(0.5f, _boundsControlOverride.BoundsOverride.bounds.extents.z + 0.6f)) : Vector3.one;
            // Flat footprint: y is fixed at 0.1, and x and z use extent plus 0.6 with a floor of
            // 0.75, so an x extent of 0.1 gives 0.75.
            var gizmoScale = _showRenderer && _boundsControlOverride != null ? new Vector3(Mathf.Max(0.75f, _boundsControlOverride.BoundsOverride.bounds.extents.x + 0.6f), 0.1f, Mathf.Max(0.75f, _boundsControlOverride.BoundsOverride.bounds.extents.z + 0.6f)) : Vector3.one;

            foreach (var material in _renderer.materials)
            {
                // _ObjectPosition receives the bounds centre and _GizmoPosition the gizmo
                // transform position.
                material.SetVector("_ObjectPosition", gizmoPosition);
                material.SetVector("_GizmoPosition", objectPosition);
                material.SetVector("_ObjectScale", objectScale);
                material.SetVector("_GizmoScale", gizmoScale);
                material.SetColor("_GizmoColor", NormalColor);
                // Only the object colour turns to CollisionColor; the gizmo colour stays
                // NormalColor.
                material.SetColor("_ObjectColor", _gizmoController != null && _gizmoController.CollisionDetected ? CollisionColor : NormalColor);
                material.SetInt("_IsPlane", IsPlane ? 1 : 0);
                material.SetInt("_FeatherEdges", FeatherEdges ? 1 : 0);
            }

            if (_lineRenderer != null)
            {
                foreach (var material in _lineRenderer.materials)
                {
                    material.SetVector("_ObjectPosition", gizmoPosition);
                    material.SetVector("_GizmoPosition", objectPosition);
                    material.SetVector("_ObjectScale", objectScale);
                    material.SetVector("_GizmoScale", gizmoScale);
                    material.SetColor("_GizmoColor", NormalColor);
                    material.SetColor("_ObjectColor", _gizmoController != null && _gizmoController.CollisionDetected ? CollisionColor : NormalColor);
                    material.SetInt("_IsPlane", IsPlane ? 1 : 0);
                    material.SetInt("_FeatherEdges", FeatherEdges ? 1 : 0);
                }
            }
        }

        private void UpdateVisibility()
        {
            if (_activeObjectChanged)
            {
                _activeObjectChanged = false;
                _activeObject = _objectInteractionState?.ActiveObject?.Value;
                _gizmoController = _activeObject?.GetComponentInParent<ObjectManipulatorGizmo>()?.ObjectManipulatorGizmoController;
                _gizmoObject = _gizmoController?.gameObject;
                _boundsControlOverride = _activeObject?.GetComponentInParent<BoundsControlOverride>();
            }

            // Uses activeSelf, so a gizmo whose parent is inactive still counts as shown.
            var on = _gizmoObject != null && _gizmoObject.activeSelf;
            ToggleRenderers(on);
        }

        private bool _showRenderer = false;
        private void ToggleRenderers(bool on)
        {
            // Skipping unchanged states avoids reassigning the materials array every frame; with
            // the initial false, an early hide call changes nothing.
            if (_showRenderer == on)
            {
                return;
            }

            _showRenderer = on;
            _renderer.enabled = on;
            if (_lineRenderer != null) _lineRenderer.enabled = on;

            if (on)
            {
                // A one-element array replaces every original material slot with MeshMaterial.
                _renderer.materials = new []{ MeshMaterial };
            }
            else
            {
                _renderer.materials = _originalMaterials;
            }
        }
        
        
    }
}
