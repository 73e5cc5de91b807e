/*
 * Logging sink with plain, format-string and exception entries at log, warning, error and
 * assertion levels; the message system reaches it through Core.Log.
 */
using System;

namespace TorvoLia
{
    public interface ILog
    {
        void Log(object message);
		void LogAssertion(object message);
		void LogAssertionFormat(string format, params object[] args);
		void LogError(object message);
		void LogErrorFormat(string format, params object[] args);
		void LogException(Exception exception);
		void LogFormat(string format, params object[] args);
		void LogWarning(object message);
		void LogWarningFormat(string format, params object[] args);
    }
}
