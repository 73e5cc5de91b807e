/*
 * Focuses the first TMP input field at start, then moves focus to the next listed field on each
 * Tab press, wrapping to the first after the last entry or at a null entry.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace BelvoTo.Synergy.Shared.UI
{
    public class TabFieldChanger : MonoBehaviour
    {
        [SerializeField] List<TMP_InputField> _inputfiels = new List<TMP_InputField>();
        private int selectedIndex;

        private void Start()
        {
            if (_inputfiels[0] != null)
            {
                _inputfiels[0].ActivateInputField();
            }
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                selectedIndex++;
                // ElementAtOrDefault yields null past the end, so both running off the list and a
                // null slot send focus back to index 0.
                TMP_InputField selectableField = _inputfiels.ElementAtOrDefault(selectedIndex); //In case you forgot some element to be added to he list, anyway, everything should be set :)

                if(selectableField == null)
                {
                    selectedIndex = 0;
                    selectableField = _inputfiels[selectedIndex];
                }

                selectableField.ActivateInputField();
            }
        }
    }
}
