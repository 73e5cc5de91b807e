/*
 * Holds an interaction-allowed flag and notifies listeners when it changes; adding a listener
 * calls it at once with the current value so it starts in sync.
 */
using UnityEngine;


public class InteractionController: MonoBehaviour
{
    public event System.Action<bool> InteractionAllowedChanged
    {
        add
        {
            value(_interactionAllowed);
            _onInteractionAllowedChanged += value;
        }
        remove
        {
            _onInteractionAllowedChanged -= value;
        }
    }

    private event System.Action<bool> _onInteractionAllowedChanged;

    [SerializeField]
    private bool _interactionAllowed = true;

    public bool InteractionAllowed
    {
        get => _interactionAllowed;
        set
        {
            // Setting the same value raises nothing.
            if (_interactionAllowed == value)
            {
                return;
            }

            _interactionAllowed = value;
            _onInteractionAllowedChanged?.Invoke(_interactionAllowed);
        }
    }
}
