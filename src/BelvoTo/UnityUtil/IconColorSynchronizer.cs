/*
 * Each LateUpdate, copies the colour held by the CanvasRenderer of a Selectable's target graphic
 * onto the Image on this object.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.UnityUtil
{
    [RequireComponent(typeof(Image))]
    public class IconColorSynchronizer : MonoBehaviour
    {
        [SerializeField] private Selectable _selectable;

        private Image _image;

        private void Start()
        {
            _image = GetComponent<Image>();
        }

        /// <summary>
        /// LateUpdate runs after every Update and coroutine step, so a renderer colour changed
        /// earlier in the frame is copied in that same frame.
        /// </summary>
        private void LateUpdate()
        {
            // Skips the copy until a selectable, its target graphic and that graphic's renderer
            // are all available.
            if (_selectable?.targetGraphic?.canvasRenderer == null)
            {
                return;
            }

            _image.color = _selectable.targetGraphic.canvasRenderer.GetColor();
        }
    }
}
