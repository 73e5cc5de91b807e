using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Sits on the text viewer's content rect and keeps its scrollbar's height equal to the rect's.
    /// </summary>
    public class TextViewerScrollbarScaler : MonoBehaviour
    {
        [SerializeField] private RectTransform _scrollbar;

        private void LateUpdate()
        {
            if (_scrollbar != null)
            {
                var size = _scrollbar.sizeDelta;
                size.y = ((RectTransform)transform).sizeDelta.y;
                _scrollbar.sizeDelta = size;
            }
        }
    }
}
