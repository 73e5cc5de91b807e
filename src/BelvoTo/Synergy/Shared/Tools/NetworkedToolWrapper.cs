/*
 * Spawns a networked prefab through ObjectSpawner and makes it copy this object's transform every
 * LateUpdate, hiding the local graphics while the spawned tool exists. Spawning happens in Start
 * unless SpawnDelayed is set, in which case Spawn starts it; _spawnHasBeenTriggered blocks repeat
 * requests until a despawn. Despawning, whether called or on destroy, shows the graphics again,
 * tells listeners, takes ownership if needed and destroys the network object.
 */
using System;
using Photon.Pun;
using UnityEngine;
using BelvoTo.Multiplayer.PhotonImplementation;

namespace BelvoTo.Synergy.Shared.Tools
{
    /// <summary>
    /// The high order runs this component after others with lower order, so LateUpdate copies the
    /// transform once they have moved it.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class NetworkedToolWrapper : MonoBehaviour
    {
        [SerializeField] private string _networkPrefab;
        [SerializeField] public bool SpawnDelayed = false;
        [SerializeField] protected GameObject graphicsObject;
        [SerializeField] private bool _useCurrentPositionAndRotaionWhenSpawning = default;
        /// <summary>
        /// Counts as spawned only once the spawn callback has arrived; a pending request does not.
        /// </summary>
        private bool _isToolSpawned => _spawnedTool != null;
        private bool _spawnHasBeenTriggered = false;
        private event Action<GameObject> _onToolSpawned;
        private event Action<GameObject> _onToolDespawned;
        private Transform _cacheTransform;
        private GameObject _spawnedTool;
        private Transform _toolTransform;


        //-------------------
        // Unity Mecahnics
        //-------------------
        private void Awake()
        {
            _cacheTransform = transform;
        }
        
        private void Start()
        {
            if (!SpawnDelayed)
            {
                DoSpawn();
            }
        }

        //-------------------
        // Tool Creation
        //-------------------

        private void DoSpawn()
        {
            if (_spawnHasBeenTriggered)
                return;
            _spawnHasBeenTriggered = true;

            // With the flag set, this object's pose is passed to the spawner; otherwise the
            // spawner's other overload chooses it.
            if (_useCurrentPositionAndRotaionWhenSpawning)
            {
                ObjectSpawner.Instance.SpawnObjectWithLocalReference(_networkPrefab,
                    transform.position, transform.rotation,
                    OnSpawned);
                return;
            }

            ObjectSpawner.Instance.SpawnObjectWithLocalReference(_networkPrefab,
                OnSpawned);
        }

        public void Spawn()
        {
            DoSpawn();
        }

        private void LateUpdate()
        {
            if (!_isToolSpawned)
            {
                return;
            }

            _toolTransform.position = _cacheTransform.position;
            _toolTransform.rotation = _cacheTransform.rotation;
            // The lossy scale is written to the local scale, which matches the world scale only
            // while the tool has no scaled parent.
            _toolTransform.localScale = _cacheTransform.lossyScale;
        }
        
        public void Despawn()
        {
            DeleteSpawn();
        }

        private void DeleteSpawn()
        {
            if (_spawnedTool == null)
            {
                return;
            }

            if (graphicsObject != null)
            {
                graphicsObject.SetActive(true);
            }

            _onToolDespawned?.Invoke(_spawnedTool);

            //gain ownership to allow delation
            var photonView = _spawnedTool.GetComponent<PhotonView>();
            // PhotonNetwork.Destroy is only allowed for the owner or the master client, so
            // ownership is requested first.
            if (!photonView.IsMine)
            {
                PhotonMessageManager.RequestOwnershipSafe(photonView);
            }

            PhotonNetwork.Destroy(_spawnedTool);
            _spawnedTool = null;
            _toolTransform = null;
            // Clearing the flag lets a later Spawn call spawn again.
            _spawnHasBeenTriggered = false;
        }

        private void OnDestroy()
        {
            DeleteSpawn();
        }

        //-----------------------------
        // Spawn Callback & Listener
        //-----------------------------
        private void OnSpawned(GameObject obj)
        {
            //Store Spawned Tool
            _spawnedTool = obj;
            _toolTransform = _spawnedTool.transform;

            //Disable the Graphcis Ojecjt
            if (graphicsObject != null)
            {
                graphicsObject.SetActive(false);
            }

            //Notifiy Listeners
            _onToolSpawned?.Invoke(_spawnedTool);
        }


        //-------------------
        // Event
        //-------------------
        public void AddSpawnEventListener(Action<GameObject> onToolSpawned)
        {
            if (_isToolSpawned)
            {
                // A listener added after the spawn is called at once and not kept, so it won't
                // hear a later respawn.
                onToolSpawned.Invoke(_spawnedTool);
                return;
            }

            _onToolSpawned += onToolSpawned;
        }

        public void RemoveSpawnEventListener(Action<GameObject> onToolSpawned)
        {
            _onToolSpawned -= onToolSpawned;
        }

        public void AddDespawnEventListener(Action<GameObject> onToolDespawned)
        {
            // Despawn listeners are called before the network object is destroyed.
            _onToolDespawned += onToolDespawned;
        }

        public void RemoveDespawnEventListener(Action<GameObject> onToolDespawned)
        {
            _onToolDespawned -= onToolDespawned;
        }
    }
}
