namespace BelvoTo.ContentSystem.UI
{
    /// <summary>
    /// Why a viewer's content failed to load, as shown by the error UI.
    /// </summary>
    public enum FileLoadError
    {
        Other,
        FileMissing,
        NotEnoughMemory,
        OutOfBounds,
        LoadingTimeout
    }
}
