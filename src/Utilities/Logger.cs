using UnityEngine;

namespace DialogueSystem.Runtime.Utilities
{
    /// <summary>
    /// Each method writes only when onlyDebug is false; with the default of true nothing reaches
    /// the Unity console.
    /// </summary>
    public static class Logger
    {
        public static void Log(object message, bool onlyDebug = true)
        {
            if (!onlyDebug)
            {
                Debug.Log(message);
            }
        }

        public static void LogError(object message, bool onlyDebug = true)
        {
            if (!onlyDebug)
            {
                Debug.LogError(message);
            }
        }

        public static void LogWarning(object message, bool onlyDebug = true)
        {
            if (!onlyDebug)
            {
                Debug.LogWarning(message);
            }
        }
    }
}
