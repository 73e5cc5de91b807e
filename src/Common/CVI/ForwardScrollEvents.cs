using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Common.CVI
{
    /// <summary>
    /// Hands scroll events on to the nearest ScrollRect above, so a field inside a scroll view does
    /// not swallow the wheel.
    /// </summary>
    public class ForwardScrollEvents : MonoBehaviour, IScrollHandler
    {
        public void OnScroll(PointerEventData eventData)
        {
            var scrollRect = transform.parent != null ? transform.parent.GetComponentInParent<ScrollRect>() : null;

            if (scrollRect != null)
                scrollRect.OnScroll(eventData);
        }
    }
}
