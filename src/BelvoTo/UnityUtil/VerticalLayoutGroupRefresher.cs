/*
 * Each time the component is enabled, turns off the sibling VerticalLayoutGroup and turns it back
 * on in a callback passed to CoroutineRunner.RunAtEndOfNextFrame. That coroutine is started on
 * this component.
 */
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.Utilities;

namespace BelvoTo.UnityUtil
{
    [RequireComponent(typeof(VerticalLayoutGroup))]
    public class VerticalLayoutGroupRefresher : MonoBehaviour
    {
        private VerticalLayoutGroup _verticalLayoutGroup;

        private void Awake()
        {
            _verticalLayoutGroup = GetComponent<VerticalLayoutGroup>();
        }

        private void OnEnable()
        {
            // Awake runs before the first OnEnable, so this returns only when no group was found.
            if (_verticalLayoutGroup == null)
            {
                return;
            }

            _verticalLayoutGroup.enabled = false;
            StartCoroutine(CoroutineRunner.RunAtEndOfNextFrame(() =>
            {
                _verticalLayoutGroup.enabled = true;
            }));
        }
    }
}
