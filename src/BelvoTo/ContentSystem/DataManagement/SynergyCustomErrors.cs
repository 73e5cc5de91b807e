namespace BelvoTo.ContentSystem.DataManagement
{
    /// <summary>
    /// Content system errors, cast to SynergyErrorStatus. Negative values below those of
    /// SynergyErrorStatus, so they never meet an HTTP status or a backend error.
    /// </summary>
    public enum SynergyCustomErrors
    {
        NoFileError = -100,
        FileDeletedError = -101,
        FileContentNotLoaded = -102,
        SetContentFailedError = -103
    }
}
