namespace KerbTac.Recorder
{
    /// <summary>
    /// Thin wrapper around UnityEngine.Debug so every recorder log line carries the
    /// [KerbTac] prefix.
    /// </summary>
    internal static class Log
    {
        private const string Prefix = "[KerbTac] ";

        public static void Info(string message) { UnityEngine.Debug.Log(Prefix + message); }
        public static void Warn(string message) { UnityEngine.Debug.LogWarning(Prefix + message); }
        public static void Error(string message) { UnityEngine.Debug.LogError(Prefix + message); }

        /// <summary>
        /// Appends the exception's ToString, so its type, message and stack trace reach the log as
        /// one error entry.
        /// </summary>
        public static void Exception(string context, System.Exception exception)
        {
            UnityEngine.Debug.LogError(Prefix + context + ": " + exception);
        }
    }
}
