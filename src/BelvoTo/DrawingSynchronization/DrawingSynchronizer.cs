/*
 * Keeps one networked drawing stroke in step across Photon clients: the owner streams the points
 * it draws, and every other client rebuilds the same stroke locally. Awake pauses drawing and
 * waits for a content space, then DumpRpcCache waits until the view's owner matches the one in the
 * instantiation data. The owner then subscribes to the draw behaviour's events and sends points,
 * reparent data and resets as RPCs. A remote client first asks the owner for a snapshot and queues
 * incoming RPCs until initialization ends, then replays them. _currentState and its Revision
 * decide where received points attach and which updates are dropped as stale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Photon.Pun;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSystem;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.UnityReferences;
using BelvoTo.Utilities;

namespace BelvoTo.DrawingSynchronization
{
    public class DrawingSynchronizer : MonoBehaviourPun
    {
        /// <summary>
        /// Holds RPCs that arrive before _init is set; DumpRpcCache replays them in arrival order,
        /// one per frame.
        /// </summary>
        private readonly Queue<Action> _rpcCache = new Queue<Action>();
        /// <summary>
        /// Completed on the owner once its listeners are attached, and on a remote client once the
        /// snapshot from RpcInitializationState is applied; RpcRequestInitializationState awaits it
        /// before answering.
        /// </summary>
        private readonly TaskCompletionSource<bool> _initializationCompletion = new TaskCompletionSource<bool>();
        /// <summary>
        /// Points drawn before the stroke has a parent; OnReparent sends them as one batch.
        /// </summary>
        private readonly List<OrientedPoint> _cachePoints = new List<OrientedPoint>();
        [SerializeField] private DisplayColorModifier _displayColorModifier;
        private readonly DrawingDataContainer _drawingDataContainer = new DrawingDataContainer();
        private BaseSynchronizedDrawer _drawer;
        private BaseTransformDrawBehaviour _drawBehaviour;
        private PointExtruder _remoteExtruder;
        private DrawingItem _drawingItem;
        private bool _init;
        private PointExtruder _newExtruder;
        private bool _hasParent;
        private string _networkParentId;
        private Transform _newParent;
        private DrawingState _currentState;
        #region Startup


        private void Awake()
        {
            _drawer = GetComponent<BaseSynchronizedDrawer>();
            _drawBehaviour = _drawer.GetDrawBehaviour();
            // Drawing stays paused until DumpRpcCache has decided whether this client owns the
            // stroke; only the owner branch unpauses it.
            _drawBehaviour.PauseUpdate = true;
            ContentSpaceManager.SafeInstance.ContentSpaceEnabled += OnContentSpaceEnabled;
            if (ContentSpaceManager.SafeInstance.ActiveContentSpace != null)
            {
                // A content space that is already active triggers setup at once, because the event
                // would not fire again for it.
                OnContentSpaceEnabled(ContentSpaceManager.SafeInstance.ActiveContentSpace);
            }
        }

        private void OnContentSpaceEnabled(ContentSpace obj)
        {
            // Unsubscribing first makes the setup coroutine start only once, even if more content
            // spaces are enabled later.
            ContentSpaceManager.SafeInstance.ContentSpaceEnabled -= OnContentSpaceEnabled;
            StartCoroutine(DumpRpcCache());
        }


        /// <summary>
        /// Wait until the PhotonView ownership is set, then either process the RpcCache of drawing from other users, or
        /// set up the listeners to send Rpc commands.
        /// </summary>
        private IEnumerator DumpRpcCache()
        {
            // Index 1 of the instantiation data holds the actor number that should own this view;
            // ownership can be assigned after spawn, so the loop polls each frame until it
            // matches.
            int intendedOwnerId = (int) photonView.InstantiationData[1];
            while (photonView == null || photonView.OwnerActorNr != intendedOwnerId)
            {
                yield return new WaitForEndOfFrame();
            }

            if (!photonView.IsMine)
            {
                int localPlayerId = PhotonNetwork.LocalPlayer.ActorNumber;
                // A joining client asks only the owner for its current state and blocks replay
                // until the answer completes _initializationCompletion.
                PhotonMessageManager.SendMessage<int>(photonView, RpcRequestInitializationState, photonView.Owner,
                    new object[] { localPlayerId });
                while (!_initializationCompletion.Task.IsCompleted)
                {
                    yield return Coroutines.WaitForEndOfFrame;
                }

                // Cached updates are applied one per frame, so a long backlog spreads across
                // several frames.
                while (_rpcCache.Count > 0)
                {
                    _rpcCache.Dequeue()?.Invoke();
                    yield return Coroutines.WaitForEndOfFrame;
                }
            }
            else
            {
                _drawBehaviour.OnPointsAdded += OnPointsAdded;
                _drawBehaviour.OnNewExtruderCreated += OnNewExtruderCreated;
                if (_drawBehaviour.CurrentExtruder != null)
                {
                    // An extruder created before these handlers were attached is registered by
                    // hand so its shape is still sent.
                    OnNewExtruderCreated(_drawBehaviour.CurrentExtruder);
                }

                _drawBehaviour.OnReparent += OnReparent;
                _drawBehaviour.OnReset += OnReset;
                _drawBehaviour.OnExtruderReleased += OnExtruderReleased;
                _drawBehaviour.PauseUpdate = false;
                _initializationCompletion.SetResult(true);
            }

            _init = true;
        }

        private void Update()
        {
            if (!_init)
            {
                return;
            }

            DestroyIfOwnerDisconnected();
        }

        private void DestroyIfOwnerDisconnected()
        {
            // Only the master client acts, so a view whose owner has left is destroyed once rather
            // than by every client.
            if (PhotonNetwork.IsConnected && PhotonNetwork.IsMasterClient &&
                !photonView.IsOwnerActive)
            {
                PhotonMessageManager.RequestOwnershipSafe(photonView);
                PhotonNetwork.Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            // Handlers are cleared by assigning null, which also drops any other subscribers on
            // these events.
            _drawBehaviour.OnPointsAdded = null;
            _drawBehaviour.OnNewExtruderCreated = null;
            _drawBehaviour.OnReparent = null;
            _drawBehaviour.OnExtruderReleased = null;
            OnDestroyHandleExtruder(_drawer.GetDrawBehaviour().CurrentExtruder);
            OnDestroyHandleExtruder(_remoteExtruder);
            if (ContentSpaceManager.SafeInstance != null)
            {
                ContentSpaceManager.SafeInstance.ContentSpaceEnabled -= OnContentSpaceEnabled;
            }
        }

        private void OnDestroyHandleExtruder(PointExtruder extruder)
        {
            if (extruder == null)
            {
                return;
            }

            if (extruder.GetDrawingContainer() != null)
            {
                // A container with no parent or no points is destroyed; one that is parented and
                // holds geometry is kept, so a finished drawing stays in the scene after the
                // synchronizer goes.
                if (extruder.GetDrawingContainer().transform.parent == null || extruder.IsEmpty())
                {
                    Destroy(extruder.GetDrawingContainer());
                }
            }

            extruder.Release();
        }
        #endregion

        private void OnNewExtruderCreated(PointExtruder pointExtruder)
        {
            _newExtruder = pointExtruder;
            // Setting Shape fills both the live and the snapshot slot; the live copy is read once
            // by the next OnPointsAdded, which makes remote clients build a new extruder.
            _drawingDataContainer.Shape = pointExtruder.Shape.ToBytes();
            // New points are cached until OnReparent reports a parent for this stroke.
            _hasParent = false;
            pointExtruder.OnMeshUpdated += OnExtruderMeshUpdated;
        }

        private void OnExtruderMeshUpdated(Transform container, Mesh m)
        {
            // The state set by a reparent is preferred; without one, the nearest DrawingState
            // above the container is used.
            DrawingState state = _currentState;
            if (state == null)
            {
                state = container.GetComponentInParent<DrawingState>();
            }
            if (state != null)
            {
                state.UpdateLatestMeshBounds(container);
            }
        }

        private void OnExtruderReleased(PointExtruder obj)
        {
            PhotonMessageManager.SendMessage(photonView, RPCReleaseExtruder, RpcTarget.Others, Array.Empty<object>());
        }

        [PunRPC]
        private void RPCReleaseExtruder()
        {
            _remoteExtruder?.Release();
        }


        #region DrawEvents

        /// <summary>
        /// The bool picks the 3D or 2D drawing material.
        /// </summary>
        private void DoRPCCreateExtruder(ExtrudeShape shape, bool _3d)
        {
            // Clearing the parent id makes the SetNetworkParent call that follows in
            // DoRpcUpdateDrawData attach the new container even if the viewer id did not change.
            _networkParentId = null;
            Material mat = new Material(_3d ? DrawingCollection.DrawingMaterial3D : DrawingCollection.DrawingMaterial2D);
            mat.SetColor(DrawingCollection.BASE_COLOR_PROPERTY,
                _displayColorModifier != null ? _displayColorModifier.GetColor(_drawingDataContainer.Color) : _drawingDataContainer.Color);
            if (_remoteExtruder != null)
            {
                if (_remoteExtruder.IsEmpty())
                {
                    // The previous remote stroke's container is destroyed only when it holds no
                    // points; a non-empty one is released and left in place.
                    Destroy(_remoteExtruder.GetDrawingContainer());
                }

                _remoteExtruder.Release();
            }

            Transform parent = ContentSpaceManager.SafeInstance.CurrentContentSpace.transform;
            _remoteExtruder = new PointExtruder(shape, mat, parent, true, LayerMask.NameToLayer("Drawing"),
                true);
            _remoteExtruder.GetDrawingContainer().name += " (Remote)";
            CreateNewDrawing(_remoteExtruder);
            _remoteExtruder.OnMeshUpdated += this.OnExtruderMeshUpdated;
        }

        private void CreateNewDrawing(PointExtruder extruder)
        {
            //Create new drawing
            _drawingItem = new DrawingItem(_drawingDataContainer.Color, extruder, extruder.GetDrawingContainer(),
                extruder.GetCurrentMeshObject());
        }

        private void OnPointsAdded(List<OrientedPoint> orientedPoints)
        {
            // Until OnReparent runs, points only accumulate here and nothing is sent.
            if (!_hasParent)
            {
                _cachePoints.AddRange(orientedPoints);
                return;
            }

            // The first batch after a new extruder creates the DrawingItem and applies the pending
            // reparent, so both happen just once per stroke.
            if (_newExtruder != null)
            {
                CreateNewDrawing(_newExtruder);
            }

            if (_newParent != null)
            {
                DoReparent(_newParent);
            }

            _newParent = null;
            _newExtruder = null;
            _drawingItem.AddPoints(orientedPoints);
            byte[] serializedPoints = OrientedPoint.ToBytes(orientedPoints);
            // Shape and ColorData are read through consuming getters, so each is sent once after
            // it changes and is null afterwards; the last value tells receivers whether the stroke
            // is 3D (not nested).
            PhotonMessageManager.SendMessage<byte[], byte[], string, float[], long, bool>(photonView, RpcUpdateDrawData,
                RpcTarget.Others, new object[]
                {
                    serializedPoints, _drawingDataContainer.Shape, _drawingDataContainer.ParentId,
                    _drawingDataContainer.ColorData, _currentState.Revision, !_currentState.IsNested
                });
        }
        [PunRPC]
        private void RpcUpdateDrawData(byte[] points, byte[] shape, string simpleRootViewerId, float[] colorData,
            long revision, bool _3d)
        {
            // Before setup finishes, the call is wrapped with its arguments and queued, and
            // DumpRpcCache replays it later.
            if (!_init)
            {
                _rpcCache.Enqueue(() => { DoRpcUpdateDrawData(points, shape, simpleRootViewerId, colorData, revision, _3d); });
            }
            else
            {
                DoRpcUpdateDrawData(points, shape, simpleRootViewerId, colorData, revision, _3d);
            }
        }

        private void SetColor(float[] colorData)
        {
            // Accepts only RGB or RGBA; any other length, or null, leaves the colour unchanged.
            if (colorData == null || colorData.Length < 3 || colorData.Length > 4)
            {
                return;
            }
            // With three values alpha stays 1; a fourth value overrides it.
            Color c = new Color(colorData[0], colorData[1], colorData[2]);
            if (colorData.Length > 3)
            {
                c.a = colorData[3];
            }

            SetColor(c, false);
        }

        /// <summary>
        /// Accepts a revision only if it is newer than the current DrawingState's. With Revision 5:
        /// 5 or lower is rejected, 6 passes quietly, 8 passes with a warning about the gap.
        /// </summary>
        private bool ValidateRevision(long revision)
        {
            if (revision <= _currentState.Revision)
            {
                Debug.LogError("RECIEVED REVISION IS LESS THAN OR EQUAL TO SERIALIZED REVISION, SKIPPING");
                return false;
            }
            if (revision - 1 != _currentState.Revision)
            {
                Debug.LogWarning("RECIEVED REVISION IS FURTHER AHEAD OF SERIALIZED REVISION", _currentState);
            }

            return true;
        }
        private void DoRpcUpdateDrawData(byte[] points, byte[] shape, string simpleRootViewerId, float[] colorData,
            long revision, bool _3d)
        {
            // Colour and shape are applied before the parent and revision checks, so a shape-only
            // update still builds the extruder.
            SetColor(colorData);
            if (shape != null)
            {
                DoRPCCreateExtruder(ExtrudeShape.FromBytes(shape), _3d);
            }

            SetNetworkParent(simpleRootViewerId);

            // Points are drawn only once a DrawingState is known, the batch is non-empty and its
            // revision is newer.
            if (_currentState == null)
            {
                return;
            }

            if (points == null || points.Length == 0)
            {
                return;
            }

            if (!ValidateRevision(revision))
            {
                return;
            }

            List<OrientedPoint> orientedPoints = OrientedPoint.FromBytes(points, 0);
            _drawingItem.AddPoints(orientedPoints);
            _remoteExtruder.AddPoints(orientedPoints);
            _remoteExtruder.Draw();
        }

        private void OnReparent(Transform simpleRootViewerTransform)
        {
            // The id of the nearest content viewer above the new parent is what remote clients use
            // to find the same parent.
            string id = simpleRootViewerTransform.GetComponentInParent<IContentViewer>().UniqueID;
            _drawingDataContainer.ParentId = id;

            // On a client that does not own the view, local drawing is paused once the stroke is
            // parented.
            if (photonView.OwnerActorNr != PhotonNetwork.LocalPlayer.ActorNumber)
            {
                _drawBehaviour.PauseUpdate = true;
            }

            _newParent = simpleRootViewerTransform;
            _hasParent = true;
            if (_cachePoints.Count > 0)
            {
                // Points cached before the parent was known are sent as one batch, then cleared.
                OnPointsAdded(_cachePoints);
                _cachePoints.Clear();
            }
        }

        private void DoReparent(Transform simpleRootViewerTransform)
        {
            // _currentState is taken from the new parent before the null check, so later revisions
            // use this state even when no drawing item exists yet.
            _currentState = simpleRootViewerTransform.GetComponent<DrawingState>();
            if (_drawingItem == null)
            {
                Debug.LogWarning("DrawLog: Reparent of nonexistent drawing, skipping");
                return;
            }
            string id = simpleRootViewerTransform.GetComponentInParent<IContentViewer>().UniqueID;
            Transform drawingContainerTransform = _drawBehaviour.GetDrawingContainer().transform;
            MoveDrawingItemsToParent(_drawingItem, id, drawingContainerTransform, _currentState,
                drawingContainerTransform.parent.localScale);
        }

        private void SetNetworkParent(string simpleRootViewerId)
        {
            // The same viewer id as last time needs no new reparent, so repeated updates add no
            // extra handlers.
            if (_networkParentId == simpleRootViewerId)
            {
                return;
            }

            if (string.IsNullOrEmpty(simpleRootViewerId))
            {
                return;
            }

            // _remoteExtruder must already exist here; DoRpcUpdateDrawData creates it first
            // whenever a shape arrives.
            GameObject drawingContainer = _remoteExtruder.GetDrawingContainer();
            if (drawingContainer == null)
            {
                return;
            }

            GameObject viewer = ContentSpaceManager.Instance.GetViewer(simpleRootViewerId).Item1;
            _currentState = viewer.GetComponent<DrawingState>();
            // Fields are copied into locals so a later stroke replacing _currentState or
            // _drawingItem cannot change this pending reparent.
            DrawingState state = _currentState;
            DrawingItem item = _drawingItem;
            BelvoTo.Utilities.DrawingSurface surface = state.DrawingSurfaceReferences.surface;

            Action<Transform> onParentSet = null;
            // The handler unsubscribes itself on its first call, so the container is reparented
            // once, when the surface gets an owner.
            onParentSet = (parent) =>
            {
                surface.OnOwnerSet -= onParentSet;
                ReparentAction(parent, drawingContainer, item, state);
            };
            surface.OnOwnerSet += onParentSet;
            void ReparentAction(Transform surfaceParent, GameObject f_drawingContainer, DrawingItem f_item,
                DrawingState f_state)
            {
                if (f_drawingContainer == null)
                {
                    return;
                }
                GameObject drawingContainerKeeper =
                    BaseTransformDrawBehaviour.ReparentWithDrawingContainer(surfaceParent, f_drawingContainer.transform);
                // The container may have been destroyed while the handler waited; that case is
                // skipped.
                MoveDrawingItemsToParent(f_item, simpleRootViewerId, f_drawingContainer.transform, f_state, drawingContainerKeeper.transform.localScale);
            }

            // The id is recorded as soon as the handler is attached, before the reparent has run.
            _networkParentId = simpleRootViewerId;
        }

        /// <summary>
        /// Always refreshes the item's position, rotation and container scale, but adds the item to
        /// the state only the first time it gets a given viewer id, so repeat calls do not add
        /// duplicates.
        /// </summary>
        private void MoveDrawingItemsToParent(DrawingItem drawingItem, string simpleRootViewerId, Transform drawingContainerTransform,
            DrawingState state, Vector3 containerKeeperLocalScale)
        {
            drawingItem.LocalPosition = drawingContainerTransform.localPosition;
            drawingItem.LocalRotation = drawingContainerTransform.localRotation;
            drawingItem.ContainerScale = containerKeeperLocalScale;
            if (simpleRootViewerId == drawingItem.SimpleRootViewerId)
            {
                return;
            }

            drawingItem.SimpleRootViewerId = simpleRootViewerId;
            drawingItem.DrawingObjectRoot = drawingContainerTransform.gameObject;

            state.AddDrawingItem(drawingItem);
        }

        #endregion DrawEvents

        #region Utility

        public void SetColor(Color inputColor, bool reset = false)
        {
            // The serialized colour is stored through the ColorData setter, so it is sent with the
            // next point batch and kept for late joiners.
            _drawingDataContainer.ColorData = inputColor.Serialize();
            _drawer.UpdateColors(inputColor);
            if (reset)
            {
                _drawer.Drawer.Reset(false);
            }
        }


        #endregion Utility

        #region InitialRpc

        [PunRPC]
        private void RpcInitializationState(byte[] shape, string parentId, float[] colorData, long revision)
        {
            // A snapshot with a parent waits for that viewer's DrawingState to initialize, then
            // continues the owner's current item from its accumulated points.
            if (!string.IsNullOrEmpty(parentId))
            {
                (GameObject, IContentViewer) val = ContentSpaceManager.Instance.GetViewer(parentId);
                _currentState = val.Item1.GetComponentInChildren<DrawingState>(true);
                _currentState.OnInitialized += () =>
                {
                    DoInProgressInitialization(shape, parentId, colorData, revision, !_currentState.IsNested);
                };
            }
            else
            {
                // Without a parent there is nothing to attach to, so only colour and shape are
                // applied and initialization ends at once.
                DoRpcUpdateDrawData(null, shape, parentId, colorData, revision, true);
                _initializationCompletion?.SetResult(true);
            }
        }

        private void DoInProgressInitialization(byte[] shape, string parentId,
            float[] colorData, long revision, bool _3d)
        {
            SetColor(colorData);

            _drawingItem = _currentState.GetCurrent();
            // The remote extruder is built over the existing mesh and points, so new points
            // continue the stroke instead of starting a new one.
            _remoteExtruder = new PointExtruder(_drawingItem.DrawingObjectMesh.transform,
                _drawingItem.AccumulatedPoints, ExtrudeShape.FromBytes(shape), true,
                LayerMask.NameToLayer("Drawing"));
            _networkParentId = parentId;
            _initializationCompletion?.SetResult(true);
        }
        /// <summary>
        /// Async void, so Photon can call it; the reply is sent only after this client's own
        /// initialization has completed.
        /// </summary>
        [PunRPC]
        private async void RpcRequestInitializationState(int sendingPlayerId)
        {
            // The revision is read before the await, so the reply carries the value at request
            // time; -1 means no DrawingState was known yet.
            long revision;
            if (_currentState == null)
            {
                revision = -1;
            }
            else
            {
                revision = _currentState.Revision;
            }

            await _initializationCompletion.Task;

            // The snapshot slot is sent because its values are not consumed on read, so a late
            // joiner gets the last shape, parent and colour.
            DrawingDataContainer.InternalDataContainer container = _drawingDataContainer.InitializationData;
            PhotonMessageManager.SendMessage<byte[], string, float[], long>(photonView, RpcInitializationState,
                PhotonNetwork.LocalPlayer.Get(sendingPlayerId),
                new object[] { container.Shape, container.ParentId, container.ColorData, revision });
        }

        
        #endregion

        #region Serialization

        /// <summary>
        /// Keeps two copies of each value: a live copy whose Shape and ColorData are cleared when
        /// read, so they go out once, and a snapshot copy that keeps the last value for
        /// RpcInitializationState.
        /// </summary>
        protected class DrawingDataContainer : BaseDrawingDataContainer
        {
            private readonly InternalDataContainer _initializationData = new InternalDataContainer();
            private readonly InternalDataContainer _liveData = new InternalDataContainer();
            protected internal override string ParentId
            {
                get => _liveData.ParentId;
                set
                {
                    _initializationData.ParentId = value;
                    _liveData.ParentId = value;
                }
            }
            protected internal override byte[] Shape
            {
                get
                {
                    byte[] output = _liveData.Shape;
                    _liveData.Shape = null;
                    return output;
                }
                set
                {
                    _initializationData.Shape = value;
                    _liveData.Shape = value;
                }
            }
            protected internal override float[] ColorData
            {
                get
                {
                    float[] output = _liveData.ColorData;
                    _liveData.ColorData = null;
                    return output;
                }
                set
                {
                    // Needs at least three values; a fourth becomes alpha, and the derived Color
                    // is stored before both copies are updated.
                    Color c = new Color(value[0], value[1], value[2]);
                    if (value.Length > 3)
                    {
                        c.a = value[3];
                    }

                    Color = c;
                    _initializationData.ColorData = value;
                    _liveData.ColorData = value;
                }
            }

            protected internal Color Color { get; private set; }

            protected internal InternalDataContainer InitializationData => _initializationData;
            protected internal class InternalDataContainer : BaseDrawingDataContainer
            {
            }
        }

        protected internal abstract class BaseDrawingDataContainer
        {
            protected internal virtual string ParentId { get; set; }

            protected internal virtual byte[] Shape { get; set; }

            protected internal virtual float[] ColorData { get; set; }
        }

        #endregion
          
        #region ResetRpc

        private void OnReset()
        {
            if (photonView != null)
            {
                // Sent to all, so the owner also resets through the same RPC path as everyone
                // else.
                PhotonMessageManager.SendMessage(photonView, RpcReset, RpcTarget.All, Array.Empty<object>());
            }
        }

        [PunRPC]
        private void RpcReset()
        {
            if (!_init)
            {
                _rpcCache.Enqueue(DoRpcReset);
            }
            else
            {
                DoRpcReset();
            }
        }

        private void DoRpcReset()
        {
            // Resets the local draw behaviour, then replaces the remote extruder with a fresh one
            // of the same shape so later points start a new stroke.
            _drawBehaviour?.Reset(true);
            if (_remoteExtruder != null)
            {
                DoRPCCreateExtruder(_remoteExtruder.Shape, _currentState != null && !_currentState.IsNested);
            }
        }
        
        #endregion
    }
}
