using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Synergy.PC.UI
{
    /// <summary>
    /// Add this script to your Canvas to navigate between Input Fields with Tab.
    /// This script will only work in combination with a Standalone Input Module.
    /// </summary>
    public class NavigateUIWithTab : MonoBehaviour
    {
        private EventSystem system;

        void Start()
        {
            // EventSystem.current is cached once, so a later replacement of the EventSystem is not
            // seen.
            system = EventSystem.current;
        }

        void Update()
        {
            // Do nothing if nothing is selected or if tab is not pressed this frame.
            if (system.currentSelectedGameObject == null || !Input.GetKeyDown(KeyCode.Tab))
                return;

            Selectable current = system.currentSelectedGameObject.GetComponent<Selectable>();

            // Do nothing if current selected GO has no selectable component.
            if (current == null)
                return;

            // Navigate up when shift is held. Down otherwise.
            bool goingUp = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            Selectable next = goingUp ? current.FindSelectableOnUp() : current.FindSelectableOnDown();

            if (next == null)
            {
                // Starting from current means a lone Selectable stays selected.
                next = current;

                // if we are going up, we need to find the last Selectable on the way down so we can
                // wrap back around to the top properly.
                if (goingUp)
                {
                    Selectable nextDown;
                    // With no Selectable below, up from the top wraps to the bottom; the loop
                    // could spin forever if navigation links form a cycle.
                    while ((nextDown = next.FindSelectableOnDown()) != null)
                    {
                        next = nextDown;
                    }
                }
                else
                {
                    Selectable nextUp;
                    // With no Selectable above, down from the bottom wraps to the top.
                    while ((nextUp = next.FindSelectableOnUp()) != null)
                    {
                        next = nextUp;
                    }
                }
            }

            // Selecting alone does not place the caret; a synthetic click activates the field for
            // typing.
            InputField inputfield = next.GetComponent<InputField>();
            if (inputfield != null)
                inputfield.OnPointerClick(new PointerEventData(system));  //if it's an input field, also set the text caret

            system.SetSelectedGameObject(next.gameObject);
        }
    }
}
