/*
 * Switches a list of layout behaviours on for two frames whenever the component is enabled or
 * Resize is called, then switches them off again. A stored coroutine handle allows only one such
 * pass at a time. OnDisable clears the handle and turns the behaviours off.
 */
using System.Collections;
using UnityEngine;

namespace BelvoTo.Synergy.Shared.UI
{
    public class LayoutAutoSizeHandler : MonoBehaviour
    {
        [SerializeField] private Behaviour[] _behavioursToDisable;

        protected virtual void OnEnable()
        {
            Resize();
        }

        protected virtual void OnDisable()
        {
            _coroutine = null;
            SetLayoutComponentsActive(false);
        }

        public void Resize()
        {
            // Skips outside play mode, while a pass is running, or when the component or object is
            // inactive, since Unity cannot start a coroutine on an inactive object.
            if (!Application.isPlaying || _coroutine != null || !enabled || !gameObject.activeInHierarchy) return;

            _coroutine = StartCoroutine(WaitTwoFramesAndDisableLayoutComponents());
        }

        private Coroutine _coroutine;

        // Wait two frames to give other UI a chance to recalculate layout and position panel items
        private IEnumerator WaitTwoFramesAndDisableLayoutComponents()
        {
            SetLayoutComponentsActive(true);
            yield return null;
            yield return null;
            SetLayoutComponentsActive(false);
            _coroutine = null;
        }

        private void SetLayoutComponentsActive(bool active)
        {
            for (int i = 0; i < _behavioursToDisable.Length; ++i)
            {
                _behavioursToDisable[i].enabled = active;
            }
        }
    }
}
