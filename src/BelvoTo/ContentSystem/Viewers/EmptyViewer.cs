/*
 * A whiteboard viewer with no file: loading reports success at once, then sets the display name to
 * a fixed label.
 */
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Viewer without file content, displayed as a whiteboard
    /// </summary>
    public class EmptyViewer : Base2DViewer
    {
        /// <summary>
        /// Returns a new EmptyViewerSetup on every call instead of the base's cached
        /// MediaViewerSetup, and skips UpdateViewerStates.
        /// </summary>
        public override ContentViewerSetup GetSpecificContentViewerSetup()
        {
            return new EmptyViewerSetup();
        }

        protected override void LoadContentForType()
        {
            _contentLoadedSuccesfully.Invoke();
            UpdateFormattedDisplayName();
        }

        private void UpdateFormattedDisplayName()
        {
            _viewerRoot.FormattedDisplayState.FormattedDisplayName.Set("Whiteboard", false);
        }
    }
}
