/*
 * Makes the locally owned networked object follow the main camera; copies owned by other players
 * disable this component on their first Update.
 */
using UnityEngine;
using Photon.Pun;

namespace Synergy.Common.Multiplayer
{
	[RequireComponent(typeof(PhotonView))]
	public class FollowMainCamera : FollowTransform
	{
		protected override void Update()
		{
			if (!GetComponent<PhotonView>().IsMine)
			{
				enabled = false;
				return;
			}

			if (_targetTransform == null)
			{
				_targetTransform = Camera.main.transform;
			}

			base.Update();
		}
	}
}
