namespace BelvoTo.Utilities
{
    /// <summary>
    /// Init is the zero value, so new fields start there.
    /// </summary>
    public enum CoroutineState
    {
        Init, Running, Done, Cancelled, Error
    }
}
