/*
 * Marks spawn positions and a look-at target for panorama scenes, assigned in the inspector, and
 * ExecuteInEditMode runs it in the editor too. SpawnLookAtPoint falls back to the world origin
 * when no target is set. SpawnPointPano returns a new array copied from the list on each read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Synergy.Common.Multiplayer
{
    [ExecuteInEditMode]
    public class PanoramaSpawnpoint : MonoBehaviour
    {
        [Header("Spawn 'Look At' point")]
        public Transform _spawnLookAtPoint;
        [SerializeField] public bool VisualizePoints;
        public Vector3 SpawnLookAtPoint
        {
            get
            {
                if (_spawnLookAtPoint != null)
                {
                    return _spawnLookAtPoint.position;
                }
                return Vector3.zero;
            }
        }

        [Header("Spawn Points")]
        public List<Transform> _spawnPointPanoramaTransforms = new List<Transform>();

        public Transform[] SpawnPointPano
        {
            get { return _spawnPointPanoramaTransforms.ToArray(); }
        }
    }
}
