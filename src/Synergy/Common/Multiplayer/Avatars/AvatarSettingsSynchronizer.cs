/*
 * Shares each player's serialized avatar settings over Photon. The sender tags the bytes with its
 * actor number and sends an AllBuffered RPC, so every player, including the sender and anyone who
 * joins later, gets OnAvatarSettingsReceived with that id.
 */
using System;
using Photon.Pun;
using BelvoTo.Multiplayer.PhotonImplementation;

namespace Synergy.Common.Multiplayer.Avatars
{
    public class AvatarSettingsSynchronizer : MonoBehaviourPun
    {
        public event Action<int, byte[]> OnAvatarSettingsReceived;
        
        public void SendAvatarSettingsMessage(byte[] mySettingsSerialized)
        {
            int id = PhotonNetwork.LocalPlayer.ActorNumber;
            PhotonMessageManager.SendMessage<int, byte[]>(photonView, NewAvatarSetting, RpcTarget.AllBuffered, id, mySettingsSerialized);
        }

        [PunRPC]
        private void NewAvatarSetting(int id, byte[] settingsSerialized)
        {
            OnAvatarSettingsReceived?.Invoke(id, settingsSerialized);
        }
    }
}
