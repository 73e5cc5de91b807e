/*
 * Displays a video in a content viewer and keeps its playback state in a VideoViewerSetup so it
 * can be saved, restored and shared. While the controller is unprepared, the space is not loaded
 * or the user is in the loading box, ApplyVideoViewerStatesAsync only stores the setup. The
 * prepare callback, loading-box changes or showing the content apply it later.
 * UpdateVideoViewerStates copies the controller back into the setup. A static play event lets one
 * viewer pause the other enabled viewers.
 */
using System;
using System.Threading.Tasks;
using RenderHeads.Media.AVProVideo;
using Synergy;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Viewers
{
    [RequireComponent(typeof(AbstractVideoController))]
    public class VideoViewer : Base2DViewer
    {
        private const float StartFrame = 0;

        [SerializeField]
        private RawImage _thumbnailImage;
        [SerializeField]
        float _fastForwardSpeed = 2;
        [SerializeField]
        bool _pauseOtherViewersOnPlay = true;
        [SerializeField] private bool _playOnStart;
        [SerializeField] private BoxCollider _videoControllerEnvironmentCollider;
        [SerializeField] private GameObject _backPanel;
        
        [Header("UI Prefabs")]
        [SerializeField] private GameObject _videoControllerUIPrefab;

        private VideoViewerSetup VideoViewerSetup
        {
            get
            {
                // Created on first access. An old MediaViewerSetup is migrated by a JSON round
                // trip with PlayState forced off, so a migrated video starts paused.
                if(_viewerRoot.ContentViewerSetup == null)
                        _viewerRoot.ContentViewerSetup = new VideoViewerSetup();
                if (_viewerRoot.ContentViewerSetup is MediaViewerSetup)
                {
                    Debug.Log("[VideoViewer] Migrating video viewer from old format to new format...");
                    VideoViewerSetup viewerSetup = JsonHelper.FromJson<VideoViewerSetup>(JsonHelper.ToJson(_viewerRoot.ContentViewerSetup),
                                                                                  ContentSpaceSetup.RestrictedJsonTypes);
                    viewerSetup.PlayState = false;
                    _viewerRoot.ContentViewerSetup = viewerSetup;
                }
                // Returns null if the stored setup is of any other type.
                return _viewerRoot.ContentViewerSetup as VideoViewerSetup;
            }

            set => _viewerRoot.ContentViewerSetup = value;
        }

        private SynergyUserState _userState;
        private ContentSpaceManagerState _csManagerState;
        private bool _didApplyVideoPlayerState;
        private bool _isProcedureEditMode;

        /// <summary>
        /// Static and shared by every instance, so a Play on one viewer reaches all enabled
        /// viewers.
        /// </summary>
        private static event Action<VideoViewer> _onPlayEvent;

        /// <summary>
        /// Whose state a call carries: Local is this client's own, Remote one received from
        /// another client (applied without being sent on), ChildStates the child viewers' setups
        /// along with it.
        /// </summary>
        [Flags]
        public enum BroadcastFlags
        {
            None = 0,
            Local = 1,
            Remote = 2,
            ChildStates = 4
        }

        public event Action OnBroadcastUpdate;

        public event Action NotifyVolumeSliderUi;

        public override bool contentShown
        {
            get => base.contentShown;
            set
            {
                base.contentShown = value;
                if (_videoControllerEnvironmentCollider != null)
                {
                    _videoControllerEnvironmentCollider.enabled = value;
                }

                // Hiding pauses the video, except while the user is inside the loading box. Before
                // Start finishes, _userState is null and nothing is paused.
                if (!value && _userState != null && _userState.UserLoadingBoxState.Value != SynergyUserState.LoadingBoxState.InsideLoadingBox)
                {
                    Pause();
                }
                
                // Showing applies the stored setup only once, because _didApplyVideoPlayerState
                // stops later shows from re-seeking the video.
                if (value == true && !_didApplyVideoPlayerState)
                    ApplyVideoViewerStatesAsync(VideoViewerSetup);
        }
        }

        public AbstractVideoController Controller { get; private set; }

        private void OnEnable()
        {
            _onPlayEvent += OnPlayEvent;
        }

        private void OnDisable()
        {
            // Removing the handler on disable stops disabled viewers from reacting and releases
            // destroyed ones from the static event.
            _onPlayEvent -= OnPlayEvent;
        }

        private async void Start()
        {
            // Both states stay null until these awaits finish, and the subscription is made only
            // after both arrive.
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            _csManagerState = await SynergyStateManager.GetSingletonAsync<ContentSpaceManagerState>(this);

            SynergyStateManager.Subscribe(this, OnLoadingBoxStateChanged, _userState.UserLoadingBoxState);
        }

        private void OnLoadingBoxStateChanged()
        {
            // Applies the stored setup as soon as the user leaves the loading box in a fully
            // loaded space, which is when the guard in ApplyVideoViewerStatesAsync stops
            // deferring.
            if (_userState.UserLoadingBoxState.Value == SynergyUserState.LoadingBoxState.NotInsideLoadingBox &&
                _csManagerState.LoadState.Value == ContentSpaceManagerState.SpaceLoadState.Loaded)
            {
                ApplyVideoViewerStatesAsync(VideoViewerSetup);
            }
        }

        public override ContentViewerSetup GetSpecificContentViewerSetup()
        {
            UpdateVideoViewerStates();
            return VideoViewerSetup;
        }

        protected override void LoadContentForType()
        {
            _backPanel.SetActive(true);
            
            Controller = GetComponent<AbstractVideoController>();
            MediaPlayer avProMediaPlayer = GetComponent<MediaPlayer>();
            if (avProMediaPlayer != null)
            {
                avProMediaPlayer.enabled = true;
            }

            _thumbnailImage.gameObject.SetActive(false);
            // Cleared so ApplyVideoViewerStatesAsync defers until VideoPlayerOnPrepareCompleted
            // sets it again.
            Controller.IsPrepared = false;
            Controller.URL = _contentSetup.CachePath;
            Controller.SetSeekCompleted(VideoPlayerOnSeekCompleted);
            Controller.Prepare();
            Controller.SetPrepareCompleted(VideoPlayerOnPrepareCompleted);
        }

        public async void ApplyVideoViewerStatesAsync(VideoViewerSetup videoViewerSetup, bool canAutostart = true, int waitFramesBeforeApplyingPlayState = 3)
        {
            if (videoViewerSetup == null)
                return;

           // If any of these is not ready, the setup is kept so a later trigger can apply it.
           if (Controller == null || !Controller.IsPrepared ||
               _csManagerState.LoadState.Value < ContentSpaceManagerState.SpaceLoadState.Loaded || 
               _userState.UserLoadingBoxState.Value == SynergyUserState.LoadingBoxState.InsideLoadingBox)
            {
                VideoViewerSetup = videoViewerSetup;
                return;
            }

            // Once this is set, contentShown and the prepare callback skip their own apply, even
            // during the frame wait below.
            _didApplyVideoPlayerState = true;
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            // Progress is stored in milliseconds, so 90500 seeks to 90.5 seconds.
            SetTimeSecs(videoViewerSetup.Progress / 1000d);
            SetVolume(videoViewerSetup.Volume);
            Loop(videoViewerSetup.LoopState);
            Mute(videoViewerSetup.MuteState);
            // Play or Pause runs only after the given number of frames. StartCoroutine needs this
            // GameObject to be active.
            StartCoroutine(WaitForNumberOfFrames(waitFramesBeforeApplyingPlayState, () => tcs.SetResult(true)));

            await tcs.Task;

            // Autoplay needs the stored play flag, the caller's permission and procedure edit mode
            // off. Otherwise the video ends paused.
            if (videoViewerSetup.PlayState && canAutostart && !_isProcedureEditMode)
                Play();
            else
                Pause();
        }

        /// <summary>
        /// Applying never broadcasts, so a Remote state is not sent back out.
        /// </summary>
        public void ApplyVideoViewerStatesAsync(VideoViewerSetup videoViewerSetup, bool canAutostart, BroadcastFlags broadcastFlags)
        {
            // Delegates to the overload above, which waits its default three frames.
            ApplyVideoViewerStatesAsync(videoViewerSetup, canAutostart);
        }

        /// <summary>
        /// The setup carries the child viewers' setups as well.
        /// </summary>
        public Task<VideoViewerSetup> GetVideoViewerStatesAsync(BroadcastFlags broadcastFlags)
        {
            // Delegates with the default wait of four frames.
            return GetVideoViewerStatesAsync();
        }

        public async Task<VideoViewerSetup> GetVideoViewerStatesAsync(int waitFrames = 4)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            // The controller is read only after the frames pass, so the returned setup reflects
            // that later frame.
            StartCoroutine(WaitForNumberOfFrames(waitFrames, () => tcs.SetResult(true)));
            await tcs.Task;            
            UpdateVideoViewerStates();
            return VideoViewerSetup;
        }
        
        private System.Collections.IEnumerator WaitForNumberOfFrames(int frames, Action onWaitedFrames = null)
        {
            for (int i = 0; i < frames; i++)
            {
                yield return null;
            }

            // With zero frames the loop never yields, and the callback runs inside StartCoroutine
            // itself.
            onWaitedFrames?.Invoke();
        }

        public override void UpdateViewerStates()
        {
            UpdateVideoViewerStates();
        }

        private void UpdateVideoViewerStates()
        {
            if (Controller == null)
                return;

            // Converts seconds to milliseconds and truncates: 12.3456 s is stored as 12345.
            VideoViewerSetup.Progress = (long)(Controller.CurrentTimeInSeconds * 1000);
            VideoViewerSetup.Volume = Controller.Volume;
            VideoViewerSetup.LoopState = Controller.LoopState;
            VideoViewerSetup.MuteState = Controller.IsMuted;
            VideoViewerSetup.PlayState = Controller.IsPlaying;
        }

        private static void ScaleViewerToContent(int width, int height, Transform parent)
        {
            Vector3 parentScale = Vector3.one;
            // Float division keeps the fraction. 1920x1080 gives 1.777..., so y becomes 0.5625 and
            // x stays 1, while 1080x1920 gives an x scale of 0.5625. The longer side stays at 1.
            float aspectRatio = (float) width / height;

            if (aspectRatio > 1f)
                parentScale.y /= aspectRatio;
            else
                parentScale.x *= aspectRatio;

            parent.localScale = parentScale;
        }

        private void VideoPlayerOnSeekCompleted()
        {
            // Stop sets Stopping after seeking to 0 and playing. Once that seek lands, the video
            // is paused and left at the start.
            if (Controller.Stopping)
            {
                Controller.ReSeek = false;
                Controller.Stopping = false;
                Controller.Pause();
            }
            else if (Controller.ReSeek)
            {
                // SetTimeSecs queued a seek requested during another seek. Only the latest target
                // is kept, and it is issued now.
                Controller.ReSeek = false;
                SetTimeSecs(Controller.ReSeekTo);
            }
        }

        private void VideoPlayerOnPrepareCompleted()
        {
            (int w, int h) = Controller.GetSize();

            ScaleViewerToContent(w, h, _contentParent);

            Controller.WasPlayingLastFrame = !Controller.IsPlaying || Controller.IsSeeking;
            // From here on, ApplyVideoViewerStatesAsync stops deferring.
            Controller.IsPrepared = true;
            _contentParent.GetComponentInParent<ViewerRoot>().AddCustomContentUiObject(_videoControllerUIPrefab);
            
            if (contentShown && !_didApplyVideoPlayerState)
            {
                var scenarioMgr = ContentSpaceManager.Instance.GetScenarioManager();
                // A scenario step may autostart only when it is the currently visible scenario
                // viewer. Non-scenario viewers always may.
                bool isScenarioPlayOverride = _viewerRoot.IsScenarioStep && scenarioMgr.IsCurrentlyVisibleScenarioViewer(_viewerRoot);
                ApplyVideoViewerStatesAsync(VideoViewerSetup, !_viewerRoot.IsScenarioStep || isScenarioPlayOverride);
            }

            _contentLoadedSuccesfully.Invoke();
        }

        public void SetProcedureMode(bool isEditMode)
        {
            _isProcedureEditMode = isEditMode;
            if(_isProcedureEditMode)
                Pause();
        }

        public new void Play()
        {
            // Audio stays muted while a seek is still running, unless _playOnStart is set.
            if (Controller.IsSeeking && !_playOnStart)
            {
                Controller.GetComponent<AudioSource>().mute = true;
            }
            else
            {
                Controller.GetComponent<AudioSource>().mute = false;
            }

            // Raised before playing so other viewers with _pauseOtherViewersOnPlay pause first.
            // This viewer ignores its own event.
            _onPlayEvent?.Invoke(this);

            Controller.Play();
        }

        public new void Pause()
        {
            if (Controller != null)
                Controller.Pause();
        }

        public void Mute(bool mute)
        {
            if (Controller != null)
                Controller.Mute(mute);
        }

        public void Loop(bool looping)
        {
            if (Controller != null)
                Controller.LoopState = looping;
        }

        public void SetVolume(float volume, bool broadcastUpdate = false)
        {
            if (Controller == null)
            {
                return;
            }

            Controller.Volume = volume;

            if (broadcastUpdate)
            {
                OnBroadcastUpdate?.Invoke();
            }
        }

        public float GetVolume()
        {
            // Without a controller the volume reads as full, 1.
            return Controller != null ? Controller.Volume : 1;
        }

        public void Replay()
        {
            Controller.Restart();
            SetTimeSecs(0);
            if (!Controller.IsPlaying)
            {
                Play();
            }
        }

        public void Stop()
        {
            SetTimeSecs(0);
            if(!Controller.IsPlaying)
                Play();
            // Set after the seek and play are issued, so VideoPlayerOnSeekCompleted then pauses at
            // time 0.
            Controller.Stopping = true;
        }

        public void ToggleFastForward(bool on)
        {
            if (on)
            {
                Controller.PlaybackSpeed = _fastForwardSpeed;
            }
            else
            {
                Controller.PlaybackSpeed = 1f;
            }

            Controller.IsFastForwarding = on;
            if (!Controller.IsPlaying)
                Play();
        }

        public void UserSetFrame(float frame)
        {
            // Takes seconds, as SetTimeSecs does, and then notifies listeners through
            // OnBroadcastUpdate, which SetTimeSecs alone does not.
            SetTimeSecs(frame);
            OnBroadcastUpdate?.Invoke();
        }

        public void SetTimeSecs(double frame)
        {
            Debug.Log("Viewer SetTimeSecs");
            // During a running seek the target is queued instead, replacing any earlier queued
            // target.
            if (Controller.IsSeeking)
            {
                Controller.ReSeekTo = frame;
                Controller.ReSeek = true;
                return;
            }

            // Clamped to the length: 130 on a 120-second video seeks to 120.
            double seekTime = System.Math.Min(frame, Controller.LengthInSeconds);
            Controller.SetTime(seekTime);
        }

        public void JumpSeconds(int seconds)
        {
        }

        private void OnPlayEvent(VideoViewer playingViewer)
        {
            if (playingViewer != this && _pauseOtherViewersOnPlay)
            {
                Pause();
            }
        }

        private void LoadVideoThumbnail()
        {
            if (_contentSetup == null)
                return;

            if (_contentSetup.Thumbnail != null)
            {
                SetVideoThumbnail(_contentSetup.Thumbnail);
                return;
            }

            ContentSpaceManager.Instance.StorageManager.GetThumbnail(_contentSetup.File,
                (bytes) => {
                    // The callback can arrive after this viewer is destroyed. Unity's null check
                    // on the destroyed image returns early in that case.
                    if (_thumbnailImage == null)
                    {
                        Debug.LogWarning($"Callback called after object destroyed.");
                        return;
                    }

                    // 2x2 is only a starting size, because LoadImage resizes the texture to the
                    // decoded image.
                    Texture2D tex = new Texture2D(2, 2);
                    tex.LoadImage(bytes);
                    SetVideoThumbnail(tex);
                }, error =>
                {
                    // A not-found error is logged only as a warning, and any other error as an
                    // exception.
                    if (error.StatusCode == SynergyErrorStatus.NotFound)
                        Debug.LogWarning(error);
                    else
                        Debug.LogException(new Exception(error.ToString()));
                });
        }

        private void SetVideoThumbnail(Texture texture)
        {
            _thumbnailImage.texture = texture;
            // The thumbnail is shown only while the video is not playing.
            if (!Controller.IsPlaying)
            {
                _thumbnailImage.gameObject.SetActive(true);
            }
        }

        public override void DestroyViewer()
        {
            if (_thumbnailImage != null && _thumbnailImage.texture != null)
            {
                Texture2D texToDestroy = _thumbnailImage.texture as Texture2D;
                // The texture is detached from the image before it is destroyed.
                _thumbnailImage.texture = null;
                Destroy(texToDestroy);
            }

            // Also drops the loading-box subscription made in Start.
            SynergyStateManager.ClearAllSubscriptions(this);
        }
    }
}
