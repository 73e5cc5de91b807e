/*
 * One dashboard tile showing a data point's name, its device, its value and its metric type, with
 * "-" for anything missing. Setting Device or DataPoint refreshes all four labels; the owning
 * layout reads GetCalculatedWidth to size its column and then calls SetSize. GetTooltipText builds
 * a multi-line summary from the same data.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;

namespace BelvoTo.ContentSystem.Viewers
{
    public class IotDashboardCell : MonoBehaviour
    {
        [SerializeField]
        public TextMeshProUGUI DataPointName;
        [SerializeField]
        public TextMeshProUGUI DeviceName;
        [SerializeField]
        public TextMeshProUGUI Data;
        [SerializeField]
        public TextMeshProUGUI Metric;
        [SerializeField]
        public RectTransform RectTransform;

        [SerializeField]
        public GameObject OverlapPanelLeft;
        [SerializeField]
        public GameObject OverlapPanelRight;
        [SerializeField]
        public GameObject OverlapPanelTop;
        [SerializeField]
        public GameObject OverlapPanelBottom;

        [SerializeField]
        public GameObject TooltipPanel;

        [SerializeField]
        public Button MoreInfoButton;
        [SerializeField]
        public Image MoreInfoButtonImage;

        [SerializeField]
        private IotDataPoint _dataPoint;
        [SerializeField]
        private IotDevice _device;

        /// <summary>
        /// Each setter rewrites every label, so assigning Device and then DataPoint refreshes twice
        /// and the last assignment decides the text.
        /// </summary>
        public IotDevice Device
        {
            get => _device;
            set
            {
                _device = value;

                UpdateValues();
            }
        }

        public IotDataPoint DataPoint
        {
            get => _dataPoint;
            set
            {
                _dataPoint = value;

                UpdateValues();
            }
        }

        public float GetCalculatedWidth()
        {
            // Only the name and value labels are measured; the wider one plus a fixed 60 units is
            // the result.
            return Mathf.Max(GetApproximatedWidth(DataPointName), GetApproximatedWidth(Data)) + 60;
        }

        public void SetSize(float width, float height)
        {
            RectTransform.sizeDelta = new Vector2(width, height);
        }

        public void UpdateValues()
        {
            DataPointName.text = DataPoint?.GetDisplayName() ?? "-";
            DeviceName.text = Device?.GetDisplayName() ?? "-";
            Data.text = DataPoint?.GetPrettyValue() ?? "-";
            Metric.text = DataPoint?.Type ?? "-";
        }

        public string GetTooltipText()
        {
            // A newline is added only once something is already written, so the tooltip never
            // starts blank; with no data point and no device it stays empty.
            string tooltip = "";

            if (DataPoint != null)
            {
                tooltip += tooltip != "" ? "\n" : "";
                tooltip += DataPoint.GetDisplayName();
            }

            if (Device != null)
            {
                tooltip += tooltip != "" ? "\n" : "";
                tooltip += Device.GetDisplayName();
            }

            if (DataPoint != null)
            {
                tooltip += tooltip != "" ? "\n" : "";
                tooltip += $"Value: {DataPoint.GetPrettyValue()}";
                tooltip += DataPoint.Type != null ? $" {DataPoint.Type}" : "";
            }

            // The update line appears only when a modification time exists, and shows "-" if the
            // elapsed-time helper returns null.
            if (DataPoint != null && DataPoint.LatestValueDataLastModified != null)
            {
                tooltip += tooltip != "" ? "\n" : "";
                tooltip += $"Updated: { DateTimeUtil.GetElapsedTimeString(GetLastUpdatedTime()) ?? "-"}";
            }

            return tooltip;
        }

        private System.DateTime GetLastUpdatedTime()
        {
            return DateTimeUtil.GetDateTime(DataPoint?.LatestValueDataLastModified);
        }

        private float GetApproximatedWidth(TextMeshProUGUI textMeshPro)
        {

            // Converts glyph advances from the font asset's units to this label's size by dividing
            // the font size by point size times the asset's scale.
            float unitsPerEm = textMeshPro.fontSize / (textMeshPro.font.faceInfo.pointSize * textMeshPro.font.faceInfo.scale);

            float padding = textMeshPro.fontSize * 0.01f;
            float style = ((textMeshPro.fontStyle & FontStyles.Bold) == FontStyles.Bold) ? textMeshPro.font.boldSpacing : 0;
            float offset = textMeshPro.font.normalSpacingOffset;

            float totalWidth = 0;

            // Characters absent from the font's lookup table add nothing and kerning is ignored,
            // so the total is an estimate.
            for (int i = 0; i < textMeshPro.text.Length; i++)
            {
                char c = textMeshPro.text[i];
                if (textMeshPro.font.characterLookupTable.TryGetValue(c, out var character))
                {

                    totalWidth += ((character.glyph.metrics.horizontalAdvance * unitsPerEm) + (style + offset) * padding);
                }
            }

            return (totalWidth);
        }


    }
}
