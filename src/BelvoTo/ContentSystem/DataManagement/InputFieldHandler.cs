/*
 * Tracks which input field has focus and announces changes through static events. On Start each
 * component hooks every child input field, inactive ones included, unless another instance already
 * did; a static set shared by all instances prevents double hooking. Select, deselect and end-edit
 * all pass through OnFieldSelected, which reports the old field as deselected before reporting the
 * new one.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;

namespace BelvoTo.ContentSystem.DataManagement
{
    public class InputFieldHandler : MonoBehaviour
    {
        /// <summary>
        /// Fields hooked by this instance, so OnDestroy releases only its own.
        /// </summary>
        List<TMP_InputField> _addedByMe = new List<TMP_InputField>();

        private PlatformState _platformState;

        public static event System.Action<TMP_InputField> FieldSelected;
        public static event System.Action<TMP_InputField> FieldDeselected;

        static HashSet<TMP_InputField> _knownFields = new HashSet<TMP_InputField>();
        private static TMP_InputField _selectedField;

        // fields might not be active when you first add the component
        private async void Start()
        {
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);

            TMP_InputField[] fields = GetComponentsInChildren<TMP_InputField>(true);

            for (int i = 0; i < fields.Length; i++)
            {
                TMP_InputField field = fields[i];
                if (!_knownFields.Contains(field))
                {
                    // Deselect and end-edit both report null; whichever comes second is ignored by
                    // the equality check in OnFieldSelected.
                    field.onDeselect.AddListener((str) => OnFieldSelected(null));
                    field.onSelect.AddListener((str) => OnFieldSelected(field));
                    field.onEndEdit.AddListener((str) => OnFieldSelected(null));

                    _knownFields.Add(field);
                    _addedByMe.Add(field);

                    SetupFieldForPlatform(field);
                }
            }
        }

        private void SetupFieldForPlatform(TMP_InputField field)
        {
            // The soft keyboard is hidden by default; on iOS and visionOS it is shown and the
            // field does not activate on select.
            field.shouldHideSoftKeyboard = true;
            field.shouldHideMobileInput = true;
            if (_platformState.IsIOS || _platformState.IsVisionOS)
            {
                field.shouldHideSoftKeyboard = false;
                field.shouldHideMobileInput = false;
                field.shouldActivateOnSelect = false;
            }
        }

        private void OnDestroy()
        {
            foreach (var field in _addedByMe)
            {
                _knownFields.Remove(field);
                // Raised for every hooked field, whether or not it was the selected one.
                FieldDeselected?.Invoke(field);
            }

            SynergyStateManager.ClearAllSubscriptions(this);
        }

        private void OnFieldSelected(TMP_InputField field)
        {
            if (field == _selectedField)
                return;

            // Passes null when no field was selected before.
            FieldDeselected?.Invoke(_selectedField);
            _selectedField = field;

            if (_selectedField != null)
            {
                FieldSelected?.Invoke(_selectedField);
            }
        }
    }
}
