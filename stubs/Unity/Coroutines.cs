// Stand-in for the Unity engine (UnityEngine): coroutine handles and the yield instructions the loop
// (stubs/Unity/Engine.cs) waits on.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal string MethodName;
        internal bool Done;
        internal object Wait;
        internal int Frame, Phase, Fixed;
        internal float Until;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
            Stack.Push(routine);
        }
    }

    /// <summary>Waits in scaled time.</summary>
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public partial class WaitForSecondsRealtime
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>A yield instruction done when the operation is; stand-ins finish it with Complete().</summary>
    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        public float progress { get; internal set; }

        internal void Complete()
        {
            progress = 1;
            isDone = true;
        }
    }
}
