/*
 * A value type recording who owns a viewer and its current and previous state, with a binary form.
 * SetActiveState shifts the old active state into LastState. ToByteArray and FromByteArray handle
 * the same three fields in the same order, and equality and hashing cover all three.
 */
using System;
using System.IO;

namespace BelvoTo.ContentSystem.Viewers
{
    public struct ViewerState : IEquatable<ViewerState>
    {
        public enum State
        {
            Default,
            Locked,
            Owned,
            AuthoringAnimation
        }

        public string OwnerId;
        private State _activeState;
        private State _lastState;

        public State ActiveState => _activeState;

        public State LastState => _lastState;

        public static ViewerState CreateNew()
        {
            return new ViewerState { OwnerId = null, _activeState = State.Default, _lastState = State.Default };
        }

        public void SetActiveState(State newState)
        {
            // As a struct, this changes only the variable it is called on, and a copy leaves the
            // original untouched.
            _lastState = _activeState;
            _activeState = newState;
        }

        public byte[] ToByteArray()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((int)ActiveState);
                writer.Write((int)LastState);
                // A null owner is written as an empty string, which FromByteArray reads back as
                // null, so both "" and null round-trip to null.
                writer.Write(OwnerId ?? "");
                return stream.ToArray();
            }
        }

        public static ViewerState FromByteArray(byte[] bytes)
        {
            // Reads in write order: two Int32 values, then a length-prefixed string. Input that is
            // too short throws EndOfStreamException.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
            {
                ViewerState state = new ViewerState
                {
                    _activeState = (State)reader.ReadInt32(),
                    _lastState = (State)reader.ReadInt32(),
                    OwnerId = reader.ReadString()
                };

                if (state.OwnerId == "")
                    state.OwnerId = null;

                return state;
            }
        }

        public override bool Equals(object obj)
        {
            return obj is ViewerState otherState && Equals(otherState);
        }

        public bool Equals(ViewerState otherState)
        {
            return OwnerId == otherState.OwnerId && _activeState == otherState.ActiveState && _lastState == otherState.LastState;
        }

        public override int GetHashCode()
        {
            // Hashing the same fields that equality uses gives equal states equal hashes.
            return (OwnerId, _activeState, _lastState).GetHashCode();
        }

        public static bool operator ==(ViewerState lhs, ViewerState rhs)
        {
            return lhs.Equals(rhs);
        }

        public static bool operator !=(ViewerState lhs, ViewerState rhs)
        {
            return !(lhs == rhs);
        }
    }
}
