using System;
using System.Collections.Generic;
using Microsoft.MixedReality.Toolkit.UI;
using UnityEngine;
using UnityEngine.UI;

namespace VRMeetingRoom.AnimationSystem
{
    /// <summary>
    /// This class allows the user to set the current state of the visual playbar.
    /// External controlling scripts can subscribe to events from this controller 
    /// (i.e. progress from dragging the progress bar).
    /// </summary>
    public class AnimationPlayBarController : MonoBehaviour
    {
        public enum PlayBarState { IsPaused, IsPlaying }

        // ---- PUBLIC EVENTS ----

        public event Action<float> ProgressBarClickEvent;
        /// <summary>
        /// Touch fires continuously while dragging and is never snapped. Click fires once and may
        /// be snapped to a keyframe.
        /// </summary>
        public event Action<float> ProgressBarTouchEvent;


        // ---- INSPECTOR SERIALIZED FIELDS ----

        [Header("UI References")]
        
        [SerializeField]
        private Interactable _playButton;

        [SerializeField]
        private Interactable _pauseButton;

        [SerializeField] 
        private Interactable _progressBarButton;

        [SerializeField] 
        private ProgressBarTouchReceiver _progressBarTouchReceiver;

        [SerializeField]
        private Slider _progressSlider;

        [Header("Keyframe Dots")]

        [SerializeField]
        private Transform _keyframeDotParent;

        [SerializeField]
        private GameObject _keyframeDotPrefab;
        
        [SerializeField]
        private bool _snapToKeyframes = true;


        // ---- PRIVATE FIELDS ----
        
        /* Whether the animation is currently playing or paused */
        private PlayBarState _state;

        /* References to the colliders attached to our buttons in the play bar. */
        private Collider _playButtonCollider;
        private Collider _pauseButtonCollider;
        private Collider _progressBarButtonCollider;

        /* Persistent references to the prefabs we're using to show keyframes */
        private GameObjectPool _keyframeDotsPool;
        private readonly List<GameObject> _keyframeDots = new List<GameObject>();

        /* Set by this.SetKeyframeProgressPoints() */
        private float[] _keyframePercentages = new float[0];
        
        
        // ---- UNITY EVENTS ----

        private void OnEnable()
        {
            // The subscription is paired with OnDisable so that a disabled bar receives no input.
            _progressBarTouchReceiver.ProgressBarClickEvent += OnProgressBarClick;
            _progressBarTouchReceiver.ProgressBarTouchEvent += OnProgressBarTouch;
        }
        
        private void OnDisable()
        {
            _progressBarTouchReceiver.ProgressBarClickEvent -= OnProgressBarClick;
            _progressBarTouchReceiver.ProgressBarTouchEvent -= OnProgressBarTouch;
        }

        private void Start()
        {
            // The pool is created in Start, so calling SetKeyframeProgressPoints before Start
            // would find no pool.
            _keyframeDotsPool = new GameObjectPool(_keyframeDotPrefab, 5, 15, _keyframeDotParent);
        }

        private void OnDestroy()
        {
            DeleteDots();
            _keyframeDotsPool.Dispose();
            // Keyframes are not re-read after destruction. Any later snap call would fail on the
            // null array.
            _keyframePercentages = null;
        }


        // ---- PUBLIC API ----

        /// <summary>
        /// Toggles the ability to interact with the play bar.
        /// </summary>
        public void SetControlsEnabled(bool enabled)
        {
            /* PLAY BUTTON */

            if (_playButtonCollider == null)
            {
                // The collider is looked up lazily and cached. The same collider must also be
                // disabled, or pointers can still hit the button.
                _playButtonCollider = _playButton.GetComponent<Collider>();
            }

            _playButton.IsEnabled = enabled;
            _playButton.IsInteractive = enabled;
            _playButtonCollider.enabled = enabled;
            
            /* PAUSE BUTTON */
            
            if (_pauseButtonCollider == null)
            {
                _pauseButtonCollider = _pauseButton.GetComponent<Collider>();
            }

            _pauseButton.IsEnabled = enabled;
            _pauseButton.IsInteractive = enabled;
            _pauseButtonCollider.enabled = enabled;

            /* PROGRESS BAR */

            if (_progressBarButtonCollider == null)
            {
                _progressBarButtonCollider = _progressBarButton.GetComponent<Collider>();
            }

            _progressBarButton.IsEnabled = enabled;
            _progressBarButton.IsInteractive = enabled;
            _progressBarButtonCollider.enabled = enabled;
        }

        /// <summary>
        /// Sets whether the controller is displaying a play button (PlayBarState.IsPaused) or a 
        /// pause button (PlayBarState.IsPlaying)
        /// </summary>
        public void SetPlayBarState(PlayBarState newState)
        {
            _state = newState;

            // Exactly one of play or pause is active at a time, so the visible button always
            // offers the opposite of the current state.
            switch (_state)
            {
                case PlayBarState.IsPaused:
                    _playButton.gameObject.SetActive(true);
                    _pauseButton.gameObject.SetActive(false);
                    break;
                
                case PlayBarState.IsPlaying:
                    _playButton.gameObject.SetActive(false);
                    _pauseButton.gameObject.SetActive(true);
                    break;
            }
        }

        public void SetKeyframeProgressPoints(float[] keyframePercentages)
        {
            // The array is kept by reference, so later changes by the caller also change which
            // values are snapped to.
            _keyframePercentages = keyframePercentages;
            // Old dots go back to the pool before new ones are taken, so the total stays within
            // what the pool holds.
            DeleteDots();

            foreach (float keyframeProgress in keyframePercentages)
            {
                // Dots are placed in world space at the bar's current position. They do not move
                // if the bar moves later.
                Vector3 pointPosition = _progressBarTouchReceiver.PercentageToPosition(keyframeProgress);
                GameObject dot = _keyframeDotsPool.Get();
                dot.transform.position = pointPosition;
                _keyframeDots.Add(dot);
            }
        }

        public void ClearKeyframeProgressPoints()
        {
            DeleteDots();
            _keyframePercentages = new float[] { };
        }

        /// <summary>
        /// Used to programmatically set the state of the play button.
        /// Sends a click event.
        /// </summary>
        public void PlayClick()
        {
            // The argument passed as true makes this behave like a real click, so listeners on the
            // button run.
            _playButton.TriggerOnClick(true);
        }

        /// <summary>
        /// Used to programmatically set the state of the pause button.
        /// Sends a click event.
        /// </summary>
        public void PauseClick()
        {
            _pauseButton.TriggerOnClick(true);
        }

        /// <summary>
        /// Sets the current value of the progress slider.
        /// Does not send any progress changed events. This method is only to be used 
        /// with the display elements of the play bar.
        /// </summary>
        public void SetProgressValue(float progressValue)
        {
            _progressSlider.SetValueWithoutNotify(progressValue);
        }

        
        // ---- PRIVATE API ----

        private void OnProgressBarClick(float progressValue)
        {
            // Clicks are ignored while controls are disabled through SetControlsEnabled.
            if (!_progressBarButton.IsEnabled || !_progressBarButton.IsInteractive)
                return;

            float valueToSend = progressValue;
            
            // Snapping needs at least one keyframe. With none, the raw value is passed through.
            if (_snapToKeyframes && _keyframePercentages.Length > 0)
            {
                valueToSend = GetProgressSnappedToKeyframe(progressValue);
            }
            
            /* Send the progress event out */

            _progressSlider.value = valueToSend;
            ProgressBarClickEvent?.Invoke(valueToSend);
        }

        private void OnProgressBarTouch(float progressValue)
        {
            if (!_progressBarButton.IsEnabled || !_progressBarButton.IsInteractive)
                return;

            _progressSlider.value = progressValue;
            ProgressBarTouchEvent?.Invoke(progressValue);
        }

        private float GetProgressSnappedToKeyframe(float progress)
        {
            float closestDist = float.MaxValue;
            int closestIndex = 0;

            /* Find the index of the closest keyframe progress to the given progress. */

            for (int i = 0; i < _keyframePercentages.Length; i++)
            {
                float dist = Mathf.Abs(_keyframePercentages[i] - progress);
                // The strict less-than means a tie goes to the earlier keyframe, e.g. 0.5 between
                // 0.4 and 0.6 snaps to 0.4.
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestIndex = i;
                }
            }

            return _keyframePercentages[closestIndex];
        }

        private void DeleteDots()
        {
            foreach (var dot in _keyframeDots)
            {
                // Dots are returned to the pool rather than destroyed, so they can be reused on
                // the next update.
                _keyframeDotsPool.Return(dot);
            }
            
            _keyframeDots.Clear();
        }
    }
}
