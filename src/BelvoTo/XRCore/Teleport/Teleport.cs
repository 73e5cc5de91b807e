/*
 * Per-pointer teleport component that projects an arc from the pointer each frame and drives a
 * reticle at the hit point. It adds itself to the manager's static list in Awake and removes
 * itself in OnDestroy. The manager calls ActivateTeleportArc and DeactivateTeleportArc. While the
 * arc is shown and the component is enabled, Update runs TeleportRaycast with the manager's layer
 * masks. The result is stored in the last-raycast fields, and UpdatePointerGraphics shows or hides
 * the reticle from it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.XRCore.Teleport
{
    /// <summary>
    /// Awake fetches TeleportArc with GetComponent, so this attribute guarantees the component is
    /// there.
    /// </summary>
    [RequireComponent(typeof(TeleportArc))]
    public class Teleport : MonoBehaviour
    {
        public enum TeleportHand
        {
            Left,
            Right,
            Undefined,
        }

        [Tooltip("Prefab for reticle that is shown at the point where the teleport arc collides with a valid surface.")]
        [SerializeField]
        Reticle _reticlePrefab;

        [Tooltip("Transform of the current pointer. Leave at default if this component is attached to an active pointer.")]
        [SerializeField]
        Transform _pointerTransform;

        [SerializeField]
        TeleportHand _hand;

        [SerializeField]
        float _projectileVelocity = 10.0f;

        [SerializeField]
        float _duration = 0.2f;

        [SerializeField]
        float _rayLength = 50f;

        [SerializeField]
        bool _useGravity = true;

        /// <summary>
        /// Set by ActivateTeleportArc and cleared by DeactivateTeleportArc; it gates the per-frame
        /// raycast in Update.
        /// </summary>
        bool _showTeleportArc;

        public bool TeleportEnabledState { get; private set; } = true;

        Vector3 _lastRaycastPosition = Vector3.zero;

        float _castLength;

        float _lastRaycastLength;

        TeleportArc _teleportArc;

        GameObject _lastRaycastGameObject;

        Collider _lastRaycastCollider;

        Vector3 _lastRayNormal = Vector3.zero;

        public TeleportHand Hand
        {
            get { return _hand; }
        }

        /// <summary>
        /// Keyed by prefab, so each prefab has at most one instance under this transform, created
        /// the first time it is shown.
        /// </summary>
        Dictionary<PointerGraphic, PointerGraphic> graphicInstances = new Dictionary<PointerGraphic, PointerGraphic>();

        public bool LastRaycastIsValid
        {
            get { return _lastRaycastIsValid; }
        }

        bool _lastRaycastIsValid;

        public Vector3 LastRaycastPosition
        {
            get { return _lastRaycastPosition; }
        }

        public event Action<Teleport> OnActivateTeleportArc;
        public event Action<Teleport> OnDeactivateTeleportArc;

        void Awake()
        {
            // Registration happens before the manager can pick this pointer by list index; the
            // index order follows the order in which components wake.
            TeleportManager.RegisterTeleport(this);

            if (_pointerTransform == null)
            {
                _pointerTransform = transform;
            }
            _teleportArc = GetComponent<TeleportArc>();
        }

        void Update()
        {
            if (TeleportEnabledState)
            {
                if (_showTeleportArc)
                {
                    // Passing positive infinity makes the cast length equal _rayLength. The
                    // ActivateTeleportArc call inside TeleportRaycast returns at once, because the
                    // arc is already shown.
                    TeleportRaycast(float.PositiveInfinity, TeleportManager.Instance.GetTeleportLayers(), TeleportManager.Instance.GetBlockingLayers(), false);
                    UpdatePointerGraphics(LastRaycastIsValid ? PointerGraphic.Mode.Normal : PointerGraphic.Mode.Off, _lastRaycastPosition, _lastRayNormal);
                }
            }
            else
            {
                // If the component is disabled while its arc is visible, the arc is hidden on the
                // next frame.
                if (_showTeleportArc)
                    DeactivateTeleportArc();
            }
        }


        private void OnDestroy()
        {
            TeleportManager.UnregisterTeleport(this);
        }

        public void DeactivateTeleportArc()
        {
            _showTeleportArc = false;
            OnDeactivateTeleportArc?.Invoke(this);
            // Switches the reticle off. If no reticle instance exists yet, none is created.
            UpdatePointerGraphics(PointerGraphic.Mode.Off, transform.position, -transform.forward);
            _teleportArc?.Hide();
        }

        internal void ActivateTeleportArc(bool forceInvisibleArc = false)
        {
            // This guard makes OnActivateTeleportArc fire once per show instead of once every
            // frame.
            if (_showTeleportArc) return;

            _showTeleportArc = true;
            OnActivateTeleportArc?.Invoke(this);
            _teleportArc.Show(forceInvisibleArc);
        }

        void TeleportRaycast(float maxDistance, LayerMask teleportLayers, LayerMask blockingLayers, bool external = true)
        {
            ActivateTeleportArc();

            var ray = new Ray(_pointerTransform.position, _pointerTransform.forward);

            _lastRaycastGameObject = null;
            _lastRaycastCollider = null;

            Debug.DrawRay(ray.origin, ray.direction * 100, Color.grey);

            // For example, with maxDistance infinity and _rayLength 50, the cast length is 50.
            _castLength = Mathf.Min(maxDistance, _rayLength);

            var pointerForward = _pointerTransform.forward;
            RaycastHit hit;

            var projectileVelocity = pointerForward * _projectileVelocity;

            // The pointer counts as aimed back and up in two cases. If its forward lies on the
            // rig's forward side, its dot with up must exceed 0.75, about 41 degrees from
            // vertical. If it points away from the rig, the limit is 0.5, 60 degrees. && binds
            // tighter than ||, so these are the two alternatives.
            var yDotResult = Vector3.Dot(pointerForward, Vector3.up);
            var playerForwardDotResult = Vector3.Dot(pointerForward, BaseXRDeviceManager.Instance.CameraRigBase.forward);
            var facingBackUpwards = playerForwardDotResult > 0.0f && yDotResult > 0.75f || playerForwardDotResult < 0.0f && yDotResult > 0.5f;

            _teleportArc.SetArcData(_pointerTransform.position, projectileVelocity, _useGravity, facingBackUpwards);

            // A hit is valid only when DrawArc reports one and the hit has a collider.
            if (_teleportArc.DrawArc(out hit, teleportLayers, blockingLayers)) {
                if (hit.collider != null) {
                    _lastRaycastIsValid = true;

                    _lastRaycastCollider = hit.collider;
                    _lastRaycastGameObject = _lastRaycastCollider.gameObject;
                    _lastRaycastPosition = hit.point;
                    _lastRaycastLength = hit.distance;
                    _lastRayNormal = hit.normal; // "Normal" is not Unity specific - the normal of the surface where the RayCast symbol is interacting
                } else {
                    // Collider null
                    _lastRaycastIsValid = false;
                    // On a miss, only the length falls back to the cast length. Position and
                    // normal keep their previous values, but Update then passes mode Off.
                    hit.distance = _lastRaycastLength = _castLength;
                }
            }
            else {
                _lastRaycastIsValid = false;
                hit.distance = _lastRaycastLength = _castLength;
            }
        }

        /// <summary>
        /// Virtual so a subclass can drive extra graphics through UpdatePointerGraphic as well as
        /// the reticle.
        /// </summary>
        protected virtual void UpdatePointerGraphics(PointerGraphic.Mode mode, Vector3 position, Vector3 normal)
        {
            UpdatePointerGraphic(_reticlePrefab, mode, position, normal);
        }

        protected void UpdatePointerGraphic(PointerGraphic graphicPrefab, PointerGraphic.Mode mode, Vector3 position, Vector3 normal)
        {
            if (graphicPrefab == null) return;

            // An Off request for a graphic that was never created returns without instantiating
            // it.
            if (!graphicInstances.TryGetValue(graphicPrefab, out PointerGraphic instance))
            {
                if (mode == PointerGraphic.Mode.Off)
                    return;

                // Parented to this transform with zeroed local pose; SetModeAndPosition then
                // places it.
                instance = Instantiate(graphicPrefab, transform, false);
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
                graphicInstances[graphicPrefab] = instance;
            }

            instance.SetModeAndPosition(mode, position, normal);
        }

        private void SetTeleportEnabledState(bool state)
        {
            TeleportEnabledState = state;
        }
    }
}
