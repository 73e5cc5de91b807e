namespace BelvoTo.Utilities
{
    /// <summary>
    /// UnityThread is the zero value and the default for new fields.
    /// </summary>
    public enum ThreadType
    {
        UnityThread, BackgroundThread
    }
}
