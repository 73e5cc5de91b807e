/*
 * Draws in free 3D space: every position is accepted unchanged, and each point looks along its
 * movement direction, with an up vector made by turning that direction 90° about world Y.
 */
using UnityEngine;

namespace BelvoTo.DrawingSystem.Implementations
{
	public class TransformDrawer : BaseTransformDrawBehaviour
	{
		private readonly Quaternion _lookNormalizer = Quaternion.Euler(0, 90, 0);
		public TransformDrawer(Transform tracer, ExtrudeShape shape, Material material = null) : base(tracer, shape, material, true)
		{
		}
		
		public TransformDrawer(Transform tracer, ExtrudeShape shape, Color col) : base(tracer, shape, col, true)
		{
		}

		protected override bool ValidatePosition(Vector3 position, out Vector3 calculatedPosition)
		{
			calculatedPosition = position;
			return true;
		}

		protected override Quaternion GetPointRotation(Vector3 currentDirection)
		{
			// For motion along +Z, for example, the up vector becomes +X.
			return Quaternion.LookRotation(currentDirection, _lookNormalizer * currentDirection);
		}
	}
}
