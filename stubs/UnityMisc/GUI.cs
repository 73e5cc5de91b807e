// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI): nothing is drawn and no button is ever clicked;
// GUI.color keeps its value.
namespace UnityEngine
{
    public static partial class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static void Box(Rect position, string text) { }
        public static void Label(Rect position, string text) { }
        public static string TextArea(Rect position, string text) => text;
        public static bool Button(Rect position, string text) => false;
    }
}
