using UnityEngine;
using BelvoTo.UnityReferences;

namespace BelvoTo.DrawingSystem.Implementations
{
    /// <summary>
    /// Standard implementation of <see cref="BaseTransformDrawBehaviour"/>. Does have a few handled unhandled cases though:<br/>
    /// -> Invisible overlapping trigger colliders at less or equal given distance threshold, the trigger will take presedence
    /// </summary>
    public class CollisionProjectionDrawer : BaseTransformDrawBehaviour
    {
        private delegate bool PositionValidationHandler(Vector3 position, out Vector3 validatedPosition);

        private readonly PositionValidationHandler _handler;
        private readonly LayerMask                 _mask;
        private readonly string                    _tag;
        private readonly Collider             _collider;
        private readonly float                    _distance;
        /// <summary>
        /// Kept squared so distances can be compared without square roots.
        /// </summary>
        private readonly float                    _distanceThresholdSqr;
        /// <summary>
        /// Set at each successful snap and used as the up vector for point rotations.
        /// </summary>
        private          Vector3 _normal;
        private readonly bool                      _reparentOnStopTrace;

        /// <summary>
        /// Set at each successful snap, and used as the new parent when tracing stops.
        /// </summary>
        private Collider _lastDrawnCollider;

        /// <summary>
        /// Create a drawer that projects onto a specific <see cref="Collider"/>, with the specified <see cref="ExtrudeShape"/> beneath the given tracer.
        /// </summary>
        /// <param name="tracer">Tracing follows the given transform, which will also be the parent of the produced mesh</param>
        /// <param name="shape"></param>
        /// <param name="collider">Which collider to project to</param>
        /// <param name="distanceThreshold">How far in meters can the tracer be from the collider, before projection will fall back to unsnapped position</param>
        /// <param name="material"></param>
        /// <param name="reparentOnStopTrace">Strategically will set the parent of the generated mesh, to the collision transform when tracing stops. This is useful when the generated mesh is supposed to "stick" onto a surface.</param>
        public CollisionProjectionDrawer
        (
            Transform tracer,
            ExtrudeShape shape,
            Collider collider,
            float distanceThreshold,
            Material material            = null,
            bool reparentOnStopTrace = false
        ) : base(tracer, shape, material)
        {
            _collider             = collider;
            _distance             = distanceThreshold;
            _distanceThresholdSqr = distanceThreshold * distanceThreshold;

            _handler = CollisionValidate;
            _reparentOnStopTrace = reparentOnStopTrace;
        }

        public CollisionProjectionDrawer(Transform tracer, ExtrudeShape shape, Collider collider, float distanceThreshold, Color col, bool reparentOnStopTrace = false) : this(tracer, shape, collider, distanceThreshold, PointExtruder.CreateFallbackMaterial(col), reparentOnStopTrace) { }

        /// <summary>
        /// Create a drawer that projects onto the closest <see cref="Collider"/> which has the given tag, <see cref="ExtrudeShape"/> beneath the given tracer.
        /// </summary>
        /// <param name="tracer">Tracing follows the given transform, which will also be the parent of the produced mesh</param>
        /// <param name="shape"></param>
        /// <param name="colliderTag">Collider is located, by the given tag</param>
        /// <param name="distanceThreshold">How far in meters can the tracer be from the collider, before projection will fall back to unsnapped position</param>
        /// <param name="material"></param>
        /// <param name="reparentOnStopTrace">Strategically will set the parent of the generated mesh, to the collision transform when tracing stops. This is useful when the generated mesh is supposed to "stick" onto a surface.</param>
        public CollisionProjectionDrawer
        (
            Transform tracer,
            ExtrudeShape shape,
            string colliderTag,
            float distanceThreshold,
            Material material            = null,
            bool reparentOnStopTrace = false
        ) : base(tracer, shape, material)
        {
            _distance             = distanceThreshold;
            _distanceThresholdSqr = distanceThreshold * distanceThreshold;
            _tag                  = colliderTag;

            _handler             = CollisionTagValidate;
            _reparentOnStopTrace = reparentOnStopTrace;
        }

        public CollisionProjectionDrawer(Transform tracer, ExtrudeShape shape, string colliderTag, float distanceThreshold, Color col, bool reparentOnStopTrace = false) : this(tracer, shape, colliderTag, distanceThreshold, PointExtruder.CreateFallbackMaterial(col), reparentOnStopTrace) { }

        /// <summary>
        /// Create a drawer that projects onto the closest <see cref="Collider"/> which <see cref="Collider.gameObject"/> layer is one of the given layers, <see cref="ExtrudeShape"/> beneath the given tracer.
        /// </summary>
        /// <param name="tracer">Tracing follows the given transform, which will also be the parent of the produced mesh</param>
        /// <param name="shape"></param>
        /// <param name="collisionLayer">Collider is located, by the given layer. NOTE: Expensive check on collision (see <seealso cref="Physics.OverlapSphere(Vector3, float, int, QueryTriggerInteraction)"/>)</param>
        /// <param name="distanceThreshold">How far in meters can the tracer be from the collider, before projection will fall back to unsnapped position</param>
        /// <param name="material"></param>
        /// <param name="reparentOnStopTrace">Strategically will set the parent of the generated mesh, to the collision transform when tracing stops. This is useful when the generated mesh is supposed to "stick" onto a surface.</param>
        public CollisionProjectionDrawer
        (
            Transform tracer,
            ExtrudeShape shape,
            LayerMask collisionLayer,
            float distanceThreshold,
            Material material            = null,
            bool reparentOnStopTrace = false
        ) : base(tracer, shape, material)
        {
            _distanceThresholdSqr = distanceThreshold * distanceThreshold;
            _distance            = distanceThreshold;
            _mask                = collisionLayer;

            _handler             = CollisionLayerValidate;
            _reparentOnStopTrace = reparentOnStopTrace;
        }

        public CollisionProjectionDrawer(Transform tracer, ExtrudeShape shape, LayerMask collisionLayer, float distanceThreshold, Color col, bool reparentOnStopTrace = false) : this(tracer, shape, collisionLayer, distanceThreshold,
            PointExtruder.CreateFallbackMaterial(col), reparentOnStopTrace) { }

        protected override void OnStartTracing()
        {
            _lastDrawnCollider = null;
        }

        protected override void OnStopTracing()
        {
            if (_reparentOnStopTrace && _lastDrawnCollider != null)
            {
                this.GetDrawingContainer().transform.SetParent(_lastDrawnCollider.transform, true);
            }
        }

        protected override bool ValidatePosition(Vector3 position, out Vector3 currentPosition) { return _handler(position, out currentPosition); }

        protected override Quaternion GetPointRotation(Vector3 currentDirection)
        {
            return Quaternion.LookRotation(currentDirection, _normal);
        }

        private bool CollisionValidate(Vector3 position, out Vector3 newPosition)
        {
            newPosition = Vector3References.Zero;
            // Starts at the squared threshold, so a closest point farther away than the threshold
            // fails.
            var distance = _distanceThresholdSqr;
            if (Validate(_collider, position, ref distance, ref newPosition))
            {
                _lastDrawnCollider = _collider;
                CalculateNormal(_collider, newPosition);
                return true;
            }

            return false;
        }

        private bool CollisionTagValidate(Vector3 position, out Vector3 newPosition)
        {
            // The sphere has no layer mask, so every nearby collider is checked by tag, including
            // triggers.
            Collider[] colliders = Physics.OverlapSphere(position, _distance);
            newPosition = Vector3References.Zero;
            if (colliders == null || colliders.Length == 0) return false;

            // Candidates are already within the sphere radius, so the first tagged one always wins
            // and later ones replace it only if closer.
            float    distance  = float.PositiveInfinity;
            Collider hitTarget = null;
            foreach (var col in colliders)
            {
                if (col.tag != _tag) continue;

                if (Validate(col, position, ref distance, ref newPosition))
                {
                    hitTarget = col;
                }
            }

            if (hitTarget == null) return false;

            _lastDrawnCollider = hitTarget;
            CalculateNormal(hitTarget, newPosition);
            return true;
        }

        private bool CollisionLayerValidate(Vector3 position, out Vector3 newPosition)
        {
            // Only colliders on the mask layers come back, so no tag filter is needed.
            Collider[] colliders = Physics.OverlapSphere(position, _distance, _mask);
            newPosition = Vector3References.Zero;
            if (colliders == null || colliders.Length == 0) return false;

            float    distance  = float.PositiveInfinity;
            Collider hitTarget = null;
            foreach (Collider col in colliders)
            {
                if (Validate(col, position, ref distance, ref newPosition))
                {
                    hitTarget = col;
                }
            }

            if (hitTarget == null) return false;

            _lastDrawnCollider = hitTarget;
            CalculateNormal(hitTarget, newPosition);
            return true;
        }

        private bool Validate(Collider col, Vector3 position, ref float dist, ref Vector3 newPosition)
        {
            // If the position is inside the collider, ClosestPoint returns the position itself,
            // giving a distance of 0.
            Vector3 pos    = col.ClosestPoint(position);
            float   newDis = (pos - position).sqrMagnitude;
            // Strictly closer is required, so on equal distance the earlier collider is kept.
            if (newDis < dist)
            {
                newPosition = pos;
                dist        = newDis;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Calculates normal between bounding box center, and collision point supplied. This may be VERY inaccurate for non-uniform geometries
        /// </summary>
        /// <param name="col"></param>
        /// <param name="collisionPoint"></param>
        private void CalculateNormal(Collider col, Vector3 collisionPoint)
        {
            CalculateNormal(col.bounds.center, collisionPoint);
        }

        /// <summary>
        /// Calculates normal between center, and point supplied. This is actually just writing into <see cref="_normal"/>
        /// </summary>
        /// <param name="center"></param>
        /// <param name="point"></param>
        private void CalculateNormal(Vector3 center, Vector3 point)
        {
            // Not normalised. LookRotation uses only its direction. If the point is at the bounds
            // centre, the result is zero.
            _normal = point - center;
        }
    }
}
