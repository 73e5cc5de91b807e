/*
 * Gives Unity lifecycle access to code that is not itself a MonoBehaviour. A single component
 * instance forwards Update and OnApplicationQuit to static events, refreshes a cached clock each
 * frame and hosts coroutines started through the static wrappers. Handlers registered before Awake
 * are queued and run once in Awake; handlers registered later run at once. A status string can be
 * held by one caller at a time through SetSystemStateDetailed and ReleaseSystemState.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BelvoTo.UnityHook
{
    public class UnitySystem : MonoBehaviour
    {
        public static event MonoSystemEventHandler ApplicationQuit;
        public static event MonoSystemEventHandler OnUpdate;
        public delegate void MonoSystemEventHandler();

        static readonly string FallbackSystemState = $"Runtime started by {Environment.UserName}";
        /// <summary>
        /// Starts locked, so SetSystemStateDetailed does nothing until Awake calls
        /// ReleaseSystemState.
        /// </summary>
        static bool _systemStateLocked = true;
        static readonly object SystemStateMutex = new();
        static bool _init;

        public static DateTime CurrentTime { get; private set; }

        void Awake()
        {
            PersistentGameObject = gameObject;
            PersistentMonoBehaviour = this;

            // Unity applies DontDestroyOnLoad only to root objects, so a nested instance is left
            // to its parent.
            if (transform.parent == null)
                DontDestroyOnLoad(this);

            ReleaseSystemState();
            UnityRunTimeStarted?.Invoke();

            // Clearing the queue makes each queued handler run once. Later calls to
            // OnUnityRuntimeStarted take the _init branch instead.
            UnityRunTimeStarted = null;

            _init = true;
            CurrentTime = DateTime.Now;
            FixedFrameTimeStamp = CurrentTime.Ticks;
        }

        void Start()
        {
            CurrentTime = DateTime.Now;
            FixedFrameTimeStamp = CurrentTime.Ticks;
        }
        void Update()
        {
            CurrentTime = DateTime.Now;
            FixedFrameTimeStamp = CurrentTime.Ticks;
            OnUpdate?.Invoke();
        }

        void OnApplicationQuit()
        {
            ApplicationQuit?.Invoke();
        }

        static event MonoSystemEventHandler UnityRunTimeStarted;

        public static void OnUnityRuntimeStarted(MonoSystemEventHandler handler)
        {
            if (_init)
            {
                handler();
                return;
            }

            UnityRunTimeStarted += handler;
        }

        public static MonoBehaviour PersistentMonoBehaviour { get; private set; }
        public static GameObject PersistentGameObject { get; private set; }

        /// <summary>
        /// Ticks of DateTime.Now as of the latest Awake, Start or Update.
        /// </summary>
        public static long FixedFrameTimeStamp { get; private set; }
        public static string SystemStateDetailed { get; private set; }

        /// <summary>
        /// The first caller takes the state and gets ReleaseSystemState back. Until that is
        /// invoked, any other caller gets a no-op action and its text is ignored.
        /// </summary>
        public static void SetSystemStateDetailed(string state, out Action onReleaseState)
        {
            lock (SystemStateMutex)
            {
                if (_systemStateLocked)
                {
                    onReleaseState = () => { };
                    return;
                }

                onReleaseState = ReleaseSystemState;
                SystemStateDetailed = state;
                _systemStateLocked = true;
            }
        }

        public static void ReleaseSystemState()
        {
            lock (SystemStateMutex)
            {
                SystemStateDetailed = FallbackSystemState;
                _systemStateLocked = false;
            }
        }

        /// <summary>
        /// PersistentMonoBehaviour is set only in Awake; called before that, this throws a
        /// NullReferenceException.
        /// </summary>
        public static Coroutine StartCoroutine(IEnumerator routine)
        {
            return PersistentMonoBehaviour.StartCoroutine(routine);
        }

        public static void StopCoroutine(Coroutine routine)
        {
            PersistentMonoBehaviour.StopCoroutine(routine);
        }
    }
}
