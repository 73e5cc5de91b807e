// Stand-in for TextMesh Pro (TMPro): texts keep their settings; layout is a simple monospaced one (a character is
// half the font size wide, a line the font size high, lines break at '\n' and, when a width is given and wrapping
// is on, at that width) so callers that measure get plain values; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4 }
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516 }
    public enum TextOverflowModes { Overflow, ScrollRect = 4 }

    // A font whose glyphs (printable ASCII) are all half the point size wide, as in the texts' layout.
    public partial class TMP_FontAsset : ScriptableObject
    {
        static TMP_FontAsset _default;
        Dictionary<uint, TMP_Character> _characters;
        internal static TMP_FontAsset Default => _default ? _default : _default = CreateInstance<TMP_FontAsset>();
        public FaceInfo faceInfo { get; set; } = new FaceInfo { pointSize = 90, scale = 1 };
        public float boldSpacing { get; set; } = 7;
        public float normalSpacingOffset { get; set; }

        public Dictionary<uint, TMP_Character> characterLookupTable
        {
            get
            {
                if (_characters != null) return _characters;
                _characters = new Dictionary<uint, TMP_Character>();
                for (uint c = 32; c < 127; c++)
                    _characters[c] = new TMP_Character { glyph = new Glyph { metrics = new GlyphMetrics { horizontalAdvance = faceInfo.pointSize / 2 } } };
                return _characters;
            }
        }
    }

    public partial class TMP_Character
    {
        public Glyph glyph;
    }

    public partial struct TMP_CharacterInfo
    {
        public char character;
        public int lineNumber;
        public Vector3 bottomLeft, topRight, bottomRight;
    }

    public partial struct TMP_LineInfo
    {
        public float lineHeight;
    }

    public partial class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo;
        public TMP_LineInfo[] lineInfo;
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        string _text = "";
        [NonSerialized] TMP_TextInfo _info;
        TMP_FontAsset _font;

        public string text { get => _text; set { _text = value ?? ""; _info = null; } }
        public float fontSize { get; set; } = 36;
        public FontStyles fontStyle { get; set; }
        public TMP_FontAsset font { get => _font ? _font : _font = TMP_FontAsset.Default; set => _font = value; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get => (HorizontalAlignmentOptions)((int)alignment & 0xff); set => alignment = (TextAlignmentOptions)((int)value | (int)alignment & 0xff00); }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }

        public TMP_TextInfo textInfo => _info ??= GetTextInfo(_text);
        /// <summary>
        /// Both flags are ignored and nothing is rebuilt here: the cached layout is only dropped,
        /// and it is computed again at the next textInfo read. TextMesh Pro instead regenerates the
        /// mesh and its text info at once.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => _info = null;

        // The layout of the text from the rect's top left: lines at '\n' (which belongs to the line it ends).
        public TMP_TextInfo GetTextInfo(string text)
        {
            text ??= "";
            float w = fontSize / 2, h = fontSize;
            var r = rectTransform.rect;
            // Lines break only at '\n'. Width, enableWordWrapping, margin and alignment are
            // ignored, so every line starts at the rect's left edge, unlike TextMesh Pro, which
            // wraps and aligns the characters it reports.
            var lines = text.Split('\n');
            var info = new TMP_TextInfo { characterCount = text.Length, lineCount = lines.Length, characterInfo = new TMP_CharacterInfo[Math.Max(1, text.Length)], lineInfo = new TMP_LineInfo[lines.Length] };
            for (int l = 0, i = 0; l < lines.Length; l++)
            {
                info.lineInfo[l].lineHeight = h;
                int n = lines[l].Length + (l < lines.Length - 1 ? 1 : 0);
                for (int c = 0; c < n; c++, i++) info.characterInfo[i] = Char(text[i], l, r.xMin + c * w, r.yMax - l * h, w, h);
            }
            if (text.Length == 0) info.characterInfo[0] = Char('\0', 0, r.xMin, r.yMax, 0, h);
            return info;
        }

        static TMP_CharacterInfo Char(char ch, int line, float x, float top, float w, float h) => new TMP_CharacterInfo
        {
            character = ch, lineNumber = line, bottomLeft = new Vector3(x, top - h), topRight = new Vector3(x + w, top), bottomRight = new Vector3(x + w, top - h),
        };

        // The text's size: its longest line and its line count, wrapping at the width when one is given (> 0).
        Vector2 Measure(string text, float width)
        {
            float w = fontSize / 2, inner = width - margin.x - margin.z;
            // Wrapping cuts a line every perLine characters rather than at spaces as TextMesh Pro
            // does. For example, width 100 with fontSize 20 and no margin gives 10 per line, so 25
            // characters take (25 + 9) / 10 = 3 lines.
            int perLine = width > 0 && enableWordWrapping ? Math.Max(1, (int)(inner / w)) : int.MaxValue;
            int lines = 0, longest = 0;
            foreach (var l in (text ?? "").Split('\n'))
            {
                lines += Math.Max(1, (l.Length + perLine - 1) / perLine);
                longest = Math.Max(longest, Math.Min(l.Length, perLine));
            }
            return new Vector2(longest * w + margin.x + margin.z, lines * fontSize + margin.y + margin.w);
        }

        public Vector2 GetPreferredValues() => Measure(_text, 0);
        public Vector2 GetPreferredValues(float width, float height) => Measure(_text, width);
        public float preferredWidth => Measure(_text, 0).x;
        public float preferredHeight => Measure(_text, rectTransform.rect.width).y;
        /// <summary>
        /// The bounds are centred on the origin whatever the alignment or pivot, unlike TextMesh
        /// Pro's, which enclose the laid-out characters.
        /// </summary>
        public Bounds textBounds { get { var s = Measure(_text, rectTransform.rect.width); return new Bounds(Vector3.zero, new Vector3(s.x, s.y)); } }
        public bool isTextOverflowing { get { var s = Measure(_text, rectTransform.rect.width); var r = rectTransform.rect; return s.x > r.width || s.y > r.height; } }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.TextCore
{
    public partial struct FaceInfo
    {
        public float pointSize { get; set; }
        public float scale { get; set; }
    }

    public partial struct GlyphMetrics
    {
        public float horizontalAdvance { get; set; }
    }

    public partial class Glyph
    {
        public GlyphMetrics metrics { get; set; }
    }
}
