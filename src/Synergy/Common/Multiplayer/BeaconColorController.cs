/*
 * Colors a beacon's renderers on every client. SetColor applies the color locally and sends a
 * buffered RPC to the other clients, so players who join later also receive the latest color. The
 * RPC replaces only red, green and blue and keeps each material's alpha.
 */
using Photon.Pun;
using UnityEngine;
using BelvoTo.Multiplayer.PhotonImplementation;

namespace Synergy.Common.Multiplayer
{
    [RequireComponent(typeof(PhotonView))]
    public class BeaconColorController : MonoBehaviour
    {
        [SerializeField] private MeshRenderer[] _coloredRenderers;

        private PhotonView _photonView;

        public void SetColor(Color beaconColor)
        {
            // Applied locally first, because OthersBuffered does not send the RPC back to the
            // caller.
            RPCSetBeaconColor(beaconColor.r, beaconColor.g, beaconColor.b);

            if (_photonView == null)
            {
                // Looked up lazily. RequireComponent ensures that a PhotonView exists on this
                // object.
                _photonView = GetComponent<PhotonView>();
            }

            PhotonMessageManager.SendMessage<float, float, float>(_photonView, RPCSetBeaconColor, RpcTarget.OthersBuffered,
                beaconColor.r, beaconColor.g, beaconColor.b);
        }

        [PunRPC]
        private void RPCSetBeaconColor(float r, float g, float b)
        {
            foreach (MeshRenderer r1 in _coloredRenderers)
            {
                // Reading renderer.material gives that renderer its own material instance, so
                // shared materials stay unchanged.
                Color c = r1.material.color;
                c.r = r;
                c.g = g;
                c.b = b;
                r1.material.color = c;
            }
        }
    }
}
