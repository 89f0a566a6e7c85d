/*
 * Holds the recorder's options with built-in defaults and stores them as a KSP ConfigNode file
 * under the mod's PluginData folder. Load starts from the defaults and overrides only the keys
 * that parse: integers are clamped to fixed ranges, and a missing or unreadable value keeps the
 * field's current value. An exception while loading is logged and leaves the values set so far.
 * Save writes every field back under a KERBTAC_SETTINGS node in a form Load reads back. The path
 * and sampling properties are derived from ModDirectory and the rate fields, and Load sets
 * ModDirectory before anything reads them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using KerbTac.Core;
using KerbTac.Core.Sampling;

namespace KerbTac.Recorder
{
    internal sealed class KerbTacSettings
    {
        public int SampleRateHz = 10;
        public int RingBufferSeconds = 120;
        /// <summary>
        /// Defaults to 0 and, after loading, is kept in [0, UnloadedRange.MaxKm] and snapped by
        /// UnloadedRange.Snap.
        /// </summary>
        public int UnloadedRangeKm;
        public bool AutoStart = true;
        public bool AutoStopOnLanding;
        public bool ShowRecIndicator = true;
        public bool RecordCombatDetail = true;
        public bool RecordGunfire = true;
        public bool DebugLogging;
        public string RecordingMode = "auto";
        public UnityEngine.KeyCode HotkeyToggle = UnityEngine.KeyCode.None;
        public UnityEngine.KeyCode HotkeySave = UnityEngine.KeyCode.None;

        public string ModDirectory { get; private set; }

        public string SettingsPath
        {
            get { return Path.Combine(ModDirectory, "PluginData", "settings.cfg"); }
        }

        public string RecordingsDirectory
        {
            get
            {
                // Recordings are kept per save folder; an empty save name uses "shared". The name
                // is passed through FileNameUtil.Sanitize with a limit of 24.
                string save = HighLogic.SaveFolder;
                if (string.IsNullOrEmpty(save))
                {
                    save = "shared";
                }
                return Path.Combine(ModDirectory, "Recordings", FileNameUtil.Sanitize(save, 24));
            }
        }

        /// <summary>
        /// For example, 10 Hz times 120 s gives 1200 samples, with a floor of 50; the loaded clamps
        /// cap it at 60 times 3600 = 216000.
        /// </summary>
        public int RingCapacity { get { return Math.Max(50, SampleRateHz * RingBufferSeconds); } }

        /// <summary>
        /// 10 Hz gives 0.1 s; the Max keeps a zero or negative rate, set directly on the field,
        /// from dividing by zero.
        /// </summary>
        public float SampleInterval { get { return 1.0f / Math.Max(1, SampleRateHz); } }

        public static KerbTacSettings Load(string modDirectory)
        {
            KerbTacSettings settings = new KerbTacSettings();
            settings.ModDirectory = modDirectory;
            try
            {
                if (!File.Exists(settings.SettingsPath))
                {
                    return settings;
                }

                ConfigNode root = ConfigNode.Load(settings.SettingsPath);
                // Accepts values under a KERBTAC_SETTINGS child node, or at the top level of the
                // file when that node is absent.
                ConfigNode node = root == null ? null : (root.GetNode("KERBTAC_SETTINGS") ?? root);
                if (node == null)
                {
                    return settings;
                }

                settings.SampleRateHz = ReadInt(node, "sampleRateHz", settings.SampleRateHz, 1, 60);
                settings.RingBufferSeconds = ReadInt(node, "ringBufferSeconds", settings.RingBufferSeconds, 10, 3600);
                settings.UnloadedRangeKm = UnloadedRange.Snap(ReadInt(node, "unloadedRangeKm", settings.UnloadedRangeKm, 0, UnloadedRange.MaxKm));
                settings.AutoStart = ReadBool(node, "autoStart", settings.AutoStart);
                settings.AutoStopOnLanding = ReadBool(node, "autoStopOnLanding", settings.AutoStopOnLanding);
                settings.ShowRecIndicator = ReadBool(node, "showRecIndicator", settings.ShowRecIndicator);
                settings.RecordCombatDetail = ReadBool(node, "recordCombatDetail", settings.RecordCombatDetail);
                settings.RecordGunfire = ReadBool(node, "recordGunfire", settings.RecordGunfire);
                // The fallback here is the literal false, not the field's current value.
                settings.DebugLogging = ReadBool(node, "debugLogging", false);
                // A missing key keeps the current mode, and either way the value goes through
                // Normalize.
                settings.RecordingMode = RecordingModeResolver.Normalize(node.GetValue("recordingMode") ?? settings.RecordingMode);
                settings.HotkeyToggle = ReadKey(node, "hotkeyToggle", settings.HotkeyToggle);
                settings.HotkeySave = ReadKey(node, "hotkeySave", settings.HotkeySave);
            }
            catch (Exception e)
            {
                Log.Exception("Failed to load settings, using defaults", e);
            }

            return settings;
        }

        public void Save()
        {
            try
            {
                // Creates the PluginData folder if needed so that node.Save has a directory to
                // write into.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                ConfigNode node = new ConfigNode("KERBTAC_SETTINGS");
                node.AddValue("sampleRateHz", SampleRateHz.ToString(CultureInfo.InvariantCulture));
                node.AddValue("ringBufferSeconds", RingBufferSeconds.ToString(CultureInfo.InvariantCulture));
                node.AddValue("unloadedRangeKm", UnloadedRangeKm.ToString(CultureInfo.InvariantCulture));
                // Booleans are written as "True"/"False", which ReadBool accepts back.
                node.AddValue("autoStart", AutoStart ? "True" : "False");
                node.AddValue("autoStopOnLanding", AutoStopOnLanding ? "True" : "False");
                node.AddValue("showRecIndicator", ShowRecIndicator ? "True" : "False");
                node.AddValue("recordCombatDetail", RecordCombatDetail ? "True" : "False");
                node.AddValue("recordGunfire", RecordGunfire ? "True" : "False");
                node.AddValue("debugLogging", DebugLogging ? "True" : "False");
                node.AddValue("recordingMode", RecordingMode);
                // Keys are written by enum name, and ReadKey parses them back case-insensitively.
                node.AddValue("hotkeyToggle", HotkeyToggle.ToString());
                node.AddValue("hotkeySave", HotkeySave.ToString());
                node.Save(SettingsPath);
            }
            catch (Exception e)
            {
                Log.Exception("Failed to save settings", e);
            }
        }

        public static string DetectModDirectory()
        {
            try
            {
                string assemblyPath = Assembly.GetExecutingAssembly().Location;
                string pluginsDir = Path.GetDirectoryName(assemblyPath); // GameData/KerbTac/Plugins
                // The mod directory is the parent of the folder holding this assembly.
                return Path.GetFullPath(Path.Combine(pluginsDir, ".."));
            }
            catch (Exception e)
            {
                Log.Exception("Could not locate plugin directory", e);
                // This relative fallback is resolved against the process's working directory.
                return "GameData/KerbTac";
            }
        }

        private static int ReadInt(ConfigNode node, string key, int fallback, int min, int max)
        {
            int value;
            // A missing key gives null, which TryParse rejects, so the fallback is returned.
            if (!int.TryParse(node.GetValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return fallback;
            }
            // Out-of-range values are clamped rather than rejected: sampleRateHz 120 becomes 60,
            // and 0 becomes 1.
            return Math.Min(max, Math.Max(min, value));
        }

        private static bool ReadBool(ConfigNode node, string key, bool fallback)
        {
            string raw = node.GetValue(key);
            if (string.IsNullOrEmpty(raw))
            {
                return fallback;
            }
            // Only "True", "true" and "1" count as true; any other non-empty text, such as "TRUE"
            // or "yes", gives false.
            return raw == "True" || raw == "true" || raw == "1";
        }

        private static UnityEngine.KeyCode ReadKey(ConfigNode node, string key, UnityEngine.KeyCode fallback)
        {
            string raw = node.GetValue(key);
            if (string.IsNullOrEmpty(raw))
            {
                return fallback;
            }
            try
            {
                return (UnityEngine.KeyCode)Enum.Parse(typeof(UnityEngine.KeyCode), raw, true);
            }
            catch
            {
                // An unknown key name keeps the fallback instead of failing the whole load.
                return fallback;
            }
        }
    }
}
