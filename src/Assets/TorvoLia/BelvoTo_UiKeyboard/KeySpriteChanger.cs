/*
 * Swaps a key's icon sprite whenever the parent keyboard reports a key-state change: the shift
 * sprite while shift is on, otherwise the normal sprite; the numbers flag is ignored.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.TorvoLia.BelvoTo_UiKeyboard
{
    [RequireComponent(typeof(BelvoTo.UiKeyboard.UiKeyboardKey))]
    internal class KeySpriteChanger : MonoBehaviour
    {
        public Image Icon;
        public Sprite NormalSprite;
        public Sprite ShiftSprite;

        private void Start()
        {
            // Subscribes once on Start, so a parent keyboard must already exist then.
            GetComponentInParent<BelvoTo.UiKeyboard.UiKeyboard>().OnKeyStateUpdated += OnKeyStateUpdated;
        }

        private void OnKeyStateUpdated(bool shift, bool numbers)
        {
            if (shift)
            {
                Icon.sprite = ShiftSprite;
                return;
            }
            Icon.sprite = NormalSprite;
        }
    }
}
