/*
 * Moves the input field's caret to the start of its text, then zeroes the anchored positions of
 * the text rect and of any sibling named Caret.
 */
using TMPro;

namespace BelvoTo.UnityUtil
{
    public static class InputFieldExtension
    {
        public static void MoveTextStartSynergy(this TMP_InputField field)
        {
            field.MoveTextStart(true);
            field.textComponent.rectTransform.anchoredPosition = UnityEngine.Vector2.zero;
            var caret = field?.textComponent?.transform?.parent?.Find("Caret")?.GetComponent<UnityEngine.RectTransform>();
            // A missing Caret sibling is skipped.
            if (caret != null)
            {
                caret.anchoredPosition = UnityEngine.Vector2.zero;
            }
        }
    }
}
