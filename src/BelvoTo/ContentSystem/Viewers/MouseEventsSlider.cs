/*
 * Extends the UI slider so it reports its value when a pointer press begins, and once more when
 * the interaction ends through pointer release or deselection. A flag pairs each begin with at
 * most one end.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BelvoTo.ContentSystem.Viewers
{
    public class MouseEventsSlider : Slider
    {
        [SerializeField] private bool _interaction = default;

        public event Action<float> DragBegin;
        public event Action<float> DragEnd;

        public override void OnPointerDown(PointerEventData eventData)
        {
            _interaction = true;

            DragBegin?.Invoke(value);

            base.OnPointerDown(eventData);
        }

        public void OnEndDrag()
        {
            // The flag stops a pointer-up followed by a deselect from raising DragEnd twice.
            if (_interaction)
            {
                DragEnd?.Invoke(value);
            }
            _interaction = false;
        }

        public override void OnPointerUp(PointerEventData data)
        {
            OnEndDrag();
            base.OnPointerUp(data);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            OnEndDrag();
            base.OnDeselect(eventData);
        }
    }
}
