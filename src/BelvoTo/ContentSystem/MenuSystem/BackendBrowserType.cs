namespace BelvoTo.ContentSystem.MenuSystem
{
    /// <summary>
    /// Kind of listing a BackendBrowserBase shows; no caller names a value yet.
    /// </summary>
    public enum BackendBrowserType
    {
    }
}
