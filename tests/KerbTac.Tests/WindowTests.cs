using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using KerbTac.Recorder;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace KerbTac.Tests
{
    /// <summary>The recorder's window, toolbar button, hotkeys and settings, used as a player would.</summary>
    public class WindowTests
    {
        /// <summary>
        /// The window opens by itself with the first toolbar button of a game run, the button
        /// toggles it, Close hides it and un-presses the button, and a later flight does not
        /// open it again.
        /// </summary>
        [Fact]
        public void ToolbarButtonOpensAndTogglesTheWindow()
        {
            // Auto-open is once per loaded assembly; earlier tests in this run already used it.
            typeof(KerbTacUI).GetField("_autoOpened", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            using (StandInGame game = new StandInGame(openWindow: false))
            {
                ApplicationLauncherButton button = ApplicationLauncher.Instance.Buttons.Single();
                Assert.True(button.IsOn);
                Assert.StartsWith("== KerbTac Recorder ==\nStatus: Armed [Close]", game.Window);
                game.Click("Close");
                Assert.Equal("", game.Window);
                Assert.False(button.IsOn);
                button.Click();
                EngineLoop.Frame();
                Assert.StartsWith("== KerbTac Recorder ==", game.Window);
                button.Click();
                EngineLoop.Frame();
                Assert.Equal("", game.Window);

                game.EnterFlight(false);
                Assert.False(ApplicationLauncher.Instance.Buttons.Single().IsOn);
                Assert.Equal("", game.Window);
            }
        }

        /// <summary>
        /// Start, Stop and Save Now by button and by the hotkeys named in settings.cfg (in any
        /// case), each enabled only when it can act; the status lines follow the recording and the
        /// saved file is shown. The red dot shows while recording, with the window open or closed.
        /// </summary>
        [Fact]
        public void ButtonsAndHotkeysStartStopAndSave()
        {
            using (StandInGame game = new StandInGame("hotkeyToggle = f9\nhotkeySave = F10\n"))
            {
                Assert.Contains("[Start] [Stop] (disabled) [Save Now] (disabled)", game.Window);
                game.Click("Stop");
                game.Press(KeyCode.F10);
                Assert.Equal(RecorderState.Armed, game.Session.State);

                game.Click("Start");
                game.Seconds(5.0);
                RecordingSession session = game.Session;
                Assert.Contains("Status: Recording [Close]\nVessel: Hopper\nTime: 00:00:05   Samples: " + session.SampleCount
                    + "   Events: 1\nMax gap: 0.10 s   Capture: " + session.AverageSampleMilliseconds.ToString("F3")
                    + " ms\nBDA: absent\n[Start] (disabled) [Stop] [Save Now]", game.Window);
                Assert.StartsWith("(image 16x16)\n== KerbTac Recorder ==", game.Window);
                game.Click("Stop");
                game.WaitForSave();
                string first = session.LastFilePath;
                Assert.Contains("Saved: " + first, game.Window);
                Assert.StartsWith("== KerbTac Recorder ==", game.Window);

                game.Press(KeyCode.F9);
                Assert.Equal(RecorderState.Recording, session.State);
                game.Click("Close");
                Assert.Equal("(image 16x16)", game.Window);
                game.Press(KeyCode.F9);
                game.WaitForSave();
                Assert.Equal("", game.Window);
                ApplicationLauncher.Instance.Buttons.Single().Click();
                game.Press(KeyCode.F9);
                game.Press(KeyCode.F10);
                game.WaitForSave();
                game.Click("Start");
                game.Click("Save Now");
                game.WaitForSave();
                Assert.Equal(RecorderState.Idle, session.State);
                Assert.Equal(4, Directory.GetFiles(game.Recordings, "*.kerbtac").Length);
                Assert.NotEqual(first, session.LastFilePath);
            }
        }

        /// <summary>
        /// While recording, the settings that a recording reads once are locked; while the save
        /// runs, Start, Stop, Save Now, the self-test and the toggle hotkey are locked too. The
        /// save is held by its spill file turned into a pipe that the test fills. With
        /// showRecIndicator off, no red dot is drawn.
        /// </summary>
        [Fact]
        public void ControlsAreLockedWhileRecordingAndFinalizing()
        {
            using (StandInGame game = new StandInGame("sampleRateHz = 5\nringBufferSeconds = 10\nhotkeyToggle = F9\nshowRecIndicator = False\n"))
            {
                game.Click("Start");
                Assert.StartsWith("== KerbTac Recorder ==", game.Window);
                game.Click("20 Hz");
                Assert.Equal(5, game.Addon.Settings.SampleRateHz);
                Assert.Contains("Rate: [[5] Hz] (disabled) [10 Hz] (disabled) [20 Hz] (disabled)", game.Window);
                Assert.Contains("[Open replay player]\n[Self-test archive] (disabled)", game.Window);
                game.Seconds(11.0);
                string spill = Directory.GetFiles(game.Recordings, "*.json", SearchOption.AllDirectories).Single();
                byte[] bytes = File.ReadAllBytes(spill);
                File.Delete(spill);
                Process.Start("mkfifo", spill).WaitForExit();

                game.Click("Stop");
                game.Press(KeyCode.F9);
                game.Seconds(0.5);
                Assert.Equal(RecorderState.Finalizing, game.Session.State);
                Assert.Contains("[Start] (disabled) [Stop] (disabled) [Save Now] (disabled)", game.Window);
                Assert.Contains("[Self-test archive] (disabled)", game.Window);
                Assert.Contains("Buffer: [30 s] (disabled) [60 s] (disabled) [120 s] (disabled)\nMode: [[Auto]] (disabled)", game.Window);

                Thread feed = new Thread(delegate()
                {
                    using (FileStream pipe = new FileStream(spill, FileMode.Open, FileAccess.Write))
                        pipe.Write(bytes, 0, bytes.Length);
                }) { IsBackground = true };
                feed.Start();
                Assert.True(feed.Join(10000));
                game.WaitForSave();
                Assert.Equal(RecorderState.Idle, game.Session.State);
                Assert.Contains("[Start] [Stop] (disabled) [Save Now] (disabled)", game.Window);
            }
        }

        /// <summary>
        /// Each setting control saves settings.cfg; the next flight reads it back and its next
        /// recording samples at the chosen rate into buffers of the chosen length.
        /// </summary>
        [Fact]
        public void SettingsAreSavedAndUsedByTheNextFlight()
        {
            using (StandInGame game = new StandInGame())
            {
                GUI.SetSlider(2.4f);
                foreach (string control in new[] { "5 Hz", "30 s", "Space", "Auto start on takeoff roll", "Auto stop after landing",
                    "Record countermeasures (chaff/flare)", "Record gunfire bursts", "Debug logging" })
                    game.Click(control);

                KerbTacSettings saved = KerbTacSettings.Load(StandInGame.ModDirectory);
                Assert.Equal(new object[] { 5, 30, "space", 500, false, true, false, false, true }, new object[]
                {
                    saved.SampleRateHz, saved.RingBufferSeconds, saved.RecordingMode, saved.UnloadedRangeKm, saved.AutoStart,
                    saved.AutoStopOnLanding, saved.RecordCombatDetail, saved.RecordGunfire, saved.DebugLogging,
                });

                game.EnterFlight();
                Assert.Equal(RecorderState.Idle, game.Session.State);
                Assert.Contains("Rate: [[5] Hz] [10 Hz] [20 Hz]\nBuffer: [[30] s] [60 s] [120 s]\nMode: [Auto] [Combat] [[Space]]\n"
                    + "Recording Range: 500 km\n<slider 2>\n[ ] Auto start on takeoff roll\n[x] Auto stop after landing\n"
                    + "[ ] Record countermeasures (chaff/flare)\n[ ] Record gunfire bursts\n[x] Debug logging", game.Window);
                game.Click("Start");
                game.Seconds(31.0);
                game.Click("Stop");
                game.WaitForSave();

                string archive = game.Session.LastFilePath;
                double[][] chunks = StandInGame.ChunkTimes(archive, game.Craft).ToArray();
                Assert.Equal(new[] { 150, 6 }, chunks.Select(c => c.Length));
                Assert.Equal(0.2, chunks[0][1] - chunks[0][0], 6);
                Assert.Equal("space", StandInGame.Json(archive, "manifest.json").GetProperty("session").GetProperty("recordingMode").GetString());
            }
        }

        /// <summary>The self-test writes a readable archive and says so; where it cannot write, it shows why.</summary>
        [Fact]
        public void SelfTestShowsItsArchiveOrItsFailure()
        {
            using (StandInGame game = new StandInGame())
            {
                game.Click("Self-test archive");
                string archive = Directory.GetFiles(game.Recordings, "*.kerbtac").Single();
                Assert.Contains("[Self-test archive] Self-test OK: " + Path.GetFileName(archive), game.Window);
                Assert.Equal(new[] { "flight_start", "flight_end" }, StandInGame.Events(archive));
                Assert.Equal(10, StandInGame.Json(archive, "vessels/selftest.json").GetProperty("segments")[0]
                    .GetProperty("samples").GetProperty("t").GetArrayLength());
                Assert.Empty(Directory.GetDirectories(game.Recordings));

                Directory.Delete(game.Recordings, true);
                File.WriteAllText(game.Recordings, "not a folder");
                game.Click("Self-test archive");
                Assert.Contains("[Self-test archive] Self-test failed: ", game.Window);
            }
        }

        /// <summary>Without the bundled player file, the button shows where it was expected instead of opening anything.</summary>
        [Fact]
        public void MissingReplayPlayerShowsItsMessage()
        {
            using (StandInGame game = new StandInGame())
            {
                Assert.False(File.Exists(Path.Combine(StandInGame.ModDirectory, "Player", "index.html")));
                game.Click("Open replay player");
                Assert.Contains("[Open replay player]\nBundled replay player not found. Reinstall the KerbTac mod ZIP.", game.Window);
            }
        }

        /// <summary>The three newest archives are listed with whole kilobytes; other files are not.</summary>
        [Fact]
        public void RecentRecordingsListTheThreeNewest()
        {
            using (StandInGame game = new StandInGame())
            {
                Assert.Contains("Recent recordings\n  (none yet)", game.Window);
                Directory.CreateDirectory(game.Recordings);
                string[] names = { "a.kerbtac", "b.kerbtac", "c.kerbtac", "d.txt", "e.kerbtac" };
                int[] sizes = { 9000, 1536, 1023, 5000, 4096 };
                for (int i = 0; i < names.Length; i++)
                {
                    string path = Path.Combine(game.Recordings, names[i]);
                    File.WriteAllBytes(path, new byte[sizes[i]]);
                    File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(i - 10));
                }
                game.Seconds(2.1);
                Assert.Contains("Recent recordings\n  e.kerbtac  (4 KB)\n  c.kerbtac  (0 KB)\n  b.kerbtac  (1 KB)\n", game.Window + "\n");
            }
        }

        /// <summary>
        /// A game pause stops sampling and the clock; the notes carry the pause's wall-clock length,
        /// left out for a pause under half a second, and keep their order among merged engine bursts.
        /// </summary>
        [Fact]
        public void PauseStopsSamplingAndWritesNotes()
        {
            using (StandInGame game = new StandInGame())
            {
                // One second of the engine switched at each sample, merged into one marker.
                Action bursts = delegate
                {
                    for (int frame = 0; frame < 50; frame++)
                    {
                        game.Engine.EngineIgnited = frame % 10 < 5;
                        EngineLoop.Frame();
                    }
                };
                game.Click("Start");
                bursts();
                long samples = game.Session.SampleCount;
                FlightDriver.SetPause(true);
                game.Seconds(2.0);
                Thread.Sleep(600);
                Assert.Equal(samples, game.Session.SampleCount);
                FlightDriver.SetPause(false);
                bursts();
                FlightDriver.SetPause(true);
                FlightDriver.SetPause(false);
                game.Click("Stop");
                game.WaitForSave();

                string archive = game.Session.LastFilePath;
                Assert.Equal(new[] { "flight_start:manual", "engine_mode_change", "note:game_paused", "note:game_resumed", "engine_mode_change", "note:game_paused", "note:game_resumed", "flight_end:manual" },
                    StandInGame.Events(archive));
                JsonElement events = StandInGame.Json(archive, "events.json");
                Assert.InRange(events[3].GetProperty("data").GetProperty("seconds").GetDouble(), 0.6, 5.0);
                Assert.False(events[6].GetProperty("data").TryGetProperty("seconds", out _));
                Assert.Equal(events[2].GetProperty("ut").GetDouble(), events[3].GetProperty("ut").GetDouble());
            }
        }

        /// <summary>
        /// Missing or unreadable settings give the defaults; read values are clamped, snapped or
        /// parsed leniently, and a bad value keeps its default.
        /// </summary>
        [Fact]
        public void SettingsLoadClampsAndFallsBackToDefaults()
        {
            string dir = StandInGame.ModDirectory, path = StandInGame.SettingsPath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.Delete(path);
                KerbTacSettings missing = KerbTacSettings.Load(dir);
                Assert.Equal(new object[] { 10, 120, 0, true, false, "auto", KeyCode.None }, new object[]
                {
                    missing.SampleRateHz, missing.RingBufferSeconds, missing.UnloadedRangeKm, missing.AutoStart,
                    missing.AutoStopOnLanding, missing.RecordingMode, missing.HotkeyToggle,
                });
                Assert.False(File.Exists(path));

                File.WriteAllText(path, "sampleRateHz = 200\nringBufferSeconds = 1\nunloadedRangeKm = 300\nautoStart = TRUE\n"
                    + "autoStopOnLanding = 1\nrecordGunfire = yes\nrecordingMode = COMBAT\nhotkeyToggle = f9\nhotkeySave = NoSuchKey\n");
                KerbTacSettings read = KerbTacSettings.Load(dir);
                Assert.Equal(new object[] { 60, 10, 500, false, true, false, "combat", KeyCode.F9, KeyCode.None, 600 }, new object[]
                {
                    read.SampleRateHz, read.RingBufferSeconds, read.UnloadedRangeKm, read.AutoStart, read.AutoStopOnLanding,
                    read.RecordGunfire, read.RecordingMode, read.HotkeyToggle, read.HotkeySave, read.RingCapacity,
                });

                File.WriteAllText(path, "KERBTAC_SETTINGS\n{\n\tsampleRateHz = fast\n\tringBufferSeconds = 30\n}\n");
                KerbTacSettings node = KerbTacSettings.Load(dir);
                Assert.Equal(10, node.SampleRateHz);
                Assert.Equal(30, node.RingBufferSeconds);

                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Assert.Equal(120, KerbTacSettings.Load(dir).RingBufferSeconds);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
