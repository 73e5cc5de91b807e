/*
 * Editor-visible set of transforms marking where thumbnails spawn, where each looks and a shared
 * look-at point, exposed as world positions and arrays.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Synergy.Common.Multiplayer
{
    [ExecuteInEditMode]
    public class ThumbnailSpawnPoint : MonoBehaviour
    {
        [Header("Spawn 'Look At' point")]
        public Transform _spawnLookAtPoint;

        [SerializeField] public bool VisualizePoints = false;


        public Vector3 SpawnLookAtPoint
        {
            get
            {
                // An unassigned look-at point yields the world origin rather than null.
                if (_spawnLookAtPoint != null)
                {
                    return _spawnLookAtPoint.position;
                }

                return Vector3.zero;
            }
        }

        [Header("Spawn Points")]
        public List<Transform>  _spawnPointThumbnailTransforms = new List<Transform>();

        public List<Transform>  _spawnPointThumbnailLookat = new List<Transform>();



        public Transform[] SpawnPointsThumbnail
        {
            // ToArray returns a new array on each access, so changes to the result do not affect
            // the lists.
            get { return _spawnPointThumbnailTransforms.ToArray(); }
        }

        public Transform[] SpawnPointsThumbnailLookat
        {
            // Not paired by length with SpawnPointsThumbnail; the two lists are filled
            // independently in the inspector.
            get { return _spawnPointThumbnailLookat.ToArray(); }
        }
    }
}
