/*
 * Returns a new Color from an existing one, either with its alpha replaced or with its colour
 * channels scaled.
 */
using UnityEngine;

namespace BelvoTo.UnityUtil
{
    public static class ColorChannelExtensions
    {
        public static Color WithAlpha(this Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, alpha);
        }

        /// <summary>
        /// Scales the colour channels; alpha is kept.
        /// </summary>
        public static Color Scale(this Color color, float factor)
        {
            // No clamping: factor 2 on r 0.6 gives r 1.2.
            return new Color(color.r * factor, color.g * factor, color.b * factor, color.a);
        }
    }
}
