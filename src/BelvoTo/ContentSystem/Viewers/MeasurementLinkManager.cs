/*
 * Each handle calls RegisterViewerOnReady once it is ready. _readyViewers maps a handle id to its
 * viewer, and _waitingForPartner maps an id not yet ready to the id of the handle waiting for it.
 * The second handle of a pair to register triggers EstablishLink on the handle that named its
 * partner.
 */
using System.Collections.Generic;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Pairs measurement handles by id: a handle naming a partner is linked as soon as both are
    /// ready, whichever registers first.
    /// </summary>
    public class MeasurementLinkManager : MonoSingleton<MeasurementLinkManager>
    {
        private readonly Dictionary<string, MeasurementHandleViewer> _readyViewers = new Dictionary<string, MeasurementHandleViewer>();
        private readonly Dictionary<string, string> _waitingForPartner = new Dictionary<string, string>();

        public void RegisterViewerOnReady(MeasurementHandleViewer viewer, string handleId, string idToLinkTo)
        {
            // Registering an id again replaces the earlier viewer.
            _readyViewers[handleId] = viewer;

            if (idToLinkTo != null)
            {
                if (_readyViewers.TryGetValue(idToLinkTo, out var partner))
                {
                    viewer.EstablishLink(partner);
                }
                else
                {
                    // Only one waiter is kept per awaited id, so a later waiter for the same id
                    // replaces the earlier one.
                    _waitingForPartner[idToLinkTo] = handleId;
                }
            }

            // This check runs after the handle is stored. For example, if A names B and registers
            // first, waiting[B]=A; when B registers later, A.EstablishLink(B) runs here.
            if (_waitingForPartner.TryGetValue(handleId, out var waitingId))
            {
                _waitingForPartner.Remove(handleId);
                if (_readyViewers.TryGetValue(waitingId, out var waiting))
                {
                    waiting.EstablishLink(viewer);
                }
            }
        }

        public void DestroyViewer(string handleId)
        {
            if (handleId == null)
            {
                return;
            }

            _readyViewers.Remove(handleId);
            _waitingForPartner.Remove(handleId);
        }
    }
}
