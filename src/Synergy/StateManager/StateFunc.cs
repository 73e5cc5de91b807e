/*
 * Computed state field. Recalculate runs the supplied function while reads of other fields are
 * recorded, and subscribes itself to each of them. When any of those fields changes, the value is
 * recomputed and passed through Set. The first read of Value triggers the initial calculation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Synergy.StateManager
{
  public class StateFunc<T> : StateField<T>
  {
    Func<T> _func;
    bool _calculatedOnce;
    /// <summary>
    /// Holds one entry per read during the last calculation. A field read twice is listed twice,
    /// which matches its two callback registrations.
    /// </summary>
    List<StateFieldBase> _ownSubscriptions = new List<StateFieldBase>();
    
    public StateFunc(T initialValue, Func<T> func, string logPrefix = null) : base(initialValue, logPrefix)
    {
      _func = func;
    }

    public void Recalculate()
    {
      _calculatedOnce = true;
      // The outer context is saved so that a StateFunc computed inside another's function restores
      // the outer recording afterwards.
      StateChangeCallback prevCallback = _currentlyRecordingCallback;
      List<StateFieldBase> prevList = _currentlyRecordingList;
      StateFieldBase prevField = _currentlyRecordingField;
      _currentlyRecordingCallback = Recalculate;
      _currentlyRecordingList = _ownSubscriptions;
      _currentlyRecordingField = this;

      try {
        // Old dependencies are dropped first so each run records exactly the fields it reads now.
        ClearOwnSubscriptions();
        T newVal = _func();
        // The context is restored before Set, so reads made during Set's notifications are not
        // recorded as this field's dependencies.
        _currentlyRecordingCallback = prevCallback;
        _currentlyRecordingList = prevList;
        _currentlyRecordingField = prevField;
        Set(newVal);
      }
      catch(Exception e)
      {
        // On failure the context is still restored and the previous value is kept.
        Debug.LogException(e);
        _currentlyRecordingCallback = prevCallback;
        _currentlyRecordingList = prevList;
        _currentlyRecordingField = prevField;
      }
    }

    void ClearOwnSubscriptions()
    {
      foreach (var field in _ownSubscriptions)
      {
        field.Callbacks -= Recalculate;
      }
      _ownSubscriptions.Clear();
      SynergyStateManager.ClearSingletonInterest(this);
    }

    public override T Value {
      get {
        if (!_calculatedOnce)
        {
          Recalculate();
        }
        return base.Value;
      }
    }

    #region IDisposable Support
    private void ReleaseUnmanagedResources()
    {
      ClearOwnSubscriptions();
    }

    public override void Dispose()
    {
      ReleaseUnmanagedResources();
      base.Dispose();
    }

    ~StateFunc()
    {
      ReleaseUnmanagedResources();
    }
    #endregion
  }
}
