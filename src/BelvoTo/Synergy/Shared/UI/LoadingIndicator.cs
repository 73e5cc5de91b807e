/*
 * Shows a loading panel and, with ellipsis on, animates its text by cycling trailing dots.
 * StartLoadingIndicator and StopLoadingIndicator toggle the panel and share one coroutine handle.
 * The coroutine loops only while the panel stays active, so stopping both hides the panel and ends
 * the animation. With _autoStart set it begins in Start, and Setup resets it to the stopped state.
 */
using UnityEngine;
using TMPro;
using System.Collections;

namespace BelvoTo.Synergy.Shared.UI
{
    public class LoadingIndicator : MonoBehaviour
    {
        [SerializeField] private string _loadingDisplayText = "Loading";
        [SerializeField] private bool _ellipsis = true;
        [SerializeField] private GameObject _loadingPanel = default;
        [SerializeField] private TMP_Text _loadingText = default;
        [SerializeField] private bool _autoStart;

        private Coroutine _loadingIndicatorRoutine;

        private void Start()
        {
            if (_autoStart)
            {
                StartLoadingIndicator();
            }
        }

        public void Setup()
        {
            StopLoadingIndicator();
        }

        public void SetLoadingIndicatorText(string text)
        {
            _loadingText.text = text;
        }

        public void StartLoadingIndicator(string text)
        {
            _loadingText.text = text;
            StartLoadingIndicator();
        }

        public void StartLoadingIndicator()
        {
            _loadingPanel.SetActive(true);

            // Repeated start calls reuse the running routine instead of starting a second one.
            if (_loadingIndicatorRoutine == null)
                _loadingIndicatorRoutine = StartCoroutine(UpdateIndicator());
        }

        public void StopLoadingIndicator()
        {
            _loadingPanel.SetActive(false);

            if (_loadingIndicatorRoutine != null)
            {
                StopCoroutine(_loadingIndicatorRoutine);
                _loadingIndicatorRoutine = null;
            }
        }

        private IEnumerator UpdateIndicator()
        {
            // Without ellipsis the routine ends at once and the text keeps whatever was set.
            if (!_ellipsis)
                yield break;

            // A newly started routine replaces the current text with the display text.
            _loadingText.text = _loadingDisplayText;
            var wait = new WaitForSeconds(0.3f);
            string dots = "";

            while (_loadingPanel.activeSelf)
            {
                yield return wait;

                // Every 0.3 s the text steps through "Loading", "Loading.", "Loading..",
                // "Loading...", then back to "Loading".
                if (dots.Length >= 3)
                {
                    dots = "";
                }
                else
                {
                    dots += ".";
                }

                _loadingText.text = _loadingDisplayText + dots;
            }
        }
    }
}
