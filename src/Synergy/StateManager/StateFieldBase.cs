/*
 * Base for all state fields. It holds the change-callback delegate, the Valid flag that gates
 * notification, and the static recording context StateFunc uses to find which fields its function
 * reads.
 */
using System;
using System.Collections.Generic;

namespace Synergy.StateManager
{
  public class StateFieldBase : IDisposable
  {
    protected StateChangeCallback _callbacks;
    public bool Valid = false;

    /// <summary>
    /// StateFunc.Recalculate sets these for the duration of its function and restores them
    /// afterwards. StateField.Value reads the list and the callback.
    /// </summary>
    public static StateFieldBase _currentlyRecordingField = null;
    public static StateChangeCallback _currentlyRecordingCallback = null;
    public static List<StateFieldBase> _currentlyRecordingList = null;

    public event StateChangeCallback Callbacks {
      add {
        _callbacks += value;
      }
      remove {
        _callbacks -= value;
      }
    }
    #region IDisposable Support
    private void ReleaseUnmanagedResources()
    {
    }

    public virtual void Dispose()
    {
      ReleaseUnmanagedResources();
      GC.SuppressFinalize(this);
    }

    ~StateFieldBase()
    {
      ReleaseUnmanagedResources();
    }
    #endregion
  }
}
