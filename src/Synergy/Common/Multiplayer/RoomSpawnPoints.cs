/*
 * Exposes the spawn point transforms assigned to a room and an optional point for spawned players
 * to face. It also runs in edit mode.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Synergy.Common.Multiplayer
{

	[ExecuteInEditMode]
	public class RoomSpawnPoints : MonoBehaviour
	{
		[Header("Spawn 'Look At' point")]
		[SerializeField]
		public Transform _spawnLookAtPoint;
		
        public Vector3 SpawnLookAtPoint
        {
            get
            {
                // Falls back to the world origin when no look-at transform is assigned.
                if (_spawnLookAtPoint != null)
                {
                    return _spawnLookAtPoint.position;
                }
                return Vector3.zero;
            }
        }

        [Header("Spawn Points")]
		[SerializeField]
		private List<Transform> _spawnPointTransforms = new List<Transform>();
        public Transform[] SpawnPoints
        {
            // ToArray builds a new array on each access, so changes to the result do not affect
            // the list.
            get { return _spawnPointTransforms.ToArray(); }
        }
        
        [SerializeField]
        private bool _visualizePoints = false;
    }
}
