/*
 * Keeps one value in the current Photon room's custom properties and reports it to a callback as
 * it changes. The key joins uniqueKeyId with the view's ViewID, so each view gets its own entry. A
 * coroutine on routineRunner waits for a room, seeds the entry with the local value if the room
 * lacks it, and waits for the entry to appear. From then on, at every end of frame it compares the
 * room value with the last applied local value and, on a difference, adopts the room value and
 * invokes the callback.
 */
using System;
using System.Collections;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace BelvoTo.Multiplayer.Scripts.PhotonImplementation
{
    public class SynchronizedRoomProperty<T> where T : IEquatable<T>
    {
        /// <summary>
        /// One shared yield instruction serves every instance and loop iteration, so polling
        /// allocates nothing per frame.
        /// </summary>
        private static readonly WaitForEndOfFrame Wait = new WaitForEndOfFrame();
        private readonly string _key;
        private Action<T> _onValueChanged;
        private readonly Hashtable _localTable;
        private readonly Hashtable _networkTable;

        private T LocalValue
        {
            get => (T) _localTable[_key];
            set => _localTable[_key] = value;
        }

        private T NetworkValue
        {
            get => (T) PhotonNetwork.CurrentRoom.CustomProperties[_key];
            set
            {
                // _networkTable is reused as the single-entry payload, so only this key is sent.
                _networkTable[_key] = value;
                Debug.Log($"SynchronizedRoomProperty {_networkTable}");
                PhotonNetwork.CurrentRoom.SetCustomProperties(_networkTable);
            }
        }

        public SynchronizedRoomProperty(PhotonView onView, Action<T> onValueChanged, string uniqueKeyId,
                                        T nullValue, MonoBehaviour routineRunner)
        {
            // For uniqueKeyId "score" and ViewID 1001, the key is "score1001". Both tables start
            // holding nullValue under it.
            _key = uniqueKeyId + onView.ViewID;
            _networkTable = new Hashtable
                            {
                                {
                                    _key, nullValue
                                }
                            };

            _localTable = new Hashtable
                          {
                              {
                                  _key, nullValue
                              }
                          };

            _onValueChanged = onValueChanged;
            routineRunner.StartCoroutine(ValueCheckRoutine());
        }

        ~SynchronizedRoomProperty()
        {
            _onValueChanged = null;
        }

        private IEnumerator ValueCheckRoutine()
        {
            while (PhotonNetwork.CurrentRoom == null)
            {
                yield return Wait;
            }

            if (!PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(_key))
            {
                NetworkValue = LocalValue;
            }

            // The seeded write may not be visible yet, so this waits until the room reports the
            // key before the first read.
            while (PhotonNetwork.CurrentRoom == null || !PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(_key))
            {
                yield return Wait;
            }

            // This first pass always invokes the callback, even when the room value equals
            // nullValue.
            SetValue(NetworkValue);

            while (true)
            {
                yield return Wait;

                while (PhotonNetwork.CurrentRoom == null)
                {
                    yield return Wait;
                }

                var networkValue = NetworkValue;
                var localValue = LocalValue;

                if (networkValue.Equals(localValue))
                {
                    continue;
                }

                SetValue(networkValue);
            }
        }

        /// <summary>
        /// Writes only to the room. The callback fires later, when the polling loop sees the new
        /// room value differ from the local one.
        /// </summary>
        public void UpdateRoomValue(T toValue)
        {
            NetworkValue = toValue;
        }

        private void SetValue(T value)
        {
            LocalValue = value;
            _onValueChanged(value);
        }

        /// <summary>
        /// Changes only the local copy and fires no callback. If the room value differs, the next
        /// poll restores the room value and invokes the callback.
        /// </summary>
        public void UpdateLocalValue(T toValue)
        {
            LocalValue = toValue;
        }
    }
}
