using System;

namespace KerbTac.Core
{
    /// <summary>
    /// Resolves the per-recording object-selection mode. An explicit `space` or `combat`
    /// setting wins; `auto` resolves to space at a launch pad and to combat otherwise.
    /// </summary>
    public static class RecordingModeResolver
    {
        public const string Combat = "combat";
        public const string Space = "space";
        public const string Auto = "auto";

        public static string Normalize(string setting)
        {
            // Unrecognised or empty settings become auto.
            var value = (setting ?? string.Empty).Trim().ToLowerInvariant();
            if (value == Space) return Space;
            if (value == Combat) return Combat;
            return Auto;
        }

        /// <summary>
        /// landedAt is the free-text landing location (e.g. "LAUNCHPAD", "Launch Pad");
        /// anything that looks like a launch pad resolves to space mode.
        /// </summary>
        public static string Resolve(string setting, string landedAt)
        {
            // Any setting other than space or combat is treated as auto.
            var configured = (setting ?? string.Empty).Trim().ToLowerInvariant();
            if (configured == Space) return Space;
            if (configured == Combat) return Combat;
            var place = (landedAt ?? string.Empty).Trim().ToLowerInvariant();
            // Matches after lowercasing, so "LaunchPad" and "Launch Pad" both give space.
            if (place.Contains("launchpad") || place.Contains("launch pad")) return Space;
            return Combat;
        }
    }
}
