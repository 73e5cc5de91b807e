namespace BelvoTo.ContentSystem.DataManagement
{
    /// <summary>
    /// Kind of file as told by its extension (FileUtilities.GetFileType); Other when no list
    /// holds the extension.
    /// </summary>
    public enum FileType
    {
        Other,
        Image,
        Model,
        Procedure,
        Pdf,
        Video,
        Web,
        EmptyViewer,
        Bundle,
        FileIndex,
        Drawing,
        IotDashboard,
        WebLink,
        Animation,
        SXRP,
        LanguageBundle,
        Measure,
        Addressable,
        Json
    }
}
