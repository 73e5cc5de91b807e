/*
 * Shows the content setup's image on a RawImage, then rescales the content parent so its x:y
 * proportions match the texture's width:height, with the longer side kept at 1. DestroyViewer
 * hands the texture to the storage backend only if this viewer assigned one.
 */
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Will scale up a plane to match the aspect ratio of the image
    /// and display on that plane
    /// </summary>
    public class ImageViewer : Base2DViewer
    {
        [SerializeField]
        private RawImage _imagePlane;
        [SerializeField]
        private GameObject _backpanel;

        /// <summary>
        /// Set only in LoadContentForType, so a viewer that never loaded releases nothing.
        /// </summary>
        private bool _hasChangedImage = false;
        protected override void LoadContentForType()
        {
            _imagePlane.gameObject.SetActive(true);
            _backpanel.SetActive(true);

            _imagePlane.texture = _contentSetup.Image;
            _hasChangedImage = true;
            ScaleViewerToContent(_imagePlane.texture, _contentParent);
            _contentLoadedSuccesfully.Invoke();
        }

        public override void DestroyViewer()
        {
            if (_hasChangedImage)
            {
                ContentSpaceManager.Instance.StorageManager.GetBackend().ReleaseUnityObject(_imagePlane.texture);
                _imagePlane.texture = null;
            }
        }

        private static void ScaleViewerToContent(Texture texture, Transform parent)
        {
            // A 1920x1080 texture gives a ratio of about 1.78, so y becomes about 0.56; a
            // 1080x1920 texture gives 0.5625, so x shrinks instead.
            var ratio = (float)texture.width / texture.height;
            var scale = Vector3.one;
            if (ratio > 1.0f)
            {
                scale.y /= ratio;
            }
            else
            {
                scale.x *= ratio;
            }
            parent.localScale = scale;
        }
    }
}
