/*
 * Generic observable value. Set stores a new value and hands its callbacks to the state manager,
 * while reading Value during a StateFunc calculation registers that function as a dependent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Synergy.StateManager
{
  public class StateField<T> : StateFieldBase
  {
    protected T _value;
    public string _logPrefix;

    public virtual T Value {
      get {
        // This is set only while a StateFunc is computing. Each read adds this field to that
        // function's list and adds its Recalculate to these callbacks.
        if (_currentlyRecordingList != null)
        {
          _currentlyRecordingList.Add(this as StateFieldBase);
          _callbacks += _currentlyRecordingCallback;
        }
        return _value;
      }
    }

    public static implicit operator T(StateField<T> v)
    {
      return v.Value;
    }

    public StateField() { }
    public StateField(T initialValue, string logPrefix = null)
    {
      _value = initialValue;
      _logPrefix = logPrefix;
    }

    public virtual void Set(T value, bool forceTrigger = false)
    {
      if(!forceTrigger && EqualityComparer<T>.Default.Equals(_value, value))
      {
        return;
      }
      if (_logPrefix != null)
      {
        Debug.Log(_logPrefix + " changed from " + (_value == null ? "NULL" : (object)_value) + " to " + (value == null ? "NULL" : (object)value));
      }
      _value = value;
      // Fields not yet marked Valid change without notifying.
      if (Valid)
      {
        SynergyStateManager.CallOrDefer(_callbacks);
      }
    }
    public override string ToString()
    {
      // Null becomes an empty string, which StateConditionTerm compares against.
      if (_value == null) return "";
      return _value.ToString();
    }

    /// <summary>
    /// Skips the equality check, the logging and the notification, so dependents are not
    /// recalculated.
    /// </summary>
    public void SetWithoutNotify(T value)
    {
      _value = value;
    }
  }
}
