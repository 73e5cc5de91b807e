/*
 * Enables the managed EventTrigger while the permission is granted and disables it when revoked,
 * so its pointer events stop firing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BelvoTo.ContentSystem.PermissionSystem
{
	public class PermissionEventMouseOver : BaseSynergyPermissionInteractibleBehaviour<EventTrigger>
	{
		protected override void OnPermissionGranted()
		{
			ManagedComponent.enabled = true;
		}

		protected override void OnPermissionRevoked()
		{
			ManagedComponent.enabled = false;
		}
	}
}
