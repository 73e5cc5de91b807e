using System;
using UnityEngine;

namespace TorvoLia
{
    /// <summary>
    /// Core's log handler in the Unity app: hands every entry to Unity's Debug log.
    /// </summary>
    public class UnityLog : ILog
    {
        /// <summary>
        /// Fills Core.Log at startup, unless the app set its own handler first.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        public static void Install()
        {
            if (Core.Log == null)
            {
                Core.Log = new UnityLog();
            }
        }

        public void Log(object message) => Debug.Log(message);
        public void LogAssertion(object message) => Debug.LogAssertion(message);
        public void LogAssertionFormat(string format, params object[] args) => Debug.LogAssertionFormat(format, args);
        public void LogError(object message) => Debug.LogError(message);
        public void LogErrorFormat(string format, params object[] args) => Debug.LogErrorFormat(format, args);
        public void LogException(Exception exception) => Debug.LogException(exception);
        public void LogFormat(string format, params object[] args) => Debug.LogFormat(format, args);
        public void LogWarning(object message) => Debug.LogWarning(message);
        public void LogWarningFormat(string format, params object[] args) => Debug.LogWarningFormat(format, args);
    }
}
