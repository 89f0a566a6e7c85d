/*
 * Builds recording file names as save_vessel_timestamp.kerbtac, replacing path-unsafe and control
 * characters with underscores and bounding each part's length. It then picks a path in the
 * directory that no existing file occupies, appending a counter or, after 998 tries, a random hex
 * suffix.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace KerbTac.Core
{
    public static class FileNameUtil
    {
        private static readonly char[] Invalid = new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
        private const int MaxVesselLength = 40;

        public static string Sanitize(string value, int maxLength = 40)
        {
            if (string.IsNullOrEmpty(value)) return "recording";
            var builder = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                var bad = false;
                for (var j = 0; j < Invalid.Length; j++)
                {
                    if (ch == Invalid[j]) { bad = true; break; }
                }
                if (bad || ch < 32) builder.Append('_');
                else builder.Append(ch);
            }
            // Leading and trailing spaces and trailing dots are removed, and if nothing remains
            // the fallback name is used, so an input of "..." yields "recording".
            var text = builder.ToString().Trim().TrimEnd('.');
            if (text.Length > maxLength) text = text.Substring(0, maxLength).Trim();
            return text.Length == 0 ? "recording" : text;
        }

        public static string BuildRecordingFileName(string saveName, string vesselName, DateTime utc)
        {
            var save = Sanitize(string.IsNullOrEmpty(saveName) ? "KSP" : saveName, 24);
            var vessel = Sanitize(string.IsNullOrEmpty(vesselName) ? "vessel" : vesselName, MaxVesselLength);
            // The timestamp is converted to UTC and formatted with the invariant culture, so names
            // sort chronologically and do not depend on the local calendar or digits.
            var stamp = utc.ToUniversalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            return save + "_" + vessel + "_" + stamp + ".kerbtac";
        }

        public static string EnsureUnique(string directory, string fileName)
        {
            var path = Path.Combine(directory, fileName);
            if (!File.Exists(path)) return path;
            var stem = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            // Suffixes start at 2, so the second copy of "a.kerbtac" becomes "a_2.kerbtac".
            for (var i = 2; i < 1000; i++)
            {
                var candidate = Path.Combine(directory, stem + "_" + i + ext);
                if (!File.Exists(candidate)) return candidate;
            }
            return Path.Combine(directory, stem + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ext);
        }
    }
}
