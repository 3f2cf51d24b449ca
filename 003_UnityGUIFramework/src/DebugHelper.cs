using System;

namespace UnityGUIFramework
{
    /// <summary>
    /// Formats with String.Format, then writes to the Unity log.
    /// </summary>
    public static class DebugHelper
    {
        public static void Debug(string str, params object[] args)
        {
            // Even with no args, str goes through String.Format, so a literal brace must be
            // doubled or a FormatException follows.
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
