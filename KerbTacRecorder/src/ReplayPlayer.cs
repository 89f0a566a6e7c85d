/*
 * Resolves the bundled player page under the given mod directory to an absolute path, fails if it
 * is absent, and hands the caller's start delegate a shell-execute request to open it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace KerbTac.Recorder
{
    internal static class ReplayPlayer
    {
        public static void Open(string modDirectory, Action<ProcessStartInfo> start)
        {
            string html = Path.GetFullPath(Path.Combine(
                modDirectory, "Player", "index.html"));
            if (!File.Exists(html))
                throw new FileNotFoundException(
                    "Bundled replay player not found. Reinstall the KerbTac mod ZIP.", html);
            start(new ProcessStartInfo { FileName = html, UseShellExecute = true });
        }
    }
}
