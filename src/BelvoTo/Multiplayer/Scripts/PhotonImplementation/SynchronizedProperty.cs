/*
 * Mirrors one value-type setting through a Photon player's custom properties, stored under a
 * caller-chosen key on the owner of the given PhotonView. The owner writes with SetValue, which
 * only publishes and never fires the callback. Other clients must call CheckValueChanged to copy
 * the published value in and receive onValueChanged when it differs from the last one seen.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BelvoTo.Multiplayer.Scripts.PhotonImplementation
{
    public class SynchronizedProperty<T> where T : struct
    {
        private readonly string _key;
        private readonly PhotonView _photonView;
        private readonly Player _player;
        private T _currentValue;
        private readonly Action<T> _onValueChanged;

        public SynchronizedProperty(string key, PhotonView player, T initialValue, Action<T> onValueChanged)
        {
            _key = key;
            _photonView = player;
            // Owner is read once here, so the property keeps using this player even if the view
            // changes owner later.
            _player = _photonView.Owner;
            _currentValue = initialValue;
            _onValueChanged = onValueChanged;

            if (_photonView.IsMine)
            {
                SetValue(_currentValue);
            }
        }

        public void SetValue(T value)
        {
            var t1 = new Hashtable { { _key, value } };
            _player.SetCustomProperties(t1);
        }

        public void CheckValueChanged()
        {
            if (_photonView == null || _player == null)
            {
                return;
            }

            if (_photonView.IsMine)
            {
                return;
            }

            if (!_player.CustomProperties.ContainsKey(_key))
            {
                return;
            }

            // The unboxing cast throws InvalidCastException if another type was stored under this
            // key. Equals on the boxed structs compares by value.
            var newValue = (T)_player.CustomProperties[_key];

            // Ignore if the value didn't change
            if (Equals(newValue, _currentValue))
            {
                return;
            }

            _currentValue = newValue;
            _onValueChanged?.Invoke((T)newValue);
        }


    }
}
