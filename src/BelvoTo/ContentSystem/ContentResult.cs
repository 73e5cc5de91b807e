/*
 * Carries the outcome of a spawn attempt: either the spawned GameObject, with WasSpawned true and
 * no MemoryError, or a MemoryError, with WasSpawned false and SpawnedObject left null.
 */
using UnityEngine;
using BelvoTo.ContentSystem.DataManagement.Memory;

namespace BelvoTo.ContentSystem
{
    public class ContentResult
    {
        public GameObject SpawnedObject { get; }
        public bool WasSpawned { get; }
        public MemoryError MemoryError { get; }

        public ContentResult(MemoryError memoryError)
        {
            WasSpawned = false;
            MemoryError = memoryError;
        }

        public ContentResult(GameObject spawnedObject)
        {
            SpawnedObject = spawnedObject;
            WasSpawned = true;
            MemoryError = null;
        }
    }
}
