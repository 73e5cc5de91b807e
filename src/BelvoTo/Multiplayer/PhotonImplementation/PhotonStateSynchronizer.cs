/*
 * Keeps small arrays of bool, int and float values in step across clients. Set sends an
 * AllBuffered RPC naming SetValueRpc. On each receiving client, the matching overload writes the
 * value at the index and passes the whole array to that type's subscribers. Array sizes come from
 * the serialized fields and are never changed here, so they must agree on every client. An index
 * outside the range, or a null array, is ignored without any error.
 */
using BelvoTo.Multiplayer.PlayerHandling;
using Photon.Pun;
using UnityEngine;
using Photon.Realtime;
using System;

namespace BelvoTo.Multiplayer.PhotonImplementation
{
    [RequireComponent(typeof(PhotonView))]
    public class PhotonStateSynchronizer : MonoBehaviourPun
    {
        

        [SerializeField] private bool[] _boolValues;
        [SerializeField] private int[] _intValues;
        [SerializeField] private float[] _floatValues;

        /// <summary>
        /// These callbacks are multicast and cannot be unsubscribed here. They receive the live
        /// array itself, so a handler that changes it alters the stored state.
        /// </summary>
        private Action<bool[]> _boolCallback;
        private Action<int[]> _intCallback;
        private Action<float[]> _floatCallback;

        public bool[] BoolValues => _boolValues;
        public int[] IntValues => _intValues;
        public float[] FloatValues => _floatValues;

        public void SubscribeToChanges(Action<bool[]> callback)
        {
            _boolCallback += callback;
        }

        public void SubscribeToChanges(Action<int[]> callback)
        {
            _intCallback += callback;
        }

        public void SubscribeToChanges(Action<float[]> callback)
        {
            _floatCallback += callback;
        }

        public void Set(int index, bool value)
        {
            // AllBuffered makes Photon store the call for players who join later, so each Set is
            // replayed to them and they rebuild the current values.
            photonView.SendMessage<int, bool>(SetValueRpc, RpcTarget.AllBuffered, index, value);
        }
        public void Set(int index, int value)
        {
            photonView.SendMessage<int, int>(SetValueRpc, RpcTarget.AllBuffered, index, value);
        }
        public void Set(int index, float value)
        {
            photonView.SendMessage<int, float>(SetValueRpc, RpcTarget.AllBuffered, index, value);
        }

        [PunRPC]
        private void SetValueRpc(int index, bool value)
        {
            if (_boolValues == null || index < 0 || index >= _boolValues.Length)
            {
                return;
            }

            _boolValues[index] = value;

            if (_boolValues.Length > 0)
            {
                _boolCallback?.Invoke(_boolValues);
            }
        }
        [PunRPC]
        private void SetValueRpc(int index, int value)
        {
            if (_intValues == null || index < 0 || index >= _intValues.Length)
            {
                return;
            }

            _intValues[index] = value;

            if (_intValues.Length > 0)
            {
                _intCallback?.Invoke(_intValues);
            }
        }
        [PunRPC]
        private void SetValueRpc(int index, float value)
        {
            if (_floatValues == null || index < 0 || index >= _floatValues.Length)
            {
                return;
            }

            _floatValues[index] = value;

            if (_floatValues.Length > 0)
            {
                _floatCallback?.Invoke(_floatValues);
            }
        }
    }

}
