/*
 * Projects a tracer onto Projection2DSurface components. For each position passed to
 * ValidatePosition, it finds the nearest surface that allows drawing within the collider
 * threshold. It snaps the point onto that surface's plane if the plane is within the distance
 * threshold, then confirms the snapped point still lies near the surface's collider. A change of
 * surface, or of the surface's DirtyFlag, starts a new extruder, and changes in contact raise
 * OnHitDrawingSurface or OnRemovedFromSurface. While not tracing, a per-frame hook on
 * UnitySystem.OnUpdate moves a sphere indicator to the snapped point; Destroy removes the hook and
 * the indicator.
 */
using System;
using UnityEngine;
using BelvoTo.UnityHook;
using BelvoTo.UnityReferences;
using BelvoTo.Utilities;

namespace BelvoTo.DrawingSystem.Implementations
{
   public class SurfaceProjectionDrawer : BaseTransformDrawBehaviour
   {
      private Projection2DSurface _surface;
      /// <summary>
      /// Snapshot of the surface's DirtyFlag taken when it was adopted; a later mismatch makes
      /// ValidatePosition start a new extruder.
      /// </summary>
      private int _surfaceDirtyFlag;
      /// <summary>
      /// Stored squared so it can be compared with sqrMagnitude without a square root, e.g. 0.1 m
      /// becomes 0.01.
      /// </summary>
      private readonly float _distanceThresholdSqr;
      private readonly float _colliderThreshold;
      private readonly bool _reparentOnStopTrace;

      protected GameObject _drawingIndicator;
      private bool _shouldShowDrawingIndicator;
      private bool _isTouchingSurface = false;

      public Action OnHitDrawingSurface;
      public Action OnRemovedFromSurface;

      protected readonly Material _indicatorMainMaterial;

      private Projection2DSurface _lastValidSurface;
      
      public SurfaceProjectionDrawer(Transform tracer, ExtrudeShape shape, float distanceThresholdInMeters, float colliderThreshold,
         Material material = null, bool reparentOnStopTrace = false, Material indicatorLineMaterial = null, Transform parentAnchor = null) : base(tracer, shape, material, true, parentAnchor)
      {
         _distanceThresholdSqr = distanceThresholdInMeters * distanceThresholdInMeters;
         _colliderThreshold = colliderThreshold;
         _reparentOnStopTrace = reparentOnStopTrace;

         // A copy, so SetDrawingIndicatorColor recolours only the indicator and not other users of
         // the passed material.
         _indicatorMainMaterial = material != null ? new Material(material) : null;
         _drawingIndicator = CreateDrawingIndicator(tracer, shape, _indicatorMainMaterial, indicatorLineMaterial);
         
         // Removed only in Destroy, so the indicator keeps updating until Destroy is called.
         UnitySystem.OnUpdate += UnitySystemOnOnUpdate;
      }
      
      /// <summary>
      /// Unlike IsPositionValid, this caches its result in _lastValidSurface, which
      /// FindNearestPlane tries first next time. When the plane is too far it returns null but
      /// keeps the cache; adjustedPosition stays zero whenever null is returned.
      /// </summary>
      protected Projection2DSurface GetNearestValidSurface(Vector3 position, out Vector3 adjustedPosition)
      {
         adjustedPosition = Vector3.zero;
         {
            _lastValidSurface = FindNearestPlane(_lastValidSurface, position, _colliderThreshold);
            // will return the nearest valid surface only if it's in a proper collider and available for selection
            if (_lastValidSurface != null)
            {
               Vector3 surfaceToPoint = _lastValidSurface.Plane.GetProjectionVector(position);
               if (surfaceToPoint.sqrMagnitude > _distanceThresholdSqr)
               {
                  return null;
               }

               adjustedPosition = position - surfaceToPoint;
            }
         }
         return _lastValidSurface;
      }

      public virtual void SetDrawingIndicatorColor(Color color)
      {
         if (_indicatorMainMaterial != null)
         {
            // Only shaders that expose a _BaseColor property respond to this.
            _indicatorMainMaterial.SetColor("_BaseColor", color);
         }
      }
      
      /// <summary>
      /// includeLockedViewers widens the search to surfaces that disallow drawing, but such a
      /// result is still rejected because IsDrawingAllowed is checked afterwards.
      /// </summary>
      protected bool IsPositionValid(Vector3 position, out Projection2DSurface surface, bool includeLockedViewers)
      {
         surface = FindNearestPlane(_surface, position, _colliderThreshold, includeLockedViewers);
         if (surface != null && surface.IsDrawingAllowed)
         {
            return true;
         }

         return false;
      }

      protected override bool ValidatePosition(Vector3 position, out Vector3 currentPosition)
      {
         currentPosition = Vector3References.Zero;
         
         if (!IsPositionValid(position, out Projection2DSurface surface, false))
         {
            OnSurfaceChanged(false);   
            return false;
         }
         
         // Moving onto a different surface closes any extruder running on the old one, then adopts
         // the new surface and records its dirty flag.
         if (_surface != surface)
         {
            if (_surface != null)
            {
               // line of code below is completely important to prevent bugs that'd arise with previous surface dirty flag being replaced as we stay ON TOP of a different surface
               StartNewExtruder(); // force a new extruder as we're on a different surface
            }
            
            _surface = surface;
            Reparent(surface);
            _surfaceDirtyFlag = _surface.DirtyFlag;
         }
         else if (_surface.DirtyFlag != _surfaceDirtyFlag)
         {
            _surfaceDirtyFlag = _surface.DirtyFlag;

            // Same surface but its DirtyFlag changed, so the extruder restarts; each Reparent call
            // registers its own one-shot OnOwnerSet handler.
            Reparent(_surface);
            StartNewExtruder(); // starts a new extruder and copies last point data from the last extruder
            Reparent(_surface);
         }


         // Subtracting the projection vector snaps the point onto the plane. With a 0.1 m
         // threshold, a point 0.05 m above passes (0.0025 < 0.01) while one 0.2 m above fails
         // (0.04).
         Vector3 surfaceToPoint = _surface.Plane.GetProjectionVector(position);
         if (surfaceToPoint.sqrMagnitude > _distanceThresholdSqr)
         {
            OnSurfaceChanged(false);
            return false;
         }

         currentPosition = position - surfaceToPoint;

         // The snapped point must still be close to the surface's collider, so a point projected
         // beyond the collider is rejected.
         if (!ValidateCollider(_surface.Collider, currentPosition, _colliderThreshold))
         {
            OnSurfaceChanged(false);

            return false;
         }
         
         OnSurfaceChanged(true);

         return true;
      }

      /// <summary>
      /// Events fire only on transitions; repeated calls with the same value raise nothing.
      /// </summary>
      private void OnSurfaceChanged(bool isTouching)
      {
         if (_isTouchingSurface == true && isTouching == false)
         {
            OnRemovedFromSurface?.Invoke();
         }
         else if (_isTouchingSurface == false && isTouching == true)
         {
            OnHitDrawingSurface?.Invoke();
         }

         _isTouchingSurface = isTouching;
      }
      
      private static bool ValidateCollider(Collider col, Vector3 position, float dist)
      {
         return (col.ClosestPoint(position) - position).sqrMagnitude < dist;
      }

      /// <summary>
      /// Returns the previous surface while the point stays within minDistance of it, which skips
      /// the scene-wide FindObjectsOfType search. This shortcut requires IsDrawingAllowed whatever
      /// includeLockedViewers says. Otherwise every Projection2DSurface is scanned and the closest
      /// within minDistance is returned, or null if none qualifies. Unity's bool conversion treats
      /// a destroyed previous surface as null.
      /// </summary>
      private static Projection2DSurface FindNearestPlane(Projection2DSurface previousSurface, Vector3 position, float minDistance, bool includeLockedViewers = false)
      {
         if (previousSurface && previousSurface.IsDrawingAllowed)
         {
            if (Vector3.Distance(previousSurface.Collider.ClosestPoint(position), position) <= minDistance)
            {
               return previousSurface;
            }
         }
         
         Projection2DSurface[] surfaces = UnityEngine.Object.FindObjectsOfType<Projection2DSurface>();
         if (surfaces.Length == 0)
         {
            return null;
         }
         
         float smallestDist = float.MaxValue;
         Projection2DSurface closest = null;

         foreach (Projection2DSurface surface in surfaces)
         {
            if (surface.IsDrawingAllowed || includeLockedViewers)
            {
               float dist = Vector3.Distance(surface.Collider.ClosestPoint(position), position);
               if (dist < smallestDist && dist <= minDistance)
               {
                  smallestDist = dist;
                  closest = surface;
               }
            }
         }

         return closest;
      }

      /// <summary>
      /// Using the surface normal as up keeps the extruded profile oriented to the surface; with no
      /// surface, identity is used.
      /// </summary>
      protected override Quaternion GetPointRotation(Vector3 currentDirection)
      {
         return _surface == null ? Quaternion.identity : Quaternion.LookRotation(currentDirection, _surface.Plane.Normal);
      }

      protected override void OnStopTracing()
      {
         if (_drawingIndicator != null)
         {
            _drawingIndicator.SetActive(false);
         }

         // A non-empty extruder is handed to the surface and replaced by a fresh one, and the
         // surface state is cleared so the next trace searches again.
         if (!_extruder.IsEmpty())
         {
            Reparent(_surface);
            StartNewExtruder();
         }

         _surfaceDirtyFlag = 0;
         _surface = null;
         _lastValidSurface = null;
      }

      /// <summary>
      /// Does nothing unless reparentOnStopTrace was set. Otherwise it registers a one-shot
      /// handler: when the surface raises OnOwnerSet, the handler unsubscribes itself and passes
      /// the transform to ReparentDrawingTo. The delegate is declared as null first so the lambda
      /// can refer to itself.
      /// </summary>
      protected virtual void Reparent(Projection2DSurface newParentSurface)
      {
         if (_reparentOnStopTrace && newParentSurface != null)
         {
            Action<Transform> onReparent = null;
            onReparent = transformOfDrawing =>
            {
               newParentSurface.OnOwnerSet -= onReparent;
               ReparentDrawingTo(transformOfDrawing);
            };

            newParentSurface.OnOwnerSet += onReparent;
         }
      }

      private void UnitySystemOnOnUpdate()
      {
         if (PauseUpdate)
         {
            return;
         }
         
         // The indicator moves only when not tracing, when it is enabled and when a tracer exists.
         if (!IsTracing && _shouldShowDrawingIndicator && _tracer != null)
         {
            Vector3 adjustedPosition;
            if (GetNearestValidSurface(_tracer.position, out adjustedPosition) != null)
            {
               _drawingIndicator.transform.position = adjustedPosition;
               _drawingIndicator.SetActive(true);
            }
            else
            {
               _drawingIndicator.SetActive(false);
            }
         }
      }

      public void SetShowDrawingIndicator(bool shouldShowIndicator)
      {
         _shouldShowDrawingIndicator = shouldShowIndicator;

         if (_shouldShowDrawingIndicator == false)
         {
            _drawingIndicator.SetActive(false);
         }
      }

      protected virtual GameObject CreateDrawingIndicator(Transform tracer, ExtrudeShape shape, Material material, Material lineMaterial = null)
      {
         var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
         sphere.name = "DrawingIndicator";
         // The built-in sphere has a diameter of 1, so this makes the indicator as wide as the
         // line.
         sphere.transform.localScale = Vector3.one * shape.Thickness;
         sphere.transform.position = tracer.position;
         sphere.transform.SetParent(tracer, true);
         sphere.GetComponent<Renderer>().material = material;
         // The collider is removed so the indicator takes no part in physics.
         GameObject.Destroy(sphere.GetComponent<Collider>());
         
         sphere.SetActive(false);

         return sphere;
      }

      protected virtual void ClearDrawingIndicator()
      {
         if (_drawingIndicator != null)
         {
            _drawingIndicator.gameObject.SetActive(true);
            GameObject.Destroy(_drawingIndicator);
            _drawingIndicator = null;
         }
      }

      /// <summary>
      /// Unsubscribes the update hook and removes the indicator; the finalizer calls it too.
      /// </summary>
      public void Destroy()
      {
         ClearDrawingIndicator();
         UnitySystem.OnUpdate -= UnitySystemOnOnUpdate;
      }

      ~SurfaceProjectionDrawer()
      {
         Destroy();
      }
   }
}
