namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Settings of the content system that hold for the whole app, set once at start.
    /// </summary>
    public static class ContentSystemStaticSettngs
    {
        /// <summary>
        /// The render pipeline the app renders with, which loaded content's shaders must match.
        /// </summary>
        public enum RenderPipeline
        {
            Standard,
            LWRP
        }

        public static RenderPipeline CurrentRenderPipeline = RenderPipeline.Standard;
    }
}
