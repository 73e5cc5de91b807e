/*
 * Holds one bool that is true while at least one key holds a lock. Each lock or unlock updates the
 * key set and pushes the recomputed flag through the inherited Set, which skips equal values.
 */
using System;
using System.Collections.Generic;

namespace Synergy.StateManager
{
  public class AggregatedLockedStateField : StateField<bool>
  {
    /// <summary>
    /// This is a set, so locking twice with the same key counts once and a single unlock releases
    /// it. Unlocking a key that is not present leaves the flag as it was.
    /// </summary>
    private HashSet<object> _lockKeys = new HashSet<object>();

    public AggregatedLockedStateField() : base(false) { }

    public void SetLockedForKey(object key, bool locked)
    {
      if (locked)
      {
        LockForKey(key);
      }
      else
      {
        UnlockForKey(key);
      }
    }

    public void LockForKey(object key)
    {
      _lockKeys.Add(key);
      UpdateLockedState();
    }

    public void UnlockForKey(object key)
    {
      _lockKeys.Remove(key);
      UpdateLockedState();
    }

    public string CreateKey()
    {
      return Guid.NewGuid().ToString();
    }

    void UpdateLockedState()
    {
      bool isAnyLocked = _lockKeys.Count > 0;
      Set(isAnyLocked);
    }
  }
}
