// Stand-in for Unity's input (UnityEngine.Input, KeyCode, Touch, Cursor): no device is read, so nothing is
// pressed and there is no touch, unless a test presses or holds a key through StandInInput; the axes
// "Horizontal" and "Vertical" answer those keys as Unity's default axes (A/D and W/S, or the arrows), the
// others stay at 0.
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
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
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
        public static float GetAxis(string axisName) => axisName switch
        {
            "Horizontal" => Axis(KeyCode.D, KeyCode.RightArrow) - Axis(KeyCode.A, KeyCode.LeftArrow),
            "Vertical" => Axis(KeyCode.W, KeyCode.UpArrow) - Axis(KeyCode.S, KeyCode.DownArrow),
            _ => 0
        };
        static float Axis(KeyCode key, KeyCode arrow) => GetKey(key) || GetKey(arrow) ? 1 : 0;
        public static bool GetKey(KeyCode key) => StandInInput.Held(key);
        public static bool GetKeyDown(KeyCode key) => StandInInput.At(key, true);
        public static bool GetKeyUp(KeyCode key) => StandInInput.At(key, false);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Lets a test press a key (or mouse button, KeyCode.Mouse0 + n): it is down (GetKey, GetKeyDown) in
    /// the next frame and up (GetKeyUp) in the frame after; a held key stays down (GetKey) from the next frame
    /// until the frame after its release.</summary>
    public static class StandInInput
    {
        // The frames a key went down and up (int.MaxValue while held).
        static readonly Dictionary<KeyCode, (int down, int up)> _keys = new Dictionary<KeyCode, (int, int)>();

        public static void Press(KeyCode key) => _keys[key] = (Time.frameCount + 1, Time.frameCount + 2);

        public static void Hold(KeyCode key) => _keys[key] = (Time.frameCount + 1, int.MaxValue);

        public static void Release(KeyCode key)
        {
            if (_keys.TryGetValue(key, out var k)) _keys[key] = (k.down, Time.frameCount + 1);
        }

        internal static bool Held(KeyCode key) => Get(key, out var k) && Time.frameCount >= k.down && Time.frameCount < k.up;

        internal static bool At(KeyCode key, bool down) => Get(key, out var k) && Time.frameCount == (down ? k.down : k.up);

        // A key is forgotten once up and past, or once the clock went back (Engine.Reset).
        static bool Get(KeyCode key, out (int down, int up) k)
        {
            if (!_keys.TryGetValue(key, out k)) return false;
            if (Time.frameCount > k.up || Time.frameCount < k.down - 1) _keys.Remove(key);
            return true;
        }
    }
}
