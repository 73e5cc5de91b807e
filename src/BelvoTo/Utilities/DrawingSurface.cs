/*
 * Holds whether drawing is allowed, a change counter and an owner Transform, notifying listeners
 * when a non-null owner is assigned. A listener that subscribes after the owner is set is called
 * at once with it.
 */
using System;
using UnityEngine;

namespace BelvoTo.Utilities
{
    public class DrawingSurface : MonoBehaviour
    {
        private Transform _drawingOwner;
        public bool IsDrawingAllowed { get; set; }

        public int DirtyFlag { get; protected set; }

        public Transform DrawingOwner
        {
            private get => _drawingOwner;
            set
            {
                _drawingOwner = value;

                if (value == null)
                    return;

                _onOwnerSet?.Invoke(value);
            }
        }

        public event Action<Transform> OnOwnerSet
        {
            add
            {
                // Unity's == makes a destroyed owner count as null, so only a live owner is passed
                // to the new handler.
                if (!(DrawingOwner == null || DrawingOwner.gameObject == null))
                    value(DrawingOwner);

                _onOwnerSet += value;
            }

            remove => _onOwnerSet -= value;
        }

        private event Action<Transform> _onOwnerSet;

        protected virtual void Awake() {}

        public void MarkDirty()
        {
            ++DirtyFlag;
        }
    }
}
