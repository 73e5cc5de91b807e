/*
 * Draws a blinking caret over a TextMesh Pro input field's text. Initialize finds the field, sizes
 * the caret to one line's height and the serialized width, and hides its child graphic.
 * SetPosition places the caret after a character index, offsets it vertically from the text's
 * middle line, and starts blinking. LateUpdate re-measures and repositions when font size or text
 * rect change; OnDisable stops blinking and forgets the index.
 */
using TMPro;
using UnityEngine;

public class Caret : MonoBehaviour
{
    [SerializeField] private int _width;

    /// <summary>
    /// Reused each blink cycle: visible one second, hidden 0.75 seconds.
    /// </summary>
    private readonly WaitForSeconds StayWait = new(StayTime);
    private readonly WaitForSeconds HiddenWait = new(HideTime);

    private TMP_InputField _inputField;
    private TMP_Text _text;

    private const float StayTime = 1f;
    private const float HideTime = 0.75f;
    private RectTransform _rect;
    private GameObject _graphic;
    private Coroutine _blinkRoutine;
    /// <summary>
    /// -1 means no remembered caret index; SetPosition stores it and OnDisable resets it.
    /// </summary>
    private int _targetPos = -1;

    private void Start()
    {
        if (_text == null)
        {
            Initialize(null);
        }
    }

    private Rect _rectPos;
    private float _fontSize;

    private void ReCalculateHeight()
    {
        var t = _inputField.text;
        // Line height is measured from a lone '|' glyph; the field's text is then set to null and
        // back without change events so it is reapplied.
        var textInfo = _text.GetTextInfo("|");
        var c = textInfo.characterInfo[0];
        var height = c.topRight.y - c.bottomRight.y;

        _inputField.SetTextWithoutNotify(null);
        _inputField.SetTextWithoutNotify(t);

        _rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }

    private void LateUpdate()
    {
        if (_text == null)
            return;

        // Re-measures only when font size or text rect change, not every frame.
        if (_fontSize != _text.fontSize || _rectPos != _text.rectTransform.rect)
        {
            _rectPos = _text.rectTransform.rect;
            _fontSize = _text.fontSize;
            ReCalculateHeight();
            SetPosition(_targetPos);
        }
    }

    public void Initialize(TMP_InputField field)
    {
        // Without a field, searches parents; if none is found the caret stays uninitialized and
        // SetPosition returns early.
        if (field == null)
            field = GetComponentInParent<TMP_InputField>();

        if (field == null)
            return;

        _inputField = field;

        _text = field.textComponent;

        _rect = transform as RectTransform;
        _rectPos = _text.rectTransform.rect;
        _fontSize = _text.fontSize;
        ReCalculateHeight();
        _rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _width);
        // Expects the visible caret as the first child with an Image, starting hidden and tinted
        // to the text colour.
        _graphic = transform.GetChild(0).gameObject;
        _graphic.SetActive(false);

        if (_text != null)
            _graphic.GetComponent<UnityEngine.UI.Image>().color = _text.color;
    }

    private void OnDisable()
    {
        if (_blinkRoutine != null)
            StopCoroutine(_blinkRoutine);
        _blinkRoutine = null;

        if (_graphic != null)
            _graphic.SetActive(false);

        _targetPos = -1;
    }

    private System.Collections.IEnumerator BlinkRoutine()
    {
        while (true)
        {
            yield return StayWait;
            _graphic.SetActive(false);
            yield return HiddenWait;
            _graphic.SetActive(true);
        }
    }

    private void OnEnable()
    {
        // Index 0 is not restored, since the check is strictly greater than zero.
        if (_targetPos > 0)
            SetPosition(_targetPos);
    }

    public void SetPosition(int position)
    {
        if (_text == null)
            Initialize(null);

        if (_text == null)
            return;

        // Empty text at index 0 hides the caret object; an index outside 0..Length returns leaving
        // everything unchanged.
        if (position == 0 && string.IsNullOrEmpty(_text.text))
        {
            gameObject.SetActive(false);
        }
        else if (position >= 0 && position <= _text.text.Length)
        {
            gameObject.SetActive(true);
        }
        else
            return;

        _targetPos = position;

        // While inactive in the hierarchy, only the index is stored for OnEnable.
        if (!gameObject.activeInHierarchy)
            return;

        _graphic.SetActive(true);
        TMP_TextInfo info = _text.textInfo;

        TMP_CharacterInfo c;
        Vector3 position1;
        float y = 0;
        bool offsetLine = false;
        string text = _text.text;
        if (position == 0)
        {
            c = info.characterInfo[position];
            position1 = (Vector3)c.bottomLeft;
        }
        else
        {
            // The caret after character n-1 sits at its right edge; after a newline it sits at the
            // next line's start, or for a trailing newline at a space laid out after it.
            position--;
            c = info.characterInfo[position];
            if (c.character == '\n')
            {
                if (position + 1 < info.characterCount)
                {
                    c = info.characterInfo[position + 1];
                    position1 = (Vector3)c.bottomLeft;
                }
                else
                {
                    position1 = _text.GetTextInfo(_text.text + " ").characterInfo[(position + 1)].bottomLeft;
                    offsetLine = true;
                }
            }
            else
            {
                position1 = (Vector3)c.bottomRight;
            }
        }

        if (_blinkRoutine == null)
            _blinkRoutine = StartCoroutine(BlinkRoutine());

        var line = c.lineNumber;
        if (offsetLine)
            line++;

        //Align to middle
        float center = (info.lineCount - 1) * 0.5f;
        var yOff = (line - center);
        int dir = yOff > 0 ? -1 : 1;
        if (yOff != 0)
        {
            y *= -dir;
            while (yOff * -dir > 0.5f)
            {
                line += dir;
                y += (info.lineInfo[line].lineHeight * dir);
                yOff += dir;
            }

            y -= (info.lineInfo[line].lineHeight * yOff);
        }
        else
        {
            // On exactly the middle line y is set to 0.5.
            y = 0.5f;
        }

        position1.y = y;
        // Converts from the text's local space to world space.
        position1 = _text.transform.TransformPoint(position1);
        transform.position = position1;
        // Reassigns the text read before the GetTextInfo call above.
        _text.text = text;
    }
}
