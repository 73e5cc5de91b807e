using UnityEngine;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// Colours travel and are saved as float arrays: r, g, b, a.
    /// </summary>
    public static class ColorExtensions
    {
        public static float[] Serialize(this Color color)
        {
            return new[] { color.r, color.g, color.b, color.a };
        }

        /// <summary>
        /// Three values give an opaque colour; a fourth is the alpha.
        /// </summary>
        public static Color ToColor(this float[] values)
        {
            var color = new Color(values[0], values[1], values[2]);
            if (values.Length > 3)
            {
                color.a = values[3];
            }
            return color;
        }
    }
}
