using System.Threading;

namespace KerbTac.Recorder
{
    /// <summary>
    /// A background archive save, tracked from the Unity thread until it is done.
    /// </summary>
    internal abstract class RecordingSaveJob
    {
        /// <summary>
        /// State shared between the Unity thread and the background save worker.
        /// </summary>
        public string TempDirectory;
        public string OutputPath;
        public Thread Worker;
        /// <summary>
        /// Volatile, so once the Unity thread reads true, it also sees what the worker wrote to the
        /// other fields before setting it.
        /// </summary>
        public volatile bool Done;
        public string Error;
        public string CleanupError;

        public string FailureMessage
        {
            get
            {
                // The output path is left out of the message while it is null.
                string output = OutputPath != null ? " " + OutputPath : "";
                return "Failed to write archive" + output + ": " + Error + "\nRecoverable chunks (if written): " + TempDirectory;
            }
        }
    }
}
