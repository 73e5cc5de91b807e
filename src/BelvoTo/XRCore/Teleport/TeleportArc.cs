using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.XRCore.Teleport
{
    /// <summary>
    /// The teleport aiming arc: a projectile path from the pointer, cast segment by segment against
    /// the teleport and blocking layers, and drawn with the LineRenderer when one is set.
    /// </summary>
    public class TeleportArc : MonoBehaviour
    {
        private static readonly Vector3 Gravity = new Vector3(0, -9.81f, 0);

        [SerializeField] private int _segmentCount = 60;
        [SerializeField] private float _segmentTime = 0.025f;
        [SerializeField] private LineRenderer _lineRenderer;

        private Vector3 _start;
        private Vector3 _velocity;
        private bool _useGravity;
        private bool _facingBackUpwards;

        public void Show(bool forceInvisibleArc = false)
        {
            if (_lineRenderer != null)
            {
                _lineRenderer.enabled = !forceInvisibleArc;
            }
        }

        public void Hide()
        {
            if (_lineRenderer != null)
            {
                _lineRenderer.enabled = false;
            }
        }

        public void SetArcData(Vector3 start, Vector3 velocity, bool useGravity, bool facingBackUpwards)
        {
            _start = start;
            _velocity = velocity;
            _useGravity = useGravity;
            _facingBackUpwards = facingBackUpwards;
        }

        /// <summary>
        /// True when the arc lands on a teleport layer; hit is the first surface it meets. Aiming
        /// steeply upwards lands nowhere.
        /// </summary>
        public bool DrawArc(out RaycastHit hit, LayerMask teleportLayers, LayerMask blockingLayers)
        {
            hit = default;
            bool landed = false;
            var points = new List<Vector3> { _start };
            Vector3 previous = _start;
            for (int i = 1; i <= _segmentCount && !_facingBackUpwards; i++)
            {
                float t = i * _segmentTime;
                Vector3 point = _start + _velocity * t + (_useGravity ? Gravity * (0.5f * t * t) : Vector3.zero);
                Vector3 step = point - previous;
                if (Physics.Raycast(previous, step.normalized, out hit, step.magnitude, teleportLayers | blockingLayers))
                {
                    points.Add(hit.point);
                    landed = (teleportLayers & (1 << hit.collider.gameObject.layer)) != 0;
                    break;
                }
                points.Add(point);
                previous = point;
            }

            if (_lineRenderer != null)
            {
                _lineRenderer.positionCount = points.Count;
                _lineRenderer.SetPositions(points.ToArray());
            }
            return landed;
        }
    }
}
