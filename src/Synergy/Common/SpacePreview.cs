using System.Threading.Tasks;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Synergy.Common
{
    /// <summary>
    /// A panel that previews a content space (thumbnail and title) with join and close buttons.
    /// Subclasses decide what joining does.
    /// </summary>
    public class SpacePreview : MonoBehaviour
    {
        [SerializeField] protected GameObject _previewParent;
        [SerializeField] protected Image _previewImage;
        [SerializeField] protected TMP_Text _previewTitle;
        [SerializeField] protected Button _previewJoinButton;
        [SerializeField] protected Button _previewCloseButton;

        protected SynergyUserState _userState;

        protected virtual async void Awake()
        {
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
        }

        /// <summary>
        /// Null when the space is not found; throws when its workspace is out of reach.
        /// </summary>
        protected async Task<SpacePreviewInfo> GetSpacePreviewInfo(string spaceId, string workspaceId)
        {
            SpacePreviewInfoState previewInfoState = await SynergyStateManager.GetSingletonAsync<SpacePreviewInfoState>(this);
            return await previewInfoState.CallbackHandler.GetPreviewInfoForSpace(spaceId, workspaceId);
        }

        protected void ShowSpacePreview(Sprite thumbnail, string title)
        {
            _previewImage.sprite = thumbnail;
            _previewTitle.text = title;
            _previewParent.SetActive(true);
        }

        protected virtual void SetButtonCallbacks()
        {
            _previewJoinButton?.onClick.RemoveAllListeners();
            _previewJoinButton?.onClick.AddListener(async () => await JoinPreviewSpace());
            _previewCloseButton?.onClick.RemoveAllListeners();
            _previewCloseButton?.onClick.AddListener(OnCloseButtonPressed);
        }

        /// <summary>
        /// Closes the preview; subclasses then join the space and report whether they did.
        /// </summary>
        protected virtual Task<bool> JoinPreviewSpace()
        {
            _previewParent.SetActive(false);
            return Task.FromResult(true);
        }

        protected virtual void OnCloseButtonPressed()
        {
            _previewParent.SetActive(false);
        }
    }
}
