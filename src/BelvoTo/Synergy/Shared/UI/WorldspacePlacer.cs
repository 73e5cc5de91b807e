/*
 * Computes placements for spawned content viewers and UI panels in front of the camera, using ray
 * and box casts against a layer mask to stop short of obstacles, face hit walls and rest content
 * on surfaces below. A scene instance supplies the mask and rotation snapper through a static
 * field, and the camera comes from a function registered via SetGetCameraTransformFunction;
 * without it camera-based placement logs an error and stops. Spawn callbacks fetch the viewer from
 * ContentSpaceManager, derive bounds from its first content setup, compute a pose and apply it in
 * a coroutine that first waits for Photon ownership.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Common.CVI;
using UnityEngine;
using BelvoTo.Utilities;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.XRCore.Emulators;
using BelvoTo.ContentSystem;
using Photon.Pun;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Synergy.Shared.Tools;

namespace BelvoTo.Synergy.Shared.UI
{
    public class WorldspacePlacer : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake; most static methods read its mask or snapper without a null check, so
        /// a WorldspacePlacer must have woken before placement runs.
        /// </summary>
        static WorldspacePlacer _instance;
        /// <summary>
        /// Looked up once in Awake; without one, relative placement uses a fixed height of 1.7.
        /// </summary>
        static CoreMovementController _coreMovementController;

        [SerializeField]
        LayerMask _objectPlacementRaycastLayerMask = 1;

        [SerializeField]
        MultipleOfValueSnapper _rotationValueSnapper;

        public const float SpawnDistance = 1.8f;

        /// <summary>
        /// With _distanceMultiplier, sets WideRaycast's least forward distance to half the bounds
        /// depth times 1.3 plus 0.3, keeping deep content clear of the camera.
        /// </summary>
        const float _minimumCameraDistance = 0.3f;

        const float _distanceMultiplier = 1.3f;

        static Func<Transform> _getCameraFunction;

        private void Awake()
        {
            _instance = this;
            _coreMovementController = FindObjectOfType<CoreMovementController>();
        }

        /// <summary>
        /// Sweeps the viewer's bounds box from startPosition along offset; when blocked it returns
        /// true with the offset shortened to stop before the hit, otherwise false with the offset
        /// unchanged. A null viewer returns false.
        /// </summary>
        public static bool GetOffsetAllowedPosition(IContentViewer iContentViewer, Vector3 startPosition, Quaternion startRotation, Vector3 offset, out Vector3 newOffset)
        {
            if (iContentViewer == null)
            {
                Debug.LogWarning("GetOffsetAllowedPosition : IContentViewer is null!");
                newOffset = offset;
                return false;
            }

            float distance = offset.magnitude;
            Vector3 offsetNormal = offset / distance;
            // The cast starts 0.2 behind the start and runs 0.2 further, so a surface already
            // touching the box is still found; the 0.2 is taken back off the hit distance below.
            distance += 0.2f;

            Bounds bounds = GetViewerBounds(iContentViewer);

            Vector3 centerOffset = startRotation * bounds.center;
            Vector3 halfExtents = bounds.extents;
            // Images and PDFs have zero depth, so a half-depth of at least 0.1 gives the box
            // volume.
            halfExtents.z = Mathf.Max(0.1f, halfExtents.z);

            bool wasHit = Physics.BoxCast(startPosition + centerOffset - offsetNormal * 0.2f, halfExtents, offsetNormal, out var hit, startRotation, distance, _instance._objectPlacementRaycastLayerMask.value);
            if (wasHit)
            {
                // E.g. offset 1 forward and a hit at cast distance 0.7 gives a new offset of 0.5
                // along the same direction.
                newOffset = offsetNormal * (hit.distance - 0.2f);
                return wasHit;
            }

            newOffset = offset;
            return wasHit;
        }

        /// <summary>
        /// Only the horizontal view direction counts, so the point stays at camera height whatever
        /// the pitch; looking straight up or down flattens to zero and returns the camera position.
        /// </summary>
        public static Vector3 CalculateIdealPosition(Vector3 cameraForward, Vector3 cameraPos, float spawnDistance = SpawnDistance)
        {
            cameraForward.y = 0;
            cameraForward.Normalize();
            return cameraPos + cameraForward * spawnDistance;
        }

        /// <summary>
        /// Pitch is removed to keep a pure yaw rotation; Y snapping applies only when requested and
        /// an instance exists.
        /// </summary>
        public static Quaternion CalculateIdealRotation(Vector3 cameraForward, bool snapYRotation = false)
        {
            cameraForward.y = 0;
            var rotation = Quaternion.LookRotation(cameraForward);

            if (_instance != null && snapYRotation)
            {
                rotation = _instance._rotationValueSnapper.GetHardSnappedRotation(rotation, MultipleOfValueSnapper.AxisSnap.Y);
            }

            return rotation;
        }

        /// <summary>
        /// Keeps the transform's horizontal position but sets height to the head height (1.7
        /// without a movement controller), then steps 0.05 against the transform's forward.
        /// </summary>
        public static Vector3 CalculateIdealPositionRelativeToTransform(Transform relativeTransform)
        {
            var newPosition = relativeTransform.position;

            if (_coreMovementController != null)
            {
                newPosition.y = _coreMovementController.HeadTransform.position.y;
            } else
            {
                newPosition.y = 1.7f;
            }

            newPosition -= relativeTransform.forward * .05f;
            return newPosition;
        }

        public static void SetGetCameraTransformFunction(Func<Transform> getCameraFunction)
        {
            _getCameraFunction = getCameraFunction;
        }

        public static void HandlePlacementOnSpawnSuccess(string viewerId) //Callback to whenever spawn was successful
        {
            ContentSpaceManager.Instance.GetContentViewerObject(viewerId, OnSpawnedObjectReady);
        }

        /// <summary>
        /// Places one viewer of a pair. Horizontal: the viewer is cast from the camera along its
        /// own right (left for the second viewer) by distance, then cast again from there along the
        /// camera's forward by 1. Vertical: it is placed 1 ahead of the camera, then moved up (down
        /// for the second) by distance.
        /// </summary>
        public static void HandleMeasurementPlacementOnSpawnSuccess(string viewerId, bool horizontal, bool firstViewer, float distance)
        {
            ContentSpaceManager.Instance.GetContentViewerObject(viewerId, (spawnedObject) =>
            {
                if (spawnedObject == null)
                {
                    return;
                }

                var root = spawnedObject.GetComponent<ViewerRoot>();

                var bounds = GetViewerBounds(root);

                if (!GetCamera(out var cameraTransform))
                {
                    return;
                }

                if (horizontal)
                {
                    // The direction is read from the viewer's orientation when delivered, before
                    // this placement rotates it.
                    var dir = firstViewer ? spawnedObject.transform.right : -spawnedObject.transform.right;

                    SetValidObjectWorldspacePosition(spawnedObject, dir, cameraTransform.position, _instance._objectPlacementRaycastLayerMask, bounds, distance, true, onPositionSet: () =>
                    {
                        SetValidObjectWorldspacePosition(spawnedObject,
                        cameraTransform.forward, spawnedObject.transform.position,
                        _instance._objectPlacementRaycastLayerMask,
                        bounds, 1f, true);
                    });
                } else
                {
                    var dir = firstViewer ? spawnedObject.transform.up : -spawnedObject.transform.up;

                    SetValidObjectWorldspacePosition(spawnedObject, cameraTransform.forward,
                        cameraTransform.position,
                        _instance._objectPlacementRaycastLayerMask,
                        bounds, 1f, true, onPositionSet: () =>
                        {
                            // Applied in the completion callback, after the coroutine has set the
                            // pose, so the shift is not overwritten.
                            spawnedObject.transform.position += dir * distance;
                        });
                }
            });
        }

        public static void HandlePlacementRelativeToContent(string viewerId, Transform uiTransform) //Callback to handle spawning of content viewer in close proximity of the ui
        {
            ContentSpaceManager.Instance.GetContentViewerObject(viewerId, (go) =>
            {
                OnSpawnedObjectReadyWithRelativeTransform(go, uiTransform);
            });
        }

        /// <summary>
        /// Uses only the first content setup, which must exist. Model bounds come from file
        /// metadata, moved so the centre is at x and z zero with the bottom at y zero, or default
        /// to a unit cube resting on y zero; other content gets a flat 1 by 1 rectangle at the
        /// origin. A null viewer yields default bounds.
        /// </summary>
        public static Bounds GetViewerBounds(IContentViewer iContentViewer)
        {
            if (iContentViewer == null)
            {
                Debug.LogWarning("GetViewerBounds : IContentViewer is null!");
                return default;
            }

            ContentSetup currentContent = iContentViewer.GetContentSetups()[0];

            Debug.Log($"Trying to place content of type {currentContent.ContentType}");

            Bounds resultBounds;

            if (currentContent.ContentType == ContentType.Model)
            {
                var metaData = currentContent.File.MetaData;
                if (metaData != null && metaData.ModelMetaData != null && metaData.ModelMetaData.Bounds.HasValue)
                {
                    resultBounds = metaData.ModelMetaData.Bounds.Value;
                    Debug.Log("Placing with bounds " + resultBounds.ToString());
                    var temp = resultBounds.extents;
                    resultBounds.center = new Vector3(0, temp.y, 0);
                }
                else
                {
                    resultBounds = new Bounds(new Vector3(0, .5f, 0), Vector3.one);
                }
            }
            else // PDF and IMAGE
            {
                resultBounds = new Bounds(Vector3.zero, Vector2.one);
            }

            if (currentContent.ContentType == ContentType.Model)
            {
                var temp = resultBounds.min;
                // For models, adds a flat strip about 0.078 tall just below the
                // content, which widens the bounds downward.
                var loadingBarBounds = new Bounds(new Vector3(0, temp.y - 0.039049987f, 0), new Vector3(0, 0.07809997f, 0));
                resultBounds.Encapsulate(loadingBarBounds);
            }


            Debug.Log("Got Bounds " + resultBounds.ToString());
            return resultBounds;
        }

        static void OnSpawnedObjectReady(GameObject gameObject)
        {
            if(gameObject == null)
            {
                Debug.LogWarning("OnSpawnedObjectReady: GameObject is null!");
                return;
            }

            var viewerRoot = gameObject.GetComponent<ViewerRoot>();

            OnSpawnedObjectReady(viewerRoot);
        }

        /// <summary>
        /// Places the viewer SpawnDistance ahead of the camera with Y rotation snapping.
        /// </summary>
        static void OnSpawnedObjectReady(ViewerRoot viewerRoot)
        {
            if (viewerRoot == null)
            {
                Debug.LogWarning($"OnSpawnedObjectReady : ViewerRoot is null!");
                return;
            }

            var bounds = GetViewerBounds(viewerRoot);

            SetValidObjectWorldspacePosition(viewerRoot.gameObject, _instance._objectPlacementRaycastLayerMask, bounds);
        }

        static void OnSpawnedObjectReadyWithRelativeTransform(GameObject gameObject, Transform uiTransform)
        {
            if (gameObject == null)
            {
                Debug.LogWarning("OnSpawnedObjectReady: GameObject is null!");
                return;
            }

            var viewerRoot = gameObject.GetComponent<ViewerRoot>();

            OnSpawnedObjectReadyWithRelativeTransform(viewerRoot, uiTransform);
        }

        /// <summary>
        /// Still requires the camera function, although the pose comes from the UI transform alone.
        /// </summary>
        static void OnSpawnedObjectReadyWithRelativeTransform(ViewerRoot viewerRoot, Transform uiTransform)
        {
            if (viewerRoot == null)
            {
                Debug.LogWarning($"OnSpawnedObjectReady : ViewerRoot is null!");
                return;
            }

            var bounds = GetViewerBounds(viewerRoot);

            SetValidObjectWorldspacePosition(viewerRoot.gameObject, _instance._objectPlacementRaycastLayerMask, bounds, uiTransform);
        }

        /// <summary>
        /// Places a UI object on the horizontal view direction. Its size comes from a
        /// GameObjectBounds component, else its RectTransform rect as a flat box; objects with
        /// neither are treated as a point, placed at the first hit of a single ray or at the full
        /// distance. Sized objects are pushed sideways off a nearby wall, shifted vertically by the
        /// pivot and box-cast forward to stop at the first obstacle.
        /// </summary>
        public static void SetValidUIWorldspacePosition(GameObject gameObject, LayerMask raycastLayerMask, bool useDegreesYRotationSpawnStep = false, float distance = SpawnDistance, float boundsVerticalPivot = 0.5f)
        {
            if(!GetCamera(out var cameraTransform))
            {
                return;
            }

            var forward = cameraTransform.forward;
            forward.y = 0;
            forward.Normalize();

            Bounds bounds = default;
            RaycastHit hit = default;

            var pos = cameraTransform.position;

            var sizeCollider = gameObject.GetComponent<GameObjectBounds>();
            if (sizeCollider != null)
            {
                bounds = sizeCollider.bounds;
            }
            else
            {
                if (gameObject.transform is RectTransform rectTransform)
                {
                    var rect = rectTransform.rect;
                    bounds = new Bounds(new Vector3(rect.center.x, rect.center.y, 0), new Vector3(rect.width, rect.height, 0f));
                }
                else
                {
                    if (Physics.Raycast(pos, forward, out hit, distance, raycastLayerMask))
                    {
                        distance = hit.distance;
                    }

                    CoroutineRunner.StartCoroutine(SetPositionWhenReady(gameObject, pos + forward * distance, CalculateIdealRotation(forward, useDegreesYRotationSpawnStep)));
                    return;
                }
            }

            var right = Vector3.Cross(Vector3.up, forward);

            // Vertical pivot 0.5 leaves the height; for a height of 0.4, pivot 0 raises the
            // position by 0.2 and pivot 1 lowers it by 0.2.
            pos -= Vector3.up * (Mathf.Lerp(bounds.min.y, bounds.max.y, boundsVerticalPivot) - bounds.center.y);
            // Side rays start half a depth ahead of the camera, not at the placement distance, and
            // reach the bounds' extent on that side plus 0.05.
            var raycastStart = pos + forward * bounds.extents.z;
            var maxRightDistance = bounds.max.x + .05f;
            var maxLeftDistance = Mathf.Abs(bounds.min.x) + .05f;

            if (Physics.Raycast(raycastStart, right, out hit, maxRightDistance, raycastLayerMask))
            {
                // E.g. max.x 0.5 gives reach 0.55; a right hit at 0.3 moves the position 0.25
                // left. The left ray is tried only when the right is clear, and moves the position
                // right by its overlap.
                pos += right * (hit.distance - maxRightDistance);
            }
            else if (Physics.Raycast(raycastStart, -right, out hit, maxLeftDistance, raycastLayerMask))
            {
                pos += right * (maxLeftDistance - hit.distance);
            }

            // The box is oriented with the full camera rotation, pitch included, while sweeping
            // along the flattened forward; a hit sets distance to the hit point's depth along
            // forward from pos.
            if (Physics.BoxCast(pos + cameraTransform.TransformDirection(bounds.center), bounds.extents, forward, out hit, cameraTransform.rotation, distance, raycastLayerMask))
            {
                var plane = new Plane(forward, pos);
                distance = plane.GetDistanceToPoint(hit.point);
            }

            CoroutineRunner.StartCoroutine(SetPositionWhenReady(gameObject, pos + forward * distance, CalculateIdealRotation(forward, useDegreesYRotationSpawnStep)));
        }

        /// <summary>
        /// Picks which object axes count as forward and sideways for placing a copy, from the dot
        /// between the object's horizontal forward and the horizontal camera-to-object direction. A
        /// null transform returns world forward and right; without a camera function the object's
        /// own axes are returned.
        /// </summary>
        public static void GetDuplicateSpawnDirections(Transform objectTransform, out Vector3 forwardDirection, out Vector3 sideDirection)
        {
            if (objectTransform == null)
            {
                forwardDirection = Vector3.forward;
                sideDirection = Vector3.right;
                return;
            }

            if(!GetCamera(out var cameraTransform))
            {
                forwardDirection = objectTransform.forward;
                sideDirection = objectTransform.right;
                return;
            }

            var diff = objectTransform.position - cameraTransform.position;

            var viewDirection = new Vector2(diff.x, diff.z);
            viewDirection.Normalize();

            var objectForward = objectTransform.forward;
            var thisObjectForward = new Vector2(objectForward.x, objectForward.z);
            thisObjectForward.Normalize();

            var dot = Vector2.Dot(thisObjectForward, viewDirection);

            // E.g. camera straight behind an object facing away gives dot 1 and keeps its axes;
            // camera in front gives dot -1 and negates both. Between about 53 and 127 degrees the
            // object's right or left becomes forward instead.
            if(dot > 0.6f)
            {
                forwardDirection = objectForward;
                sideDirection = objectTransform.right;
            } else if(dot < -0.6f)
            {
                forwardDirection = -objectForward;
                sideDirection = -objectTransform.right;
            } else
            {
                // (x, z) becomes (z, -x), the object's horizontal right; a positive dot means the
                // view runs along it, and forward becomes the object's left.
                var rotated = new Vector2(thisObjectForward.y, -thisObjectForward.x);
                dot = Vector2.Dot(rotated, viewDirection);
                if (dot > 0)
                {
                    forwardDirection = -objectTransform.right;
                    sideDirection = -objectForward;
                } else
                {
                    forwardDirection = objectTransform.right;
                    sideDirection = objectForward;
                }
            }
        }

        public static void SetValidObjectWorldspacePosition(GameObject spawnedObject, LayerMask raycastLayerMask, Bounds bounds)
        {
            if(!GetCamera(out var cameraTransform))
            {
                return;
            }

            SetValidObjectWorldspacePosition(spawnedObject, cameraTransform.forward, cameraTransform.position, raycastLayerMask, bounds, SpawnDistance, true);
        }

        public static void SetValidObjectWorldspacePosition(GameObject spawnedObject, LayerMask raycastLayerMask, Bounds bounds, Transform relativeTransform)
        {
            if (!GetCamera(out var cameraTransform))
            {
                return;
            }

            SetValidObjectWorldPositionRelativeToTransform(spawnedObject, cameraTransform.forward, cameraTransform.position, raycastLayerMask, bounds, relativeTransform, SpawnDistance, true);
        }

        /// <summary>
        /// Takes rotation from relativeTransform and position from
        /// CalculateIdealPositionRelativeToTransform, without any cast.
        /// </summary>
        static void SetValidObjectWorldPositionRelativeToTransform(GameObject spawnedObject, Vector3 forward, Vector3 cameraPos, LayerMask raycastLayerMask, Bounds bounds, Transform relativeTransform, float spawnDistance = SpawnDistance, bool useDegreesYRotationSpawnStep = false)
        {
            var idealRotation = relativeTransform.rotation;
            var idealPosition = CalculateIdealPositionRelativeToTransform(relativeTransform);
            CoroutineRunner.StartCoroutine(SetPositionWhenReady(spawnedObject, idealPosition, idealRotation));
        }

        /// <summary>
        /// WideRaycast finds the distance along the flattened forward; on a hit the object faces
        /// into the surface and is lifted 0.05 off it along the normal; MatchHeightWithViewHeight
        /// then sets its height before the coroutine applies the pose and runs onPositionSet.
        /// </summary>
        static void SetValidObjectWorldspacePosition(GameObject spawnedObject, Vector3 forward, Vector3 cameraPos, LayerMask raycastLayerMask, Bounds bounds, float spawnDistance = SpawnDistance, bool useDegreesYRotationSpawnStep = false, Action onPositionSet = null)
        {
            forward.y = 0;
            Quaternion objectRotation = CalculateIdealRotation(forward, useDegreesYRotationSpawnStep);
            Vector3 idealPosition = WideRaycast(spawnedObject.transform, out var hit, out var didHit, forward, objectRotation * Vector3.forward, cameraPos, bounds, raycastLayerMask, spawnDistance);
            if (didHit)
            {
                var viewer = spawnedObject.GetComponent<ViewerRoot>();
                var otherViewer = hit.transform?.gameObject?.GetComponent<ViewerRoot>();
                // A loading bar that would land on another loading bar is left in place and only
                // the callback runs.
                if (viewer != null && otherViewer != null && viewer.GetContentType() == ContentType.LoadingBar && otherViewer.GetContentType() == ContentType.LoadingBar)
                {
                    onPositionSet?.Invoke();
                    return;
                }

                // Facing the reversed normal points the object's forward into the surface, so it
                // lies flat against a wall.
                objectRotation = CalculateIdealRotation(-hit.normal, useDegreesYRotationSpawnStep);
                idealPosition += hit.normal * 0.05f;
            }

            idealPosition = MatchHeightWithViewHeight(spawnedObject.transform, idealPosition, objectRotation, bounds, cameraPos.y, raycastLayerMask);

            CoroutineRunner.StartCoroutine(SetPositionWhenReady(spawnedObject, idealPosition, objectRotation, onPositionSet));
        }

        /// <summary>
        /// When another client owns the PhotonView, ownership is requested and the move waits,
        /// checking each frame, until this client owns it, since Photon synchronizes a view's state
        /// from its owner. Rotation is set before position, and onPositionSet runs only after both.
        /// </summary>
        static IEnumerator SetPositionWhenReady(GameObject spawnedObject, Vector3 position, Quaternion rotation, Action onPositionSet = null)
        {
            var view = spawnedObject.GetComponent<PhotonView>();
            if (view != null && !view.IsMine)
            {
                PhotonMessageManager.RequestOwnershipSafe(view);
                while (!view.IsMine)
                {
                    yield return null;
                }
            }

            spawnedObject.transform.rotation = rotation;
            spawnedObject.transform.position = position;

            onPositionSet?.Invoke();
        }

        /// <summary>
        /// Casts one ray from the camera position and four from the corners of the bounds' x-y
        /// rectangle, turned to the object's yaw, all along forward, and keeps the shortest
        /// clearance to any hit outside the object. Returns camera position plus forward times that
        /// distance, less the rotated bounds centre when something was hit.
        /// </summary>
        static Vector3 WideRaycast(Transform spawnedObject, out RaycastHit hit, out bool didHit, Vector3 forward, Vector3 objectForward, Vector3 camPos, Bounds bounds, LayerMask raycastLayerMask, float forwardDistance)
        {
            hit = default;
            didHit = false;
            forward.Normalize();

            objectForward.y = 0;

            objectForward.Normalize();

            var objectRotation = Quaternion.LookRotation(objectForward, Vector3.up);

            var sizeExtents = bounds.extents.z;
            var sizeMin = bounds.min;
            var sizeMax = bounds.max;

            // E.g. half depth 1 forces a distance of at least 1.3 plus 0.3, i.e. 1.6.
            forwardDistance = Mathf.Max(forwardDistance, sizeExtents * _distanceMultiplier + _minimumCameraDistance);

            var offsets = new[]
            {
                new Vector3(0, 0, 0),
                new Vector3(sizeMin.x, sizeMax.y, 0),
                new Vector3(sizeMax.x, sizeMax.y, 0),
                new Vector3(sizeMin.x, sizeMin.y, 0),
                new Vector3(sizeMax.x, sizeMin.y, 0)
            };

            foreach (var offset in offsets)
            {
                var rotatedOffset = objectRotation * offset;
                var origin = camPos + rotatedOffset;

                var ray = new Ray(origin, forward);
                // Rays reach half a depth past the target and each hit loses that half depth, so
                // the distance kept leaves the bounds centre half a depth short of the surface.
                var distance = forwardDistance + sizeExtents;
                var hits = Physics.RaycastAll(ray, distance, raycastLayerMask);
                if (hits != null)
                {
                    foreach (var t in hits)
                    {
                        // IsChildOf is also true for the object itself, so its own colliders are
                        // skipped.
                        if (t.transform.IsChildOf(spawnedObject))
                        {
                            continue;
                        }

                        var tempForward = Vector3.Distance(origin, t.point) - sizeExtents;

                        if (tempForward < forwardDistance)
                        {
                            hit = t;
                            didHit = true;
                            var normal = t.normal;
                            var p = t.point;
                            // For near-vertical walls facing the ray, depth is recomputed as where
                            // the line from the camera position meets the wall plane, so corner
                            // rays hitting at an angle measure the same depth as the centre ray.
                            if (Mathf.Abs(normal.y) < .1f && Vector3.Dot(-normal, forward) > .2f)
                            {
                                tempForward = Vector3.Dot(p - camPos, normal) / Vector3.Dot(forward, normal) - sizeExtents;
                                if (tempForward >= forwardDistance)
                                {
                                    continue;
                                }
                            }

                            forwardDistance = tempForward;
                        }
                    }
                }
            }

            // On a hit the rotated centre is subtracted so the bounds centre, not the pivot, ends
            // on the ray at the found distance.
            var pos = objectRotation * bounds.center;
            if (!didHit)
            {
                pos = Vector3.zero;
            }

            return camPos - pos + forward * forwardDistance;
        }

        /// <summary>
        /// Sets the height so the bounds' bottom rests on the highest surface under the four
        /// footprint corners, or, when none is found within reach, so the bounds centre is at
        /// centerHeight. Rays go down from the corners at the pivot height, as far as the drop to
        /// eye level or the depth below the pivot, whichever is larger.
        /// </summary>
        static Vector3 MatchHeightWithViewHeight(Transform spawnedObject, Vector3 position, Quaternion rotation, Bounds bounds, float centerHeight, LayerMask raycastLayerMask)
        {
            var sizeMin = bounds.min;
            var sizeMax = bounds.max;

            var localCenterOffsetY = position.y + bounds.center.y;
            var distanceFromCenter = localCenterOffsetY - centerHeight;

            var maxForward = Mathf.Max(distanceFromCenter, - bounds.min.y);

            var defaultPos = position;

            Vector3[] offsets =
            {
                new Vector3(sizeMin.x, 0, sizeMax.z),
                new Vector3(sizeMax.x, 0, sizeMax.z),
                new Vector3(sizeMin.x, 0, sizeMin.z),
                new Vector3(sizeMax.x, 0, sizeMin.z)
            };

            // float.MinValue marks no hit; being negative it selects the eye-level branch below,
            // as does a hit at distance zero.
            float yOffset = float.MinValue;

            foreach (var offset in offsets)
            {
                var rotatedOffset = rotation * offset;
                var origin = defaultPos + rotatedOffset;

                var ray = new Ray(origin, Vector3.down);
                var hits = Physics.RaycastAll(ray, maxForward, raycastLayerMask);
                if (hits != null)
                {
                    foreach (var t in hits)
                    {
                        if (t.transform.IsChildOf(spawnedObject))
                        {
                            continue;
                        }

                        var distance = Vector3.Distance(origin, t.point);

                        if (yOffset == float.MinValue || distance < yOffset)
                        {
                            yOffset = distance;
                        }

                    }
                }
            }

            // E.g. eye 1.6, pivot 1.6, centre y 0.5, min y 0: rays reach 0.5. A table 0.4 below
            // gives y 1.2 with the bottom on it; no hit gives 1.1, putting the centre at 1.6.
            position.y -= yOffset > 0 ? yOffset + bounds.min.y : distanceFromCenter;
            return position;
        }

        static bool GetCamera(out Transform cameraTransform)
        {
            if(_getCameraFunction == null)
            {
                Debug.LogError("WorldSpaceUIPlacer expects you to call SetGetCameraFunction() before you can call SetValidWorldSpacePosition with a spawnedObject as argument");
                cameraTransform = null;
                return false;
            }

            cameraTransform = _getCameraFunction.Invoke();
            return true;
        }
    }
}
