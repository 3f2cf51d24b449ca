/*
 * Wraps Unity's log, warning and error calls, formatting the message with String.Format first, so
 * arguments fill {0}, {1} and so on by index.
 */
using System;
using UnityEngine;

namespace RealTimeModules
{
    internal static class DebugHelper
    {
        public static void Debug(string str, params object[] args)
        {
            UnityEngine.Debug.Log(String.Format(str, args));
        }

        public static void Error(string str, params object[] args)
        {
            UnityEngine.Debug.LogError(String.Format(str, args));
        }

        public static void Warning(string str, params object[] args)
        {
            UnityEngine.Debug.LogWarning(String.Format(str, args));
        }
    }
}
