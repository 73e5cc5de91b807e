namespace Synergy.Modules.PopupSystem
{
    /// <summary>
    /// Region of the popup canvas a popup is parented to; PopupCanvas finds each region as a child
    /// named after the member. Default sorts the popup by its type instead.
    /// </summary>
    public enum CanvasPosition
    {
        Default,
        MiddleCenter,
        UpperLeft,
        UpperCenter,
        UpperRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
        HandAnchored,
        FrontOfCamera,
        HomeSpace
    }
}
