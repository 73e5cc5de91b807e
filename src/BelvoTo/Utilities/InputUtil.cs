using UnityEngine;

namespace BelvoTo.Utilities
{
    public enum InputIndex
    {
        Mouse_Left = 0,
        Mouse_Right = 1,
    }

    /// <summary>
    /// Mouse buttons and touches read alike: a touch stands for the left button.
    /// </summary>
    public static class InputUtil
    {
        /// <summary>
        /// Began on the frame the input goes down, Ended on the frame it goes up, Stationary while
        /// held, and Canceled when there is no input.
        /// </summary>
        public static TouchPhase GetInputState(InputIndex index)
        {
            if (index == InputIndex.Mouse_Left && Input.touchCount > 0)
            {
                return Input.GetTouch(0).phase;
            }

            var button = (int)index;
            if (Input.GetMouseButtonDown(button))
            {
                return TouchPhase.Began;
            }
            if (Input.GetMouseButtonUp(button))
            {
                return TouchPhase.Ended;
            }
            return Input.GetMouseButton(button) ? TouchPhase.Stationary : TouchPhase.Canceled;
        }

        public static Vector3 GetInputPosition()
        {
            return Input.touchCount > 0 ? (Vector3)Input.GetTouch(0).position : Input.mousePosition;
        }

        public static bool IsAnyInputDown()
        {
            return GetInputState(InputIndex.Mouse_Left) == TouchPhase.Began || GetInputState(InputIndex.Mouse_Right) == TouchPhase.Began;
        }
    }
}
