/*
 * Filters the characters typed into the attached TMP_InputField and keeps backslashes in its text
 * escaped as pairs. Each keystroke goes through DoValidateInput, which applies the optional
 * overall length cap and then the filter for AllowedType; an accepted backslash is stored as a
 * pair. After every change, OnValueChanged re-escapes any lone backslash. When the lone one came
 * from deleting half of a pair, it removes the whole pair instead. Static helpers escape and
 * unescape backslashes and round numeric strings using the invariant culture.
 */
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;

namespace BelvoTo.ContentSystem.DataManagement
{
    public class InputLimiter : MonoBehaviour
    {
        [Serializable]
        public enum InputType
        {
            SpaceId,
            Anything,
            Speech,
            Integer,
            Float,
            Version,
            NormalLine
        }

        [SerializeField]
        public InputType AllowedType = InputType.NormalLine;

        [SerializeField]
        public int NormalLengthLimit = 500;

        [SerializeField]
        public int AnyLengthLimit = 0;

        public const char BACKSLASH_REPLACEMENT = '＼';
        TMP_InputField _input;
        private const int floatPrecision = 3;

        private void Awake()
        {
            _input = GetComponent<TMP_InputField>();
            if (_input != null)
            {
                _input.onValidateInput += DoValidateInput;
                _input.onValueChanged.AddListener(OnValueChanged);
            }
        }

        private void OnDestroy()
        {
            if (_input != null)
            {
                _input.onValidateInput -= DoValidateInput;
                _input.onValueChanged.RemoveListener(OnValueChanged);
            }
        }

        private void OnValueChanged(string arg0)
        {
            string savedText = _input.text;
            // Escaping only inserts characters, so newText is never shorter than savedText; the
            // index reads below rely on that.
            string newText = EscapeUnescapedBackslashes(savedText);

            if (newText != savedText) // Typically `\\` → `\` : the user wanted to input `\` and we helped him by duplicating it in case he wanted to input something following `\`
            {
                // seek difference (should be where add back the removed backslash)
                int diffIndex = 0;
                while (diffIndex < savedText.Length && newText[diffIndex] == savedText[diffIndex]) // no out of bounds because newText can be longer than savedText 
                {
                    diffIndex++;
                }

                // detect and undo if we have the insert the second backslash to restore the standard double backslash behavior
                int searchIndex = diffIndex;
                // Compares the rest of the text shifted by one; reaching the end means the only
                // difference is the one backslash inserted at diffIndex.
                while (searchIndex < savedText.Length && newText[searchIndex + 1] == savedText[searchIndex])
                {
                    searchIndex++;
                }

                // if nothing else differs after the inserted backslash
                if (searchIndex == savedText.Length)
                {
                    var caretPosition = _input.caretPosition;
                    // Example: deleting one backslash of the pair in "a\\b" leaves "a\b", which
                    // escapes back to "a\\b". diffIndex is 2 and savedText[1] is a backslash, so
                    // both are removed and the text becomes "ab", as if the whole pair had been
                    // deleted.
                    if (diffIndex > 0 && savedText[diffIndex - 1] == '\\' && newText[diffIndex] == '\\')
                    {
                        // We want to remove the char before the diff index, which is always a `\`
                        newText = newText.Remove(diffIndex - 1, 2);
                        _input.SetTextWithoutNotify(newText);
                        // Maps the string index to a caret position that counts each pair as one
                        // character, and never moves the caret forward.
                        var correspondingCaret = CountVisibleCharsUntil(newText, diffIndex-1);
                        _input.caretPosition = Mathf.Min(caretPosition, correspondingCaret);
                        return;
                    }
                }

                _input.SetTextWithoutNotify(newText);
            }
        }

        /// <summary>
        /// Counts the characters before string index diffIndex, with each double backslash counted
        /// once. For "a\\b\\c" and index 4, the pair at 1 adds 2 (the a and the pair), then the
        /// remaining b adds 1, giving 3.
        /// </summary>
        int CountVisibleCharsUntil(string text, int diffIndex)
        {
            int visibleCharsCount = 0;
            int lastMatch = 0;
            while (true)
            {
                int nextMatch = text.IndexOf(@"\\", lastMatch);
                if (nextMatch < 0 || nextMatch >= diffIndex) // not found or exceed diff index
                {
                    visibleCharsCount += diffIndex - lastMatch;
                    break;
                }
                else // `\\` found before diff index
                {
                    visibleCharsCount += (nextMatch - lastMatch) + 1; // Matched backslash counts as 1
                    lastMatch = nextMatch + 2;
                }
            }

            return visibleCharsCount;
        }

        /// <summary>
        /// Doubles each backslash that is not already part of a pair, scanning left to right:
        /// "a\b\\c" becomes "a\\b\\c" and a trailing "x\" becomes "x\\". After an insertion, the
        /// step of two skips the new pair.
        /// </summary>
        public static string EscapeUnescapedBackslashes(string newText)
        {
            if (newText == null) return newText;
            for (int i = 0; i < newText.Length; i += 2) // skip next char because double backslashes can be found (like `\\` and treated as the valid `\` char)
            {
                i = newText.IndexOf('\\', i);

                if (i < 0)
                    return newText;

                if (i >= newText.Length - 1 || newText[i + 1] != '\\')
                    newText = newText.Insert(i, @"\");
            }

            return newText;
        }

        public static string EscapeAllBackslashes(string text)
        {
            if (text == null) return text;
            return text.Replace(@"\", @"\\");
        }

        /// <summary>
        /// Collapses pairs left to right, so UnescapeBackslashes(EscapeAllBackslashes(s)) returns
        /// s.
        /// </summary>
        public static string UnescapeBackslashes(string text)
        {
            if (text == null) return text;
            return text.Replace(@"\\", @"\");
        }


        /// <summary>
        /// getting the extra characters we want to limit
        /// </summary>
        /// <param name="text"></param>
        /// <param name="charindex">insertion index</param>
        /// <param name="addedChar"></param>
        /// <returns></returns>
        private char DoValidateInput(string text, int charindex, char addedChar)
        {
            // Returning '\0' rejects the character.
            char c = '\0';

            // A cap of 0 or less is off; otherwise it applies to every type, so with a cap of 10 a
            // 10-character text accepts nothing more.
            if (AnyLengthLimit > 0)
            {
                if (text.Length >= AnyLengthLimit)
                    return c;
            }

            switch (AllowedType)
            {
                case InputType.Anything:
                    string insertedText = text.Insert(charindex, new string(addedChar, 1));

                    // The field is given the text with the backslash already inserted and the
                    // position moved past it. The returned character is then added as well, so one
                    // typed backslash is stored as a pair.
                    if (addedChar == '\\')
                    {
                        _input.SetTextWithoutNotify(insertedText);
                        _input.stringPosition = charindex + 1;
                    }

                    return addedChar;

                // Each filtered type jumps to the Anything case when the character passes, and
                // otherwise breaks and rejects it. Only single characters are checked, so Integer
                // accepts '-' at any position.
                case InputType.SpaceId:
                    if (char.IsLetterOrDigit(addedChar) || "_- ".Contains(addedChar))
                        goto case InputType.Anything;
                    break;

                case InputType.Integer:
                    if (char.IsDigit(addedChar) || "-".Contains(addedChar))
                        goto case InputType.Anything;
                    break;

                case InputType.Float:
                    if (char.IsDigit(addedChar) || "-+.eE".Contains(addedChar))
                        goto case InputType.Anything;
                    break;

                case InputType.Speech:
                    if ("\n".Contains(addedChar) || !char.IsControl(addedChar))
                        goto case InputType.Anything;
                    break;

                case InputType.Version:
                    if (char.IsDigit(addedChar) || ".".Contains(addedChar))
                        goto case InputType.Anything;
                    break;

                case InputType.NormalLine:
                    // NormalLine has its own cap, NormalLengthLimit, on top of AnyLengthLimit, and
                    // rejects control characters, newline included, unlike Speech.
                    if (text.Length >= NormalLengthLimit)
                        return c;

                    if (!char.IsControl(addedChar))
                        goto case InputType.Anything;

                    break;
            }

            return c;
        }

        /// <summary>
        /// Floats are rounded to three decimals. int and long are parsed as decimal and rounded
        /// with Math.Round's default half-to-even rule, so "2.5" gives "2" and "3.5" gives "4".
        /// Text that is not a decimal falls back to float rounding, and text that parses as neither
        /// comes back unchanged.
        /// </summary>
        public static string LimitValueString(Type type, string inputString)
        {
            if (type == typeof(float))
            {
                return LimitNumberPrecision(inputString, floatPrecision);
            }
            else if (type == typeof(int) || type == typeof(long))
            {
                if (decimal.TryParse(inputString, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal testDecimal))
                    return System.Math.Round(testDecimal).ToString(CultureInfo.InvariantCulture);
                return LimitNumberPrecision(inputString, 0);
            }

            return inputString;
        }

        public static string LimitNumberPrecision(string inputString, int precision = floatPrecision)
        {
            if (float.TryParse(inputString, NumberStyles.Float, CultureInfo.InvariantCulture, out float testFloat))
            {
                return FloatToPrecision(testFloat, precision);
            }

            return inputString;
        }

        public static bool GetFloat(string inputString, out float result)
        {
            return float.TryParse(inputString, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        public static string FloatToPrecision(float f, int precision = floatPrecision)
        {
            if (precision == 0)
            {
                return Mathf.RoundToInt(f).ToString();
            }

            // Rounds in double, formats with exactly that many decimals, then trims trailing zeros
            // and a bare dot: 1.23456 gives "1.235", 2.5 gives "2.500" then "2.5", and 4 gives
            // "4.000" then "4".
            var pow = Mathf.Pow(10, precision);
            f = (float)(System.Math.Round((double)f * pow) / pow);

            string strFloat = f.ToString("f" + precision,CultureInfo.InvariantCulture);
            while (strFloat.EndsWith("0"))
            {
                strFloat = strFloat.Substring(0, strFloat.Length - 1);
            }
            if (strFloat.EndsWith("."))
            {
                strFloat = strFloat.Substring(0, strFloat.Length - 1);
            }

            return strFloat;
        }
    }
}
