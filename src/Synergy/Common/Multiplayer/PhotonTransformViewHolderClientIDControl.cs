/*
 * Holds the id of the client holding the object, starting at -1, and exchanges it through the
 * Photon stream when the model enables it. On write it sends the given id and keeps it; on read it
 * replaces the stored id with the received int. When disabled it neither writes nor reads, so both
 * ends need the same setting.
 */
using Photon.Pun;
using UnityEngine;

namespace Synergy.Common.Multiplayer
{
    public class PhotonTransformViewHolderClientIDControl
    {
        private PhotonTransformViewHolderClientIDModel m_Model;
        private int _holderClientID = -1;

        public PhotonTransformViewHolderClientIDControl(PhotonTransformViewHolderClientIDModel model)
        {
            m_Model = model;
        }

        public void SetHolderClientID(int holderClientID)
        {
            _holderClientID = holderClientID;
        }

        public int GetHolderClientID()
        {
            return _holderClientID;
        }

        public void OnPhotonSerializeView(int holderID, PhotonStream stream, PhotonMessageInfo info)
        {
            // Skipping both write and read keeps the stream consistent only if every client has
            // the same flag.
            if (!m_Model.SynchronizeEnabled) return;

            if (stream.IsWriting)
            {
                stream.SendNext(holderID);
                _holderClientID = holderID;
            }
            else
            {
                _holderClientID = (int)stream.ReceiveNext();
            }
        }
    }
}
