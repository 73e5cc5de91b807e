namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// The parent a viewer lives under in a content space, and the list it is saved in.
    /// </summary>
    public enum ViewerCategory
    {
        Environment,
        Permanent,
        Scenario
    }
}
