namespace Synergy.SynergyAppState
{
    /// <summary>
    /// Enum for indicating which type of sort mod to apply to the space thumbnails
    ///
    /// Kept for backwards compatibility.
    /// </summary>
    [System.Serializable]
    public enum ThumbnailSortMode
    {
        /// <summary>
        /// Values are implicit and positional, so reordering or inserting members changes what
        /// serialized numbers mean. New modes go at the end.
        /// </summary>
        None,            //0
        LastModified,    //1
        Title,           //2
        Size,            //3
        HostName,        //4
        EnvironmentName  //5
    }
}
