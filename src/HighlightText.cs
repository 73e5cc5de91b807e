/*
 * Places a duplicate of a TMP_Text next to the original under the same parent, with the same
 * anchors, size and position, so two layers of text overlap exactly. SetText writes one string
 * into the duplicate and can replace the original's text. A static dictionary keeps at most one
 * duplicate per original. EnsureHighlighter creates and registers the duplicate on first use, and
 * ClearHighlighter removes the entry and destroys the duplicate. The duplicate ignores layout, so
 * layout groups do not move it.
 */
using TMPro;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class HighlightText : MonoBehaviour {
    static Dictionary<TMP_Text, HighlightText> _highlightTexts = new Dictionary<TMP_Text, HighlightText>();
    
    TMP_Text _original;
    RectTransform _originalT;
    RectTransform _rectT;
    string _originalText;
    string _front;
    TMP_Text _backText;

    public void Init(TMP_Text textComp, RectTransform originalT, RectTransform rectT, int originalIndex) {
        this._original = textComp;
        this._originalT = originalT;
        this._rectT = rectT;
        UpdatePosition();
        // Taking the original's sibling index moves the original one place later, so the original
        // draws over the copy. This is why the copy holds the back text.
        rectT.SetSiblingIndex(originalIndex);
        _backText = GetComponent<TMP_Text>();
    }

    void UpdatePosition() {
        _rectT.anchorMin = _originalT.anchorMin;
        _rectT.anchorMax = _originalT.anchorMax;
        _rectT.sizeDelta = _originalT.sizeDelta;
        _rectT.anchoredPosition = _originalT.anchoredPosition;
    }

    void RemoveSelf() {
        transform.parent = null;
        GameObject.Destroy(this.gameObject);
    }

    public void SetText(string back, string front) {
        _backText.text = back;
        UpdatePosition();
        // A null front keeps the original's current text; the layout is still refreshed.
        if (front != null) {
            _original.text = front;
        }
        _front = front;
    }

    void OnDestroy() {
        // Removes the entry only if it still points to this instance, so destroying an outdated
        // copy does not drop a newer registration for the same text.
        if (_highlightTexts.TryGetValue(_original, out var result) && result == this)
        {
            _highlightTexts.Remove(_original);
            return;
        }
    }

    public static HighlightText EnsureHighlighter(TMP_Text textComp) {
        if (!_highlightTexts.TryGetValue(textComp, out var highlightText)) {
            var originalT = textComp.rectTransform;
            var index = originalT.GetSiblingIndex();
            // Instantiate clones the whole text object with its components, so the copy starts
            // with the same font, style and text as the original.
            var copy = Instantiate(textComp, originalT.parent);
            var enableT = copy.GetComponent<RectTransform>();
            enableT.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            highlightText = enableT.gameObject.AddComponent<HighlightText>();
            highlightText.Init(textComp, originalT, enableT, index);
            _highlightTexts.Add(textComp, highlightText);
        }
        return highlightText;
    }

    public static void ClearHighlighter(TMP_Text textComp) {
        // The entry is removed first. If the copy was already destroyed, Unity's overloaded null
        // check is true and nothing more is done.
        if (_highlightTexts.Remove(textComp, out var result)) {
            if (result == null) {
                return;
            }
            result.RemoveSelf();
        }
    }
}
