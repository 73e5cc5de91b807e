// Stand-in for Photon PUN 2: the driver side for tests (no product member). Every RPC sent in a room is reported, so a
// test can play the other clients by handing it on to their copies of the view; other clients' players join and leave,
// and the master's room objects arrive.
using System;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PunDriver
    {
        /// <summary>View, method name, target (null when sent to a player), player (null when sent to a target), arguments.</summary>
        public static event Action<PhotonView, string, RpcTarget?, Player, object[]> RpcSent;

        /// <summary>Another client's player enters the room this client is in (OnPlayerEnteredRoom on the next frame).</summary>
        public static Player Join(int actorNumber, string nickName) => PhotonNetwork.Arrive(actorNumber, nickName);

        /// <summary>Another client, the master, instantiated a room object: this client's copy arrives with its room view id.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation) => PhotonNetwork.InstantiateRoomObject(prefabName, position, rotation);

        /// <summary>That player leaves the room (OnPlayerLeftRoom on the next frame).</summary>
        public static void Leave(Player player) => PhotonNetwork.Depart(player);

        internal static void Sent(PhotonView view, string name, RpcTarget? target, Player player, object[] args) =>
            RpcSent?.Invoke(view, name, target, player, args);
    }
}
