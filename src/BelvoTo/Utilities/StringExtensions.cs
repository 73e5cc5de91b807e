namespace BelvoTo.Utilities
{
    public static class StringExtensions
    {
        /// <summary>
        /// The text cut to at most maxCharacters, ending in "..." when it was cut.
        /// </summary>
        public static string StringWithMaxCharacters(this string text, int maxCharacters)
        {
            if (text == null || text.Length <= maxCharacters)
            {
                return text;
            }
            return text.Substring(0, System.Math.Max(maxCharacters - 3, 0)) + "...";
        }
    }
}
