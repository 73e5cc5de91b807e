/*
 * Binds a serializable reference, a state holder's type name plus a field name, to a live state
 * field and reports that field's string form to listeners. Init resolves the reference against
 * published singletons or explicitly supplied holders, then subscribes ReEvaluate through
 * SynergyStateManager. ReEvaluate raises the change event only when the text differs or nothing
 * has been reported yet. Dispose drops the subscriptions and the field reference.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Synergy.StateManager
{
    [Serializable]
    public enum OperatorType
    {
        Equal,
        NotEqual
    }

    [Serializable]
    public class StateValue : IDisposable
    {
        public string StateHolderType = "";
        public string FieldName = "";

        private StateFieldBase _termField;
        [HideInInspector] public bool IsValid;
        private bool _isReported = false;

        [HideInInspector] public string StringValue;

        public delegate void StateValueCallback(bool isValid, string stringValue);

        public event StateValueCallback OnValueChanged
        {
            add
            {
                // Each new handler is called at once with the current state, so a listener added
                // after Init still receives the latest value.
                _onValueChanged += value;
                value?.Invoke(IsValid, StringValue);
            }
            remove => _onValueChanged -= value;
        }

        public event StateValueCallback _onValueChanged;

        public void Init(params StateHolderBase[] stateHolders)
        {
            var holderToFieldDict = SynergyStateManager.SingletonFieldDictionary;
            if (stateHolders != null && stateHolders.Length > 0)
            {
                // Supplied holders go into a copy, so they override entries by type name for this
                // StateValue only and leave the shared logging dictionary untouched.
                holderToFieldDict = new Dictionary<string, Dictionary<string, StateFieldBase>>(holderToFieldDict);
                foreach (var holder in stateHolders)
                {
                    holderToFieldDict[holder.GetType().Name] = holder.GetFieldDict();
                }
            }

            Init(holderToFieldDict);
        }

        private void Init(Dictionary<string, Dictionary<string, StateFieldBase>> holderToFieldDict)
        {
            IsValid = true;
            if (!holderToFieldDict.TryGetValue(StateHolderType, out var fields))
            {
                Debug.LogError($"Reference made to StateHolder type {StateHolderType} in StateValue that hasn't been initialized with one");
                IsValid = false;
            }
            else if (!fields.TryGetValue(FieldName, out _termField))
            {
                Debug.LogError($"Reference made to Field {FieldName} in StateHolderType {StateHolderType} which doesn't have one");
                _termField = null;
                IsValid = false;
            }
            else
            {
                // Subscribing invokes ReEvaluate immediately, or after the outermost
                // CallbackAsOne, which produces the first report; on failure the report happens
                // below instead.
                SynergyStateManager.Subscribe(this, ReEvaluate, _termField); //add callbacks
            }

            if (!IsValid)
            {
                _onValueChanged?.Invoke(IsValid, StringValue);
            }
        }

        public void ReEvaluate()
        {
            string newString = null;
            if (_termField != null && _termField.Valid)
                newString = _termField.ToString();
            // _isReported forces the first call through even when newString and StringValue are
            // both null. After that, "3" followed by "3" raises nothing, while "3" followed by an
            // invalidated field raises with null.
            if (!_isReported || newString != StringValue)
            {
                _isReported = true;
                StringValue = newString;
                _onValueChanged?.Invoke(IsValid, StringValue);
            }
        }

        #region Dispose
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Removes this object's field callbacks, its singleton waiters and its async wait
                // token.
                SynergyStateManager.ClearAllSubscriptions(this);
                if (IsValid)
                {
                    IsValid = false;
                }
                _termField = null;
                disposedValue = true;
            }
        }

        ~StateValue()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
