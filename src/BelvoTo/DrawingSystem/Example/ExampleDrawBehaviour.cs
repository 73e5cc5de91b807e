/*
 * Interactive demo driven by an IMGUI panel. Begin builds a drawer for the selected draw type,
 * records its container in _drawings and starts tracing. Stop ends the trace and caches all its
 * points. Clear destroys every recorded container. Load last re-extrudes the cached points into a
 * new container. Update can move the transform along a widening spiral so a drawing appears
 * without dragging. Only the first instance to run Start shows the panel, which it controls
 * through the static id counter.
 */
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.DrawingSystem;
using BelvoTo.DrawingSystem.Implementations;
using BelvoTo.Utilities;

namespace BelvoTo.DrawingSystem.Example
{
	public class ExampleDrawBehaviour : MonoBehaviour
	{
		[SerializeField] private DrawType _drawType;
		[SerializeField] private DrawShapeType _extrudeShape;
		[SerializeField] private float _lineThickness = 0.1f;
		
		[SerializeField] private Color _color;
		
		[Header("Collision drawing")]
		[SerializeField] private Collider _targetCollider;
		[SerializeField] private string _targetCollidersTag = "Untagged";
		[SerializeField] private LayerMask _targetCollidersLayer = 1 << 1;
	

		private bool _drawing;
		private enum DrawType
		{
			_3D,
			OnPlane,
			ByCollider,
			CollidersByTag,
			CollidersByLayer
		}
		
		private readonly List<GameObject> _drawings = new List<GameObject>();
		
		private static int _uiIdCounter;
		private int _myUiId;

		private BaseTransformDrawBehaviour _current;
		
		private List<List<OrientedPoint>> _lastCachedDrawing;

		private GameObject _plane;
		
		[SerializeField] private bool _simulateMovement;
		private float _t, _flux;
		private const float twoPi = 2 * Mathf.PI;
		private Vector3 _initPos;
		
		private void Start()
		{
			// Post-decrement gives the first instance 0 and later ones -1, -2 and so on, and OnGUI
			// only draws for ids of 0 or more, so just one panel appears.
			_myUiId = _uiIdCounter--;
			
			_plane = GameObject.Find("Plane");
			if (_plane != null)
			{
				_plane.SetActive(false);
			}

			if (_targetCollider == null)
			{
				// Falls back to any collider in the scene so ByCollider mode has a target.
				_targetCollider = FindObjectOfType<Collider>();
			}
		}
		
		private void ExtrudeCachedPoints()
		{
			// The extruder is built from the current shape and colour, so a reload uses the
			// present inspector settings rather than those the points were drawn with.
			PointExtruder extruder = new PointExtruder(ExtrudeShape.GetShape(_extrudeShape, _lineThickness), _color, null, false, 0, false);
			foreach (List<OrientedPoint> points in _lastCachedDrawing)
			{
				extruder.AddPoints(points);
			}
			
			extruder.Draw();
			// Recording the container lets Clear remove reloaded drawings too.
			_drawings.Add(extruder.GetDrawingContainer());
		}

		private void BeginDrawing()
		{
			ExtrudeShape extrudeShape = ExtrudeShape.GetShape(_extrudeShape, _lineThickness);
			switch (_drawType)
			{
				case DrawType._3D:
					_current = new TransformDrawer(transform, extrudeShape, _color);
					break;
				case DrawType.OnPlane:
					if (_plane != null)
					{
						_plane.SetActive(true);
					}
					_current = new PlaneProjectionDrawer(transform, extrudeShape, new ProjectionPlane(Vector3.zero, Vector3.forward), 0.25f, _color);
					break;
				case DrawType.ByCollider:
					_current = new CollisionProjectionDrawer(transform, extrudeShape, _targetCollider, .1f, _color);
					break;
				case DrawType.CollidersByLayer:
					_current = new CollisionProjectionDrawer(transform, extrudeShape, _targetCollidersLayer, .1f, _color);
					break;
				case DrawType.CollidersByTag:
					_current = new CollisionProjectionDrawer(transform, extrudeShape, _targetCollidersTag, .1f, _color);
					break;
			}
			
			// The container is recorded before tracing begins so Clear can destroy it even
			// mid-trace.
			_drawings.Add(_current.GetDrawingContainer());
			_current.StartTracing();
			
			_drawing = true;
		}
		
		
		private void StopDrawing()
		{
			if (_plane != null)
			{
				_plane.SetActive(false);
			}
			
			_current.StopTracing();
			// Replaces any earlier cache; this is what Load last rebuilds.
			_lastCachedDrawing = _current.GetAllPoints();
			
			_drawing = false;
		}

		private void Update()
		{
			if (!_simulateMovement)
			{ //reset settings
				// While simulation is off, the current position becomes the spiral centre and
				// radius and phase restart, so turning it on starts from where the object sits.
				_flux = 0;
				_initPos = transform.position;
				_t = 0;
				return;
			}


			float pos = _t * twoPi;
			// _t from 0 to 1 maps to one full turn, and _flux is the current radius.
			transform.position = _initPos + new Vector3(Mathf.Cos(pos), 0f, Mathf.Sin(pos)) * _flux;

			// One turn takes about three seconds, and the radius grows by twice the line thickness
			// per turn, e.g. loops 0.2 apart for a thickness of 0.1.
			float dlt = (Time.deltaTime / 3);
			_flux += _lineThickness * 2 * dlt;
			_t += dlt;

			// Only the phase wraps; _flux keeps growing, so each turn is wider than the last.
			if (_t > 1)
			{
				_t = 0;
				return;
			}
		}
		
		private void OnGUI()
		{
			if (_myUiId >= 0)
			{ //only one gui
				float offset = 22f;
				GUI.TextArea(new Rect(10f, offset, 280f, 75f), 
					"Move \"DragToDraw\" in the scene-window to trace.\n" + 
					"Change variables on Example Draw Behaviour component");
				
				// Subtracting -105 adds 105, placing the button at y 127, below the 75-pixel-high
				// text area.
				offset -= -105f;
				string buttonText = _drawing ? "Stop" : "Begin";
				if (GUI.Button(new Rect(10f, offset, 140f, 25f), buttonText))
				{
					if (_drawing)
					{//stop
						StopDrawing();
					}
					else
					{//begin
						BeginDrawing();
					}
				}

				// Clear and Load last share one slot: Load last only appears once no drawings
				// remain and a cache exists.
				if (_drawings.Count > 0)
				{ // clear
					offset -= -35f;
					if (GUI.Button(new Rect(10f, offset, 140f, 25f), "Clear"))
					{
						// Clearing while drawing stops the drawer first, which also resets the
						// button state.
						if (_drawing)
						{
							StopDrawing();
						}
						foreach (GameObject drawContainer in _drawings)
						{
							Destroy(drawContainer);
						}

						_drawings.Clear();
					}
				}
				else if (_lastCachedDrawing != null)
				{// load cached
					offset -= -35f;
					if (GUI.Button(new Rect(10f, offset, 140f, 25f), "Load last"))
					{
						ExtrudeCachedPoints();
					}
				}
			}
		}
	}
}
