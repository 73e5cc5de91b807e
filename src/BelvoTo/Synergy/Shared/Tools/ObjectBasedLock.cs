/*
 * Lock that is active while it holds at least one key; OnActiveStateChanged fires only when that
 * state changes. Any object can be a key, compared by the HashSet's default equality, and
 * CreateAndAddKey returns a new unique Key.
 */
using System;
using System.Collections.Generic;

namespace BelvoTo.Synergy.Shared.Tools
{
    public class ObjectBasedLock
    {
        public event Action<bool> OnActiveStateChanged;
        HashSet<object> _lockKeys = new HashSet<object>();
        public bool active { get; private set; }

        public void AddKey(object key)
        {
            // Adding a key that is already held has no effect, so a key counts once.
            if (_lockKeys.Contains(key))
                return;
            _lockKeys.Add(key);
            SetActiveState(true);
        }

        public object CreateAndAddKey()
        {
            Key key = new Key();
            _lockKeys.Add(key);
            SetActiveState(true);
            return key;
        }

        public void RemoveKey(object key)
        {
            // Removing a key that is not held does nothing.
            if (!_lockKeys.Remove(key))
                return;
            if (_lockKeys.Count == 0)
            {
                SetActiveState(false);
            }
        }

        private void SetActiveState(bool locked)
        {
            if (active == locked)
                return;
            active = locked;
            OnActiveStateChanged?.Invoke(locked);
        }

        private class Key
        {
            public readonly int value;

            /// <summary>
            /// Shared by all locks; starts at int.MinValue and goes up by one for each new key.
            /// </summary>
            private static int _nextInt = Int32.MinValue;

            public Key()
            {
                value = _nextInt;
                _nextInt++;
            }

            /// <summary>
            /// Keys are equal when their values match, and the value also serves as the hash code.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null || GetType() != obj.GetType())
                {
                    return false;
                }

                Key key = (Key)obj;

                return value == key.value;
            }

            public override int GetHashCode()
            {
                return value;
            }

            public override string ToString()
            {
                return $"Key value: {value}";
            }
        }
    }
}
