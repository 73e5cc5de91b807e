/*
 * Empty Photon callbacks component that requires a PhotonView on its object.
 */
using UnityEngine;
using Photon.Pun;

namespace Synergy.Common.Multiplayer
{
	[RequireComponent(typeof(PhotonView))]
	public class HostMigrationController : MonoBehaviourPunCallbacks
	{
	}
}
