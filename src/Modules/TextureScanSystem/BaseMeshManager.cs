/*
 * Abstract base for components that generate spatial meshes, report added, updated and removed
 * MeshFilters through three delegate fields, and can stop, clear and list the generated meshes.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;

namespace Modules.TextureScanSystem
{
    public abstract class BaseMeshManager : MonoBehaviour
    {
        public System.Action<MeshFilter> MeshAdded, MeshUpdated, MeshRemoved;

        public abstract GameObject GetSpatialGameObject();

        public abstract Task StartMeshGeneration();

        public abstract void StopMeshGeneration();

        public abstract void ClearGeneratedMeshes();

        public abstract IEnumerable<MeshFilter> GetGeneratedMeshes();
    }
}
