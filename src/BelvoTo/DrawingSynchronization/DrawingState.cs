/*
 * Keeps the list of drawing items for one content surface with a revision counter, serializes both
 * together, and rebuilds the drawings on a viewer when state is loaded. Awake can run more than
 * once without harm, and is also called directly from IsNested, CreateDrawingsOnViewer and
 * UpdateDrawingBounds, so the viewer and root wiring exists before Unity would call it. The
 * revision goes up on each added item and on each OnChanged of a tracked item. Mesh bounds are
 * rewritten so each drawing mesh sits on its own depth layer in front of the surface's box
 * collider. Clear and delete requests go out as Photon RPCs to every client, and only the master
 * client tears down the viewer on a clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Synergy;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSystem;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Utilities;

namespace BelvoTo.DrawingSynchronization
{
    public class DrawingState : MonoBehaviourPun
    {
        /// <summary>
        /// List order must match the child order under the DrawingObject, because RpcDeleteDrawing
        /// uses one index for both, and GetCurrent treats the last entry as the newest.
        /// </summary>
        private readonly List<DrawingItem> _drawings = new List<DrawingItem>();

        /// <summary>
        /// Set in Awake from this object or a parent; while null, RpcClearDrawings does nothing.
        /// </summary>
        private IContentViewer _iViewer;

        /// <summary>
        /// Revision of this drawing state
        /// </summary>
        public long Revision;

        /// <summary>
        /// Initial distance from the content center to the closest z-layer
        /// </summary>
        private const float _layerStartDistance = 0.01f;

        /// <summary>
        /// Distance between each z-layer in this drawing
        /// </summary>
        private const float _layerSpacing = 0.0001f;

        /// <summary>
        /// Used for color modification where meshes are created.
        /// </summary>
        public DisplayColorModifier displayColorModifier;

        public DrawingSurfaceReference DrawingSurfaceReferences { get; private set; }
        private bool _isNested;
        /// <summary>
        /// Calls Awake first so the value is correct even when read before Unity has run Awake;
        /// true when a ViewerRoot was found.
        /// </summary>
        public bool IsNested
        {
            get
            {
                Awake();
                return _isNested;
            }
        }

        private ViewerRoot _root;

        private event Action _onInitialized;
        /// <summary>
        /// A handler added after initialization runs at once and also stays subscribed, so it runs
        /// again if the event is raised later.
        /// </summary>
        public event Action OnInitialized
        {
            add
            {
                if (_init && value != null)
                {
                    value();
                }
                _onInitialized += value;
            }
            remove => _onInitialized -= value;
        }
        /// <summary>
        /// Set to true only inside the viewer spawn callback registered by CreatedNetworkDrawings.
        /// </summary>
        private bool _init;

        private bool _didAwake;

        private Transform _drawingParent;

        private void Awake()
        {
            // Guard needed because Awake is also called by hand from several members.
            if (_didAwake)
            {
                return;
            }

            
            _didAwake = true;

            // Clearing the flag means Update only refreshes anchors for movement that happens
            // after this point.
            transform.hasChanged = false;

            DrawingSurfaceReferences = GetComponent<DrawingSurfaceReference>();
            // Requires a DrawingSurfaceReference with a non-null surface on the same object.
            DrawingSurfaceReferences.surface.OnOwnerSet += OnDrawingOwnerSet;

            if (_iViewer == null)
            {
                // Prefers a viewer on this object and falls back to the nearest one in the
                // parents.
                _iViewer = GetComponent<IContentViewer>() ??
                          (_iViewer = GetComponentInParent<IContentViewer>());

                // The root is the viewer itself when it is a ViewerRoot, otherwise the nearest
                // ViewerRoot above; finding none leaves the state not nested.
                _root = _iViewer as ViewerRoot;
                if (_root == null)
                {
                    _root = GetComponentInParent<ViewerRoot>();
                }
                _isNested = _root != null;
                if (_isNested)
                {
                    // These subscriptions are removed in OnDestroy.
                    _root.OnContentShow += OnContentShown;
                    _root.OnClearDrawingsClicked += ClearDrawings;
                    Debug.Log($"Added callbacks on DrawingState {GetInstanceID()}");
                }
            }
            
        }

        /// <summary>
        /// One-shot handler: it unsubscribes itself, so only the first owner reported is kept.
        /// </summary>
        private void OnDrawingOwnerSet(Transform obj)
        {
            _drawingParent = obj;
            DrawingSurfaceReferences.surface.OnOwnerSet -= OnDrawingOwnerSet;
        }

        private void OnDestroy()
        {

            // While the app quits, unsubscribing from the root is skipped.
            if (global::Synergy.SynergyAppState.PlatformState.IsQuitting)
            {
                return;
            }
            if (_root != null)
            {
                Debug.Log($"Clearing callbacks on DrawingState {GetInstanceID()}");
                _root.OnContentShow -= OnContentShown;
                _root.OnClearDrawingsClicked -= ClearDrawings;
            }
            else
            {
                 Debug.Log($"No callbacks to clear on DrawingState {GetInstanceID()}");
            }
        }

        /// <summary>
        /// The flag is the visibility; inactive children are included so hidden drawings can be
        /// shown again.
        /// </summary>
        private void OnContentShown(bool obj)
        {
            foreach (DrawingObject drawingObject in GetComponentsInChildren<DrawingObject>(true))
            {
                drawingObject.gameObject.SetActive(obj);
            }

            if (DrawingSurfaceReferences != null && DrawingSurfaceReferences.surface != null)
            {
                DrawingSurfaceReferences.surface.gameObject.SetActive(obj);
            }
        }


        public byte[] GetStateAsBytes()
        {
            return SavedDrawingState.Serialize(_drawings, Revision);
        }

        /// <summary>
        /// Replaces the whole list and revision with the loaded state before recreating the
        /// drawings.
        /// </summary>
        internal void SetState(SavedDrawingState state)
        {
            _drawings.Clear();
            _drawings.AddRange(state.GetState());
            Revision = state.Revision;
            CreatedNetworkDrawings();
        }


        /// <summary>
        /// With an empty list no callback is registered, so _init stays false and OnInitialized
        /// never fires. Every item is placed under the viewer named by the first item's
        /// SimpleRootViewerId.
        /// </summary>
        private void CreatedNetworkDrawings()
        {
            if (_drawings.Count == 0)
            {
                return;
            }
        
            ContentSpaceManager.Instance.RegisterForViewerSpawnCallback(_drawings[0].SimpleRootViewerId,
                tuple =>
                {
                    CreateDrawingsOnViewer(_drawings, tuple.Item1.transform);
                    _init = true;
                    _onInitialized?.Invoke();

                });
        }

       

        /// <summary>
        /// Each item gets a material from DrawingCollection, with its color passed through
        /// displayColorModifier when one is set. Afterwards bounds are recomputed from offset 0 for
        /// all meshes under the parent of the last created root.
        /// </summary>
        private void CreateDrawingsOnViewer(List<DrawingItem> drawingItems, Transform simpleRootViewerTransform)
        {
            Awake();
            GameObject drawingObjectRoot = null;
            foreach (DrawingItem drawingItem in drawingItems)
            {
                Material mat = DrawingCollection.GetMaterial(_iViewer.DrawingMaterial, IsNested);
                mat.SetColor(DrawingCollection.BASE_COLOR_PROPERTY,
                    displayColorModifier != null
                        ? displayColorModifier.GetColor(drawingItem.DrawingColor)
                        : drawingItem.DrawingColor);
                drawingObjectRoot = DrawingCollection.CreateDrawingOnViewer(drawingItem, simpleRootViewerTransform, mat);

                // Any later change to an item bumps Revision, so a new snapshot can be told apart
                // from the old one.
                drawingItem.OnChanged += () =>
                {
                    Revision++;
                };
            }

            if (drawingObjectRoot != null)
            {
                UpdateDrawingBounds(drawingObjectRoot.transform.parent, 0);
            }
        }

        /// <summary>
        /// The container's sibling index is used as the offset, so its meshes continue the layer
        /// numbering from where it sits among its siblings.
        /// </summary>
        internal void UpdateLatestMeshBounds(Transform container)
        {
            UpdateDrawingBounds(container, container.GetSiblingIndex());
        }


        /// <summary>
        /// When this transform has moved, the line collider anchors of every drawing whose root
        /// exists are refreshed once and the flag is cleared.
        /// </summary>
        private void Update()
        {
            if (transform.hasChanged)
            {
                transform.hasChanged = false;
                
                foreach (DrawingItem drawingItem in _drawings)
                {
                    GameObject drawingObjectRoot = drawingItem.DrawingObjectRoot;
                    if (drawingObjectRoot == null)
                    {
                        continue;
                    }
                    
                    LineColliderAnchor.UpdateAnchors(drawingObjectRoot);
                }
            }
        }

        /// <summary>
        /// Null input is ignored. The item's DrawingObjectRoot must already be set, because its
        /// meshes get their layers at once, starting at the new item's index.
        /// </summary>
        public void AddDrawingItem(DrawingItem drawing)
        {
            if (drawing==null)
            {
                return;
            }
            drawing.OnChanged += () =>
            {
                Revision++;
            };
            _drawings.Add(drawing);
            Revision++;
            
            UpdateDrawingBounds(drawing.DrawingObjectRoot.transform, _drawings.Count - 1);
            Debug.Log($"Added drawing rev {Revision}");

        }

        /// <summary>
        /// Layer distance is _layerStartDistance + (i + offset) * _layerSpacing along the surface
        /// forward from the collider center; for offset 2 and the second mesh (i = 1) that is 0.01
        /// + 3 * 0.0001 = 0.0103. Returns early without a root, without any DrawingObject under the
        /// root, or without a surface transform or BoxCollider.
        /// </summary>
        private void UpdateDrawingBounds(Transform rootOfDrawingsToUpdate, int offsetNumber)
        {
            if (_root == null)
            {
                return;
            }
            Awake();

            if (_root.GetComponentInChildren<DrawingObject>(true) == null)
            {
                return;
            }

            Transform surfaceOrLayoutRoot = DrawingSurfaceReferences.surface.transform;
            if (surfaceOrLayoutRoot == null)
            {
                return;
            }
            BoxCollider boxCollider = surfaceOrLayoutRoot.GetComponent<BoxCollider>();
            if (boxCollider == null)
            {
                return;
            }

            // Length of the collider's world-space size vector, used as the edge of a cube of
            // bounds so every mesh's bounds span the whole surface whatever its stroke shape.
            float maxDimension = surfaceOrLayoutRoot.TransformVector(boxCollider.size).magnitude;
            Vector3 startPosition = surfaceOrLayoutRoot.TransformPoint(boxCollider.center);
            Vector3 forward = surfaceOrLayoutRoot.forward;

            MeshFilter[] meshFilters = rootOfDrawingsToUpdate.GetComponentsInChildren<MeshFilter>();
            for (int i = 0; i < meshFilters.Length; i++)
            {
                MeshFilter meshFilter = meshFilters[i];
                Mesh mesh = meshFilter.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }

                Transform meshFilterTransform = meshFilter.transform;
                int depthNumber = i + offsetNumber;
                // Center and size are turned into each mesh's own local space, because Mesh.bounds
                // is given in local coordinates.
                Vector3 center = meshFilterTransform.InverseTransformPoint(startPosition + forward * (_layerStartDistance + depthNumber * _layerSpacing));
                Vector3 boundsSize = meshFilterTransform.InverseTransformVector(Vector3.one * maxDimension);

                mesh.bounds = new Bounds(center, boundsSize);
            }
        }

        /// <summary>
        /// Returns the newest item, or null when there are none.
        /// </summary>
        public DrawingItem GetCurrent()
        {
            if (_drawings == null || _drawings.Count == 0)
            {
                return null;
            }
            return _drawings[_drawings.Count-1];
        }


        public void ClearDrawings()
        {
            Debug.Log($"ClearDrawings on DrawingState {gameObject.name} instance {GetInstanceID()}");
            // Sent to all clients, the sender included, so each one runs RpcClearDrawings.
            PhotonMessageManager.SendMessage(photonView, RpcClearDrawings, RpcTarget.All);
        }


        [PunRPC]
        public void RpcClearDrawings()
        {
            // Only the master client with a known viewer acts. It removes the first drawing and
            // then destroys the whole viewer.
            if (PhotonNetwork.IsMasterClient && _iViewer != null)
            {

                DrawingObject drawingObject = GetComponentInChildren<DrawingObject>();
                 if (drawingObject == null)
                 {
                     Debug.LogError($"Trying to delete drawing from object without drawings {name} {GetInstanceID()}");
                     return;
                 }
                 
                 Transform objectParent = drawingObject.transform;
                if (objectParent != null)
                {
                    Debug.Log($"ObjectParent {objectParent.name} {GetInstanceID()}");
                    Transform objectToDelete = objectParent.GetChild(0);
                    Debug.Log($"Tries to delete {objectToDelete.name} {GetInstanceID()}");
                    
                    // Detaching first takes the object out of the hierarchy at once, since Destroy
                    // only takes effect at the end of the frame.
                    objectToDelete.SetParent(null);
                    DestroyDrawingAndMesh(objectToDelete, 0);
                }
                   
                _iViewer.DestroyViewer(false);
            }
        }

        /// <summary>
        /// Delete a drawing mesh from drawing
        /// </summary>
        /// <param name="index">Index of drawing to be deleted</param>
        internal void DeleteDrawing(int index)
        {
            Debug.Log($"Trying to delete {index} drawing of {name} {GetInstanceID()} with {_drawings.Count} drawings ");
            // Checked locally before anything is sent; removing the only drawing becomes a full
            // clear instead.
            if (index <0 || index >= _drawings.Count)
            {
                Debug.LogError($"Attempt to delete drawing {index} from {_drawings.Count} drawings");
                return;
            }
            

            if (_drawings.Count == 1) //if it's the last drawing, delete the whole thing
            {
                PhotonMessageManager.SendMessage(photonView, RpcClearDrawings, RpcTarget.All);
                return;
            }
            PhotonMessageManager.SendMessage<int>(photonView, RpcDeleteDrawing, RpcTarget.All, index);
        }

        [PunRPC]
        public void RpcDeleteDrawing(int index)
        {

            DrawingObject drawingObject = GetComponentInChildren<DrawingObject>();
            if (drawingObject == null)
            {
                Debug.LogError($"Trying to delete drawing {index} from object without drawings {name} {GetInstanceID()}");
                return;
            }

            Transform objectParent = drawingObject.transform;
            if (objectParent != null)
            {
                Debug.Log($"ObjectParent {objectParent.name} {GetInstanceID()}");

                if (index <0 ||  index >= _drawings.Count || index >= objectParent.childCount)
                {
                    Debug.LogError($"Attempt to remote delete drawing {index} from {_drawings.Count} drawings");
                    return;
                }
                Transform objectToDelete = objectParent.GetChild(index);
                Debug.Log($"Tries to delete {objectToDelete.name} {GetInstanceID()}");

                objectToDelete.SetParent(null);
                DestroyDrawingAndMesh(objectToDelete, index); 
            }
        }

        /// <summary>
        /// Destroys the mesh of the first MeshFilter found, then the object, then removes the list
        /// entry at the given index. Destroying a GameObject doesn't destroy the Mesh it
        /// references, so the mesh is destroyed on its own.
        /// </summary>
        private void DestroyDrawingAndMesh(Transform objectToDelete, int index)
        {
            if (objectToDelete == null)
            {
                return;
            }
            var meshFilter = objectToDelete.GetComponentInChildren<MeshFilter>();
            if (meshFilter != null)
            {
                Mesh mesh = meshFilter.sharedMesh;
                if (mesh != null)
                {
                    Destroy(mesh);
                }
            }

            Destroy(objectToDelete.gameObject);
            _drawings.RemoveAt(index);
        }

        /// <summary>
        /// Editor-only view of each mesh's stored bounds, drawn in that mesh's local space.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (_root == null)
            {
                return;
            }
            DrawingObject drawingObject = _root.GetComponentInChildren<DrawingObject>(true);
            if (drawingObject == null)
            {
                return;
            }
            MeshFilter[] meshFilters = drawingObject.GetComponentsInChildren<MeshFilter>();
            for (int i = 0; i < meshFilters.Length; i++)
            {
                MeshFilter meshFilter = meshFilters[i];
                Mesh mesh = meshFilter.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }

                Gizmos.matrix = meshFilter.transform.localToWorldMatrix;

                // Draw mesh.bounds so we can see what bounds the mesh thinks it has.
                Bounds b = mesh.bounds;
                // Each later mesh is drawn 10% darker, for example 0.7 white for the fourth; from
                // the eleventh on the factor is zero or below.
                Gizmos.color = Color.white * (1f - i * 0.1f);
                Gizmos.DrawCube(b.center, b.size);

                // Reset the matrix so it doesn’t affect anything else unexpectedly.
                Gizmos.matrix = Matrix4x4.identity;
            }
        }
    }
}
