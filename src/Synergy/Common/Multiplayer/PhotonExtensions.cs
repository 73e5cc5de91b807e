using System.Collections;
using Photon.Pun;
using UnityEngine;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;

namespace Synergy.Common.Multiplayer
{
    public static class PhotonExtensions
    {
        /// <summary>
        /// This is an extension that uses the static method on the PhotonMessageManager class to remove the boilerplate of requesting ownership of a
        /// photonView and destroying said photonView after we've confirmed that we are the owner
        /// </summary>
        /// <param name="photonView"></param>
        public static void TakeOwnershipAndDestroy(this PhotonView photonView, MonoBehaviour coroutineParent = null)
        {
            // Without a coroutine parent the coroutine runs on the view being destroyed, which
            // also stops when that object is disabled or destroyed.
            if (coroutineParent == null)
            {
                photonView.StartCoroutine(DestroyWhenOwner(photonView));  
            }
            else
            {
                coroutineParent.StartCoroutine(DestroyWhenOwner(photonView));  
            }
        }
        
        private static IEnumerator DestroyWhenOwner(PhotonView photonView)
        {
            if (photonView.IsMine == false)
            {
                // Destroy is only allowed by the owner, so ownership is requested and the
                // coroutine waits each frame until it arrives.
                PhotonMessageManager.RequestOwnershipSafe(photonView);
                var wait = new WaitForEndOfFrame();
                // There is no timeout; if ownership never arrives this loop keeps waiting as long
                // as its host object is alive.
                while (photonView.IsMine == false)
                {
                    yield return wait;
                }
            }
            PhotonNetwork.Destroy(photonView.gameObject);
        }
    }
}
