/*
 * Provides async lookups for a space. One returns its backend file info together with an HTTP
 * error in a tuple. The other returns a SpacePreviewInfo holding a sprite, title and flags for
 * training and QR-code spaces. The state holder carries only the callback handler that performs
 * them.
 */
using System.Threading.Tasks;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.InternalBackend;

namespace Synergy.SynergyAppState
{
    public class SpacePreviewInfo
    {
        public Sprite Sprite;
        public string Title;
        public bool TrainingSpace;
        public bool IsQrCodeSpace;

        public SpacePreviewInfo(Sprite sprite, string title, bool trainingSpace, bool isQrCodeSpace)
        {
            this.Sprite = sprite;
            this.Title = title;
            this.TrainingSpace = trainingSpace;
            this.IsQrCodeSpace = isQrCodeSpace;
        }
    }

    public class SpacePreviewInfoState : StateHolder<SpacePreviewInfoState>
    {
        public ICallbackHandler CallbackHandler;

        public interface ICallbackHandler
        {
            Task<(BackendFileInfo fileInfo, SynergyHttpError error)> GetFileInfoFromSpaceId(string spaceId);
            Task<SpacePreviewInfo> GetPreviewInfoForSpace(string spaceId, string workspaceId);
        }
    }
}
