// Stand-in for Unity's UI graphics (UnityEngine.UI): Graphic and its kinds keep colour, sprite, texture, text and
// material; nothing is drawn. A cross-fade sets its final value at once on the canvas renderer's colour (the tint
// that Selectable transitions give), leaving Graphic.color as set.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum CanvasUpdate { PreRender = 3 }

    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract partial class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] Material m_Material;

        public Color color { get => m_Color; set => m_Color = value; }
        public Material material { get => m_Material; set => m_Material = value; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public void Rebuild(CanvasUpdate update) { }

        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            var c = canvasRenderer._color;
            canvasRenderer._color = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, c.a);
        }

        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            var c = canvasRenderer._color;
            c.a = alpha;
            canvasRenderer._color = c;
        }
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public partial class Text : MaskableGraphic
    {
        string _text = "";
        public string text { get => _text; set => _text = value ?? ""; }
    }
}
