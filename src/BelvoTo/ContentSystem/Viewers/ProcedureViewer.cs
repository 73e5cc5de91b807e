using System.Threading.Tasks;

using BelvoTo.InternalBackend;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Viewer of a procedure file: shows the procedure's title on its label and keeps the
    /// procedure's saved state in a ProcedureViewerSetup.
    /// </summary>
    public class ProcedureViewer : GenericJsonViewer
    {
        /// <summary>
        /// The setup the space holds for this procedure; a new one when it holds none of this type.
        /// </summary>
        public override ContentViewerSetup GetSpecificContentViewerSetup()
        {
            return _viewerRoot.ContentViewerSetup as ProcedureViewerSetup ?? new ProcedureViewerSetup();
        }

        public override void RequestSetToggleLock(bool locked)
        {
            _viewerRoot.SetToggleLock(locked, true);
        }

        /// <summary>
        /// The loader keeps a procedure's memory reserved for its nested content after the file
        /// is unpacked; this viewer loads no nested content, so the reservation is released here.
        /// </summary>
        protected override async Task<(bool loaded, SynergyHttpError error)> ContentLoaded()
        {
            MonoSingleton<ContentSpaceManager>.Instance.Loader.ReleaseReservedMemory(this);
            return (true, null);
        }
    }
}
