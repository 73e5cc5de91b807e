namespace BelvoTo.ContentSystem.Tags
{
    /// <summary>
    /// The list a tag is in: offered, included in searches, excluded from searches, or removed.
    /// </summary>
    public enum TagCollection
    {
        Available,
        Included,
        Excluded,
        Removed
    }
}
