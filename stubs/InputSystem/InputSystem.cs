// Stand-in for the Unity Input System (UnityEngine.InputSystem): a mouse is present that is never moved, pressed or
// scrolled.
namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        public bool isPressed => false;
    }

    public class Vector2Control
    {
        public Vector2 ReadValue() => Vector2.zero;
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public Vector2Control scroll { get; } = new Vector2Control();
    }
}
