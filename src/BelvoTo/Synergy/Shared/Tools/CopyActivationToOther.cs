/*
 * Keeps another GameObject active while at least one enabled instance of this component points at
 * it, by counting enabled instances per target.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.Synergy.Shared.Tools
{
    public class CopyActivationToOther : MonoBehaviour
    {
        [SerializeField]
        private GameObject _other;
        /// <summary>
        /// Static, so one count per target covers every instance aimed at it, in any scene.
        /// </summary>
        private static Dictionary<GameObject, int> _activators = new Dictionary<GameObject, int>();

        private void OnEnable()
        {
            if (_other != null)
            {
                if (!_activators.TryGetValue(_other, out var activationsCount))
                {
                    _activators[_other] = 1;
                }
                else
                {
                    _activators[_other]++;
                }
                _other.SetActive(true);
            }
        }

        private void OnDisable()
        {
            if (_other != null)
            {
                if (_activators.TryGetValue(_other, out var activationsCount))
                {
                    _activators[_other]--;
                    // The count read here is the value before the decrement. With two holders, the
                    // first disable reads 2 and returns, so the target stays active; the second
                    // reads 1, removes the entry and deactivates the target.
                    if (activationsCount > 1)
                    {
                        return;
                    }

                    _activators.Remove(_other);
                }
                _other.SetActive(false);
            }
        }
    }
}
