// Stand-in for Unity's UI canvas (UnityEngine): Canvas, CanvasGroup, CanvasRenderer, RectTransformUtility and the
// text enums of the UI; settings are kept, nothing is drawn; no on-screen keyboard is ever shown.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace = 2 }
    public enum TextAlignment { Left, Center, Right }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight }
    public enum TouchScreenKeyboardType { Default, Search = 10 }

    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }

        // The outermost canvas above (or this one).
        public Canvas rootCanvas
        {
            get
            {
                var c = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas p && p) c = p;
                return c;
            }
        }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed partial class CanvasRenderer : Component
    {
        internal Color _color = Color.white;
        public Color GetColor() => _color;
    }

    public static partial class RectTransformUtility
    {
        // Without a camera (screen space) world points are screen pixels.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            rect.rect.Contains(rect.InverseTransformPoint(screenPoint));
    }

    public partial class TouchScreenKeyboard
    {
        public static bool visible => false;
    }
}
