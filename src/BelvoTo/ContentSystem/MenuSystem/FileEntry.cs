/*
 * One pooled row of the file list: AdvancedFileBrowser calls UpdateFileInfo to show a file and
 * Hide to park the row. The row reports clicks, pointer enter and pointer exit back through the
 * callbacks it was given.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.MenuSystem
{
    internal class FileEntry : MonoBehaviour
    {
        private BackendFileInfo _backendFileInfo;

        [SerializeField] private Button _button;
        [SerializeField] private Image _image;
        [SerializeField] private TextMeshProUGUI _title;
        [SerializeField] private TextMeshProUGUI _tags;
        [SerializeField] private TextMeshProUGUI _languages;
        [SerializeField] private TextMeshProUGUI _type;
        [SerializeField] private TextMeshProUGUI _size;
        [SerializeField] private TextMeshProUGUI _date;

        private Action<bool, BackendFileInfo> _tooltipCallback;

        public void UpdateFileInfo(BackendFileInfo backendFileInfo, Color color, Action<BackendFileInfo> callback, 
            Action<bool, BackendFileInfo> tooltipCallback) {
            gameObject.SetActive(true);

            _backendFileInfo = backendFileInfo;
            // Rows are reused for different files, so old listeners are cleared first; the click
            // passes whatever _backendFileInfo holds at that moment.
            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(() => callback(_backendFileInfo));
            _image.color = color;
            _tooltipCallback = tooltipCallback;

            _title.text = backendFileInfo.originalFileName;
            _tags.text = string.Join(", ", backendFileInfo.tags);
            _languages.text = string.Join(", ", backendFileInfo.languages);
            _type.text = backendFileInfo.contentType;
            _size.text = SizeSuffix(backendFileInfo.fileSize);
            _date.text = backendFileInfo.lastModifiedFormatted;
        }

        public void Hide() {
            gameObject.SetActive(false);
            _button.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Needs UpdateFileInfo to have run first, since _tooltipCallback is only set there.
        /// </summary>
        public void OnPointerEnter() {
            _tooltipCallback(true, _backendFileInfo);
        }

        public void OnPointerExit() {
            _tooltipCallback(false, _backendFileInfo);
        }

        private static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        /// <summary>
        /// Picks the power of 1024 from the truncated base-1024 log. Example: 1536 gives magnitude
        /// 1 and "1.5 KB". Zero returns early because its log is undefined.
        /// </summary>
        private static string SizeSuffix(int value, int decimalPlaces = 1) {
            if (decimalPlaces < 0) throw new ArgumentOutOfRangeException(nameof(decimalPlaces));
            if (value == 0) return string.Format("{0:n" + decimalPlaces + "} bytes", 0);

            int magnitude = (int)Mathf.Log(value, 1024);
            decimal adjustedSize = (decimal)value / (1L << (magnitude * 10));

            // if rounding would result in "1000 TiB", round up to "1 PiB" instead.
            if (System.Math.Round(adjustedSize, decimalPlaces) >= 1000) {
                magnitude += 1;
                adjustedSize /= 1024;
            }

            return string.Format("{0:n" + decimalPlaces + "} {1}", adjustedSize, SizeSuffixes[magnitude]);
        }
    }
}
