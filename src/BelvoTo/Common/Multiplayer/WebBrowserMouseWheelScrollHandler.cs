/*
 * Scales mouse-wheel input for a UI area under the pointer. Update samples the scroll axis each
 * frame, and pointer enter and exit toggle a hover flag. Delta reports the sampled value only
 * while the area is hovered and the wheel still reads nonzero.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BelvoTo.Common.Multiplayer
{
    public class WebBrowserMouseWheelScrollHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private ScrollDirection _scrollDirection;
        [SerializeField]
        private float _scrollSensitivity = 1;

        private static string _mouseScrollWheelAxis = "Mouse ScrollWheel";

        private bool _mouseOver;
        private float _delta;

        public float Delta
        {
            get
            {
                if (_mouseOver && IsMouseWheelRolling())
                {
                    // When _scrollDirection equals its zero value the sign is flipped, so an axis
                    // reading of 0.1 with sensitivity 2 gives -0.2; any other direction gives 0.2.
                    return _scrollDirection == 0 ? -_delta * _scrollSensitivity : _delta * _scrollSensitivity;
                }

                return 0;
            }
        }

        private void Update()
        {
            _delta = Input.GetAxis(_mouseScrollWheelAxis);
        }

        private static bool IsMouseWheelRolling()
        {
            return Input.GetAxis(_mouseScrollWheelAxis) != 0;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _mouseOver = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _mouseOver = false;
        }
    }
}
