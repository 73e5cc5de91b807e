using System;
using System.Collections.Generic;
using System.Linq;

namespace BelvoTo.ContentSystem.DataManagement
{
    /// <summary>
    /// Follows a set of running operations by key. The progress callback gets the mean progress of
    /// all tracked objects; the completion callback runs once, when every tracked object is done or
    /// failed (at once when nothing is tracked), with the errors of the failed ones.
    /// </summary>
    public class ProgressTracker
    {
        private readonly Action<float> _onProgress;
        private readonly Dictionary<object, float> _progress = new Dictionary<object, float>();
        private readonly HashSet<object> _finished = new HashSet<object>();
        private readonly List<object> _errors = new List<object>();
        private Action<ProgressTracker, List<object>> _onComplete;

        public ProgressTracker(Action<float> onProgress)
        {
            _onProgress = onProgress;
        }

        public void TrackObject(object key)
        {
            _progress[key] = 0f;
            _finished.Remove(key);
        }

        public void SetProgress(object key, bool done, float progress = 1.0f)
        {
            _progress[key] = done ? 1f : progress;
            if (done)
            {
                _finished.Add(key);
            }

            _onProgress?.Invoke(_progress.Values.Average());
            CheckComplete();
        }

        public void SetFailure(object key, object error)
        {
            _errors.Add(error);
            SetProgress(key, true);
        }

        public void CallbackWhenComplete(Action<ProgressTracker, List<object>> onComplete)
        {
            _onComplete = onComplete;
            CheckComplete();
        }

        private void CheckComplete()
        {
            if (_onComplete == null || _finished.Count < _progress.Count)
            {
                return;
            }

            var onComplete = _onComplete;
            _onComplete = null;
            onComplete(this, _errors);
        }
    }
}
