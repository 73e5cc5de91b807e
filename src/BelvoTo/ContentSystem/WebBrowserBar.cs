/*
 * Exposes the inspector-assigned address bar and back and forward buttons as read-only properties,
 * so other components can reach and wire them.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.ContentSystem
{
    public class WebBrowserBar : MonoBehaviour
    {
        [SerializeField] private TMP_InputField _addressBar;
        [SerializeField] private Button _backBtn;
        [SerializeField] private Button _forwardBtn;

        public TMP_InputField AddressBar => _addressBar;

        public Button BackBtn => _backBtn;

        public Button ForwardBtn => _forwardBtn;
    }
}
