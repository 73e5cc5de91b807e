using TMPro;

namespace BelvoTo.Utilities
{
    public static class TextUtil
    {
        private const string Ellipsis = "...";

        /// <summary>
        /// Shows the text whole when it fits the height; otherwise cut at the end, with an
        /// ellipsis, until it fits.
        /// </summary>
        public static void SetStringConstrainedToHeight(TMP_Text textComponent, string text, float maxHeight)
        {
            textComponent.text = text ?? "";
            int length = textComponent.text.Length;
            while (length > 0 && textComponent.preferredHeight > maxHeight)
            {
                length--;
                textComponent.text = text.Substring(0, length) + Ellipsis;
            }
        }
    }
}
