/*
 * Drives a panel where a captured image is named and tagged before upload, and reports the user's
 * choices through events. Initialize must run before the upload button is used, because the upload
 * handler reads tags through the given ContentSystemManager. Show fills in the title and
 * thumbnail. Upload checks for a non-blank title and at least one tag, then raises OnUpload.
 * Cancel asks for confirmation before raising OnCancel. The owner then calls ShowLoading or one of
 * the result popups. The panel tracks one popup at a time in _imageCapturePopup, and each new
 * popup closes the previous one.
 */
using System;
using System.Collections.Generic;
using Common.CVI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Synergy.Modules.PopupSystem;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;

namespace BelvoTo.Synergy.Shared.UI
{
    public class ImageCaptureUploaderUI : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private RawImage _thumbnailImage;
        [SerializeField] private AspectRatioFitter _thumbnailAspectRatioFitter;
        [SerializeField] private TMP_InputField _titleInputField;
        [SerializeField] private Button _cancelButton;
        [SerializeField] private Button _uploadButton;

        [Header("Loading Panel")]
        [SerializeField] private LoadingPanel _loadingPanel;

        [Header("Tags")]
        [SerializeField] private TMP_InputField _tagSearchInputField;

        public TMP_InputField titleInputField
        {
            get { return _titleInputField; }
        }

        public TMP_InputField tagSearchInputField
        {
            get { return _tagSearchInputField; }
        }

        /// <summary>
        /// Set only through SetInputFieldSelected, so it always names the field most recently
        /// selected by the user or by Show.
        /// </summary>
        public TMP_InputField selectedInputField { get; private set; }

        public LoadingPanel loadingPanel
        {
            get { return _loadingPanel; }
        }

        /// <summary>
        /// Swaps the raw image texture directly, without changing the aspect ratio or enabled state
        /// that Show adjusts.
        /// </summary>
        public Texture thumbnail
        {
            get { return _thumbnailImage.texture; }
            set { _thumbnailImage.texture = value; }
        }

        /// <summary>
        /// Each event starts with an empty delegate, so raising it needs no null check even with no
        /// subscribers.
        /// </summary>
        public event Action<TMP_InputField> OnInputFieldSelected = delegate { };
        public event Action<TMP_InputField> OnInputFieldSubmit = delegate { };
        public event Action<Texture2D, string, List<string>> OnUpload = delegate { };
        public event Action OnCancel = delegate { };

        private ContentSystemManager _contentSystemManager;
        private float _defaultThumbnailAspectRatio;
        private const float _imgPopupSize = 2f;
        /// <summary>
        /// Used as the OffsetZ of the popups this panel requests.
        /// </summary>
        private const float _imgPopupOffset = -1f;

        /// <summary>
        /// The popup currently opened by this panel; it is closed before any new one is requested,
        /// so popups do not stack.
        /// </summary>
        private SynergyPopup _imageCapturePopup;

        public void Initialize(ContentSystemManager contentSystemManager)
        {
            _contentSystemManager = contentSystemManager;
            // The fitter's aspect ratio at this moment is kept as the fallback for Show with a
            // null thumbnail; if Initialize never ran, that fallback stays 0.
            _defaultThumbnailAspectRatio = _thumbnailAspectRatioFitter.aspectRatio;
        }

        private void Awake()
        {
            _titleInputField.onSelect.AddListener((value) =>
            {
                SetInputFieldSelected(_titleInputField);
            });
            // On submit the title is trimmed before listeners hear about it, so they see the
            // cleaned text.
            _titleInputField.onSubmit.AddListener((value) =>
            {
                OnTitleEndEdit(value);
                OnInputFieldSubmit(_titleInputField);
            });
            // Trimming also runs when editing ends without submit, so "  Cat " becomes "Cat"
            // either way.
            _titleInputField.onEndEdit.AddListener(OnTitleEndEdit);

            // The tag search field only forwards selection and submit; its text is not trimmed
            // here.
            _tagSearchInputField.onSelect.AddListener((value) =>
            {
                SetInputFieldSelected(_tagSearchInputField);
            });
            _tagSearchInputField.onSubmit.AddListener((value) =>
            {
                OnInputFieldSubmit(_tagSearchInputField);
            });

            _cancelButton.onClick.AddListener(OnCancelClicked);
            _uploadButton.onClick.AddListener(OnUploadClicked);
        }

        public void ShowLoading()
        {
            gameObject.SetActive(true);
            _loadingPanel.Show();
        }

        /// <summary>
        /// Hides the loading panel and marks the title field as selected, which also raises
        /// OnInputFieldSelected.
        /// </summary>
        public void Show(string title, Texture2D thumbnail)
        {
            gameObject.SetActive(true);
            _loadingPanel.Hide();

            _titleInputField.text = title;
            SetInputFieldSelected(_titleInputField);

            if (thumbnail != null)
            {
                _thumbnailImage.enabled = true;
                _thumbnailImage.texture = thumbnail;
                // The float cast avoids integer division: 1920x1080 gives 1.777… rather than 1.
                _thumbnailAspectRatioFitter.aspectRatio = (float)thumbnail.width / thumbnail.height;
            }
            else
            {
                // With no thumbnail the image is hidden and the ratio returns to the value
                // captured in Initialize.
                _thumbnailImage.texture = null;
                _thumbnailImage.enabled = false;
                _thumbnailAspectRatioFitter.aspectRatio = _defaultThumbnailAspectRatio;
            }
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private void SetInputFieldSelected(TMP_InputField inputField)
        {
            selectedInputField = inputField;
            OnInputFieldSelected(inputField);
        }

        private void OnTitleEndEdit(string newTitle)
        {
            _titleInputField.text = newTitle.Trim();
        }

        private void OnCancelClicked()
        {
            if (_imageCapturePopup != null)
            {
                _imageCapturePopup.ClosePopup();
            }

            // "Cancel" only dismisses the popup; "Ok" raises OnCancel, and the panel itself stays
            // open for the subscriber to handle.
            RequestPopupSettings settings = new RequestPopupSettings
            {
                Header = "Discard image?",
                Message = "Do you want to discard this image?",
                MessageType = PopupManager.MessageType.error,
                ParentTransform = transform,
                OffsetZ = _imgPopupOffset,
                Buttons = new List<PopupButton>
                {
                    new PopupButton("Cancel", null),
                    new PopupButton("Ok", () =>
                    {
                        OnCancel();
                    })
                },
            };

            // Send the request
            _imageCapturePopup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(settings);
        }

        private void OnUploadClicked()
        {
            string title = _titleInputField.text;

            // Catches null, empty and spaces-only titles; the popup reports the error and no
            // upload is raised.
            if (string.IsNullOrWhiteSpace(title))
            {
                if (_imageCapturePopup != null)
                {
                    _imageCapturePopup.ClosePopup();
                }

                RequestPopupSettings settings = new RequestPopupSettings
                {
                    Header = "Invalid title",
                    Message = "The title must not be empty",
                    MessageType = PopupManager.MessageType.error,
                    ParentTransform = transform,
                    OffsetZ = _imgPopupOffset,
                    Buttons = new List<PopupButton>
                    {
                        new PopupButton("Ok", null)
                    },
                };

                // Send the request
                _imageCapturePopup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(settings);
                return;
            }

            // Tags come from the content system's tag collection, not from this panel, and the
            // returned list is passed on as is.
            List<string> tags = _contentSystemManager.TagCollection.IncludedTags;

            if (tags.Count == 0)
            {
                if (_imageCapturePopup != null)
                {
                    _imageCapturePopup.ClosePopup();
                }

                RequestPopupSettings settings = new RequestPopupSettings
                {
                    Header = "Not enough tags",
                    Message = "You must specify at least one tag",
                    MessageType = PopupManager.MessageType.error,
                    ParentTransform = transform,
                    OffsetZ = _imgPopupOffset,
                    Buttons = new List<PopupButton>
                    {
                        new PopupButton("Ok", null)
                    },
                };

                // Send the request
                _imageCapturePopup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(settings);
                return;
            }

            // The explicit cast throws if a non-Texture2D was assigned through the thumbnail
            // property; a null texture passes through as null.
            OnUpload((Texture2D)_thumbnailImage.texture, title, tags);
        }

        /// <summary>
        /// Hides the loading panel and replaces any open popup; onClick runs when the user presses
        /// Ok.
        /// </summary>
        public void ShowErrorPopup(Action onClick = null)
        {
            _loadingPanel.Hide();

            if (_imageCapturePopup != null)
            {
                _imageCapturePopup.ClosePopup();
            }

            RequestPopupSettings settings = new RequestPopupSettings
            {
                Header = "Error",
                Message = "Upload was not completed",
                MessageType = PopupManager.MessageType.error,
                ParentTransform = transform,
                OffsetZ = _imgPopupOffset,
                Buttons = new List<PopupButton>
                {
                    new PopupButton("Ok", onClick),
                },
            };
            _imageCapturePopup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(settings);
        }

        public void ShowFileUploadedPopup(Action onClose = null)
        {
            _loadingPanel.Hide();

            if (_imageCapturePopup != null)
            {
                _imageCapturePopup.ClosePopup();
            }

            // onClose runs at once, before the success popup is requested, not when the user
            // dismisses it.
            if (onClose != null)
            {
                onClose();
            }

            RequestPopupSettings settings = new RequestPopupSettings
            {
                Header = "Upload image",
                Message = "Your upload was successful",
                MessageType = PopupManager.MessageType.error,
                Buttons = new List<PopupButton>
                {
                    new PopupButton("Ok", null),
                },
            };
            _imageCapturePopup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(settings);
        }

        /// <summary>
        /// Same flow as ShowErrorPopup with a different message; onClick is wired to Ok.
        /// </summary>
        public void ShowNoImagePopup(Action onClick = null)
        {
            _loadingPanel.Hide();

            if (_imageCapturePopup != null)
            {
                _imageCapturePopup.ClosePopup();
            }

            RequestPopupSettings settings = new RequestPopupSettings
            {
                Header = "Error",
                Message = "There was a problem displaying the image",
                MessageType = PopupManager.MessageType.error,
                ParentTransform = transform,
                OffsetZ = _imgPopupOffset,
                Buttons = new List<PopupButton>
                {
                    new PopupButton("Ok", onClick),
                },
            };
            _imageCapturePopup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(settings);
        }
    }
}
