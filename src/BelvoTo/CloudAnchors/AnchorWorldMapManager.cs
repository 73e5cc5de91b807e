using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

namespace BelvoTo.CloudAnchors
{
    /// <summary>
    /// Keeps the anchors of an AR space's world map: the master anchor that content is placed
    /// relative to, and further anchors. The map is saved as bytes with the space and loaded back,
    /// which finds the master anchor again by its identifier.
    /// </summary>
    public class AnchorWorldMapManager : MonoBehaviour
    {
        public enum WorldMapInitializationResult
        {
            Success,
            MasterAnchorNotFound,
            InvalidWorldMap
        }

        [Serializable]
        private class AnchorData
        {
            public string Identifier;
            public float[] Position;
            public float[] Rotation;
        }

        private readonly List<(string identifier, Transform anchor)> _anchors = new List<(string, Transform)>();
        private Transform _masterAnchor;

        public event Action OnWorldMapCreated;

        /// <summary>
        /// The master anchor, or this object while no world map is loaded.
        /// </summary>
        public Transform GetWorldMapZeroPos()
        {
            return _masterAnchor != null ? _masterAnchor : transform;
        }

        /// <summary>
        /// Starts a new map whose master anchor sits where masterAnchorRef is. With
        /// anchorControlsFloorLevel the anchor keeps its height, otherwise it is put on the floor.
        /// </summary>
        public Task CreateWorldMap(GameObject masterAnchorRef, bool anchorControlsFloorLevel, Action<GameObject, string> onFirstAnchorReady)
        {
            ClearAnchors();
            Vector3 position = masterAnchorRef.transform.position;
            if (!anchorControlsFloorLevel)
            {
                position.y = 0;
            }

            string identifier = Guid.NewGuid().ToString();
            _masterAnchor = AddAnchor(identifier, position, masterAnchorRef.transform.rotation);
            onFirstAnchorReady?.Invoke(_masterAnchor.gameObject, identifier);
            OnWorldMapCreated?.Invoke();
            return Task.CompletedTask;
        }

        public void AddAnchorAtLocation(Vector3 position)
        {
            AddAnchor(Guid.NewGuid().ToString(), position, Quaternion.identity);
        }

        public Task<byte[]> SerializeWorldMapAsBytesAsync()
        {
            var anchors = _anchors.Where(a => a.anchor != null).Select(a => new AnchorData
            {
                Identifier = a.identifier,
                Position = new[] { a.anchor.position.x, a.anchor.position.y, a.anchor.position.z },
                Rotation = new[] { a.anchor.rotation.x, a.anchor.rotation.y, a.anchor.rotation.z, a.anchor.rotation.w }
            }).ToList();
            return Task.FromResult(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(anchors)));
        }

        /// <summary>
        /// Replaces the current map with the saved one. When the master anchor is found, its pose
        /// is reported and then that it is stable.
        /// </summary>
        public Task<WorldMapInitializationResult> LoadWorldMap(byte[] worldMapBytes, string masterAnchorIdentifier, Action<Transform> onMasterPositionFound, Action onMasterPositionStabilized)
        {
            List<AnchorData> anchors;
            try
            {
                anchors = JsonConvert.DeserializeObject<List<AnchorData>>(Encoding.UTF8.GetString(worldMapBytes));
            }
            catch (JsonException)
            {
                return Task.FromResult(WorldMapInitializationResult.InvalidWorldMap);
            }

            ClearAnchors();
            foreach (var data in anchors ?? new List<AnchorData>())
            {
                var anchor = AddAnchor(data.Identifier, new Vector3(data.Position[0], data.Position[1], data.Position[2]),
                    new Quaternion(data.Rotation[0], data.Rotation[1], data.Rotation[2], data.Rotation[3]));
                if (data.Identifier == masterAnchorIdentifier)
                {
                    _masterAnchor = anchor;
                }
            }

            if (_masterAnchor == null)
            {
                return Task.FromResult(WorldMapInitializationResult.MasterAnchorNotFound);
            }

            onMasterPositionFound?.Invoke(_masterAnchor);
            onMasterPositionStabilized?.Invoke();
            return Task.FromResult(WorldMapInitializationResult.Success);
        }

        public Task StopAndDisposeWorldMap()
        {
            ClearAnchors();
            return Task.CompletedTask;
        }

        private Transform AddAnchor(string identifier, Vector3 position, Quaternion rotation)
        {
            var anchor = new GameObject("Anchor " + identifier).transform;
            anchor.SetParent(transform, false);
            anchor.SetPositionAndRotation(position, rotation);
            _anchors.Add((identifier, anchor));
            return anchor;
        }

        private void ClearAnchors()
        {
            foreach (var (_, anchor) in _anchors)
            {
                if (anchor != null)
                {
                    Destroy(anchor.gameObject);
                }
            }

            _anchors.Clear();
            _masterAnchor = null;
        }
    }
}
