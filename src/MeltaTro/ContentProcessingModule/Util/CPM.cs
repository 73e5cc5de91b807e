/*
 * Static logging helpers that pass messages and exceptions straight to Unity's Debug.Log,
 * Debug.LogError and Debug.LogException.
 */
using UnityEngine;
using System;

namespace MeltaTro.ContentProcessingModule.Util
{
    public class CPM
    {
        public static Action<string> OnLog;
        public static Action<string> OnLogError;
        public static Action<Exception> OnLogException;

        public static void Log(string message)
        {
            Debug.Log(message);
        }

        public static void LogError(string message)
        {
            Debug.LogError(message);
        }

        /// <summary>
        /// Debug.LogException records the exception together with its stack trace in the Unity
        /// console.
        /// </summary>
        public static void LogException(Exception e)
        {
            Debug.LogException(e);
        }
    }
}
