/*
 * Spawns networked prefabs for any client by routing the request through the master client, then
 * hands the resulting GameObject back to the client that asked. The requester stores its callback
 * under a key built from its actor number and a local counter. It then sends the prefab, key, pose
 * and its actor number to the master client. The master instantiates a room object, gives
 * ownership to the requester, records it and broadcasts the key with the new ViewID to everyone,
 * and only the requester, which holds that key, runs and drops its callback.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace BelvoTo.Multiplayer.PhotonImplementation
{
    [RequireComponent(typeof(PhotonView))]
    public class ObjectSpawner : MonoBehaviourPunCallbacks
    {
        private readonly Dictionary<string, Action<GameObject>> _spawnActionLookup = new Dictionary<string, Action<GameObject>>();
        private uint _localSpawnCount;
        private List<PhotonView> _masterSpawnedObjects;
        public Action<string> OnSpawnObject;

        public static ObjectSpawner Instance { get; private set; }

        private void Awake()
        {
            // A second instance only logs an error and still replaces Instance, so the most
            // recently awakened spawner wins.
            if (Instance != null)
            {
                Debug.LogError($"Instance of {GetType()} already exits! This should not be possible.");
            }

            Instance = this;
        }

        public void Start()
        {
            _masterSpawnedObjects = new List<PhotonView>();
        }

        public override void OnLeftRoom()
        {
            Clear();
        }

        /// <summary>
        /// Runs when this client leaves a room. It destroys the objects this client instantiated as
        /// master and forgets pending callbacks, so a later broadcast with an old key finds
        /// nothing.
        /// </summary>
        private void Clear()
        {
            _spawnActionLookup.Clear();
            _localSpawnCount = 0;
            foreach (var photonView in _masterSpawnedObjects)
            {
                if (photonView != null)
                {
                    Destroy(photonView.gameObject);
                }
            }

            _masterSpawnedObjects.Clear();
        }
        
        public void SpawnObjectWithLocalReference(string prefab, Action<GameObject> onSpawned = null)
        {
            SpawnObjectWithLocalReference(prefab, Vector3.zero, Quaternion.identity, onSpawned);
        }
        
        public void SpawnObjectWithLocalReference(string prefab, Vector3 position, Quaternion rotation , Action<GameObject> onSpawned = null)
        {
            // For actor 3, the first two calls give the keys "3<0" and "3<1". Dictionary.Add
            // throws on a repeated key, which is why Clear resets the counter and empties the
            // lookup together.
            var key = $"{PhotonNetwork.LocalPlayer.ActorNumber}<{_localSpawnCount}";
            _localSpawnCount++;
            _spawnActionLookup.Add(key, onSpawned);
            
            PhotonMessageManager.SendMessage<string, string, Vector3, Quaternion, int>(photonView, MasterRpcSpawnObject, RpcTarget.MasterClient,
                new object[] {prefab, key, position, rotation, PhotonNetwork.LocalPlayer.ActorNumber});

            OnSpawnObject?.Invoke(prefab);
        }
        
        [PunRPC]
        private void MasterRpcSpawnObject(string prefab, string key, Vector3 position, Quaternion rotation, int ownerId)
        {
            var initData = new object[] {key, ownerId};
            var newObject = PhotonNetwork.InstantiateRoomObject(prefab, position, rotation, 0, initData);
            var photonView = newObject.GetComponent<PhotonView>();
            
            // A negative ownerId skips the transfer and leaves the object a room object.
            if (ownerId >= 0)
            {
                photonView.TransferOwnership(ownerId);
            }
            
            _masterSpawnedObjects.Add(photonView);

            PhotonMessageManager.SendMessage<string, int>(base.photonView, RpcRequestSpawnObject, RpcTarget.All,
                new object[] {key, photonView.ViewID});
        }

        [PunRPC]
        private void RpcRequestSpawnObject(string key, int photonViewId)
        {
            // Every client receives this broadcast, but only the requester has the key. A null
            // callback is still removed.
            if (_spawnActionLookup.TryGetValue(key, out var action))
            {
                action?.Invoke(PhotonView.Find(photonViewId).gameObject);
                _spawnActionLookup.Remove(key);
            }
        }
    }
}
