using TMPro;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// The version text shown over the app (backend watermark, DEV, TEST).
    /// </summary>
    public class WaterMark : MonoBehaviour
    {
        [SerializeField] private TMP_Text _text;

        /// <summary>
        /// Shows the text, making the watermark from the prefab on first use; hidden when the
        /// text is empty. Nothing is shown without a prefab.
        /// </summary>
        public static void SetWaterMark(ref WaterMark waterMark, string text, WaterMark prefab)
        {
            if (waterMark == null)
            {
                if (prefab == null)
                {
                    return;
                }

                waterMark = Instantiate(prefab);
                DontDestroyOnLoad(waterMark.gameObject);
            }

            if (waterMark._text != null)
            {
                waterMark._text.text = text;
            }

            waterMark.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }
    }
}
