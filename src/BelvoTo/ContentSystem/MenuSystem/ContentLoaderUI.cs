/*
 * Drives the loading panel, which shows download and load progress bars, a download-rate label and
 * a loading tip. Awake awaits the platform and download-clock state singletons and subscribes to
 * rate changes. Start subscribes to the content space loader's IsLoading and Progress values, and
 * each change feeds both bars the same progress. Enabling and disabling the object toggles the
 * bars, raises the static ActiveState event, refreshes or destroys the tip texture, and runs a
 * coroutine that unloads unused assets and forces a garbage collection. The cancel button abandons
 * and clears the content space at end of frame and records an analytics event.
 */
using UnityEngine;
using BelvoTo.CSharpUtil;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.Utilities;
using UnityEngine.UI;
using System;
using System.Collections;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using TMPro;
using BelvoTo.InternalBackend.Analytics;

namespace BelvoTo.ContentSystem.MenuSystem
{
    public class ContentLoaderUI : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private LoadingBar _downloadingTotal;
        [SerializeField] private LoadingBar _loadingTotal;
        [SerializeField] private TextMeshProUGUI _tipShortDescription;
        [SerializeField] private RawImage _tipImage;
        [SerializeField] private Button _cancelButton;
        [SerializeField] private TextMeshProUGUI _currentDownloadRate;
        [Header("Settings")]
        [SerializeField] private float _panelYPosInVr = 1.75f;
        
        private PlatformState _platformState;
        private DownloadClockState _downloadClockState;
            
        /// <summary>
        /// Set by Show and ShowAtLocation; while it is false, the next progress update calls Show,
        /// which resets both bars to zero before the new value is applied.
        /// </summary>
        private bool _running;

        private LoadingSystemState _loadingSystemState;
        /// <summary>
        /// Raised with true from OnEnable and with false from OnDisable.
        /// </summary>
        public static event Action<bool> ActiveState;

        private async void Awake()
        {
            // Because Awake is async void, Unity regains control at the first await, so Start and
            // other callbacks can run before these two fields are assigned.
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            _downloadClockState = await SynergyStateManager.GetSingletonAsync<DownloadClockState>(this);
            SynergyStateManager.Subscribe<ContentLoaderUI>(this, OnCurrentDownloadRateChanged, _downloadClockState.CurrentDownloadRate);

            // The listener is only attached after both awaits complete, so the button does nothing
            // until then.
            _cancelButton.onClick.AddListener(() =>
            {
                // Disabled so repeated presses cannot queue more abandon requests; OnEnable turns
                // it back on each time the panel is shown.
                _cancelButton.interactable = false;
                // The abandon and clear calls run at the end of the current frame through
                // CoroutineRunner, with AbandonLoad before ClearContentSpace.
                StartCoroutine(CoroutineRunner.RunAtEndOfFrame(() =>
                {
                    MonoSingleton<ContentSpaceManager>.Instance.AbandonLoad(
                        ContentSpaceManager.ContentSpaceLoadFailedReason.UserCancelled);
                    MonoSingleton<ContentSpaceManager>.Instance.ClearContentSpace();
                }));

                // Both values are truncated to int, so a rate of 512.7 is recorded as 512.
                var properties = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "AverageDownloadSpeedInKBs", (int)_downloadClockState.TotalAverageDownloadRate.Value },
                    { "LoadingTimeInSeconds",  (int)_downloadClockState.DownloadClockStopwatch.Value}
                };
                new CustomAnalyticsEvent("PressedCancelBtnDuringLoad", properties);
            });
        }

        void Start()
        {
            var contentSystemManager = Instancing.Find<ContentSystemManager>();
            // The tip is populated when the content system reports it has initialized.
            contentSystemManager.ContentSystemInitialized += OnContentSystemInitialized;
            _loadingSystemState = MonoSingleton<ContentSpaceManager>.Instance.Loader.State;
            // A change to either IsLoading or Progress triggers OnLoadStateUpdate.
            SynergyStateManager.Subscribe<ContentLoaderUI>(this, OnLoadStateUpdate, _loadingSystemState.IsLoading, _loadingSystemState.Progress);
            // Registers LoadingComplete with the loader straight away, so the bars are filled when
            // loading finishes.
            OnContentSpaceFileReady();
        }

        private void OnLoadStateUpdate()
        {
            // While loading, progress is forwarded to the bars; once IsLoading turns false only a
            // log is written, and filling the bars is left to LoadingComplete.
            if (_loadingSystemState.IsLoading.Value)
            {
                UpdateProgress(_loadingSystemState.Progress.Value);
                return;
            }
            
            Debug.Log("Loading complete");
        }


        private void OnContentSystemInitialized(StorageManager storageManager, IContentSaver contentSaver)
        {
           
            // Checks SafeInstance for null and logs an error instead of updating the tip when no
            // ContentSpaceManager exists yet.
            if (MonoSingleton<ContentSpaceManager>.SafeInstance == null)
            {
                Debug.LogError("ContentSpaceManager instance is not set at this time.");
                return;
            }
            
            // This is the nicest place to put this right to get the tip populated!
            UpdateTip();
        }

        void OnContentSpaceFileReady()
        {
        
            MonoSingleton<ContentSpaceManager>.Instance.Loader.RegisterLoadingCompleteCallback(LoadingComplete, true);
        }
        
        /// <summary>
        /// Both bars get the same value, formatted as a whole percent, so 0.426 is labelled as 43
        /// percent.
        /// </summary>
        private void UpdateProgress(float progress)
        {
            if (!_running)
            {
                Show();
            }
            
            var percentLoaded = progress;
            var contentPercent = progress;
            if (_downloadingTotal != null)
            {
                _downloadingTotal.UpdateProgress(contentPercent, "Downloading", "",
                    $"{contentPercent:P0}");
            }

            if (_loadingTotal != null)
            {
                _loadingTotal.UpdateProgress(percentLoaded, "Loading", "", $"{percentLoaded:P0}");
            }

        }

        private void Show()
        {
            _running = true;
            ResetProgressBars();
        }

        void OnEnable()
        {
            if (_downloadingTotal != null)
            {
                _downloadingTotal.gameObject.SetActive(true);
            }
            if (_loadingTotal != null)
            {
                _loadingTotal.gameObject.SetActive(true);
            }
            
            // Re-enabled here because the cancel handler disables it on press.
            _cancelButton.interactable = true;
            
            ActiveState?.Invoke(true);
            UpdateTip();
            // Started on this component, which is active at this point; OnDisable uses
            // CoroutineRunner instead because Unity cannot start coroutines on an inactive object.
            StartCoroutine(CleanupMemory());
        }

        IEnumerator CleanupMemory()
        {
            // yield one frame to let the screen show and let everyone know they can safely use memory/GC at the start
            yield return null;

            var unloadTask = Resources.UnloadUnusedAssets();
            // Waits until the UnloadUnusedAssets operation has finished before continuing.
            yield return unloadTask;

            // yield one frame just to be sure the unloaded assets are really done unloading
            yield return null;

            // Forces a full collection only after the asset unload has completed and one more
            // frame has passed.
            System.GC.Collect();
            yield return null;
        }

        void OnDisable()
        {
            if (_downloadingTotal != null)
            {
                _downloadingTotal.gameObject.SetActive(false);
            }
            if (_loadingTotal != null)
            {
                _loadingTotal.gameObject.SetActive(false);
            }
            if (_tipImage != null && _tipImage.texture != null)
            {
                // The texture was created in UpdateTip; a Texture2D is a native object that the
                // garbage collector does not free, so it is destroyed explicitly.
                Destroy(_tipImage.texture);
                _tipImage.texture = null;
            }
            ActiveState?.Invoke(false);
            CoroutineRunner.StartCoroutine(CleanupMemory());
        }


        private void OnDestroy()
        {
            SynergyStateManager.ClearAllSubscriptions<ContentLoaderUI>(this);
        }

        private void OnCurrentDownloadRateChanged()
        {
            UpdateDownloadRateText();
        }
        
        private void UpdateDownloadRateText()
        {
            var displayString = "";
            // A rate of exactly zero is shown as Unpacking.
            if (_downloadClockState.CurrentDownloadRate.Value == 0)
            {
                displayString = "Unpacking...";
            } else if (_downloadClockState.CurrentDownloadRate.Value < 1000)
            {
                displayString = string.Format("{0:0.0} KB/s", _downloadClockState.CurrentDownloadRate.Value);
            }
            else
            {
                displayString = string.Format("{0:0.0} MB/s",
                    _downloadClockState.CurrentDownloadRate.Value * 0.001);
            }
            _currentDownloadRate.text = displayString;
        }

        public void ShowAtLocation(Vector3 position, Vector3 forward)
        {
            // Placement only happens in play mode; outside it, only the bars are reset.
            if (Application.isPlaying)
            {
                var camTransform = Camera.main.gameObject.transform;
                // Moves the panel 0.3 units along the normalized forward, e.g. position (0,1,0)
                // with forward (0,0,2) becomes (0,y,0.3), with y then replaced by the VR height or
                // the main camera's height.
                position += forward.normalized * 0.3f;
                position.y = _platformState.IsVR ? _panelYPosInVr : camTransform.position.y;
                transform.position = position;
                // Rotates the panel so its forward axis points back along -forward, toward where
                // it was placed from.
                transform.rotation = Quaternion.LookRotation(-forward, Vector3.up);
            }
            ResetProgressBars();
            _running = true;
        }
        
        /// <summary>
        /// Sets both bars to full and labels them with a whole percent.
        /// </summary>
        public void LoadingComplete()
        {
            if (_downloadingTotal != null)
            {
                _downloadingTotal.UpdateProgress(1, "Downloading", "", 1f.ToString("P0"));
            }
            if (_loadingTotal != null)
            {
                _loadingTotal.UpdateProgress(1, "Loading", "", 1f.ToString("P0"));
            }
        }

        public void ResetProgressBars()
        {
            if (_downloadingTotal != null)
            {
                _downloadingTotal.UpdateProgress(0, "Downloading", "", 0f.ToString("P0"));
            }
            if (_loadingTotal != null)
            {
                // Only the loading bar gets Reset, which clears its animation start time and
                // snapshots; the downloading bar is just set to zero.
                _loadingTotal.Reset();
                _loadingTotal.UpdateProgress(0, "Loading", "", 0f.ToString("P0"));
            }
        }

        private void UpdateTip()
        {
            if (_tipImage == null || _tipShortDescription == null)
            {
                Debug.LogError("We don't have anywhere to display loading tips on this platform! :-(");
                return;
            }

            // Any previous tip texture is destroyed, and the image and text are cleared, so a
            // missing tip leaves the panel blank rather than stale.
            if (_tipImage.texture != null)
            {
                Destroy(_tipImage.texture);
            }
            
            _tipImage.texture = null;
            _tipImage.enabled = false;
            _tipShortDescription.text = "";
            var tipState = SynergyStateManager.GetSingleton<TipState>(false);
            if (tipState?.Tip?.Value == null)
            {
                Debug.LogError("We have no tip ready to display! :-(");
                return;
            }
            // The 2x2 size is a placeholder, since LoadImage resizes the texture to the decoded
            // image; markNonReadable releases the CPU-side copy after upload.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false); // Texture size will get clobbered by LoadImage
            texture.LoadImage(tipState.Image, markNonReadable: true);

            _tipImage.texture = texture;
            _tipImage.enabled = true;
            _tipShortDescription.text = tipState.Tip.Value.shortDescription;
            
            var properties = new System.Collections.Generic.Dictionary<string, object>
            {
                { "TipShown", new System.Collections.Generic.Dictionary<string, object>
                {
                    { "Id", tipState.Tip.Value.id },
                    { "Tip", tipState.Tip.Value.title }
                }}
            };
            
            new CustomAnalyticsEvent("LoadingTip", properties);
        }

        /// <summary>
        /// Today, this is only needed for the phone
        /// Launched now with either a start time or the current time if 0
        /// </summary>
        /// <param name="minimumDuration"></param>
        public void PresentAnimated(float startTime, float minimumDuration)
        {
            // Activating the object runs OnEnable, which refreshes the tip and cleanup, before
            // Show resets the bars.
            gameObject.SetActive(true);
            Show();
            
            if (_loadingTotal != null)
            {
                // startTime is passed through unchanged; LoadingBar keeps an animated bar at zero
                // while its start time is 0.
                _loadingTotal.StartAnimatedProgress(startTime, minimumDuration);
            }
        }

        public void UnPresent()
        {
            // Deactivating runs OnDisable, which hides the bars, before LoadingComplete sets them
            // to full.
            gameObject.SetActive(false);
            LoadingComplete();
        }
    }
}
