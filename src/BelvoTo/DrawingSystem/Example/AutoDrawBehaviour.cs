/*
 * Draws automatically, with no user input: Start turns the serialized profile and thickness into
 * an ExtrudeShape and picks a drawer from the draw type. The drawer is either a TransformDrawer
 * for free 3D strokes or a CollisionProjectionDrawer aimed at one collider, a tag or a layer. The
 * chosen drawer traces this transform until OnDestroy stops it.
 */
using UnityEngine;
using BelvoTo.DrawingSystem.Implementations;
using BelvoTo.Utilities;

namespace BelvoTo.DrawingSystem.Example
{
	public class AutoDrawBehaviour : MonoBehaviour
	{
		[SerializeField] private Material _drawingMaterial;
		[SerializeField] private DrawShapeType _extrudeShape;
		[SerializeField] private float _lineThickness = 0.1f;

		[SerializeField] private DrawType _drawType;
		private enum DrawType
		{
			_3D,
			ByCollider,
			CollidersByTag,
			CollidersByLayer
		}
		
		[Header("Collision drawing")]
		[SerializeField] private Collider _targetCollider;
		[SerializeField] private string _targetCollidersTag = "Untagged";
		/// <summary>
		/// 1 &lt;&lt; 1 is a mask with only layer 1 set.
		/// </summary>
		[SerializeField] private LayerMask _targetCollidersLayer = 1 << 1;

		private BaseTransformDrawBehaviour _current;
		
		private void Start()
		{
			BeginDrawing();
		}

		private void OnDestroy()
		{
			StopDrawing();
		}

		private void BeginDrawing()
		{
			ExtrudeShape extrudeShape = ExtrudeShape.GetShape(_extrudeShape, _lineThickness);
			switch (_drawType)
			{
				case DrawType._3D:
					_current = new TransformDrawer(transform, extrudeShape, _drawingMaterial);
					break;
				case DrawType.ByCollider:
					_current = new CollisionProjectionDrawer(transform, extrudeShape, _targetCollider, .1f, _drawingMaterial, true);
					break;
				case DrawType.CollidersByLayer:
					_current = new CollisionProjectionDrawer(transform, extrudeShape,  _targetCollidersLayer, .1f, _drawingMaterial, true);
					break;
				case DrawType.CollidersByTag:
					_current = new CollisionProjectionDrawer(transform, extrudeShape, _targetCollidersTag, .1f, _drawingMaterial, true);
					break;
			}
			
			// Every DrawType value has a case above, so _current is assigned by this point.
			_current.StartTracing();
		}

		private void StopDrawing()
		{
			// _current is only assigned in BeginDrawing, so it stays null if Start has not run.
			if (_current != null)
			{
				_current.StopTracing();
			}
		}
	}
}
