/*
 * Attribute holding a color parsed from a hex code and returned through GetColor.
 */
using UnityEngine;

public class ColorAddAttribute : System.Attribute {
    public Color _color;

    public Color GetColor() {
        return _color;
    }

    public ColorAddAttribute(string colorCode) {
        var byteColor = (Color32)Color.black;
        colorCode = colorCode.ToLower();
        // Each hex pair sets the next channel: "ff8000" gives r=255, g=128, b=0, and alpha keeps
        // black's 255.
        for (int i = 0; i < colorCode.Length - 1; i += 2) {
            int byteCode = int.Parse(colorCode.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
            byteColor[i / 2] = (byte)byteCode;
        }
        _color = byteColor;
    }
}
