/*
 * Tracks a set of asynchronous steps, reports the completed fraction through a progress callback,
 * and fires completion one second after the last pending step resolves. Callers get a step from
 * AddStep and later pass it to ResolveStep or RejectStep. Adding a step while completion is
 * waiting cancels the wait, so a late step still holds completion back. Rejecting a step counts it
 * as done for progress, but it cancels any pending completion and reports the error instead.
 * Completion state lives on the step objects, and the list is never cleared, so counts cover every
 * step ever added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem {
    public class OfflineProgressTracker {
        private const float CompleteDelaySeconds = 1f;

        private readonly Action                 _onComplete;
        private readonly Action<OfflineProgressError>                 _onError;
        private readonly Action<float>          _onProgress;
        private readonly List<OfflineProgressTrackerStep> _activeSteps = new();
        private Coroutine _delayedFinishCoroutine;

        public OfflineProgressTracker(Action onComplete, Action<OfflineProgressError> onError, Action<float> onProgress) {
            _onComplete      = onComplete;
            _onError      = onError;
            _onProgress = onProgress;
        }

        /// <summary>
        /// The pending completion has to be cancelled here: with 2 of 2 steps resolved the timer is
        /// running, and a third step drops progress to 2/3 ≈ 0.667, so completion must wait for it.
        /// </summary>
        public OfflineProgressTrackerStep AddStep() {
            var newStep = new OfflineProgressTrackerStep();
            _activeSteps.Add(newStep);
            if (_delayedFinishCoroutine != null) {
                CoroutineRunner.StopCoroutine(_delayedFinishCoroutine);
                _delayedFinishCoroutine = null;
            }
            ReportProgress();
            return newStep;
        }

        public void ResolveStep(OfflineProgressTrackerStep step) {
            step.Completed = true;
            ReportProgress();
            // Resolving an already completed step leaves the counts unchanged, but if every step
            // is done it restarts the one-second timer.
            if (CompletedStepsCount == TotalStepsCount) {
                DelayedComplete();
            }
        }

        public void RejectStep(OfflineProgressTrackerStep step, OfflineProgressError error) {
            // Resolving first updates progress and may start the completion timer, which the lines
            // below stop at once, so rejecting the last pending step leads to onError and not
            // onComplete from this call.
            ResolveStep(step);

            if (_delayedFinishCoroutine != null) {
                CoroutineRunner.StopCoroutine(_delayedFinishCoroutine);
                _delayedFinishCoroutine = null;
            }
            
            _onError?.Invoke(error);
        }

        private int CompletedStepsCount => _activeSteps.Count(step => step.Completed);
        private int TotalStepsCount => _activeSteps.Count;

        private void ReportProgress() {
            // An empty list reports 0 instead of dividing by zero, and Clamp01 keeps the ratio
            // within 0..1.
            var progress = _activeSteps.Count == 0
                ? 0f
                : Mathf.Clamp01((float)CompletedStepsCount / TotalStepsCount);
            _onProgress?.Invoke(progress);
        }

        private void DelayedComplete() {
            if (_delayedFinishCoroutine != null) {
                CoroutineRunner.StopCoroutine(_delayedFinishCoroutine);
                _delayedFinishCoroutine = null;
            }

            _delayedFinishCoroutine = CoroutineRunner.StartCoroutine(DelayedCompleteCoroutine());
        }

        /// <summary>
        /// Runs through CoroutineRunner, so onComplete is called on a later frame and never inside
        /// ResolveStep itself.
        /// </summary>
        private IEnumerator DelayedCompleteCoroutine() {
            yield return new WaitForSeconds(CompleteDelaySeconds);
            _onComplete?.Invoke();
        }
    }

    public class OfflineProgressTrackerStep {
        public bool Completed { get; set; }
    }
    
    public class OfflineProgressError {
        public bool Breaking;
        public OfflineErrorType EContentType;

        public OfflineProgressError(bool breaking, OfflineErrorType type = OfflineErrorType.Undefined) {
            Breaking = breaking;
            this.EContentType = type;
        }
    }
}
