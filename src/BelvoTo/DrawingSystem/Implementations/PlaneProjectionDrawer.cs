/*
 * Snaps each traced position onto a projection plane, subtracting the offset the plane returns for
 * that position, and rejects the position when that offset is longer than the distance threshold;
 * points that are kept are oriented with the plane normal as their up axis.
 */
using UnityEngine;
using BelvoTo.UnityReferences;
using BelvoTo.Utilities;

namespace BelvoTo.DrawingSystem.Implementations
{
    public class PlaneProjectionDrawer : BaseTransformDrawBehaviour
    {
        private readonly ProjectionPlane _plane;
        private readonly float           _distanceThresholdSqr;

        protected override bool ValidatePosition(Vector3 position, out Vector3 currentPosition)
        {
            Vector3 dif          = _plane.GetProjectionVector(position);
            float   sqrMagnitude = dif.sqrMagnitude;
            // Squared lengths avoid a square root: a 0.5 m threshold gives 0.25, so an offset of
            // length 0.6 (0.36) is rejected.
            if (sqrMagnitude > _distanceThresholdSqr)
            {
                currentPosition = Vector3References.Zero;
                return false;
            }

            currentPosition = position - dif;
            return true;
        }

        protected override Quaternion GetPointRotation(Vector3 currentDirection)
        {
            return Quaternion.LookRotation(currentDirection, _plane.Normal);
        }

        public PlaneProjectionDrawer(Transform tracer, ExtrudeShape shape, ProjectionPlane plane,
                                     float   distanceThresholdInMeters, Material material = null) : base(tracer, shape, material)
        {
            this._plane           = plane;
            // Squared once here so that ValidatePosition can compare it directly with
            // sqrMagnitude.
            _distanceThresholdSqr = distanceThresholdInMeters * distanceThresholdInMeters;
        }

        public PlaneProjectionDrawer(Transform tracer, ExtrudeShape shape, ProjectionPlane plane,
                                     float   distanceThresholdInMeters, Color col) : this(tracer, shape, plane, distanceThresholdInMeters, PointExtruder.CreateFallbackMaterial(col)) { }
    }
}
