/*
 * Fetches tips from storage, drops incomplete ones and keeps a stack of random tips whose images
 * are already loaded, so a new tip can be shown as soon as a content space is activated. Init
 * publishes an empty TipState, subscribes PreloadNextTip and starts the fetch.
 * GenerateNewPreloadedTip needs both the tip list and the platform state, so both the fetch
 * callback and the PlatformState wait try to fill the stack, and whichever finishes last does the
 * work. PreloadNextTip moves the top stacked tip into TipState.Tip and TipState.Image and starts
 * loading a replacement. A failed fetch is retried every 5 seconds, and an online fetch also
 * stores offline tips and their images in the cache.
 */
using System;
using System.Collections.Generic;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.Synergy.Shared.DeepLink;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using Random = UnityEngine.Random;
using PlatformState = Synergy.SynergyAppState.PlatformState;
using SynergyStateManager = Synergy.StateManager.SynergyStateManager;

namespace BelvoTo.Synergy.Shared.TipsAndTricks
{
    public class TipsManager : MonoBehaviour
    {
        private StorageManager _storageManager;
        /// <summary>
        /// Number of GenerateNewPreloadedTip calls made when the stack is first filled.
        /// </summary>
        private const int _amountOfTipsStacked = 3;
        private TipState _tipState;
        private PlatformState _platformState;
        /// <summary>
        /// Set by the first fetch error, so analytics gets one event per TipsManager while every
        /// retry still logs.
        /// </summary>
        private bool _didSentErrorToAnalytics;
        /// <summary>
        /// An entry is pushed only after its image has loaded, so a popped entry always has both
        /// tip and image.
        /// </summary>
        private readonly Stack<PreloadedTip> _preloadedTipsStack = new Stack<PreloadedTip>();
        
        public void Init(StorageManager storageManager)
        {
            SynergyStateManager.WaitForSingleton<PlatformState>(this, () =>
                {
                    // If this callback runs before _tipState is assigned further down, the ?.
                    // chain yields null and the fill is left to the fetch callback.
                    _platformState = SynergyStateManager.GetSingleton<PlatformState>(false);
                    // Tips may have arrived before the platform state; fill the stack now.
                    if (_tipState?.Tips?.Value?.tips?.Count > 0)
                    {
                        for (int i = 0; i < _amountOfTipsStacked; i++)
                        {
                            GenerateNewPreloadedTip();
                        }
                    }
                });
            
            
            // PreloadNextTip runs on every content-space activation; OnDestroy removes the
            // handler.
            ContentSpaceManager.Instance.OnContentSpaceActivatedEvent += PreloadNextTip;
            
            // Readers of TipState get an empty Tips value before the backend answers.
            _tipState = new TipState();
            _tipState.Tips.Set(new Tips(), false);
            _tipState.Publish(true);
            
            _storageManager = storageManager;

            // On error FetchTips schedules itself again with this same callback, so it runs once a
            // fetch finally succeeds.
            FetchTips((tipsFromBackend) =>
            {
                _tipState.Tips.Set(tipsFromBackend, false);
                
                // This is the first initialization. Fill up the queue of preloaded tips
                for (int i = 0; i < _amountOfTipsStacked; i++)
                {
                    GenerateNewPreloadedTip();
                }
            });
        }

        /// <summary>
        /// With an empty stack the shown tip stays as it is. A replacement is generated on every
        /// call, so each tip shown is matched by one new load.
        /// </summary>
        private void PreloadNextTip()
        {
            Debug.Log("Preloading next tip...");
            // keep pre-loaded tips up to date
            if (_preloadedTipsStack.Count > 0)
            {
                PreloadedTip preloadedTip = _preloadedTipsStack.Pop();
                if (preloadedTip != null)
                {
                    _tipState.Tip.Set(preloadedTip.tipData, false);
                    _tipState.Image.Set(preloadedTip.imageData, false);
                }
            }
            
            GenerateNewPreloadedTip();
        }

        private void FetchTips(Action<Tips> tipsReady)
        {
            Debug.Log("Fetching tips...");
            // Offline the tips kept by an online start are shown.
            bool offline = MonoSingleton<SpecialStateEntryPoint>.Instance.CheckForOfflineMode();
            // Offline, GetAllTips gets true, and only an online fetch refreshes the offline cache.
            _storageManager.GetAllTips(offline,
                (tips) =>
                {
                    Debug.Log("Got " + (tips.tips?.Count ?? 0) + " tips");
                    // Runs before tipsReady so consumers only see complete tips and never a null
                    // list.
                    ValidateTips(tips);
                    tipsReady?.Invoke(tips);
                    if (!offline)
                    {
                        PreDownloadOfflineTips();
                    }
                },
                (error) => ErrorGettingTips(error, tipsReady));
        }

        /// <summary>
        /// Keeps the offline tips and their images in the offline cache, which offline mode reads.
        /// </summary>
        private void PreDownloadOfflineTips()
        {
            // The filtered list is saved as JSON first, then each image is stored under its image
            // path. An image that fails to load is not saved, since no onError is passed.
            _storageManager.PreDownloadOfflineTips((tips) =>
                {
                    ValidateTips(tips);
                    _storageManager.Cache.SaveTipOfflineMode(JsonHelper.ToJson(tips));
                    foreach (var tip in tips.tips)
                    {
                        GetTipsImage(tip.image, (imageData) => _storageManager.Cache.SaveTipImageOffline(tip.image, imageData));
                    }
                },
                (error) => Debug.LogError("Error getting offline tips: " + error.StatusCode));
        }

        /// <summary>
        /// Replaces tips.tips on the passed object with a new list of the tips that have image,
        /// category, title and shortDescription all non-empty; a null list becomes empty. Example:
        /// 5 tips, one with an empty title, leave 4.
        /// </summary>
        private void ValidateTips(Tips tips)
        {
            if (tips.tips == null)
            {
                tips.tips = new List<Tip>();
            }

            List<Tip> checkedTips = new List<Tip>();
            foreach (var tip in tips.tips)
            {
                if (string.IsNullOrEmpty(tip.image) || string.IsNullOrEmpty(tip.category) || string.IsNullOrEmpty(tip.title) || string.IsNullOrEmpty(tip.shortDescription))
                {
                    Debug.LogError($"Discarding tip with title: {tip.title}");
                    continue;
                }
                checkedTips.Add(tip);
            }
            tips.tips = checkedTips;
        }

        private void GenerateNewPreloadedTip()
        {
            if (_tipState.Tips?.Value?.tips == null || _tipState.Tips.Value.tips.Count == 0)
            {
                Debug.LogError("No tips available");
                return;
            }

            if (_platformState == null)
            {
                Debug.Log("Platform state not ready yet");
                return;
            }

            Tip randomTip = null;
            // Up to 100 draws with replacement, taking the first tip that suits the platform. If
            // only 1 of 20 tips matches, all 100 draws miss about 0.6% of the time, since 0.95^100
            // ≈ 0.006.
            for (int i = 0; i < 100; i++)
            {
                int random = Random.Range(0, _tipState.Tips.Value.tips.Count);
                Tip checkTip = _tipState.Tips.Value.tips[random];
                // check platforms
                if (IsTipIncludedOnPlatform(checkTip, _platformState.PlatformType))
                {
                    randomTip = checkTip;
                    break;
                }
            }

            if (randomTip == null)
            {
                Debug.LogError("No tip found satisfying platform requirement. This should not happen!");
                return;
            }
            
            var preloadedTip = new PreloadedTip();
            preloadedTip.tipData = randomTip;

            var imagePath = randomTip.image;
            // If the image fails to load, this callback never runs and the tip is dropped without
            // being pushed.
            GetTipsImage(imagePath, (imageData) =>
                {
                    preloadedTip.imageData = imageData;
                    
                    // store image in stack
                    _preloadedTipsStack.Push(preloadedTip);
                    
                    // If we have no tip yet, preload one
                    if (_tipState.Tip?.Value == null)
                    {
                        PreloadNextTip();
                    }
                });
        }

        /// <summary>
        /// Any storage error is passed to onError with no details.
        /// </summary>
        public void GetTipsImage(string imagePath, Action<byte[]> imageReady, Action onError = null)
        {
            _storageManager.GetTipsImage(imagePath, imageReady, (error) =>
            {
                onError?.Invoke();
            });
        }

        private void ErrorGettingTips(SynergyHttpError error, Action<Tips> tipsReady)
        {
            Debug.LogError("Error getting tips: " + error.StatusCode + ". Will retry shortly...");
            // The retry coroutine belongs to this component, so it stops with it.
            StartCoroutine(CoroutineRunner.RunAfterSeconds(() =>
            {
                FetchTips(tipsReady);
            }, 5.0f));

            if (!_didSentErrorToAnalytics)
            {
                _didSentErrorToAnalytics = true;
                new CustomAnalyticsEvent("TipManager", new Dictionary<string, object>
                {
                    { "Error", error?.ToString() }
                });
            }
        }
        
        private void OnDestroy()
        {
            // Unsubscribes only while the content space manager still exists.
            if (MonoSingleton<ContentSpaceManager>.SafeInstance != null)
            {
                MonoSingleton<ContentSpaceManager>.SafeInstance.OnContentSpaceActivatedEvent -= PreloadNextTip;
            }
        }

        /// <summary>
        /// A tip with no platform list shows everywhere. Otherwise it needs its platform name, or
        /// "visionOS" on a visionOS device, or "STANDALONE" on Mac or PC.
        /// </summary>
        public bool IsTipIncludedOnPlatform(Tip tip, PlatformState.Type platformType)
        {
            if (tip.platforms == null)
            {
                return true;
            }

            // Matches the enum name as text, e.g. Type.PC matches "PC".
            if (tip.platforms.Contains(platformType.ToString()))
            {
                return true;
            }
            
            if (tip.platforms.Contains("visionOS"))
            {
                // No platform state, or a null IsVisionOS, counts as not visionOS.
                if (_platformState?.IsVisionOS != null && _platformState.IsVisionOS.Value)
                {
                    return true;
                }
            }

            if (tip.platforms.Contains("STANDALONE"))
            {
                if (platformType == PlatformState.Type.Mac || platformType == PlatformState.Type.PC)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Pairs a tip with its loaded image bytes; imageData is set before the entry is pushed.
    /// </summary>
    public class PreloadedTip
    {
        public Tip tipData;
        public byte[] imageData;
    }
}
