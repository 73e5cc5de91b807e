/*
 * Treats characters with codes 0 to 127 as valid and any other character as invalid. Strings can
 * be checked at their last character or cleaned in place.
 */
namespace BelvoTo.UnityUtil
{
    public static class InputTextCharacterValidator
    {
        public static bool IsCharValid(char textChar)
        {
            // Checks each char on its own, so both halves of a surrogate pair fail.
            return textChar <= 127;
        }

        public static bool IsLastCharValid(string text)
        {
            // A null or empty string counts as valid, so FormatIfLastCharNotValid leaves it
            // unchanged and returns false.
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }

            return IsCharValid(text[text.Length - 1]);
        }

        /// <summary>
        /// Only the final character is checked and removed, so "abé" becomes "ab" and the method
        /// returns true.
        /// </summary>
        public static bool FormatIfLastCharNotValid(ref string text)
        {
            var isNotValid = !IsLastCharValid(text);
            if (isNotValid)
            {
                text = text.Remove(text.Length - 1, 1);
            }

            return isNotValid;
        }

        public static bool RemoveAllInvalidChars(ref string text)
        {
            if (text == null)
            {
                return false;
            }

            var wasValid = false;
            // The loop runs backward so that a removal never shifts characters not yet checked.
            // The flag is set when any character was removed: "xäy" becomes "xy" and the method
            // returns true.
            for (var i = text.Length - 1; i >= 0; i--)
            {
                var isValid = IsCharValid(text[i]);
                if (isValid)
                {
                    continue;
                }

                wasValid = true;
                text = text.Remove(i, 1);
            }

            return wasValid;
        }
    }
}
