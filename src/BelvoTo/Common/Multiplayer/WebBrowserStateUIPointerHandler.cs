/*
 * Tracks whether the pointer is over this object and raises IsPointedAtChanged with the new value
 * on each enter and exit. Disabling clears the flag without raising the event, so listeners are
 * not told.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BelvoTo.Common.Multiplayer
{
    public class WebBrowserStateUIPointerHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private bool _isPointedAt;
        public bool IsPointedAt => _isPointedAt;

        public event Action<bool> IsPointedAtChanged;
     
        private void OnDisable()
        {
            _isPointedAt = false;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isPointedAt = true;
            IsPointedAtChanged?.Invoke(_isPointedAt);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isPointedAt = false;
            IsPointedAtChanged?.Invoke(_isPointedAt);
        }
    }
}
