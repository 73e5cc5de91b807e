/*
 * Builds a preview of a space: a thumbnail sprite, its title, a training flag and a flag for
 * physical tags. When a workspace id other than the current one is given, the StorageManager is
 * switched to it for the fetch and switched back afterwards. Init must be called first: it stores
 * the StorageManager, publishes a SpacePreviewInfoState with this object as its handler, then
 * waits for the user state.
 */
using System;
using System.Threading.Tasks;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Tags;
using BelvoTo.InternalBackend;

namespace BelvoTo.Synergy.Shared.DeepLink
{
    /// <summary>
    /// Thrown when a workspace id is given but the user has no access entry for it.
    /// </summary>
    public class SpacePreviewUnavailableException : Exception
    {
        public SpacePreviewUnavailableException(string message) : base(message) { }
    }

    public class SpacePreviewInfoFetcher : MonoBehaviour, SpacePreviewInfoState.ICallbackHandler
    {
        /// <summary>
        /// Used whenever the backend returns no thumbnail, an empty one or an error.
        /// </summary>
        [SerializeField] private Sprite _fallbackThumbnail;
        
        private SpacePreviewInfoState _previewInfoState;
        private SynergyUserState _userState;
        private StorageManager _storageManager;

        /// <summary>
        /// This function is supposed to be public to make the one deterministic point where the StorageManager is initialized.
        /// </summary>
        public void Init(StorageManager storageManager)
        {
            _storageManager = storageManager;
            InitializeStateHolder();
        }

        /// <summary>
        /// The holder is published before _userState is set. GetPreviewInfoForSpace with a
        /// workspace id needs _userState, which is set only after this await completes.
        /// </summary>
        private async void InitializeStateHolder()
        {
            _previewInfoState = new SpacePreviewInfoState
            {
                CallbackHandler = this,
            };
            _previewInfoState.Publish();

            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
        }

        private Sprite CreatePreviewSprite(byte[] bytes)
        {
            // The 2x2 size is only a starting size: LoadImage resizes the texture to the decoded
            // image. A 256x128 PNG becomes a 256x128 sprite, which is 2.56 by 1.28 units at 100
            // pixels per unit, with its pivot at the centre.
            Texture2D tex = new Texture2D(2, 2);
            tex.LoadImage(bytes);
            return Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), Vector2.one * 0.5f, 100f);
        }

        public async Task<(BackendFileInfo, SynergyHttpError)> GetFileInfoFromSpaceId(string spaceId)
        {
            return await _storageManager.GetNewestFileInfoAsync(spaceId, OperationPriority.High);
        }

        public async Task<SpacePreviewInfo> GetPreviewInfoForSpace(string spaceId, string workspaceId)
        {
            // An empty value means no switch was made, so none of the restore steps below does
            // anything.
            string originalWorkspace = "";
            // With a null or empty workspace id, the space is looked up in the workspace that is
            // currently selected.
            if (!String.IsNullOrEmpty(workspaceId))
            {
                var (correctWorkspaceFound, workspaceAccess) = FindCorrectWorkspace(workspaceId);
                if (correctWorkspaceFound)
                {
                    string selectedWorkspace = _storageManager.GetWorkSpace();
                    if (selectedWorkspace != workspaceId)
                    {
                        originalWorkspace = selectedWorkspace;
                        _storageManager.SetWorkspace(workspaceId);
                    }
                }
                else
                {
                    throw new SpacePreviewUnavailableException("You do not have access to the workspace the QR Code links to");
                }
            }

            var (fileInfo, err) = await GetFileInfoFromSpaceId(spaceId);
            // Before returning null for a missing file or an error, the original workspace is
            // restored.
            if (fileInfo == null || err != null)
            {
                if (!String.IsNullOrEmpty(originalWorkspace)) _storageManager.SetWorkspace(originalWorkspace);
                return null;
            }
            var (raw, thumbnailErr) = await _storageManager.GetThumbnailAsync(fileInfo);
            // Null bytes, empty bytes or an error all lead to re-encoding the fallback sprite's
            // texture as PNG, so CreatePreviewSprite always receives image bytes.
            if (raw == null || raw.Length == 0 || thumbnailErr != null)
            {
                raw = _fallbackThumbnail.texture.EncodeToPNG();
            }
            var thumb = CreatePreviewSprite(raw);
            string title = fileInfo.MetaData.Title;
            bool isTrainingSpace = TagDefinitions.IsTrainingSpace(fileInfo);
            // Physical spaces are the ones anchored to the scanned code.
            bool isQrCodeSpace = TagDefinitions.ContainsPhysicalTags.Exists(fileInfo.tags.Contains);
            
            // Switches back, so the caller's selected workspace is unchanged once the preview is
            // built.
            if (!String.IsNullOrEmpty(originalWorkspace)) _storageManager.SetWorkspace(originalWorkspace);
            
            return new SpacePreviewInfo(thumb, title, isTrainingSpace, isQrCodeSpace);
        }

        /// <summary>
        /// Uses the same first-match search as DeepLinkManager and needs the user's organization
        /// info to be loaded.
        /// </summary>
        private (bool WorkspaceFound, WorkspaceAccess WorkspaceAccess) FindCorrectWorkspace(string workspaceId)
        {
            foreach (OrganizationAccess organizationAccess in _userState.UserOrganizationInfo.Value.UserAccessResponse.organizationAccess)
            {
                foreach (WorkspaceAccess workspaceAccess in organizationAccess.Workspaces)
                {
                    if (workspaceAccess.WorkspaceId != workspaceId)
                    {
                        continue;
                    }

                    return (true, workspaceAccess);
                }
            }
            return (false, null);
        }
    }
}
