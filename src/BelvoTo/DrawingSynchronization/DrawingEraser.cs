/*
 * Each frame, the locally owned eraser sweeps a box along its forward direction and picks the
 * nearest drawn line it touches. It pulses a highlight over that line's mesh and places the
 * visible model either flat against a drawable surface or ahead of the tool. Update feeds the
 * transform's pose into UpdateWithBoxCast unless Puppeteered is set; in that case a caller must
 * supply the pose. Activate consumes the line chosen by the latest sweep and has the enclosing
 * DrawingState delete it. The delete mode, together with Deactivate, decides whether held input
 * keeps erasing. The two ghost flags pick which model is shown and with which material.
 */
using UnityEngine;

namespace BelvoTo.DrawingSynchronization
{
	using Photon.Pun;
	using BelvoTo.ContentSystem.Drawing;
	using BelvoTo.ContentSystem.Viewers;
	using BelvoTo.DrawingSystem;

	public class DrawingEraser : MonoBehaviourPun
	{
		[SerializeField] private float  _toolRaycastLength   = 1.0f;
		[SerializeField] private LayerMask _raycastMask = 0;
		[SerializeField] private float      _eraserRadius    = 0.05f;
		[SerializeField] private float      _eraserThickness = 0.04f;
		[SerializeField] private Transform    _model;
		[SerializeField] private Transform    _baseModel;
		[SerializeField] private Material     _highlightMeshMaterial;
		[SerializeField] private Material _eraserMainMaterial;
		[SerializeField] private Material _eraserGhostMaterial;
		[SerializeField] private Color _highlightMaterialColor = new Color(1f, 1f, 1f, 0.5f);
		[SerializeField] private Color _lowlightMaterialColor  = new Color(0f, 0f, 0f, 0.25f);
		[SerializeField] private float _highlightPeriod = 2;
		/// <summary>
		/// Lines whose base color has a grayscale above this get the lowlight color instead, so the
		/// pulse stays visible on light strokes.
		/// </summary>
		[SerializeField] private float _useLowColorThreshold = 0.6f;
		/// <summary>
		/// A line only stays targeted when it lies less than this far beyond the nearest hit of any
		/// kind.
		/// </summary>
		[SerializeField] private float _allowedHitDistance     = 0.1f;
		/// <summary>
		/// Reach used when the nearest hit was a drawable surface or the eraser is puppeteered; the
		/// 3D value applies otherwise.
		/// </summary>
		[SerializeField] private float _2DAllowedEraseDistance = 2.0f;
		[SerializeField] private float _3DAllowedEraseDistance = 0.1f;

		/// <summary>
		/// Copied from the BoxCollider in Awake and used as the shape of the box cast.
		/// </summary>
		private Vector3  _colliderSize   = Vector3.one;
		private Vector3 _colliderCenter = Vector3.zero;
		/// <summary>
		/// Model pose captured in Awake and restored once when this copy is not owned locally.
		/// </summary>
		private Vector3     _initialModelPos    = Vector3.zero;
		private Quaternion  _initialModelRot    = Quaternion.identity;
		private Material    _highlightMaterialInstance;
		/// <summary>
		/// Compared against _drawingToDelete each sweep so the highlight pulse restarts whenever
		/// the target changes.
		/// </summary>
		private Transform   _lastDrawingToDelete;
		private float       _highlightStart;
		/// <summary>
		/// Rewritten by every sweep and cleared by Activate once erased, so Activate only acts on
		/// the latest sweep's result.
		/// </summary>
		private Transform   _drawingToDelete;

		public  bool   Puppeteered;
		private bool     _allowGhost;
		private bool     _showGhost;
		private bool     _didResetPosition;
		/// <summary>
		/// While set, Activate returns early and sweeps select no target, until Deactivate clears
		/// it.
		/// </summary>
		private bool     _waitForDeactivate;

		public enum DrawingDeleteMode
		{
			DeleteOnlyWhenTouchBegins,
			DeleteAtMostOnePerClick,
			Continuously,
		}

		/// <summary>
		/// forceUpdate reapplies materials and visibility even when the flag is unchanged.
		/// </summary>
		public void AllowGhost(bool allowGhost, bool forceUpdate = false)
		{
			if (allowGhost == _allowGhost && !forceUpdate)
				return;
			_allowGhost = allowGhost;
			UpdateGhost();
		}

		/// <summary>
		/// Needs a BoxCollider on this object and _model assigned, or Awake throws.
		/// </summary>
		private void Awake()
		{
			_initialModelPos = _model.localPosition;
			_initialModelRot = _model.localRotation;
			_colliderSize = GetComponent<BoxCollider>().size;
			_colliderCenter = GetComponent<BoxCollider>().center;
			SetGhost(false, false);
		}

		public void SetGhost(bool showGhost, bool forceUpdate = false)
		{
			if (showGhost == _showGhost && !forceUpdate)
				return;
			_showGhost = showGhost;
			UpdateGhost();
		}

		/// <summary>
		/// With ghost allowed, the base model always shows the main material and _model becomes a
		/// ghost shown only while _showGhost is set; otherwise only _model is shown, with the main
		/// material.
		/// </summary>
		private void UpdateGhost()
		{
			if (_allowGhost)
			{
				_baseModel.gameObject.SetActive(true);
				_baseModel.GetComponentInChildren<Renderer>().material = _eraserMainMaterial;
				_model.GetComponentInChildren<Renderer>().material = _eraserGhostMaterial;
				_model.gameObject.SetActive(_showGhost);
			}
			else
			{
				_baseModel.gameObject.SetActive(false);
				_model.gameObject.SetActive(true);
				_model.GetComponentInChildren<Renderer>().material = _eraserMainMaterial;
			}
		}

		/// <summary>
		/// DeleteOnlyWhenTouchBegins erases the current target on the first call and then blocks.
		/// DeleteAtMostOnePerClick keeps trying each call until a target exists, then erases it and
		/// blocks. Continuously clears the block on every call, so it erases whenever a sweep found
		/// a target.
		/// </summary>
		public void Activate(DrawingDeleteMode deleteMode = DrawingDeleteMode.DeleteOnlyWhenTouchBegins)
		{
			if (deleteMode == DrawingDeleteMode.Continuously)
				_waitForDeactivate = false;
			if (_waitForDeactivate)
				return;
			if (deleteMode == DrawingDeleteMode.DeleteOnlyWhenTouchBegins)
				_waitForDeactivate = true;
			else if (deleteMode == DrawingDeleteMode.DeleteAtMostOnePerClick)
				_waitForDeactivate |= _drawingToDelete != null;
				
			if (_drawingToDelete != null)
			{
				UserEraseDrawing(_drawingToDelete);
				_drawingToDelete = null;
			}
		}

		public void Deactivate()
		{
			_waitForDeactivate = false;
		}

		/// <summary>
		/// The parent's sibling index serves as the drawing id passed to
		/// DrawingState.DeleteDrawing; each missing link is logged and aborts the delete.
		/// </summary>
		private void UserEraseDrawing(Transform drawingToDelete)
		{
			if (drawingToDelete == null)
			{
				Debug.LogError("DrawingEraser. UserEraseDrawing Attempt to delete null drawing");
				return;
			}

			var parentTransform = drawingToDelete.parent;
			if (parentTransform == null)
			{
				Debug.LogError("DrawingEraser. UserEraseDrawing Drawing " + drawingToDelete.name + " has null parent");
				return;
			}

			var parentId = parentTransform.GetSiblingIndex();
			Debug.Log("DrawingEraser. UserEraseDrawing Drawing " + parentTransform.GetInstanceID() + " has sibling index " + parentId);

			var drawingState = drawingToDelete.GetComponentInParent<DrawingState>();
			if (drawingState == null)
			{
				Debug.LogError("DrawingEraser. UserEraseDrawing Drawing parent has no DrawingState");
				return;
			}
			drawingState.DeleteDrawing(parentId);
		}

		private void Update()
		{
			if (Puppeteered)
				return;

			var castForward = transform.forward;
			var castUp = transform.up;
			var origin = transform.position;
			UpdateWithBoxCast(origin, castForward, castUp, _toolRaycastLength);
		}

		/// <summary>
		/// Remote copies only restore the model pose once, then skip all casting; _didResetPosition
		/// is cleared while owned so a later loss of ownership resets again.
		/// </summary>
		public void UpdateWithBoxCast(Vector3 origin, Vector3 castForward, Vector3 initialCastUp, float raycastLength)
		{
			if (!photonView.IsMine)
			{
				if (!_didResetPosition)
				{
					_model.localPosition = _initialModelPos;
					_model.localRotation = _initialModelRot;
					_didResetPosition = true;
				}
				return;
			}
			_didResetPosition = false;

			var boxHalfExtents = 0.5f * _colliderSize;

			// Rebuilds an orthonormal frame so the supplied up vector need not be exactly
			// perpendicular to castForward.
			var castRight = Vector3.Cross(initialCastUp, castForward).normalized;
			var castUp = Vector3.Cross(castForward, castRight).normalized;

			var boxOrientation = Quaternion.LookRotation(castForward, castUp);
			var colliderCenter = origin + boxOrientation * _colliderCenter;
			
			var drawingLayer = DrawingCollection.DrawingLayer;
			var drawableLayer = LayerMask.NameToLayer("Drawable");
			// The drawing layer is always added to the configured mask, and trigger colliders are
			// ignored.
			var raycastHits = Physics.BoxCastAll(colliderCenter, boxHalfExtents, castForward, boxOrientation, raycastLength,  _raycastMask | 1<<drawingLayer, QueryTriggerInteraction.Ignore);

			// The loop tracks two minima separately: the nearest hit of any kind, which stands for
			// the surface, and the nearest line.
			var hitDrawableSurfaceDistance = float.MaxValue;
			var drawingToDeleteDistance = float.MaxValue;
			var hitNormal = castForward;
			_drawingToDelete = null;
			var hittingDrawableSurface = false;
			foreach (var hit in raycastHits)
			{
				//if no surface, see if we're hitting a surface at all
				if (hit.distance < hitDrawableSurfaceDistance)
				{
					hitDrawableSurfaceDistance = hit.distance;
					// The surface normal is taken only when the new nearest hit is on the Drawable
					// layer; once set, the flag stays true even if a closer non-drawable hit
					// follows.
					if (hit.collider.gameObject.layer == drawableLayer)
					{
						hitNormal = -hit.collider.transform.forward;
						hittingDrawableSurface = true;
					}
				}

				LineColliderHolder collider = null;
				// A line candidate needs the drawing layer and a LineColliderHolder, and the
				// target becomes its MainObject's transform.
				if (hit.collider.gameObject.layer == drawingLayer && (collider = hit.collider.GetComponent<LineColliderHolder>()) != null &&
				    hit.distance < drawingToDeleteDistance)
				{
					drawingToDeleteDistance = hit.distance;
					_drawingToDelete = collider.MainObject.transform;
				}
			}

			// The raw surface flag is kept for the reach choice, while the flag becomes whether
			// the line sits under a ViewerRoot; a toggle-locked viewer drops the target.
			var hittingDrawableSurfaceBefore = hittingDrawableSurface;
			if (_drawingToDelete != null)
			{
				var viewerRoot = _drawingToDelete.GetComponentInParent<ViewerRoot>();
				hittingDrawableSurface = viewerRoot != null;
				if (hittingDrawableSurface && viewerRoot.IsToggleLocked)
				{
					_drawingToDelete = null;
				}
				
				var maxHitDistance = hittingDrawableSurfaceBefore || Puppeteered ? _2DAllowedEraseDistance : _3DAllowedEraseDistance;

				// Allow erasers to pass through a small bit of air between multiple "last" lines.
				if (drawingToDeleteDistance > maxHitDistance)
				{
					_drawingToDelete = null;
				}
			}


			SetGhost(hittingDrawableSurface);
			if (_drawingToDelete != _lastDrawingToDelete)
			{
				_highlightStart = Time.realtimeSinceStartup;
				_lastDrawingToDelete = _drawingToDelete;
			}
			
			if (_drawingToDelete != null)
			{
				if (drawingToDeleteDistance - hitDrawableSurfaceDistance < _allowedHitDistance && !_waitForDeactivate)
				{
					hitDrawableSurfaceDistance = drawingToDeleteDistance;
					if (_highlightMaterialInstance == null && _highlightMeshMaterial)
					{
						// One material copy is made lazily and reused, so its color can change
						// without touching the shared asset.
						_highlightMaterialInstance = new Material(_highlightMeshMaterial);
					}

					if (_highlightMaterialInstance != null)
					{
						var originalColor = _drawingToDelete.GetComponent<Renderer>().sharedMaterial.GetColor("_BaseColor");
						var thisColor = _highlightMaterialColor;
						if (originalColor.grayscale > _useLowColorThreshold)
						{
							thisColor = _lowlightMaterialColor;
						}
                      
						var fromColor = thisColor;
						fromColor.a = 0; //Want to pulse alpha, not fade to lower alpha.

						// Over one period colorRate rises 0 to 1 and back to 0, so the alpha
						// pulses from full to zero and back. With period 2, at 0.5 s pulseRate is
						// 0.25 and colorRate is 0.5.
						var time = Mathf.Repeat(Time.realtimeSinceStartup - _highlightStart, _highlightPeriod);
						var pulseRate = time / _highlightPeriod; // 0 <= pulseRate < 1 
						var colorRate = -Mathf.Cos(pulseRate * 2f * Mathf.PI) * 0.5f + 0.5f; //slow-fast-slow-fast

						var color = Color.Lerp(thisColor, fromColor, colorRate);

						_highlightMaterialInstance.color = color;
						// DrawMesh renders only for the current frame, so the highlight has to be
						// issued on every sweep.
						Graphics.DrawMesh(_drawingToDelete.GetComponent<MeshFilter>().sharedMesh, _drawingToDelete.localToWorldMatrix, _highlightMaterialInstance, 0);
					}
				}
				else
				{
					_drawingToDelete = null;
				}
			}

			SetGhost(hittingDrawableSurface);

			if (hittingDrawableSurface)
			{
				// The model sits at the hit distance along the cast, offset by half the box depth
				// against the surface normal, and is oriented to face along that normal.
				var collisionPosition = origin + hitDrawableSurfaceDistance * castForward - _colliderSize.z * .5f * hitNormal;

				var visualUp = Vector3.Cross(castUp, hitNormal);
				Debug.DrawLine(collisionPosition, collisionPosition + castUp, Color.yellow);
				Debug.DrawLine(collisionPosition, collisionPosition + hitNormal, Color.green);
				Debug.DrawLine(collisionPosition, collisionPosition + visualUp, Color.magenta);
				var visualForward = Vector3.Cross(hitNormal, visualUp).normalized;
				Debug.DrawLine(collisionPosition, collisionPosition + visualForward, Color.white);
				var visualOrientation = Quaternion.LookRotation(hitNormal, visualForward);
				var visualPosition = collisionPosition;
				_model.rotation = visualOrientation;
				_model.position = visualPosition;
			}
			else
			{
				// Away from a surface, the model floats along the cast direction at a length of 1,
				// shortened to the nearest hit distance; with no hits that distance is
				// float.MaxValue, so the length stays 1.
				var currentlength = Vector3.Dot(_model.position - origin, castForward);
				currentlength = 1.0f;
				if (currentlength < 0.5f)
					currentlength = 0.5f;
				if (hitDrawableSurfaceDistance < currentlength)
					currentlength = hitDrawableSurfaceDistance;
				var visualPosition = origin + currentlength * castForward;
				_model.position = visualPosition;
				_model.rotation = boxOrientation;
			}
		}
	}
}
