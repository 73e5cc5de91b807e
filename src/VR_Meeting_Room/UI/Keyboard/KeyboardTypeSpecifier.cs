/*
 * Holds the KeyboardType set in the inspector that is spawned for this input field; it only stores
 * the value.
 */
using Synergy.SynergyAppState;
using UnityEngine;

namespace VR_Meeting_Room.UI.Keyboard
{
    public class KeyboardTypeSpecifier : MonoBehaviour
    {
        [Tooltip("Specify the typ of keyboard that should be spawned for this specific input field.")]
        [SerializeField] private KeyboardType _keyboardType;

        public KeyboardType KeyboardType => _keyboardType;
    }
}
