namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Language of a content file, detected from its language entries.
    /// </summary>
    public enum Language
    {
        All,
        en_GB,
        de_DE
    }
}
