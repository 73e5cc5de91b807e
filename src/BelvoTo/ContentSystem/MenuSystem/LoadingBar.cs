/*
 * Renders a progress bar with three text labels by stretching the bar's anchor and moving a handle
 * to the end of the fill. UpdateProgress only stores the latest values and marks them changed;
 * Update applies them on the next frame, so many calls within one frame cost only one redraw. When
 * _animated is set, each update shifts a pair of timestamped snapshots. Update then runs every
 * frame, interpolating between the snapshots, capping the result by elapsed time against the
 * minimum load time from StartAnimatedProgress, and blending it with an eased time curve. Reset,
 * OnEnable and a zero percent restart the snapshots.
 */
using TMPro;
using UnityEngine;

namespace BelvoTo.ContentSystem.MenuSystem
{
    public class LoadingBar : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _left;
        [SerializeField] private TextMeshProUGUI _middle;
        [SerializeField] private TextMeshProUGUI _right;
        [SerializeField] private RectTransform _bar;
        [SerializeField] private RectTransform _handle;

        [SerializeField] private bool _animated = false;

        /// <summary>
        /// In animated mode this holds the capped, unblended value from the last frame, which seeds
        /// the next previous snapshot.
        /// </summary>
        private float _currentPercent = 0;
        private float _lastPercent = 0;

        private string _lastLeft;
        private string _lastMiddle;
        private string _lastRight;
        /// <summary>
        /// Lets non-animated bars skip frames with no new values.
        /// </summary>
        private bool _hasChanged = false;
        
        private float _progressStartTime = 0;
        private float _progressMinimumLoadTime = 0;

        private PercentSnapshot _previousPercentSnapshot;
        private PercentSnapshot _latestPercentSnapshot;

        private void OnEnable()
        {
            ResetAnimation();
        }

        public void StartAnimatedProgress(float startTime, float minimumLoadTime)
        {
            _progressStartTime = startTime;
            _progressMinimumLoadTime = minimumLoadTime;
        }
        
        public void UpdateProgress(float percent, string left = "", string middle = "", string right = "")
        {
            if (_animated)
            {
                // A zero percent, or snapshots that were never set, restarts both snapshots at
                // zero with the current time.
                if (percent == 0 || _latestPercentSnapshot == null || _previousPercentSnapshot == null)
                {
                    ResetAnimation();
                }

                // The new previous snapshot starts from the displayed value if it has passed the
                // old previous one, otherwise from the latest percent, and keeps the latest
                // timestamp. E.g. previous 0.2, latest 0.5 and displayed 0.35 give a new previous
                // of 0.35, and the new latest holds the incoming percent at Time.time.
                _previousPercentSnapshot = new PercentSnapshot(_currentPercent > _previousPercentSnapshot.Percent
                    ? _currentPercent
                    : _latestPercentSnapshot.Percent, _latestPercentSnapshot.Timestamp);
                _latestPercentSnapshot = new PercentSnapshot(percent, Time.time);
            }

            _lastPercent = percent;
            _lastLeft = left;
            _lastMiddle = middle;
            _lastRight = right;

            _hasChanged = true;
        }

        void Update()
        {
            if (!_hasChanged && !_animated)
            {
                return;
            }

            _hasChanged = false;

            // Input is clamped to 0..1, so 1.2 draws a full bar.
            var percentDamping = Mathf.Clamp01(_lastPercent);
            _currentPercent = percentDamping;
            // The animated path returns the display value for _currentPercent and the blended
            // value used to draw the bar.
            if (_animated)
            {
                (_currentPercent, percentDamping) = GetAnimatedPercentage();
            }

            if (_bar != null)
            {
                // The fill is hidden when its width is effectively zero.
                _bar.gameObject.SetActive(!Mathf.Approximately(percentDamping, 0));
                _bar.anchorMax = new Vector2(percentDamping, 1);
            }

            if (_handle != null)
            {
                _handle.anchorMax = _handle.anchorMin = new Vector2(percentDamping, 0.5f);
            }

            if (_left != null)
            {
                _left.text = _lastLeft;
            }

            if (_middle != null)
            {
                _middle.text = _lastMiddle;
            }

            if (_right != null)
            {
                _right.text = _lastRight;
            }
        }

        public void SetBold(bool bold)
        {
            FontStyles style = bold ? FontStyles.Bold : FontStyles.Normal;
            if (_left != null)
            {
                _left.fontStyle = style;
            }

            if (_middle != null)
            {
                _middle.fontStyle = style;
            }

            if (_right != null)
            {
                _right.fontStyle = style;
            }
        }

        public void Reset()
        {
            _progressStartTime = 0;
            ResetAnimation();
        }

        void ResetAnimation()
        {
            _currentPercent = 0;
            _lastPercent = 0;
            _latestPercentSnapshot = _previousPercentSnapshot = new PercentSnapshot(_currentPercent, Time.time);
        }

        /// <summary>
        /// Interpolation of progress bar percentage based on snapshot progress changes
        /// </summary>
        /// <returns></returns>
        private (float displayPercentage, float updatePercentage) GetAnimatedPercentage()
        {
            if (_latestPercentSnapshot == null || _previousPercentSnapshot == null)
            {
                ResetAnimation();
            }

            // A zero start time keeps the bar empty until StartAnimatedProgress supplies a
            // non-zero one.
            if (_progressStartTime == 0)
            {
                return (0, 0);
            }

            float deltaTime = (_latestPercentSnapshot.Timestamp - _previousPercentSnapshot.Timestamp);
            // The interpolation spans the same time as the gap between the last two updates, and
            // dt is capped so it never passes the latest value. E.g. 0.2 at t=10, 0.4 at t=12 and
            // now t=13 give deltaTime 2, dt 1 and 0.3.
            float dt = Mathf.Min(Time.time - _latestPercentSnapshot.Timestamp, deltaTime);
            float interpolatedPercentage =
                deltaTime > 0
                    ? _previousPercentSnapshot.Percent +
                      (_latestPercentSnapshot.Percent - _previousPercentSnapshot.Percent) * (dt / deltaTime)
                    : _latestPercentSnapshot.Percent;

            // Caps progress by elapsed time over the minimum load time; 5 s into a 20 s minimum
            // gives 0.25.
            float timeBasedPercentage =
                Mathf.Min(1, (Time.time - _progressStartTime) / _progressMinimumLoadTime);
            float capClampedPercentage = Mathf.Min(interpolatedPercentage, timeBasedPercentage);

            // this seems to work the best
            float quickProgressDuration = Mathf.Min(3, _progressMinimumLoadTime);

            // Sine easing over at most 3 seconds; 1.5 s into 3 s gives sin(pi/4), about 0.707.
            float linearTimeBasedPercentage =
                Mathf.Sin(Mathf.Min(1, (Time.time - _progressStartTime) / quickProgressDuration) * Mathf.PI / 2f);
            // Equal blend of the capped and eased values; 0.25 and 0.707 give about 0.479.
            float blendedPercentage = capClampedPercentage * 0.5f + linearTimeBasedPercentage * 0.5f;
            return (capClampedPercentage, blendedPercentage);
        }

        /// <summary>
        /// Immutable pair of a percent and the Time.time at which it was recorded.
        /// </summary>
        private class PercentSnapshot
        {
            public float Timestamp { get; private set; }
            public float Percent { get; private set; }

            public PercentSnapshot(float percent, float timestamp)
            {
                Percent = percent;
                Timestamp = timestamp;
            }
        }
    }
}
