/*
 * Shows and hides groups of objects as the pointer moves over a web browser view. Start subscribes
 * to each listed pointer handler and OnDestroy unsubscribes, and every reported change goes to
 * ChangeUiStateOnHover. That method swaps the hover groups at once on enter and after a
 * half-second delay on exit. The stored coroutine is stopped before each change, so re-entering
 * within the delay cancels the pending hide.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.Common.Multiplayer
{
    public class WebBrowserStateUI : MonoBehaviour
    {
        [SerializeField]
        private List<GameObject> _setActiveOnStart = new List<GameObject>();

        [SerializeField]
        private List<GameObject> _activeOnHover = new List<GameObject>();

        [SerializeField]
        private List<GameObject> _deactiveOnHover = new List<GameObject>();
        
        [SerializeField] 
        private List<WebBrowserStateUIPointerHandler> _webBrowserStateUIPointerHandlers = new List<WebBrowserStateUIPointerHandler>();

        /// <summary>
        /// Handle of the pending delayed hide, set by ChangeUiStateOnHover and cleared when the
        /// coroutine finishes.
        /// </summary>
        private Coroutine _coroutine;
        private bool _ignoreStateChange;

        private void Start()
        {
            foreach (WebBrowserStateUIPointerHandler pointerHandler in _webBrowserStateUIPointerHandlers)
            {
                pointerHandler.IsPointedAtChanged += OnIsPointedAtChanged;
            }
        }

        private void OnDestroy()
        {
            foreach (WebBrowserStateUIPointerHandler pointerHandler in _webBrowserStateUIPointerHandlers)
            {
                pointerHandler.IsPointedAtChanged -= OnIsPointedAtChanged;
            }
        }

        private void OnIsPointedAtChanged(bool pointedAt)
        {
            ChangeUiStateOnHover(pointedAt);
        }

        public void SetActiveOnStart()
        {
            SetOnStartObjectsActiveState(true);
        }

        /// <summary>
        /// Cancels any pending delayed swap first so it cannot reactivate objects afterwards, then
        /// hides all three groups, including _deactiveOnHover.
        /// </summary>
        public void SetInactiveOnDisable()
        {
            StopActiveCoroutine();

            foreach (GameObject gameObject in _setActiveOnStart) gameObject.SetActive(false);
            foreach (GameObject gameObject in _activeOnHover) gameObject.SetActive(false);
            foreach (GameObject gameObject in _deactiveOnHover) gameObject.SetActive(false);
        }

        private void SetOnStartObjectsActiveState(bool active)
        {
            foreach (GameObject gameObject in _setActiveOnStart) gameObject.SetActive(active);
        }

        public void ChangeUiStateOnHover(bool state)
        {
            StopActiveCoroutine();

            if (state == true)
            {
                foreach (GameObject gameObject in _activeOnHover) gameObject.SetActive(true);
                foreach (GameObject gameObject in _deactiveOnHover) gameObject.SetActive(false);
                return;
            }
        
            // On exit nothing changes yet; the coroutine later hides _activeOnHover and shows
            // _deactiveOnHover again.
            _coroutine = StartCoroutine(WaitAndDisableUiElements(_activeOnHover, _deactiveOnHover));
        }
    
        /// <summary>
        /// The wait uses WaitForSecondsRealtime, so the half-second delay ignores Time.timeScale
        /// and runs out even while time is scaled to zero.
        /// </summary>
        private IEnumerator WaitAndDisableUiElements(List<GameObject> deactivate, List<GameObject> reactivate)
        {
            //Wait for predefined duration before deactivating UI elements
            yield return new WaitForSecondsRealtime(.5f);
            foreach (GameObject gameObject in deactivate) gameObject.SetActive(false);
            foreach (GameObject gameObject in reactivate) gameObject.SetActive(true);

            _coroutine = null;
        }

        private void StopActiveCoroutine()
        {
            if (_coroutine != null)
            {
                StopCoroutine(_coroutine);    
            }
        }
    }
}
