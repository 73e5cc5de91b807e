// Stand-in for Unity's input (UnityEngine.Input, KeyCode, Touch, Cursor): no device is read, so nothing is
// pressed, no axis moves and there is no touch, unless a test presses a key through StandInInput.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum KeyCode
    {
        Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Underscore = 95,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        KeypadEnter = 256, F4, F6, RightShift, LeftShift, RightControl, LeftControl, RightCommand, LeftCommand,
        Mouse0 = 320, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public partial struct Touch
    {
        public int fingerId { get; }
        public Vector2 position { get; }
        public TouchPhase phase { get; }
    }

    public enum CursorLockMode { None, Locked }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static partial class Input
    {
        public static bool simulateMouseWithTouches { get; set; } = true;
        public static Vector3 mousePosition => Vector3.zero;
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => default;
        public static float GetAxis(string axisName) => 0;
        public static bool GetKey(KeyCode key) => StandInInput.Down(key, 0);
        public static bool GetKeyDown(KeyCode key) => StandInInput.Down(key, 0);
        public static bool GetKeyUp(KeyCode key) => StandInInput.Down(key, 1);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Lets a test press a key (or mouse button, KeyCode.Mouse0 + n): it is down (GetKey, GetKeyDown) in
    /// the next frame and up (GetKeyUp) in the frame after.</summary>
    public static class StandInInput
    {
        static readonly Dictionary<KeyCode, int> _pressed = new Dictionary<KeyCode, int>();

        public static void Press(KeyCode key) => _pressed[key] = Time.frameCount + 1;

        // A press is forgotten once past, or once the clock went back (Engine.Reset).
        internal static bool Down(KeyCode key, int framesLater)
        {
            if (!_pressed.TryGetValue(key, out int f)) return false;
            if (Time.frameCount > f + 1 || Time.frameCount < f - 1) _pressed.Remove(key);
            return Time.frameCount == f + framesLater;
        }
    }
}
