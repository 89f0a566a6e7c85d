/*
 * Tracks background archive-writing jobs and reports each outcome through the info, warn and error
 * callbacks. A persistent addon polls ReportCompleted every frame. On quit it shuts down the
 * recorder session, then WaitForExit gives unfinished writers a bounded time to end, and jobs
 * still running after that are logged with their recovery directory. Jobs live in one list per
 * queue, reached through Shared.
 */
using System.Collections.Generic;

namespace KerbTac.Recorder
{
    internal sealed class RecordingSaveQueue
    {
        readonly System.Action<string> _info;
        readonly System.Action<string> _warn;
        readonly System.Action<string> _error;
        readonly List<RecordingSaveJob> _pending = new List<RecordingSaveJob>();
        internal static readonly RecordingSaveQueue Shared = new RecordingSaveQueue(Log.Info, Log.Warn, Log.Error);

        public RecordingSaveQueue(System.Action<string> info, System.Action<string> warn, System.Action<string> error)
        {
            _info = info;
            _warn = warn;
            _error = error;
        }

        /// <summary>
        /// The job is listed before its thread starts, so a worker that finishes at once is still
        /// seen by ReportCompleted; if Start throws, the entry is removed again and the exception
        /// rethrown.
        /// </summary>
        public void Start(RecordingSaveJob save)
        {
            _pending.Add(save);
            try { save.Worker.Start(); }
            catch { _pending.Remove(save); throw; }
        }

        public void ReportCompleted()
        {
            // Walks backwards so RemoveAt does not shift entries not yet visited; finished jobs
            // are removed and logged once, and unfinished ones stay for a later call.
            for (int index = _pending.Count - 1; index >= 0; index--)
            {
                RecordingSaveJob save = _pending[index];
                if (!save.Done) continue;
                _pending.RemoveAt(index);
                if (save.Error != null) _error(save.FailureMessage);
                else
                {
                    if (save.CleanupError != null)
                        _warn("Could not delete temp directory " + save.TempDirectory + ": " + save.CleanupError);
                    _info("Recording saved: " + save.OutputPath);
                }
            }
        }


        public void WaitForExit(int timeoutMilliseconds)
        {
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            for (int index = 0; index < _pending.Count; index++)
            {
                RecordingSaveJob save = _pending[index];
                // All joins share one deadline: with a 10000 ms timeout, if the first join uses
                // 7000 ms the next job gets at most 3000, and once the time is spent no further
                // joins happen.
                int remaining = (int)System.Math.Max(0L, timeoutMilliseconds - stopwatch.ElapsedMilliseconds);
                if (!save.Done && remaining > 0) save.Worker.Join(remaining);
            }
            ReportCompleted();
            foreach (RecordingSaveJob save in _pending)
                _warn("Archive writer still busy at application exit; recovery directory: " + save.TempDirectory);
        }
    }

    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class RecordingSaveAddon : UnityEngine.MonoBehaviour
    {
        internal RecordingSaveQueue Queue = RecordingSaveQueue.Shared;

        internal void Awake() { UnityEngine.Object.DontDestroyOnLoad(gameObject); }
        internal void Update() { Queue.ReportCompleted(); }

        internal void OnApplicationQuit()
        {
            KerbTacAddon recorder = KerbTacAddon.Instance;
            // The finally makes sure pending writers are still waited on even if shutting down the
            // session throws.
            try
            {
                if (recorder != null && recorder.Session != null) recorder.Session.Shutdown(true);
            }
            finally { Queue.WaitForExit(ExitWaitMilliseconds); }
        }

        internal int ExitWaitMilliseconds = 10000;
    }
}
