/*
 * Shows a preview of the space named by scanned QR launch arguments. SetupQrCodePreview may first
 * switch users through a confirmation popup and a login. It then turns away generic codes, codes
 * with no space id, spaces that cannot be found and, in training mode, non-training spaces, each
 * with a timed exception panel that closes the preview. Otherwise it shows the space's image and
 * title. The join and close buttons forward to the callbacks given to setup, and a loading panel
 * appears only if loading lasts more than half a second.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using Common.CVI;
using DG.Tweening;
using Meta.XR;
using Synergy;
using Synergy.Common;
using Synergy.Common.Multiplayer;
using Synergy.Modules.PopupSystem;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.Synergy.Shared.DeepLink;
using BelvoTo.Utilities;

public class QrCodePreview : SpacePreview
{
    private Action<SpacePreviewInfo> _onJoinButtonPressed;
    private Action _onCloseButtonPressed;
    private bool _trainingMode;

    [SerializeField] private GameObject _loadingDetailsPanel;

    [Header("Exceptions")]
    [SerializeField] private GameObject _exceptionPanel;
    [SerializeField] private Image _exceptionImage;
    [SerializeField] private TMPro.TMP_Text _spaceExceptionText;
    [SerializeField] private Sprite _noSpaceSprite;
    [SerializeField] private Sprite _noTrainingSprite;
    [SerializeField] private Sprite _genericCodeSprite;

    [Header("VR Face User")]
    [SerializeField] private bool _facePlayer;
    [SerializeField] private FaceCameraAroundParentY _facePlayerCam;
    private const float VRFloorOffset = 0.3f;

    private Coroutine _showLoadingPanelCoroutine;
    private SpacePreviewInfo _spacePreviewInfo;

    private const string LoginPromptPopupId = "qr_code_login_prompt_popup";

    private const string SpaceNotTraining     = "Space  is not a training space";
    private const string CodeNotMilarexSpace      = "Code is not a MeltaTro space";
    private const string SpaceNotFound        = "Cannot find space\nDeleted or missing access";
    private const string AlignmentCodeOnly    = "This code can only be used to align spaces";

    /// <summary>
    /// trainingMode rejects spaces not flagged as training spaces. isWallCode skips the VR floor
    /// placement that is otherwise used when _facePlayer is set.
    /// </summary>
    public async Task SetupQrCodePreview(CMDLineParamManager.LaunchArguments launchArguments, Action<SpacePreviewInfo> onJoinButtonPressed, Action onCloseButtonPressed, bool trainingMode, bool isWallCode)
    {
        _trainingMode = trainingMode;

        try
        {
            _onJoinButtonPressed = onJoinButtonPressed;
            _onCloseButtonPressed = onCloseButtonPressed;

            HideLoadingDetailsPanel();
            // Closes any switch-user prompt left open by an earlier setup before a new one may be
            // shown.
            MonoSingleton<PopupManager>.Instance.ClosePopupWithId(LoginPromptPopupId);

            if (launchArguments != null && launchArguments.HasUsernamePassword)
            {
                bool loggedIn = await PerformLogin(launchArguments);

                if (!loggedIn)
                {
                    // When the user is not switched, the close callback runs and no preview or
                    // exception is shown.
                    _onCloseButtonPressed?.Invoke();
                    return;
                }
            }

            // Started only after any login, so the loading panel never appears behind the
            // switch-user popup.
            _showLoadingPanelCoroutine = StartCoroutine(ShowLoadingDetailsPanel());
            
            if (_facePlayer && !isWallCode)
            {
                SetUpFloorCodeVR();
            }

            // The checks run in this order: generic code, missing space id, lookup failure, then
            // training mismatch. The first one that matches shows its message and ends setup.
            if (launchArguments != null && launchArguments.GenericCode)
            {
                StartCoroutine(ShowException(AlignmentCodeOnly, _genericCodeSprite));
                return;
            }

            if (launchArguments == null || string.IsNullOrEmpty(launchArguments.SpaceId))
            {
                StartCoroutine(ShowException(CodeNotMilarexSpace, _noSpaceSprite));
                return;
            }

            // A SpacePreviewUnavailableException thrown here is caught below and its message is
            // shown on the exception panel.
            _spacePreviewInfo = await GetSpacePreviewInfo(launchArguments.SpaceId, launchArguments.WorkspaceId);
            if (_spacePreviewInfo == null)
            {
                StartCoroutine(ShowException(SpaceNotFound, _noSpaceSprite));
                return;
            }

            SetButtonCallbacks();

            if (_trainingMode && !_spacePreviewInfo.TrainingSpace)
            {
                StartCoroutine(ShowException(SpaceNotTraining, _noTrainingSprite));
                return;
            }
            
            ShowSpacePreview(_spacePreviewInfo.Sprite, _spacePreviewInfo.Title);
        }
        catch (SpacePreviewUnavailableException e)
        {
            StartCoroutine(ShowException(e.Message, _noSpaceSprite));
        }
        finally
        {
            // Runs on every exit, including early returns and the caught exception, so the delayed
            // loading panel is stopped and hidden. Exceptions of other types still propagate after
            // this runs.
            HideLoadingDetailsPanel();
        }
    }
    
    private async Task<bool> PerformLogin(CMDLineParamManager.LaunchArguments launchArguments)
    {
        // No popup is shown when the launch arguments already match the logged-in user.
        if (launchArguments.IsLoggedInWithCorrectUser(_userState))
        {
            return true;
        }

        int resultIndex = await MonoSingleton<PopupManager>.Instance.CallRequestPopupAsync(
            new RequestPopupSettings
            {
                Header = "Switch user",
                Message = "Using this QR code will switch to another user.",
                MessageType = PopupManager.MessageType.message,

                BlockingBackgroundSettings = new BlockingBackgroundSettings()
                {
                    DisplayBlockingBackground = true
                },

                OverridePosition = CanvasPosition.HomeSpace,
                Buttons = new System.Collections.Generic.List<PopupButton>
                {
                    new PopupButton("Cancel", null, StylableButton.ColorTheme.Bright),
                    new PopupButton("Switch user", null, StylableButton.ColorTheme.Dark),
                }
            },
            LoginPromptPopupId
        );

        // Index 0 is the first button in the list, "Cancel".
        if (resultIndex == 0) return false;
        
        // The current autolaunch state is saved, set to Disabled for the login, and restored after
        // login succeeds.
        var oldAutolaunchState = _userState.AutolaunchState.Value;
        
        _userState.AutolaunchState.Set(SynergyUserState.EAutolaunchState.Disabled, forceTrigger: false);
        _userState.UserLoginState.Set(SynergyUserState.LoginState.ManualLoginUserInProgress, forceTrigger: false);

        Debug.Log("[QrCode] Logging In");
        _userState.CallbackHandler.IdentityServerLogin(new SynergyUserState.UsernamePasswordLoginInfo()
        {
            Username = launchArguments.Username,
            Password = launchArguments.Password,
            StayLoggedIn = false,
            IsEditLocked = true,
        });

        // The >= compares the enum's declared order, so any login state ordered at or after
        // LoggedIn ends the wait.
        await TaskUtil.WaitForCondition(() => _userState.UserLoginState.Value >= SynergyUserState.LoginState.LoggedIn);
        
        _userState.AutolaunchState.Set(oldAutolaunchState, forceTrigger: false);
            
        Debug.Log("[QrCode] Logged in");
        return true;
    }

    private static string GetIdFromQueryParameters(CMDLineParamManager.LaunchArguments launchArguments)
    {
        // Joins the two ids with no separator; SpaceId "s1" and WorkspaceId "w2" give "s1w2".
        return launchArguments.SpaceId + launchArguments.WorkspaceId;
    }

    private void SetUpFloorCodeVR()
    {
        _facePlayerCam.enabled = true;
        // Adds 0.3 on world Y to the facing object's current position, and enables its
        // camera-facing behaviour.
        _facePlayerCam.transform.position += new Vector3(0, VRFloorOffset, 0);
    }
 
    private IEnumerator ShowLoadingDetailsPanel()
    {
        // Hidden at once, then shown after 0.5 seconds only if the preview is still not active. A
        // preview that appears sooner keeps the loading panel hidden.
        _loadingDetailsPanel.SetActive(false);
        yield return new WaitForSeconds(0.5f);
 
        if (!_previewParent.activeSelf)
        {
            _loadingDetailsPanel.SetActive(true);
        }
    }

    private IEnumerator ShowException(string exception, Sprite exceptionSprite)
    {
        // The message and sprite stay up for 3 seconds. The panel then hides and the close
        // callback runs, so every exception path ends the preview.
        _exceptionPanel.SetActive(true);
        _spaceExceptionText.text = exception;
        _exceptionImage.sprite = exceptionSprite;
        yield return new WaitForSeconds(3f);
        _exceptionPanel.SetActive(false);
        _onCloseButtonPressed?.Invoke();
    }

    private void HideLoadingDetailsPanel()
    {
        if (_showLoadingPanelCoroutine != null)
        {
            // Stopping the coroutine keeps a pending delayed show from turning the panel back on.
            // Clearing the field makes a second call skip the stop.
            StopCoroutine(_showLoadingPanelCoroutine);
            _showLoadingPanelCoroutine = null;
        }

        _loadingDetailsPanel.SetActive(false);
    }

    protected override async Task<bool> JoinPreviewSpace()
    {
        // The base decides whether joining goes ahead. The join callback runs only on success and
        // receives the preview info stored during setup.
        if (!await base.JoinPreviewSpace())
        {
            return false;
        }

        _onJoinButtonPressed?.Invoke(_spacePreviewInfo);
        return true;
    }

    protected override void SetButtonCallbacks()
    {
        base.SetButtonCallbacks();

        // Removes every listener, including any the base call just added, so OnCloseButtonPressed
        // is the only handler. Both calls are skipped when the button is null.
        _previewCloseButton?.onClick.RemoveAllListeners();
        _previewCloseButton?.onClick.AddListener(OnCloseButtonPressed);
    }

    protected override void OnCloseButtonPressed()
    {
        base.OnCloseButtonPressed();
        // The base close runs first, then the close callback given to setup.
        _onCloseButtonPressed?.Invoke();
    }
}
