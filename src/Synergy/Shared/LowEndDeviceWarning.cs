/*
 * Warns the user once about running on a low-end device, two seconds after start, and remembers in
 * PlayerPrefs that the warning was shown. It also shows a hint popup when a content space fails to
 * load on a low-end device, unless the user cancelled the load. At most one hint popup is kept
 * open at a time.
 */
using System.Collections;
using Synergy.Modules.PopupSystem;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;
using BelvoTo.UnityUtil;

namespace Synergy.Shared {
    public class LowEndDeviceWarning : MonoBehaviour {
        private const string DidShowLowEndDeviceWarningPrefsKey = "DidShowLowEndDeviceWarning";

        [SerializeField]
        private string _startupWarningHeader;

        [SerializeField]
        private string _startupWarningMessage;

        [SerializeField]
        private string _failedLoadingSpaceHintHeader;

        [SerializeField]
        private string _failedLoadingSpaceHintMessage;

        private SynergyPopup _hintPopup;


        private void Start() {
            // The two-second delay runs the device check after startup rather than in the first
            // frame.
            this.StartCoroutine(CoroutineRunner.RunAfterSeconds(this.CheckForLowEndDevice, 2f));
            this.StartCoroutine(this.RegisterContentSpaceHandler());
        }

        private void OnDestroy() {
            // SafeInstance is checked so that unsubscribing is skipped when the manager no longer
            // exists.
            if (MonoSingleton<ContentSpaceManager>.SafeInstance != null) {
                MonoSingleton<ContentSpaceManager>.SafeInstance.ContentSpaceLoadFailed -=
                    this.OnContentSpaceLoadFailed;
            }
        }

        /// <summary>
        /// Polls once per frame until the ContentSpaceManager exists, because it may be created
        /// after this component starts, and only then subscribes.
        /// </summary>
        private IEnumerator RegisterContentSpaceHandler() {
            while (MonoSingleton<ContentSpaceManager>.SafeInstance == null) {
                yield return null;
            }

            MonoSingleton<ContentSpaceManager>.Instance.ContentSpaceLoadFailed += this.OnContentSpaceLoadFailed;
        }

        private void OnContentSpaceLoadFailed(ContentSpaceManager.ContentSpaceLoadFailedReason reason, string title,
            string message) {
            // A cancellation chosen by the user is not a failure worth a hint, and the hint only
            // appears on low-end devices.
            if (reason == ContentSpaceManager.ContentSpaceLoadFailedReason.UserCancelled ||
                !BelvoTo.UnityUtil.Platform.IsLowEndDevice()) {
                return;
            }

            this.ShowFailedLoadingSpaceHint();
        }

        private void ShowFailedLoadingSpaceHint() {
            // An earlier hint that is still open is closed before a new one is requested, so
            // repeated failures never stack popups.
            if (this._hintPopup != null) {
                this._hintPopup.ClosePopup();
                this._hintPopup = null;
            }

            this._hintPopup =
                MonoSingleton<PopupManager>.Instance.CallRequestPopup(
                    new RequestPopupSettings {
                        Header = this._failedLoadingSpaceHintHeader,
                        Message = this._failedLoadingSpaceHintMessage.Replace("\\n", "\n"),
                        MessageType = PopupManager.MessageType.message,
                        Buttons = new System.Collections.Generic.List<PopupButton>() {
                            new PopupButton("Ok", () => { this._hintPopup = null; },
                                global::Common.CVI.StylableButton.ColorTheme.Dark)
                        }
                    });
            // The Ok button and the close event both clear the field, so a later failure does not
            // try to close a popup that is already gone.
            this._hintPopup.OnPopupClose += (popup) => { this._hintPopup = null; };
        }

        private void CheckForLowEndDevice() {
            if (!BelvoTo.UnityUtil.Platform.IsLowEndDevice() || this.DidShowLowEndDeviceWarning()) {
                return;
            }

            this.ShowLowEndDeviceWarning();
        }

        private void ShowLowEndDeviceWarning() {
            // The flag is stored before the popup appears, so the warning will not show again even
            // if the popup is never dismissed.
            PlayerPrefs.SetInt(DidShowLowEndDeviceWarningPrefsKey, 1);
            MonoSingleton<PopupManager>.Instance.CallRequestPopup(
                new RequestPopupSettings {
                    Header = this._startupWarningHeader,
                    Message = this._startupWarningMessage.Replace("\\n", "\n"),
                    MessageType = PopupManager.MessageType.message,
                    Buttons = new System.Collections.Generic.List<PopupButton>() {
                        new PopupButton("Ok", () => { },
                            global::Common.CVI.StylableButton.ColorTheme.Dark)
                    }
                });
        }

        private bool DidShowLowEndDeviceWarning() {
            // A missing key defaults to 0, and any value other than 1 counts as not shown.
            return PlayerPrefs.GetInt(DidShowLowEndDeviceWarningPrefsKey, 0) == 1;
        }
    }
}
