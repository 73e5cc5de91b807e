/*
 * Fades a blackout screen from transparent to opaque black, holds it, fades it back and then
 * destroys its own GameObject. RunFade stores the timings, gives the renderer its own material
 * copy so color changes stay on this object, and restarts the fade coroutine. During the black
 * phase, Stop and PingFade control how long the hold lasts, and State and RemainingFadeInTime
 * report progress to callers.
 */
using System.Collections;
using UnityEngine;

namespace BelvoTo.XRCore.Teleport
{
    public class TeleportUserFadeoutObject : MonoBehaviour
    {
        [SerializeField]
        private GameObject _blackoutScreen;

        private bool _shouldStop;
        private float _fadeDownDuration = 0.2f;
        private float _fadeUpDuration = 0.2f;
        private float _minimumHoldDuration = 0.8f;
        private float _maximumHoldDuration = 0.8f;

        public FadeState State;

        private float _elapsedFadeInTime;
        private float _elapsedTimeInFullBlack;
        private float _totalElapsedTimeInFullBlack;

        private Material _instanceMaterial;

        public void RunFade(float fadeDownTime, float fadeUpTime, float minimumHoldDuration,
            float maximumHoldDuration)
        {
            _fadeDownDuration = fadeDownTime;
            _fadeUpDuration = fadeUpTime;
            _maximumHoldDuration = maximumHoldDuration;
            _minimumHoldDuration = minimumHoldDuration;
            _shouldStop = false;
            var blackoutRenderer = _blackoutScreen.GetComponent<Renderer>();
            if (blackoutRenderer != null)
            {
                _instanceMaterial = new Material(blackoutRenderer.material);
                blackoutRenderer.material = _instanceMaterial;
            }

            StopAllCoroutines();
            StartCoroutine(FadeRoutine());
        }

        /// <summary>
        /// Restarts the hold countdown toward the maximum and cancels an earlier Stop; with a 0.8 s
        /// maximum, a ping after 0.5 s in black keeps the screen black until 1.3 s.
        /// </summary>
        public void PingFade()
        {
            _elapsedTimeInFullBlack = 0f;
            _shouldStop = false;
        }

        public void Stop()
        {
            _shouldStop = true;
        }

        /// <summary>
        /// Time left in the fade-down phase, for example 0.2 - 0.15 = 0.05; zero in any other phase
        /// or once the elapsed time passes the duration.
        /// </summary>
        public float RemainingFadeInTime => State == FadeState.FadeIn ? Mathf.Max(_fadeDownDuration - _elapsedFadeInTime, 0f) : 0f;

        IEnumerator FadeRoutine()
        {
            State = FadeState.FadeIn;
            // Without a renderer no material copy exists, so the object removes itself at once.
            if (_instanceMaterial == null)
            {
                Destroy(gameObject);
                yield break;
            }

            Color transparent = new Color(0, 0, 0, 0);
            Color opaque = new Color(0, 0, 0, 1);
            while (_elapsedFadeInTime < _fadeDownDuration)
            {
                _elapsedFadeInTime += Time.deltaTime;
                // Alpha follows elapsed time over duration: with 0.2 s and 0.05 s frames it steps
                // through 0.25, 0.5, 0.75 and 1, and Color.Lerp clamps any overshoot to opaque.
                _instanceMaterial.color = Color.Lerp(transparent, opaque, _elapsedFadeInTime / _fadeDownDuration);
                yield return null;
            }

            _instanceMaterial.color = opaque;
            State = FadeState.FullBlack;

            // Add some time until it doesn't hurt to fade back up
            while ((!_shouldStop && _elapsedTimeInFullBlack < _maximumHoldDuration)
                || (_shouldStop && _totalElapsedTimeInFullBlack < _minimumHoldDuration))
            {
                // Before Stop, the hold ends when the time since the last ping reaches the
                // maximum. After Stop, it ends once the total time in black reaches the minimum;
                // for example, a Stop at 0.3 s with a 0.8 s minimum still holds until 0.8 s.
                _elapsedTimeInFullBlack += Time.deltaTime;
                _totalElapsedTimeInFullBlack += Time.deltaTime;
                yield return null;
            }

            State = FadeState.FadeOut;
            var elapsedDownTime = 0f;

            while (elapsedDownTime < _fadeUpDuration)
            {
                elapsedDownTime += Time.deltaTime;
                _instanceMaterial.color = Color.Lerp(opaque, transparent, elapsedDownTime / _fadeUpDuration);
                yield return null;
            }

            // The material copy made in RunFade is destroyed along with the object.
            Destroy(_instanceMaterial);
            Destroy(gameObject);
        }
    }
}
