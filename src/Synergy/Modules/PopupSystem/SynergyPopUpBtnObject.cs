/*
 * Component holding a Button reference on a popup button object.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Synergy.Modules.PopupSystem
{
    public class SynergyPopupBtnObject : MonoBehaviour
    {
        public Button Button;
    }
}
