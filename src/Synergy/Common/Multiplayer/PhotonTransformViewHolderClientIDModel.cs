/*
 * Serializable flag that switches holder-id exchange on or off from the Inspector.
 */
using UnityEngine;

namespace Synergy.Common.Multiplayer
{
    [System.Serializable]
    public class PhotonTransformViewHolderClientIDModel
    {
        public bool SynchronizeEnabled;
    }
}
