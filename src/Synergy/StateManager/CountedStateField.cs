/*
 * State field that counts every Set call, and separately every Set that changed or forced the
 * value, then appends both counts to its text.
 */
using System.Collections.Generic;

namespace Synergy.StateManager
{
  public class CountedStateField<T> : StateField<T>
  {
    private int _setCallCount = 0;
    public int SetCallCount
    {
      get
      {
        return _setCallCount;
      }
    }
    private int _changeCount = 0;
    public int ChangeCount
    {
      get
      {
        return _changeCount;
      }
    }

    public CountedStateField() { }
    public CountedStateField(T initialValue, string logPrefix = null) : base(initialValue, logPrefix: logPrefix) { }

    public override void Set(T value, bool forceTrigger = false)
    {
      _setCallCount++;
      // Equality is checked here, so the base is told to force. For example, Set(3) on a value of
      // 3 raises only SetCallCount.
      if (!forceTrigger && EqualityComparer<T>.Default.Equals(_value, value))
      {
        return;
      }
      _changeCount++;
      base.Set(value, true);
    }

    public override string ToString()
    {
      // For example, a value of 4 after one change in two calls gives "4 (1/2)".
      return base.ToString() + " (" + _changeCount + "/" + _setCallCount + ")";
    }
  }
}
