/*
 * Abstracts creating a networked instance of a prefab, returning the spawned GameObject.
 */
using UnityEngine;

namespace BelvoTo.Multiplayer
{
    public interface INetworkedObjectFactory
    {
        GameObject SpawnObject(GameObject prefab);
    }
}
