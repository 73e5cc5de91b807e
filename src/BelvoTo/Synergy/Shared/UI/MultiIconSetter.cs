/*
 * Applies one sprite to every Image on this object and its children, inactive ones included. This
 * happens at Start and whenever SetIcon changes the sprite.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.Synergy.Shared.UI
{
    public class MultiIconSetter : MonoBehaviour
    {
        public Sprite Icon;

        // Start is called before the first frame update
        private void Start()
        {
            UpdateIcons();
        }

        public void UpdateIcons()
        {
            var ImageList = GetComponentsInChildren<Image>(true);

            foreach (var image in ImageList)
            {
                image.sprite = Icon;
            }
        }

        public void SetIcon(Sprite icon)
        {
            Icon = icon;
            UpdateIcons();
        }
    }
}
