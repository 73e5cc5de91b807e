/*
 * Shows a full-screen guidance overlay while anchors are being aligned in AR. It reacts to changes
 * in the shared alignment and platform state and picks a guide: a QR scan prompt, a hold-still
 * prompt, or an "all set" screen. Guides fade in and out through DOTween on their CanvasGroup. One
 * fade runs at a time because fades are serialized by a semaphore, and `_currentGuide` records
 * which guide is on screen. The cancel button resets the alignment state and may leave AR, and the
 * popup layer is shown or hidden to match the guidance.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DG.Tweening;
using JetBrains.Annotations;
using Synergy.Modules.PopupSystem;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BelvoTo.Utilities;

namespace Synergy.Platforms.AugmentedReality
{
    public class AnchorGuidanceController : MonoSingleton<AnchorGuidanceController>
    {
        [SerializeField] ArManager _arManager;

        [Header("Alignment Guidance")]
        [SerializeField] Canvas _guidanceCanvas;
        [SerializeField] GameObject _qrCodeGuide;
        [SerializeField] GameObject _holdStillGuide;
        [SerializeField] GameObject _allSetGuide;
        [SerializeField] Button _cancelButton;
        [SerializeField] AudioSource _foundQrCodeSound;

        const float FadeInDuration = 0.05f;
        const float FadeOutDuration = 0.3f;

        /// <summary>
        /// Count of one, so AnimateIn and AnimateOut never tween the same guide at once; a second
        /// call waits until the first fade has finished.
        /// </summary>
        SemaphoreSlim _animationSemaphore = new SemaphoreSlim(1, 1);

        PlatformState _platformState;
        AnchorAlignmentState _anchorAlignmentState;
        /// <summary>
        /// Set when a scan-stage guide is shown. Only then does Aligned play the sound and show the
        /// "all set" screen, and Aligned clears it again.
        /// </summary>
        bool _scanStageReached;

        /// <summary>
        /// Null when no guide is shown. ShowGuide compares against it to skip re-showing the same
        /// guide, and DisableAllGuides clears it.
        /// </summary>
        GameObject _currentGuide;

        /// <summary>
        /// A one-shot callback: it is cleared before it is invoked, and also cleared whenever the
        /// guidance flow returns to None.
        /// </summary>
        public Action CancelButtonAction;

        async void Awake()
        {
            // Both state singletons are awaited before the listener and subscriptions are added,
            // because every callback reads them. Since Awake is async void, it returns at this
            // first await.
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            _anchorAlignmentState = await SynergyStateManager.GetSingletonAsync<AnchorAlignmentState>(this);

            // Connect alignment cancel event
            _cancelButton.onClick.AddListener(OnAlignmentCancelButtonPressed);

            // UpdateGuidance reruns on guidance or sub-state changes; OnGuidanceFlowChanged also
            // listens to GuidanceFlow.
            SynergyStateManager.Subscribe(this, UpdateGuidance, _anchorAlignmentState.AnchorGuidance, _platformState.PlatformSubState);
            SynergyStateManager.Subscribe(this, OnGuidanceFlowChanged, _anchorAlignmentState.GuidanceFlow, _anchorAlignmentState.AnchorGuidance, _platformState.PlatformSubState);
        }

        public override void OnDestroy()
        {
            SynergyStateManager.ClearAllSubscriptions(this);
            _cancelButton.onClick.RemoveAllListeners();
            DoHideGuidanceScreen();
            base.OnDestroy();
        }

        [UsedImplicitly]
        public void OnAlignmentCancelButtonPressed()
        {
            // Cache current guidance flow
            var cachedGuidanceFlow = _anchorAlignmentState.GuidanceFlow.Value;

            // Signal cancel event to whoever is interested
            var cancelAction = CancelButtonAction;
            // Cleared before the invoke, so a handler runs at most once per assignment.
            CancelButtonAction = null;

            // Cancel alignment and/or guidance flow
            CancelAlignment();

            // Explicitly exit AR if we're in relocalization or running a scan-only guidance flow
            if (cachedGuidanceFlow == AnchorAlignmentState.EGuidanceFlow.Realignment ||
                cachedGuidanceFlow == AnchorAlignmentState.EGuidanceFlow.CreateSpace)
            {
                // Only the Realignment and CreateSpace flows leave AR; other flows just have their
                // state reset.
                _arManager.ExitArModeReturnToLobby(null);
            }

            cancelAction?.Invoke();
        }

        public void CancelAlignment()
        {
            // Hides the overlay at once, with no fade.
            DoHideGuidanceScreen();

            // All three values are reset inside one CallbackAsOne call rather than set one by one.
            SynergyStateManager.CallbackAsOne(() =>
            {
                _anchorAlignmentState.AlignmentState.Set(AnchorAlignmentState.EAlignmentState.None);
                _anchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.None);
                _anchorAlignmentState.GuidanceFlow.Set(AnchorAlignmentState.EGuidanceFlow.None);
            });
        }

        void OnGuidanceFlowChanged()
        {
            // Reset cancel event
            if (_anchorAlignmentState.GuidanceFlow.Value == AnchorAlignmentState.EGuidanceFlow.None)
            {
                CancelButtonAction = null;
            }

            // Popups stay visible only when no alignment system is active or no guidance is
            // showing. They are hidden while an anchor guide is on screen.
            MonoSingleton<PopupManager>.Instance.SetVisibility(
                _anchorAlignmentState.AlignmentSystem.Value == AnchorAlignmentState.EAlignmentSystem.None ||
                _anchorAlignmentState.AnchorGuidance.Value == AnchorAlignmentState.EAnchorGuidance.None);
        }

        async void UpdateGuidance()
        {
            // Guidance is drawn only for the Anchors alignment system; any other system leaves the
            // overlay untouched.
            if (_anchorAlignmentState.AlignmentSystem.Value != AnchorAlignmentState.EAlignmentSystem.Anchors)
            {
                return;
            }

            // While AlignmentState is Aligning, a None guidance does not hide the overlay, so the
            // last guide stays visible.
            var isRelocalizing = _anchorAlignmentState.AlignmentState.Value == AnchorAlignmentState.EAlignmentState.Aligning;

            switch (_anchorAlignmentState.AnchorGuidance.Value)
            {
                case AnchorAlignmentState.EAnchorGuidance.LookingForQr:
                    _scanStageReached = true;
                    _cancelButton.gameObject.SetActive(true);
                    await ShowGuide(_qrCodeGuide);
                    break;
                case AnchorAlignmentState.EAnchorGuidance.HoldStill:
                    _scanStageReached = true;
                    _cancelButton.gameObject.SetActive(true);
                    await ShowGuide(_holdStillGuide);
                    break;
                case AnchorAlignmentState.EAnchorGuidance.Aligned:
                    if (_scanStageReached)
                    {
                        _scanStageReached = false;
                        _cancelButton.gameObject.SetActive(false);
                        if (_foundQrCodeSound != null)
                        {
                            _foundQrCodeSound.Play();
                        }
                        // ScanAndDeleteOnly skips the "all set" screen and fades straight out.
                        // Other flows show "all set" without a fade-in, wait one second, then fade
                        // it out.
                        if (_anchorAlignmentState.GuidanceFlow.Value != AnchorAlignmentState.EGuidanceFlow.ScanAndDeleteOnly)
                        {
                            await ShowGuide(_allSetGuide, false);
                            await HideGuidance(1, true);
                        }
                        else
                        {
                            await HideGuidance();
                        }
                    }
                    // Resets guidance to None even when no scan stage was reached, so an Aligned
                    // value without a prior scan only clears the state.
                    _anchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.None);
                    break;
                case AnchorAlignmentState.EAnchorGuidance.None:
                    if (!isRelocalizing)
                    {
                        await HideGuidance();
                    }
                    break;
                default:
                    await HideGuidance();
                    break;
            }
        }

        async Task ShowGuide(GameObject guide, bool animate = true)
        {
            // Re-showing the current guide does nothing, so repeated state notifications don't
            // restart its fade.
            if (guide == _currentGuide)
            {
                return;
            }

            // If we're already showing a guide, fade it out before showing the new one
            if (_currentGuide != null)
            {
                await AnimateOut(animate);
            }

            _currentGuide = guide;
            // The canvas is activated before the fade-in so the tween is visible.
            _guidanceCanvas.gameObject.SetActive(true);

            await AnimateIn(animate);
        }

        async Task HideGuidance(float delayInSeconds = 0, bool animate = true)
        {
            // With the canvas inactive there is nothing to fade; the guides are simply disabled
            // and `_currentGuide` is cleared.
            if (!_guidanceCanvas.gameObject.activeSelf)
            {
                DisableAllGuides();
                return;
            }

            // The delay applies only when animating. For example, HideGuidance(1, false) skips the
            // wait and snaps out.
            if (animate && delayInSeconds > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(delayInSeconds));
            }

            await AnimateOut(animate);

            DoHideGuidanceScreen();
        }

        void DoHideGuidanceScreen()
        {
            // SafeInstance is null-conditional, so this also works when no PopupManager instance
            // is reachable.
            PopupManager.SafeInstance?.ShowCanvas();
            _guidanceCanvas.gameObject.SetActive(false);
            DisableAllGuides();
        }

        async Task AnimateIn(bool animate = true)
        {
            await _animationSemaphore.WaitAsync();
            try
            {
                // Activated before the fade so the alpha tween runs on a visible object.
                _currentGuide?.SetActive(true);
                await Fade(1, animate ? FadeInDuration : 0);
            }
            finally
            {
                _animationSemaphore.Release();
            }
        }

        async Task AnimateOut(bool animate = true)
        {
            await _animationSemaphore.WaitAsync();
            try
            {
                await Fade(0, animate ? FadeOutDuration : 0);
                // Deactivated only after the fade reaches zero, so the fade-out is seen.
                _currentGuide?.SetActive(false);
            }
            finally
            {
                _animationSemaphore.Release();
            }
        }

        async Task Fade(float targetAlpha, float duration)
        {
            // Bridges DOTween's OnComplete callback into an awaitable Task.
            var completion = new TaskCompletionSource<bool>();

            try
            {
                var canvasGroup = _currentGuide.GetComponent<CanvasGroup>();
                // A 0.01 s interval precedes the tween. A zero duration therefore sets the alpha
                // after that interval rather than instantly.
                DOTween.Sequence()
                    .AppendInterval(0.01f)
                    .Append(DOTween.To(() => canvasGroup.alpha, alpha => { canvasGroup.alpha = alpha; }, targetAlpha, duration))
                    .OnComplete(() => { completion.SetResult(true); }).Play();
            }
            catch (Exception)
            {
                // If building the tween throws, for example because no guide is current, the task
                // still completes, so awaiting callers don't hang.
                completion.SetResult(true);
            }

            await completion.Task;
        }

        void DisableAllGuides()
        {
            _qrCodeGuide.SetActive(false);
            _holdStillGuide.SetActive(false);
            _allSetGuide.SetActive(false);
            // With the guide cleared, the next ShowGuide skips the fade-out step and goes straight
            // to fading in.
            _currentGuide = null;
        }
    }
}
