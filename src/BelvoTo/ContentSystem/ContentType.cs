using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Kind of content a viewer shows. Each type is its own bit, so filters combine types and
    /// FileUtilities.GetContentTypeFileExtensions reads them as flags.
    /// </summary>
    [Flags]
    public enum ContentType
    {
        Undefined = 0,
        Image = 1 << 0,
        Video = 1 << 1,
        Document = 1 << 2,
        Model = 1 << 3,
        Text = 1 << 4,
        EmptyViewer = 1 << 5,
        IotDashboard = 1 << 6,
        WebBrowser = 1 << 7,
        ContentSpaceSave = 1 << 8,
        Portal = 1 << 9,
        Procedure = 1 << 10,
        Drawing = 1 << 11,
        Animation = 1 << 12,
        Measurement = 1 << 13,
        FileIndex = 1 << 14,
        Addressable = 1 << 15,
        Scenario = 1 << 16,
        Bundle = 1 << 17,
        SXRP = 1 << 18,
        LanguageBundle = 1 << 19,
        LoadingBar = 1 << 20,
        SelectCashed = 1 << 21,
        Script = 1 << 22,
        DrawingPreview = 1 << 23,
        All = (1 << 24) - 1
    }
}
