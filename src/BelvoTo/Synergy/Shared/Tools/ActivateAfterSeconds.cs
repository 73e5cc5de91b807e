/*
 * On enable, shows the _objectsToDeactivate list and hides the _objectsToActivate list, waits
 * _seconds, then swaps them. Disabling, or enabling again, stops the wait and puts both lists
 * straight into the end state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.Synergy.Shared.Tools
{
    public class ActivateAfterSeconds : MonoBehaviour
    {
        [SerializeField] 
        private List<GameObject> _objectsToActivate = default;
        [SerializeField] 
        private List<GameObject> _objectsToDeactivate = default;
        [SerializeField] 
        private float _seconds = 3f;
        private Coroutine _coroutine;

        private void OnEnable()
        {
            // Stopping first also puts the objects into their end state before the coroutine sets
            // them back to the start state.
            StopCurrentCoroutine();
            _coroutine = StartCoroutine(ShowAndHide());
        }

        private void OnDisable()
        {
            StopCurrentCoroutine();
        }

        IEnumerator ShowAndHide()
        {
            foreach (var item in _objectsToDeactivate)
            {
                item.SetActive(true);
            }

            foreach (var item in _objectsToActivate)
            {
                item.SetActive(false);
            }
            
            yield return new WaitForSeconds(_seconds);
            
            foreach (var item in _objectsToDeactivate)
            {
                item.SetActive(false);
            }

            foreach (var item in _objectsToActivate)
            {
                item.SetActive(true);
            }
        }
        
        /// <summary>
        /// Sets the end state as well as stopping, so disabling during the wait ends it early with
        /// the end state shown.
        /// </summary>
        private void StopCurrentCoroutine()
        {
            foreach (var item in _objectsToDeactivate)
            {
                item.SetActive(false);
            }

            foreach (var item in _objectsToActivate)
            {
                item.SetActive(true);
            }
            
            if (_coroutine != null)
            {
                StopCoroutine(_coroutine);
                _coroutine = null;
            }
        }
    }
}
