/*
 * The owning client positions a pen tool each frame. It raycasts along the pen past its tip, moves
 * the model and the drawer's draw origin onto the first drawable Projection2DSurface hit, and
 * activates or deactivates the BaseSynchronizedDrawer from the distance to that surface. Hitting a
 * UI Image named "icon" picks its color instead. Update skips the raycast when Puppeteered, and
 * UpdatePCMode can then place the pen from a mouse ray. Cap visibility is mirrored to other
 * clients by RPC, and non-owners ask the master client for it in Start.
 */
using System;

namespace BelvoTo.DrawingSynchronization
{
	using Photon.Pun;
	using global::Synergy.Common.Multiplayer;
	using UnityEngine;
	using UnityEngine.UI;
	using BelvoTo.ContentSystem;
	using BelvoTo.ContentSystem.UI;
	using BelvoTo.ContentSystem.Viewers;
	using BelvoTo.DrawingSystem;
	using BelvoTo.Multiplayer.PhotonImplementation;
	using BelvoTo.Utilities;
	using Object = UnityEngine.Object;

	/// <summary>
	/// The low order makes this Update run before scripts at the default order in the same frame.
	/// </summary>
	[DefaultExecutionOrder(-1000)]
	public class DrawingPenTip : MonoBehaviourPun
	{
		/// <summary>
		/// ShowCap returns early when this already matches, so it must reflect the cap objects'
		/// real state.
		/// </summary>
		private bool  _capShown = true;
		public bool     IsActive { get; private set; }
		private float   _tipDistance;

		[SerializeField] private LayerMask _collisionMask = 0;
		[SerializeField] private float  _raycastFromTipDistance = 1.0f;
		[SerializeField] private float  _extraRaycastWhenTracing = 0.3f;
		/// <summary>
		/// Extra reach while tracing without explicit activation, so small hand jitter does not end
		/// a stroke.
		/// </summary>
		[SerializeField] private float  _StickynessRange        = 0.03f;
		[SerializeField] private GameObject _model;
		[SerializeField] private GameObject[] _modelCapObjects;
		[SerializeField] private BaseSynchronizedDrawer _drawer;
		/// <summary>
		/// Restored at the start of every Update before a hit can move the draw origin.
		/// </summary>
		private Vector3  _resetDrawOriginPointPos = Vector3.zero;

		public event Action         OnHitSurface;
		public event Action         OnRemovedFromSurface;
		public event Action         OnUpdate;
		public event Action<Color>  OnColorPicked;

		public DrawingPenTip()
		{
		}


		public bool Puppeteered;

		private Projection2DSurface _lastHitSurface;

		/// <summary>
		/// The draw origin is reparented under the model with its world pose kept, so moving the
		/// model carries it along.
		/// </summary>
		private void Start()
		{
			//dolly style setup
			_tipDistance = Vector3.Distance(transform.position, _drawer.DrawOriginPoint.transform.position);
			_drawer.DrawOriginPoint.transform.SetParent(_model.transform, true);
			_resetDrawOriginPointPos = _drawer.DrawOriginPoint.transform.localPosition;

			_drawer.OnHitDrawingSurface += RaiseHitSurface;
			_drawer.OnRemovedFromDrawingSurface += RaiseRemovedFromSurface;

			if (!photonView.IsMine)
			{
				// The master client answers through RpcRequestCapState, replying to this actor
				// only.
				PhotonMessageManager.SendMessage<int>(photonView, RpcRequestCapState, RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
			}
		}

		private void OnDestroy()
		{
			_drawer.OnHitDrawingSurface -= RaiseHitSurface;
			_drawer.OnRemovedFromDrawingSurface -= RaiseRemovedFromSurface;
		}

		private void RaiseHitSurface()
		{
			OnHitSurface?.Invoke();
		}

		private void RaiseRemovedFromSurface()
		{
			OnRemovedFromSurface?.Invoke();
		}

		private void Update()
		{
			if (!photonView.IsMine)
			{
				return;
			}

			OnUpdate?.Invoke();

			if (Puppeteered)
				return;

			var castUp = transform.up;
			// The ray starts one tip distance along -up and runs along +up. Example: tip 0.1 and
			// reach 1.0 give 1.2, or 1.5 while tracing with the default extra.
			var castForward = -castUp * _tipDistance;
			var origin = transform.position + castForward;

			var distance = _tipDistance * 2 + _raycastFromTipDistance;
			//should be enough to remove when current brush hits surface or current brush is large.
			if (_drawer.Drawer.IsTracing) distance += _extraRaycastWhenTracing;
			var hits = Physics.RaycastAll(origin, castUp, distance, _collisionMask);

			Debug.DrawLine(origin, origin + castUp * distance, Color.yellow);

			_drawer.DrawOriginPoint.transform.localPosition = _resetDrawOriginPointPos;


			RaycastHit foundHit = default;
			var found = false;
			// Surfaces are not searched while tracing in 3D mode, so that case always takes the
			// not-found branch.
			if (!_drawer.Drawer.IsTracing || !_drawer.Drawer.Is3DMode)
			{
				if (hits.Length > 0)
				{
					_drawer.Drawer.SetDrawingIndicatorTracing(_drawer.Drawer.IsTracing);
					foreach (var hit in hits)
					{
						// The first qualifying hit in the returned array wins.
						var hitSurface = hit.transform.GetComponentInChildren<Projection2DSurface>();
						if (hitSurface != null && IsSurfaceDrawable(hitSurface))
						{
							foundHit = hit;
							found = true;
							break;
						}
						var image = hit.transform.GetComponentInParent<Image>();
						// The model rests at an icon image, and its color is picked only when the
						// hit is closer than the tip distance; returning skips the surface update
						// for this frame.
						if (image != null && image.name.ToLower() == "icon")
						{
							var color = image.color;
							Debug.Log("Hit image with distance " + hit.distance + " color " + color);
							_model.transform.position = hit.point + castForward;
							if (hit.distance < _tipDistance)
								OnColorPicked?.Invoke(color);
							return;
						}
					}
				}
			}

			UpdateFromRaycastHit(foundHit, found);
		}

		private void UpdateFromRaycastHit(RaycastHit foundHit, bool found)
		{
			var castUp = transform.up;
			var castForward = -castUp * _tipDistance;
			var origin = transform.position + castForward;
			if (found)
			{
				_drawer.DrawOriginPoint.transform.position = foundHit.point;

				var stickyMultiplier = _drawer.Drawer.IsTracing && !IsActive ? _StickynessRange : 0f;

				// Example with tip 0.1 and sticky 0.03: a hit 0.22 from the origin touches only
				// while tracing without IsActive.
				if ((origin - foundHit.point).magnitude < (_tipDistance * 2) + stickyMultiplier)
				{
					if (!_drawer.Drawer.IsTracing)
					{
						_drawer.Activate();
					}

					_model.transform.position = foundHit.point + castForward;
				}
				else //too far away for tip to touch, so tool raised to where it heals at min distance,
				{
					// Only an automatic stroke ends here; an explicit Activate keeps drawing until
					// Deactivate.
					if (_drawer.Drawer.IsTracing && !IsActive)
					{
						_drawer.Deactivate();
					}

					_model.transform.localPosition = Vector3.zero;
				}

				_drawer.Drawer.SetShowDrawingIndicator(true);
				ShowCap(false);
			}
			else
			{
				_drawer.Drawer.SetShowDrawingIndicator(false);
				_model.transform.localPosition = Vector3.zero;
				if (_drawer.Drawer.IsTracing && !IsActive)
				{
					_drawer.Deactivate();
				}

				// Display a little cap to distinguish this as primarily a "2D Drawing Pointer", but only if it cannot also be used for 3D drawing. 
				ShowCap(!_drawer.Allow3D || !ContentSpaceManager.GetManager<SharedSessionStateManager>().State.ThreeDeeDrawingAllowed);
			}
		}

		/// <summary>
		/// The pen is oriented from the mouse ray and world up, then placed one tip distance back
		/// from the hit. On a locked surface it shows the cap and deactivates; with no hit it
		/// floats one unit along the ray. The drawing lock icon follows the hovered surface.
		/// </summary>
		public void UpdatePCMode(Ray ray, RaycastHit foundHit, bool found, Projection2DSurface surface)
		{
			if (!photonView.IsMine)
			{
				Debug.Log("Not my photonView");
				return;
			}

			Vector3 castForward = -(Vector3.Cross(Vector3.up, ray.direction) + Vector3.up - ray.direction).normalized;
			Quaternion orientation = Quaternion.LookRotation(Vector3.Cross(Vector3.Cross(Vector3.up, castForward), castForward), castForward);
			transform.rotation = orientation;

			var castZAxis = -castForward * _tipDistance;
			if (found)
			{
				transform.position = foundHit.point + castZAxis;

				// Handle the display of the little bubble denoting whether this is primarily a 2D drawing pointer
				if (IsSurfaceDrawable(surface))
				{
					ShowCap(false);
					_drawer.Drawer.SetShowDrawingIndicator(IsActive);
				}
				else
				{
					ShowCap(true);
					_model.transform.localPosition = Vector3.zero;
					Deactivate();
				}
			}
			else
			{
				_drawer.Drawer.SetShowDrawingIndicator(false);
				_model.transform.localPosition = Vector3.zero;
				if (_drawer.Drawer.IsTracing && !IsActive)
				{
					_drawer.Deactivate();
				}
				var direction = ray.direction.normalized;
				var mousepos = ray.origin + direction;
				transform.position = mousepos + castZAxis;
				ShowCap(true);
			}

			if (_lastHitSurface != null && _lastHitSurface != surface)
			{
				ShowDrawingLockForSurface(_lastHitSurface, false);
			}

			_lastHitSurface = surface;
			if (surface != null)
			{
				ShowDrawingLockForSurface(surface, IsSurfaceLockedForDrawing(surface));
			}
		}

		private void ShowDrawingLockForSurface(Projection2DSurface surface, bool show)
		{
			var root = GetViewerRoot(surface);
			// GetViewerRoot returns null only for a null surface, and callers here pass a non-null
			// one.
			root.UIRoot.GetComponentInChildren<ContentEditMenu>()?.SetDrawingLockIcon(show);
		}

		public void HideDrawingLock()
		{
			if (_lastHitSurface != null)
			{
				ShowDrawingLockForSurface(_lastHitSurface, false);
			}
		}

		/// <summary>
		/// IsActive marks explicit activation; the distance checks in Update only deactivate when
		/// it is false.
		/// </summary>
		public void Activate()
		{
			_drawer.Activate();
			IsActive = true;
		}

		public void Deactivate()
		{
			_drawer.Deactivate();
			IsActive = false;
		}

		/// <summary>
		/// Cap changes are broadcast only when the state actually changes.
		/// </summary>
		public void ShowCap(bool show)
		{
			if (_capShown == show)
				return;

			DoShowOrHideCap(show);

			BroadcastCapState();
		}

		private void DoShowOrHideCap(bool show)
		{
			_capShown = show;
			foreach (var cap in _modelCapObjects)
			{
				cap.SetActive(show);
			}
		}

		private void BroadcastCapState()
		{
			PhotonMessageManager.SendMessage<bool>(photonView, RpcSendCapState, RpcTarget.Others, _capShown);
		}

		[PunRPC]
		private void RpcSendCapState(bool showCap)
		{
			DoShowOrHideCap(showCap);
		}

		[PunRPC]
		private void RpcRequestCapState(int senderId)
		{
			PhotonMessageManager.SendMessage<bool>(photonView, RpcSendCapState, PhotonNetwork.LocalPlayer.Get(senderId), _capShown);
		}

		public static bool IsSurfaceDrawable(Projection2DSurface surface)
		{
			return !IsSurfaceLockedForDrawing(surface);
		}

		/// <summary>
		/// A null surface counts as unlocked, so IsSurfaceDrawable(null) returns true.
		/// </summary>
		public static bool IsSurfaceLockedForDrawing(Projection2DSurface surface)
		{
			if (surface == null)
			{
				return false;
			}

			var root = GetViewerRoot(surface);
			if (root.MediaType == ContentType.DrawingPreview)
			{
				return true;
			}

			return root.IsToggleLocked;
		}

		public static ViewerRoot GetViewerRoot(Projection2DSurface surface)
		{
            if (surface == null)
			{
				return null;
			}

			return (ViewerRoot) surface.GetComponentInParent<ContentDrawingUI>().GetRootViewer();
		}
	}
}
