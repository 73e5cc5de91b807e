/*
 * Bundles a Unity ColorBlock with a text color for one button style.
 */
using UnityEngine.UI;

namespace Common.CVI
{
    [System.Serializable]
    public class SelectableColor
    {
        public ColorBlock ColorBlock;
        public UnityEngine.Color TextColor = UnityEngine.Color.white;
    }
}
