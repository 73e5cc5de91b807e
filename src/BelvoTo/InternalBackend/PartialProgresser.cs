/*
 * Maps the progress of one step out of a fixed number of steps onto a single 0 to 1 value passed
 * to a callback.
 */
using System;
using UnityEngine;

namespace BelvoTo.InternalBackend
{
    public class PartialProgresser
    {
        private readonly Action<float> _onProgress;
        private readonly int _totalSteps;

        private int _currentStep;

        public PartialProgresser(Action<float> onProgress, int steps)
        {
            _onProgress = onProgress;
            _totalSteps = steps;
        }
        public void OnProgress(float progress)
        {
            if (progress < 0 || progress > 1)
            {
                Debug.LogError("Input progress should be between 0 and 1 but is: " + progress);
                progress = Mathf.Clamp01(progress);
            }
            // For example, with 4 steps, at step 2 and progress 0.5 the result is (2 + 0.5) / 4 =
            // 0.625.
            var result = (_currentStep + progress) / _totalSteps;
            // Clamped because AdvanceStep can push the current step past the total, which gives
            // values above 1.
            if (result < 0) { result = 0; Debug.LogWarning("Progress result < 0 " + result); }
            else if (result > 1) { result = 1; Debug.LogWarning("Progress result > 1 " + result); }
            _onProgress?.Invoke(result);
        }

        public void AdvanceStep()
        {
            _currentStep++;
            OnProgress(0);
        }

        public void SkipToStep(int step)
        {
            // A step equal to the total is allowed and reports 1, the same as SetFinished.
            if (step < 0 || step > _totalSteps)
            {
                throw new ArgumentOutOfRangeException($"Argument step({step}) is out of range 0 to {_totalSteps}");
            }
            _currentStep = step;
            OnProgress(0);
        }

        public void SetFinished()
        {
            _currentStep = _totalSteps;
            OnProgress(0);

        }


    }

}
