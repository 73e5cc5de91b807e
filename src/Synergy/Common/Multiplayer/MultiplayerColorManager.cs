using Photon.Pun;
using UnityEngine;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer
{
    /// <summary>
    /// Gives the local user a colour of their own, chosen by actor number from the list and
    /// cycling through it.
    /// </summary>
    public class MultiplayerColorManager : MonoSingleton<MultiplayerColorManager>
    {
        [SerializeField]
        private Color[] _uniqueColors =
        {
            Color.blue,
            Color.red,
            new Color32(255, 215, 0, 255),
            new Color32(199, 21, 133, 255),
            Color.green,
            Color.cyan,
            new Color32(0, 100, 0, 255),
            new Color32(30, 144, 255, 255)
        };

        public Color GetUniqueColor()
        {
            // Actor numbers start at 1, so the first actor gets the first colour.
            var index = Mathf.Max(PhotonNetwork.LocalPlayer.ActorNumber - 1, 0);
            return _uniqueColors[index % _uniqueColors.Length];
        }
    }
}
