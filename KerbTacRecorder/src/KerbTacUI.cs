/*
 * Draws the recorder's toolbar button, a red recording dot and a small IMGUI control window, and
 * turns clicks into calls on the addon or writes to its settings. Draw runs on each GUI pass: it
 * paints the dot, then lays out DrawWindow, but only while the window is visible. DrawWindow reads
 * the session's counters, calls ManualStart, ManualStop, SaveNow and RunSelfTest, and saves the
 * settings whenever a control changes a value. The toolbar callbacks and Show, Hide and Toggle all
 * share the single _visible flag. Textures are built lazily, and the recent-recordings list is
 * re-read from disk at most every two seconds.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using UnityEngine;
using KerbTac.Core.Sampling;

namespace KerbTac.Recorder
{
    /// <summary>
    /// The recorder's entire UI: toolbar button and a compact IMGUI window with start/stop/settings.
    /// Nothing here writes game state - reads KerbTacSettings / RecordingSession.
    /// </summary>
    internal sealed class KerbTacUI
    {
        /// <summary>
        /// Fixed IMGUI id handed to GUILayout.Window, so this window keeps its own position and
        /// focus apart from other windows drawn in the same frame.
        /// </summary>
        private const int WindowId = 4936771;

        /// <summary>
        /// Window position and size. GUILayout.Window returns the dragged rect every frame and Draw
        /// stores it back here, which is what keeps a drag across frames.
        /// </summary>
        private Rect _windowRect = new Rect(90f, 90f, 380f, 560f);
        /// <summary>
        /// The single visibility flag read by Draw; both the toolbar callbacks and Show/Hide write
        /// it.
        /// </summary>
        private bool _visible;
        private KSP.UI.Screens.ApplicationLauncherButton _button;

        /// <summary>
        /// Created on first need by EnsureTextures and reused for the life of this object.
        /// </summary>
        private Texture2D _icon;
        private Texture2D _dot;

        /// <summary>
        /// Time.realtimeSinceStartup of the last directory scan. Starting at 0 means the first
        /// DrawWindow scans at once, unless under two seconds have passed since startup.
        /// </summary>
        private float _lastRecentRefresh;
        /// <summary>
        /// Starts empty, so the window shows "(none yet)" until the first scan fills it.
        /// </summary>
        private string[] _recent = new string[0];

        /// <summary>
        /// Static, so only the first successful toolbar creation in the process opens the window;
        /// later instances of this class start with it closed.
        /// </summary>
        private static bool _autoOpened;

        /// <summary>Set when the bundled player could not be opened; shown under the button.</summary>
        private string _playerError;

        public bool Visible { get { return _visible; } }

        /// <summary>
        /// Hiding goes through Hide so the toolbar button is released too.
        /// </summary>
        public void Toggle()
        {
            if (_visible)
            {
                Hide();
                return;
            }
            Show();
        }

        public void Show()
        {
            // Only the flag is set; the toolbar button's pressed state is left as it is.
            _visible = true;
        }

        public void Hide()
        {
            _visible = false;
            // The false argument asks the launcher not to fire ToolbarOff, so the button is
            // released without calling back into this class.
            if (_button != null)
                _button.SetFalse(false);
        }

        /// <summary>
        /// The launcher callbacks only set the flag; calling Hide here would push the state back
        /// into the button that just reported it.
        /// </summary>
        private void ToolbarOn() { _visible = true; }
        private void ToolbarOff() { _visible = false; }

        /// <summary>
        /// Returns true once a button exists; false when the launcher is not ready yet or creation
        /// threw, so the caller can simply call again later.
        /// </summary>
        public bool TryCreateToolbar()
        {
            // Repeated calls are no-ops once the button exists.
            if (_button != null)
                return true;
            // The launcher instance may not exist yet; false here is meant for a retry later, not
            // an error.
            if (KSP.UI.Screens.ApplicationLauncher.Instance == null)
                return false;

            try
            {
                // The icon texture must exist before it is handed to AddModApplication.
                EnsureTextures();
                // Only the on and off callbacks are wired, and the button shows only in the flight
                // scene.
                _button = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(
                    ToolbarOn, ToolbarOff, null, null, null, null,
                    KSP.UI.Screens.ApplicationLauncher.AppScenes.FLIGHT, _icon);
                // On the first creation the window opens, and SetTrue(false) marks the button
                // pressed without firing ToolbarOn, so the button matches the flag set just above.
                if (!_autoOpened)
                {
                    _autoOpened = true;
                    _visible = true;
                    _button.SetTrue(false);
                }
                return true;
            }
            catch (Exception ex)
            {
                // If AddModApplication threw, _button is still null and the next call tries again.
                Log.Exception("Could not create toolbar button", ex);
                return false;
            }
        }

        public void RemoveToolbar()
        {
            try
            {
                // The launcher may already be gone; then the button is just forgotten.
                if (_button != null && KSP.UI.Screens.ApplicationLauncher.Instance != null)
                    KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(_button);
            }
            catch (Exception ex)
            {
                Log.Exception("Could not remove toolbar button", ex);
            }
            // Cleared even when removal failed, so a later TryCreateToolbar builds a fresh button.
            _button = null;
        }

        /// <summary>
        /// Any exception is logged and swallowed here, so a failed frame does not escape to the
        /// caller. While the window is hidden, no window call is made; the red dot shows a
        /// running recording either way, unless the settings turn it off.
        /// </summary>
        public void Draw(KerbTacAddon addon)
        {
            try
            {
                // The dot sits in a fixed 16-pixel square near the screen's top-left corner, drawn
                // outside the window so it still shows when the window is hidden.
                if (addon.Settings.ShowRecIndicator && addon.Session.State == RecorderState.Recording)
                {
                    EnsureTextures();
                    GUI.DrawTexture(new Rect(8f, 8f, 16f, 16f), _dot);
                }
                if (!_visible)
                    return;
                // The delegate captures addon, so DrawWindow sees the same addon as this call.
                _windowRect = GUILayout.Window(WindowId, _windowRect, delegate
                {
                    DrawWindow(addon);
                }, PluginInfo.Name);
            }
            catch (Exception ex)
            {
                Log.Exception("UI draw failed", ex);
            }
        }

        /// <summary>
        /// Lays out the whole window top to bottom; every button acts in the same frame in which it
        /// is clicked.
        /// </summary>
        private void DrawWindow(KerbTacAddon addon)
        {
            KerbTacSettings settings = addon.Settings;
            RecordingSession session = addon.Session;

            GUILayout.BeginVertical();

            GUILayout.BeginHorizontal();
            // The RecorderState value is shown by its enum name.
            GUILayout.Label("Status: " + session.State, GUILayout.ExpandWidth(true));
            if (GUILayout.Button("Close", GUILayout.Width(60f)))
                Hide();
            GUILayout.EndHorizontal();

            GUILayout.Label("Vessel: " + session.VesselName);
            GUILayout.Label("Time: " + FormatDuration(session.ElapsedSeconds)
                + "   Samples: " + session.SampleCount + "   Events: " + session.EventCount);
            GUILayout.Label("Max gap: " + session.MaxSampleGap.ToString("F2")
                + " s   Capture: " + session.AverageSampleMilliseconds.ToString("F3") + " ms");
            GUILayout.Label("BDA: " + session.BdaStatus);

            // busy covers Recording and Finalizing. Start, the self-test and the rate, buffer and
            // mode rows are greyed while busy, and Stop and Save Now are live only while
            // recording.
            bool recording = session.State == RecorderState.Recording;
            bool busy = recording || session.State == RecorderState.Finalizing;

            GUILayout.BeginHorizontal();
            // GUI.enabled holds for every control that follows until it is reset, hence the reset
            // to true after each group.
            GUI.enabled = !busy;
            if (GUILayout.Button("Start", GUILayout.Width(80f)))
                addon.ManualStart();
            GUI.enabled = recording;
            if (GUILayout.Button("Stop", GUILayout.Width(80f)))
                addon.ManualStop();
            if (GUILayout.Button("Save Now", GUILayout.Width(90f)))
                addon.SaveNow();
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            // Opening the player reads no recorder state, so it stays available while a
            // recording runs.
            if (GUILayout.Button("Open replay player", GUILayout.Width(140f)))
            {
                // Cleared before each attempt, so only the latest failure is shown.
                _playerError = null;
                try
                {
                    // The player is opened from the mod directory, and the actual process launch
                    // is supplied here as a delegate.
                    ReplayPlayer.Open(settings.ModDirectory, delegate(ProcessStartInfo info)
                    {
                        // The handle is of no further interest: the browser owns the
                        // page from here, and keeping the process object alive would
                        // only delay collection.
                        using (Process.Start(info)) { }
                    });
                }
                catch (Exception ex)
                {
                    // A missing-file error shows its own message; any other failure gets the
                    // generic browser hint. The full exception goes to the log either way.
                    _playerError = ex is FileNotFoundException
                        ? ex.Message
                        : "Could not open the replay player. Check the system browser association.";
                    Log.Exception("Could not open bundled replay player", ex);
                }
            }
            if (_playerError != null)
                GUILayout.Label(_playerError);

            GUILayout.BeginHorizontal();
            GUI.enabled = !busy;
            if (GUILayout.Button("Self-test archive", GUILayout.Width(140f)))
                addon.RunSelfTest();
            GUI.enabled = true;
            // SelfTestStatus is filled in elsewhere; an empty value hides the label.
            if (!string.IsNullOrEmpty(SelfTestStatus))
                GUILayout.Label(SelfTestStatus);
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            GUILayout.Label("Settings");

            GUILayout.BeginHorizontal();
            GUILayout.Label("Rate:", GUILayout.Width(70f));
            GUI.enabled = !busy;
            RateButton(settings, 5);
            RateButton(settings, 10);
            RateButton(settings, 20);
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Buffer:", GUILayout.Width(70f));
            GUI.enabled = !busy;
            BufferButton(settings, 30);
            BufferButton(settings, 60);
            BufferButton(settings, 120);
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Mode:", GUILayout.Width(70f));
            GUI.enabled = !busy;
            ModeButton(settings, "auto", "Auto");
            ModeButton(settings, "combat", "Combat");
            ModeButton(settings, "space", "Space");
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.Label("Recording Range: " + UnloadedRange.Label(settings.UnloadedRangeKm));
            // The slider works on indexes into UnloadedRange.OptionsKm, not on kilometres; the
            // float it returns is rounded to the nearest stop, so with five options a value of 2.6
            // becomes index 3.
            int sliderIndex = Mathf.RoundToInt(GUILayout.HorizontalSlider(
                UnloadedRange.IndexOf(settings.UnloadedRangeKm), 0f,
                UnloadedRange.OptionsKm.Count - 1));
            // Pulls any index outside 0..Count-1 to the nearest end; a negative index becomes 0.
            int clampedIndex = Math.Max(0, Math.Min(UnloadedRange.OptionsKm.Count - 1, sliderIndex));
            int chosenRange = UnloadedRange.OptionsKm[clampedIndex];
            // Saving only when the value changes keeps a slider held on the same stop from
            // rewriting the settings every frame.
            if (chosenRange != settings.UnloadedRangeKm)
            {
                settings.UnloadedRangeKm = chosenRange;
                settings.Save();
                Log.Info("Unloaded range set to " + chosenRange + " km");
            }

            // Each toggle follows the same pattern: compare with the stored value, and write and
            // save only on a change.
            bool autoStart = GUILayout.Toggle(settings.AutoStart, " Auto start on takeoff roll");
            if (autoStart != settings.AutoStart) { settings.AutoStart = autoStart; settings.Save(); }

            bool autoStop = GUILayout.Toggle(settings.AutoStopOnLanding, " Auto stop after landing");
            if (autoStop != settings.AutoStopOnLanding) { settings.AutoStopOnLanding = autoStop; settings.Save(); }

            bool combatDetail = GUILayout.Toggle(settings.RecordCombatDetail, " Record countermeasures (chaff/flare)");
            if (combatDetail != settings.RecordCombatDetail) { settings.RecordCombatDetail = combatDetail; settings.Save(); }

            bool gunfire = GUILayout.Toggle(settings.RecordGunfire, " Record gunfire bursts");
            if (gunfire != settings.RecordGunfire) { settings.RecordGunfire = gunfire; settings.Save(); }

            bool debugLogging = GUILayout.Toggle(settings.DebugLogging, " Debug logging");
            if (debugLogging != settings.DebugLogging) { settings.DebugLogging = debugLogging; settings.Save(); }

            GUILayout.Space(6f);
            GUILayout.Label("Recent recordings");
            // Throttled inside RefreshRecent, so this costs no disk access on most frames.
            RefreshRecent(session.RecordingsDirectory);
            if (_recent.Length == 0)
            {
                GUILayout.Label("  (none yet)");
            }
            else
            {
                for (int i = 0; i < _recent.Length; i++)
                    GUILayout.Label("  " + _recent[i]);
            }

            if (!string.IsNullOrEmpty(session.LastFilePath))
            {
                GUILayout.Space(4f);
                GUILayout.Label("Saved: " + session.LastFilePath);
            }
            // The error line stays until the session's error is cleared with this button.
            if (!string.IsNullOrEmpty(session.LastError))
            {
                GUILayout.Space(4f);
                GUILayout.Label("Error: " + session.LastError);
                if (GUILayout.Button("Clear error", GUILayout.Width(110f)))
                    session.ClearError();
            }

            GUILayout.EndVertical();
            // Only the top 20-pixel strip drags the window; the 10000 width makes sure it spans
            // any window width.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
        }

        /// <summary>
        /// The current rate is shown in brackets, so at 10 Hz the row reads "5 Hz", "[10] Hz", "20
        /// Hz". A click saves even when the rate is already selected.
        /// </summary>
        private static void RateButton(KerbTacSettings settings, int rate)
        {
            bool selected = settings.SampleRateHz == rate;
            if (GUILayout.Button((selected ? "[" + rate + "]" : rate.ToString()) + " Hz", GUILayout.Width(64f)))
            {
                settings.SampleRateHz = rate;
                settings.Save();
            }
        }

        /// <summary>
        /// Same bracket marking as RateButton, for the ring-buffer length in seconds.
        /// </summary>
        private static void BufferButton(KerbTacSettings settings, int seconds)
        {
            bool selected = settings.RingBufferSeconds == seconds;
            if (GUILayout.Button((selected ? "[" + seconds + "]" : seconds.ToString()) + " s", GUILayout.Width(64f)))
            {
                settings.RingBufferSeconds = seconds;
                settings.Save();
            }
        }

        private static void ModeButton(KerbTacSettings settings, string mode, string label)
        {
            // The stored mode is compared by exact, case-sensitive string equality with the mode
            // key, not with the label shown.
            bool selected = settings.RecordingMode == mode;
            if (GUILayout.Button(selected ? "[" + label + "]" : label, GUILayout.Width(64f)))
            {
                settings.RecordingMode = mode;
                settings.Save();
                Log.Info("Recording mode set to " + mode);
            }
        }

        private void RefreshRecent(string directory)
        {
            // Rescans at most once every two seconds of real time.
            if (Time.realtimeSinceStartup - _lastRecentRefresh < 2f)
                return;
            // The timestamp moves before the scan, so a failing scan is also retried only after
            // another two seconds.
            _lastRecentRefresh = Time.realtimeSinceStartup;
            try
            {
                // A missing directory clears the list instead of throwing.
                if (!Directory.Exists(directory))
                {
                    _recent = new string[0];
                    return;
                }
                string[] files = Directory.GetFiles(directory, "*.kerbtac");
                // Newest first: the comparison takes b before a, which gives descending last-write
                // times.
                Array.Sort(files, delegate(string a, string b)
                {
                    return File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a));
                });
                // At most three files are listed.
                int count = Math.Min(3, files.Length);
                _recent = new string[count];
                for (int i = 0; i < count; i++)
                {
                    FileInfo info = new FileInfo(files[i]);
                    // Integer division rounds the size down, so 1500 bytes shows as 1 KB and
                    // anything under 1024 bytes as 0 KB.
                    _recent[i] = info.Name + "  (" + (info.Length / 1024) + " KB)";
                }
            }
            catch (Exception ex)
            {
                // Any failure in listing, sorting or reading file sizes empties the list.
                Log.Exception("Could not list recent recordings", ex);
                _recent = new string[0];
            }
        }

        /// <summary>
        /// Called from both TryCreateToolbar and Draw, so whichever comes first builds the
        /// textures; each is built once.
        /// </summary>
        private void EnsureTextures()
        {
            if (_icon == null)
                _icon = CreateMenuIcon(32);
            if (_dot == null)
                _dot = CreateCircleTexture(16, 255, 68, 68, 255, 8);
        }

        /// <summary>
        /// Builds a diamond-shaped icon with a gradient and a faint glow. The distance is |dx| +
        /// |dy|, so every point within the radius forms a diamond rather than a disc.
        /// </summary>
        private static Texture2D CreateMenuIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size);
            Color32[] pixels = new Color32[size * size];
            Color32 clear = new Color32(0, 0, 0, 0);
            // Every pixel outside the diamond and its glow stays fully transparent.
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = clear;

            // The centre falls between the two middle pixels: 15.5 for a 32-pixel icon, whose
            // radius is 11.52.
            float center = (size - 1) * 0.5f;
            float radius = size * 0.36f;
            Color32 core = new Color32(255, 159, 67, 255);
            Color32 edge = new Color32(255, 95, 109, 255);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = Mathf.Abs(dx) + Mathf.Abs(dy);
                    if (dist <= radius)
                    {
                        // Inside the diamond, dx + dy runs from -radius to +radius, so t stays
                        // between 0.25 and 0.75: the centre gets 0.5 and the gradient never
                        // reaches either end colour fully.
                        float t = Mathf.Clamp01((dx + dy + radius * 2f) / (radius * 4f));
                        pixels[y * size + x] = new Color32(
                            (byte)Mathf.RoundToInt(Mathf.Lerp(core.r, edge.r, t)),
                            (byte)Mathf.RoundToInt(Mathf.Lerp(core.g, edge.g, t)),
                            (byte)Mathf.RoundToInt(Mathf.Lerp(core.b, edge.b, t)),
                            255);
                    }
                    else if (dist <= radius + 2.5f)
                    {
                        // The glow band is 2.5 pixels wide, and its alpha fades from 70 at the
                        // diamond's edge to 0; halfway out, glow is 0.5 and alpha 35.
                        float glow = 1f - (dist - radius) / 2.5f;
                        pixels[y * size + x] = new Color32(255, 159, 67, (byte)Mathf.RoundToInt(70f * glow));
                    }
                }
            }

            tex.SetPixels32(pixels);
            // Apply uploads the pixel array to the GPU; without it the texture would not show the
            // new pixels.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Plain disc test on squared Euclidean distance. For size 16 and radius 8 the centre is
        /// 7.5, so the corner pixel (112.5 &gt; 64) is transparent while (0, 7) at 56.5 is inside.
        /// </summary>
        private static Texture2D CreateCircleTexture(int size, byte r, byte g, byte b, byte a, int radius)
        {
            Texture2D tex = new Texture2D(size, size);
            Color32[] pixels = new Color32[size * size];
            double center = (size - 1) / 2.0;
            double r2 = radius * radius;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    double dx = x - center;
                    double dy = y - center;
                    bool inside = (dx * dx + dy * dy) <= r2;
                    pixels[y * size + x] = inside ? new Color32(r, g, b, a) : new Color32(0, 0, 0, 0);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        private static string FormatDuration(double seconds)
        {
            // Negative input is shown as 00:00:00.
            if (seconds < 0.0)
                seconds = 0.0;
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            // Hours come from TotalHours, so they keep counting past a day instead of wrapping:
            // 90061 seconds prints as 25:01:01. The invariant culture keeps the digits and
            // separators fixed.
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}",
                (int)span.TotalHours, span.Minutes, span.Seconds);
        }

        /// <summary>
        /// Status line for the self-test, shown beside its button.
        /// </summary>
        public string SelfTestStatus = "";
    }
}
