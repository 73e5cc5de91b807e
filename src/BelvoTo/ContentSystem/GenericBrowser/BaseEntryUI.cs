/*
 * Displays one browser entry's thumbnail on a UI prefab: a main Image, an optional background
 * Image that mirrors it, and an optional loader Image for a thumbnail that is still pending.
 * ShowLoadingThumbnail hides the thumbnail images and enables the loader, and the next
 * SetThumbnail or SetSprite reverses that. Without a loader image, the loading state instead sets
 * both images to a null sprite and leaves them enabled. SetPermission swaps in a greyscale
 * material when access is denied, and subclasses override HighlightSearchTerms to mark matching
 * words.
 */
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.GenericBrowser
{
    public class BaseEntryUI : MonoBehaviour
    {
        [Header("Main References")]
        [SerializeField]
        private Image _thumbnailHolder;

        [SerializeField]
        private Image _thumbnailLoaderImage;

        [Header("Background (Skips load if null)")]
        [SerializeField]
        private Image _thumbnailBackgroundHolder;

        [SerializeField]
        protected Material _greyscaleMat;

        /// <summary>
        /// True only from ShowLoadingThumbnail enabling the loader until the next SetThumbnail. It
        /// stops ShowLoadingThumbnail from running twice and tells SetThumbnail to hide the loader
        /// again.
        /// </summary>
        private bool _showingThumbnailLoader = false;
        protected Sprite _sprite;

        protected virtual void Start() { }

        public virtual void SetSprite(Sprite sprite)
        {
            _sprite = sprite;
            SetThumbnail(sprite);
        }

        public virtual void SetThumbnail(Sprite thumbnail)
        {
            _sprite = thumbnail;
            if (_showingThumbnailLoader)
            {
                _showingThumbnailLoader = false;
                _thumbnailLoaderImage.enabled = false;
            }
            DoSetThumbnail(thumbnail);
        }

        private void DoSetThumbnail(Sprite thumbnail)
        {

            if (_thumbnailHolder != null)
            {
                _thumbnailHolder.sprite = thumbnail;
                _thumbnailHolder.enabled = true;
            }

            if (_thumbnailBackgroundHolder != null)
            {
                _thumbnailBackgroundHolder.sprite = thumbnail;
                _thumbnailBackgroundHolder.enabled = true;
            }
        }

        public void SetPermission(bool hasPermission)
        {
            // Unlike the other methods this needs _thumbnailHolder assigned; a null material makes
            // the Image use its default material.
            _thumbnailHolder.material = hasPermission ? null : _greyscaleMat;
        }

        internal void ShowLoadingThumbnail()
        {
            if (!_showingThumbnailLoader)
            {
                if (_thumbnailLoaderImage != null)
                {
                    _showingThumbnailLoader = true;
                    _thumbnailLoaderImage.enabled = true;
                    if (_thumbnailHolder != null)
                    {
                        _thumbnailHolder.enabled = false;
                    }

                    if (_thumbnailBackgroundHolder != null)
                    {
                        _thumbnailBackgroundHolder.enabled = false;
                    }
                }
                else // Use default thumbnail if no loader is provided
                {
                    DoSetThumbnail(null);
                }
            }
        }

        protected void HighlightWordsInTMP(TMPro.TMP_Text tmp, string[] searchWords)
        {
            // Forwards to the shared search utility with two fixed colour arguments.
            SearchUtility.HighlightWordsInTMP(tmp, searchWords, "=#0000ffaa", "=#555555ff");
        }

        public virtual void HighlightSearchTerms(string[] searchWords) { }


    }
}
