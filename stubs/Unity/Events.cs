// Stand-in for the Unity engine (UnityEngine.Events): UnityAction delegates and UnityEvent (runtime listeners).
using System;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public partial class UnityEvent
    {
        [NonSerialized] UnityAction _calls;
        public void AddListener(UnityAction call) => _calls += call;
        public void RemoveListener(UnityAction call) => _calls -= call;
        public void RemoveAllListeners() => _calls = null;
        public void Invoke() => _calls?.Invoke();
        /// <summary>
        /// Always 0 here; Unity counts the listeners set in the inspector.
        /// </summary>
        public int GetPersistentEventCount() => 0;
    }

    [Serializable]
    public partial class UnityEvent<T0>
    {
        [NonSerialized] UnityAction<T0> _calls;
        public void AddListener(UnityAction<T0> call) => _calls += call;
        public void RemoveListener(UnityAction<T0> call) => _calls -= call;
        public void RemoveAllListeners() => _calls = null;
        public void Invoke(T0 arg0) => _calls?.Invoke(arg0);
    }
}
