using System;
using Photon.Pun;
using UnityEngine;

namespace BelvoTo.Multiplayer.PhotonImplementation
{
    /// <summary>
    /// Spawns objects locally and gives them a view id, so each client can build the same object
    /// under the same id.
    /// </summary>
    public class PhotonObjectFactory : INetworkedObjectFactory
    {
        /// <summary>
        /// The id is allocated for the scene (true), so it is not tied to the local player. Other
        /// clients need this id to spawn their copy.
        /// </summary>
        public GameObject SpawnObject(GameObject prefab)
        {
            // Note! We're assuming that prefab is registered to be used with PhotonNetwork.Instantiate!
            int newViewID = PhotonNetwork.AllocateViewID(true);
            return SpawnObject(newViewID, prefab);

        }

        /// <summary>
        /// Only the first PhotonView found, in hierarchy order, gets the id. Any other views on
        /// children keep theirs. Errors are logged and return null instead of throwing.
        /// </summary>
        public GameObject SpawnObject(int viewId, GameObject prefab)
        {
            // Instantiate locally. The viewID and photonViews on all clients should have been taken care of before this operation.
            try
            {
                GameObject newObj = GameObject.Instantiate(prefab);
                var photonViews = newObj.GetComponentsInChildren<PhotonView>();

                // Makes sure there is always a view to carry the id.
                if (photonViews.Length == 0)
                {
                    // if no photonviews found, add a PhotonView (base) component on top.
                    var newView = newObj.AddComponent<PhotonView>();
                    photonViews = new PhotonView[] {newView};
                }

                photonViews[0].ViewID = viewId;

                return newObj;
            }
            catch (Exception ex)
            {
                Debug.LogError("Exception: " + ex.Message + "\n" + ex.StackTrace);

                return null;
            }
        }
    }
}
