/*
 * Shows this GameObject while the permission is granted and deactivates the whole object when it
 * is revoked.
 */
using UnityEngine;

namespace BelvoTo.ContentSystem.PermissionSystem
{
    public class PermissionGameObject : BaseSynergyPermissionBehaviour
    {
        protected override void OnPermissionGranted()
        {
            gameObject.SetActive(true);
        }

        protected override void OnPermissionRevoked()
        {
            gameObject.SetActive(false);
        }
    }
}
