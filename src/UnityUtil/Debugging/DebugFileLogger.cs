using System;
using System.IO;
using UnityEngine;
namespace UnityUtil.Debugging {
    /// <summary>
    /// A simple MonoBehavior that is used to log messages to a file to be able to debug apk
    /// that have issues on Android devices.
    /// </summary>
    public class DebugFileLogger : MonoBehaviour {
        private static string _logFilePath;

        /// <summary>
        /// Runs once before first use, so each app session starts with an empty log.
        /// </summary>
        static DebugFileLogger()
        {
            _logFilePath = Path.Combine(Application.persistentDataPath, "Milarex-player-log.txt");
            if (File.Exists(_logFilePath))
            {
                File.Delete(_logFilePath);
            }
        }

        /// <summary>
        /// Call to log a message
        /// </summary>
        /// <param name="message">Message to log</param>
        /// <param name="printToConsole">True, if error is also to be printed to Android console</param>
        public static void Log(string message, bool printToConsole = true)
        {
            // Opening in append mode and closing on every call writes each line out at once.
            using (StreamWriter writer = new StreamWriter(_logFilePath, true))
            {
                writer.WriteLine(GetCurrentTime() + message);
            }

            if (!printToConsole)
            {
                return;
            }

            Debug.Log(message);
        }


        private static string GetCurrentTime()
        {
            // Local time without a date, so entries past midnight do not sort.
            return "[" + DateTime.Now.ToString("HH:mm:ss") + "] ";
        }
    }
}
