/*
 * In Start, applies the configured sorting order and override flag to this object's Canvas. If
 * _attachToBlocker is set, it applies the same values to the root canvas's direct child named
 * "Blocker" and moves this object under it. Objects without a Canvas are left untouched.
 */
using UnityEngine;

namespace BelvoTo.Synergy.Shared.UI
{
    public class RenderOrderFixer : MonoBehaviour
    {
        [SerializeField] private bool _overrideSorting = false;
        [SerializeField] private int _sortingOrder = 0;
        [SerializeField] private bool _attachToBlocker = true;

        private void Start()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null) return;

            canvas.sortingOrder = _sortingOrder;
            canvas.overrideSorting = _overrideSorting;

            if (_attachToBlocker)
            {
                Transform blocker = canvas.rootCanvas.transform.Find("Blocker");
                Canvas blockerCanvas = blocker.GetComponent<Canvas>();
                blockerCanvas.sortingOrder = _sortingOrder;
                blockerCanvas.overrideSorting = _overrideSorting;
                transform.SetParent(blocker);
            }
        }
    }
}
