/*
 * Wraps Unity's Debug logging in three methods of the same shape. Passing onlyDebug as false
 * writes the message in every build.
 */
using UnityEngine;

namespace DialogueSystem.Runtime.Utilities
{
    /// <summary>
    /// With onlyDebug, the default, a message is written only in a development build.
    /// </summary>
    public static class Logger
    {
        public static void Log(object message, bool onlyDebug = true)
        {
            // Debug.isDebugBuild is true in the editor as well as in development builds, so these
            // messages always show in the editor.
            if (!onlyDebug || Debug.isDebugBuild)
            {
                Debug.Log(message);
            }
        }

        public static void LogError(object message, bool onlyDebug = true)
        {
            if (!onlyDebug || Debug.isDebugBuild)
            {
                Debug.LogError(message);
            }
        }

        public static void LogWarning(object message, bool onlyDebug = true)
        {
            if (!onlyDebug || Debug.isDebugBuild)
            {
                Debug.LogWarning(message);
            }
        }
    }
}
