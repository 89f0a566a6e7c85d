/*
 * Drives KerbTacAddon through StandInGame frame by frame and checks what the recorder leaves
 * behind: its RecorderState, log lines, window text and the .kerbtac archive. The archive is read
 * back as manifest, events, bodies and summary JSON plus chunked vessel tracks. Each test builds
 * its own StandInGame in a using block, and per-test settings such as sample rate or auto stop go
 * in through the constructor string. Archive checks follow Stop or a scene exit plus WaitForSave,
 * because the save finishes after the frame that ends the recording. Quit is the exception, since
 * it waits for the save itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using KerbTac.Recorder;
using Xunit;

namespace KerbTac.Tests
{
    /// <summary>The recorder's jobs as the stand-in game runs KerbTacAddon, then RecordingSession's rules.</summary>
    public class RecorderTests
    {
        /// <summary>
        /// A hop off the pad: the recorder starts on the roll, follows gear, stage and engines, takes
        /// off, touches down and lands, and the Stop button saves it.
        /// </summary>
        [Fact]
        public void HopIsRecordedAndSavedAsArchive()
        {
            using (StandInGame game = new StandInGame())
            {
                // 1250 frames of 0.02 s make 25 s of game time; the craft sits until t = 1 s and
                // then flies for 20 s.
                for (int frame = 0; frame < 25 * 50; frame++)
                {
                    double t = frame * 0.02, flight = t - 1.0;
                    bool airborne = flight >= 0.0 && flight < 20.0;
                    // Altitude 40f − 2f² and vertical speed 40 − 4f, its derivative, trace a
                    // ballistic hop: it leaves the ground at f = 0, peaks at 200 m when f = 10 and
                    // comes down at 40 m/s when f = 20, which is t = 21 s.
                    game.Move(airborne ? 40.0 * flight - 2.0 * flight * flight : 0.0, airborne ? 40.0 - 4.0 * flight : 0.0);
                    // Engines burn from 1 s to 6 s and again from 9 s, giving one shutdown and one
                    // later ignition; the ignition at 1 s comes with the auto start and has no
                    // event in the expected list.
                    game.Engine.EngineIgnited = (t >= 1.0 && t < 6.0) || t >= 9.0;
                    // Gear is true (down) until 4 s and after 15 s, which gives gear_up at 4 s and
                    // gear_down at 15 s.
                    game.Craft.ActionGroups[KSPActionGroup.Gear] = t < 4.0 || t > 15.0;
                    // Frame 250 is t = 5 s, so the stage event falls between gear_up and
                    // engine_shutdown.
                    if (frame == 250)
                        GameEvents.onStageActivate.Fire(0);
                    UnityEngine.EngineLoop.Frame();
                }
                // A manual Stop is what yields flight_end:manual.
                game.Click("Stop");
                game.WaitForSave();

                string archive = game.Session.LastFilePath;
                Assert.Equal(RecorderState.Idle, game.Session.State);
                // Full paths are compared so that a relative form cannot differ; the archive sits
                // directly in the recordings folder.
                Assert.Equal(Path.GetFullPath(game.Recordings), Path.GetDirectoryName(Path.GetFullPath(archive)));
                JsonElement vessel = StandInGame.Json(archive, "manifest.json").GetProperty("vessels")[0];
                Assert.Equal(game.Craft.id.ToString(), vessel.GetProperty("id").GetString());
                Assert.Equal("Hopper", vessel.GetProperty("name").GetString());
                // Flattening every chunk of the craft's track must give exactly the session's
                // sample count, so no sample is lost or repeated across chunks.
                double[] times = StandInGame.ChunkTimes(archive, game.Craft).SelectMany(c => c).ToArray();
                Assert.Equal(game.Session.SampleCount, times.Length);
                // Recording runs from the roll at about 1 s to Stop at 25 s, and 24 s at 10
                // samples a second gives 240, with one sample of slack for where the first and
                // last ticks fall.
                Assert.InRange(times.Length, 239, 241);
                Assert.Equal(new[]
                {
                    "flight_start:auto", "takeoff", "gear_up", "stage", "engine_shutdown", "engine_ignition",
                    "gear_down", "touchdown", "landing", "flight_end:manual",
                }, StandInGame.Events(archive));
                Assert.True(StandInGame.Json(archive, "bodies.json").TryGetProperty("Kerbin", out _));
                Assert.Equal(JsonValueKind.Object, StandInGame.Json(archive, "summary.json").ValueKind);
                // No subfolder is left after a successful save, unlike the failed save below,
                // where the spill's folder is kept.
                Assert.Empty(Directory.GetDirectories(game.Recordings));
            }
        }

        /// <summary>
        /// Armed on the pad within 120 s of launch, it waits while the craft only settles and starts
        /// on the takeoff roll; a craft launched longer ago is not armed.
        /// </summary>
        [Fact]
        public void AutoStartArmsOnThePadAndStartsOnTheRoll()
        {
            using (StandInGame game = new StandInGame())
            {
                // A fresh flight on the pad, launched moments ago, leaves the recorder Armed
                // rather than Idle.
                Assert.Equal(RecorderState.Armed, game.Session.State);
                // 0.5 m/s held for 3 s counts as settling, not a takeoff roll, so the state stays
                // Armed.
                game.Craft.srfSpeed = 0.5;
                game.Seconds(3.0);
                Assert.Equal(RecorderState.Armed, game.Session.State);
                // A switch to another craft on the pad keeps the recorder armed for that one.
                Vessel lander = game.AddCraft("Lander", VesselType.Lander);
                FlightGlobals.SetActiveVessel(lander);
                // 2 m/s on the newly active lander starts recording within a tenth of a second,
                // and the log names the lander, not the first craft.
                lander.srfSpeed = 2.0;
                game.Seconds(0.1);
                Assert.Equal(RecorderState.Recording, game.Session.State);
                Assert.True(game.Logged("Recording started (auto) on Lander"));

                // Backdating launch to 130 s ago puts it past the 120 s window, so re-entering
                // flight leaves the recorder Idle instead of arming it again.
                lander.launchTime = Planetarium.GetUniversalTime() - 130.0;
                game.EnterFlight();
                game.Seconds(1.5);
                Assert.Equal(RecorderState.Idle, game.Session.State);
            }
        }

        /// <summary>Time warp, SOI change, impact and the loss of the active craft all reach the archive.</summary>
        [Fact]
        public void FlightEventsReachTheArchive()
        {
            using (StandInGame game = new StandInGame())
            {
                // The Mun is checked later in bodies.json, which shows that a body the flight
                // reaches is written alongside Kerbin.
                CelestialBody mun = new CelestialBody { bodyName = "Mun", name = "Mun", Radius = 200000.0, gravParameter = 6.5138e10, rotationPeriod = 138984.4 };
                FlightGlobals.Bodies.Add(mun);
                // This debris exists only so that its crash can be fired and shown to add no
                // event.
                Vessel debris = game.AddCraft("Junk", VesselType.Debris);
                game.Click("Start");
                game.Seconds(1.0);
                // One frame at 100x warp spans 0.02 × 100 = 2 s of game time, which is the gap
                // length checked at the end.
                TimeWarp.CurrentRate = 100f;
                UnityEngine.EngineLoop.Frame();
                TimeWarp.CurrentRate = 1f;
                game.Seconds(1.0);

                game.Craft.mainBody = mun;
                // mainBody is moved before the event fires, and the event data records the change
                // from Kerbin to Mun.
                GameEvents.onVesselSOIChanged.Fire(new GameEvents.HostedFromToAction<Vessel, CelestialBody>(game.Craft, game.Kerbin, mun));
                game.Seconds(1.0);
                // A crash that starts on a debris part adds nothing; only the recorded craft's
                // crash against the surface becomes impact.
                GameEvents.onCrash.Fire(new EventReport { origin = debris.parts[0] });
                GameEvents.onCrash.Fire(new EventReport { origin = game.Craft.parts[3], other = "surface" });
                // Losing the active craft yields crash:vessel_destroyed, yet the state stays
                // Recording, so Stop can still save.
                FlightGlobals.RemoveVessel(game.Craft);
                game.Seconds(1.0);
                Assert.Equal(RecorderState.Recording, game.Session.State);
                game.Click("Stop");
                game.WaitForSave();

                string archive = game.Session.LastFilePath;
                Assert.Equal(new[] { "flight_start:manual", "soi_change", "impact", "crash:vessel_destroyed", "flight_end:manual" },
                    StandInGame.Events(archive));
                // Index 1 is the soi_change event, right after flight_start.
                JsonElement soi = StandInGame.Json(archive, "events.json")[1].GetProperty("data");
                Assert.Equal("Kerbin", soi.GetProperty("from").GetString());
                Assert.Equal("Mun", soi.GetProperty("to").GetString());
                JsonElement bodies = StandInGame.Json(archive, "bodies.json");
                Assert.Equal(200000.0, bodies.GetProperty("Mun").GetProperty("radius").GetDouble());
                Assert.True(bodies.TryGetProperty("Kerbin", out _));
                JsonElement gap = StandInGame.Json(archive, "manifest.json").GetProperty("session").GetProperty("gaps")[0];
                Assert.Equal("time_warp", gap.GetProperty("reason").GetString());
                Assert.Equal(2.0, gap.GetProperty("endUt").GetDouble() - gap.GetProperty("startUt").GetDouble(), 6);
            }
        }

        /// <summary>With AutoStopOnLanding, the recording ends by itself after 30 s at rest, not before.</summary>
        [Fact]
        public void AutoStopEndsTheRecordingThirtySecondsAfterLanding()
        {
            // The config text turns on stopping by itself after landing.
            using (StandInGame game = new StandInGame("autoStopOnLanding = True\n"))
            {
                game.Move(100.0, -10.0);
                game.Click("Start");
                // 500 frames over 10 s lower the altitude by 0.2 m a frame, from 100 m to 0.2 m,
                // in step with the −10 m/s vertical speed.
                for (int frame = 0; frame < 500; frame++)
                {
                    game.Move(100.0 - frame * 0.2, -10.0);
                    UnityEngine.EngineLoop.Frame();
                }
                game.Move(0.0, 0.0);
                // 29.5 s at rest is still short of the 30 s limit; one more second passes it.
                game.Seconds(29.5);
                Assert.Equal(RecorderState.Recording, game.Session.State);
                game.Seconds(1.0);
                // Only the end of recording is asserted here, not which state follows it.
                Assert.NotEqual(RecorderState.Recording, game.Session.State);
                game.WaitForSave();

                List<string> events = StandInGame.Events(game.Session.LastFilePath);
                // Only the tail is compared: touchdown, landing, then the auto-stop end.
                Assert.Equal(new[] { "touchdown", "landing", "flight_end:auto_stop" }, events.Skip(events.Count - 3));
            }
        }

        /// <summary>
        /// A spill changed on disk fails the save: Error with the reason and the kept chunks, shown
        /// in the window until Clear error returns to Idle.
        /// </summary>
        [Fact]
        public void FailedSaveReachesErrorUntilCleared()
        {
            // At 10 Hz a 10 s ring buffer holds 100 samples, and 12 s of recording overflows it
            // once, so exactly one spill file is on disk.
            using (StandInGame game = new StandInGame("sampleRateHz = 10\nringBufferSeconds = 10\n"))
            {
                game.Click("Start");
                game.Seconds(12.0);
                string spill = Directory.GetFiles(game.Recordings, "*.json", SearchOption.AllDirectories).Single();
                // One appended space changes the spill after capture, and the save detects this.
                File.AppendAllText(spill, " ");
                game.Click("Stop");
                game.WaitForSave();

                Assert.Equal(RecorderState.Error, game.Session.State);
                Assert.Contains("Recording spill changed after capture", game.Session.LastError);
                // The error names the spill's folder so that its chunks can be recovered by hand.
                Assert.Contains("Recoverable chunks (if written): " + Path.GetDirectoryName(spill), game.Session.LastError);
                Assert.True(File.Exists(spill));
                // No archive is written, and the spill stays in place.
                Assert.Empty(Directory.GetFiles(game.Recordings, "*.kerbtac"));
                Assert.Contains("Error: Failed to write archive", game.Window);
                game.Click("Clear error");
                Assert.Equal(RecorderState.Idle, game.Session.State);
                Assert.Null(game.Session.LastError);
                Assert.DoesNotContain("Error:", game.Window);
            }
        }

        /// <summary>
        /// Leaving the flight scene saves the running recording; quitting the game waits for the
        /// save and logs its path.
        /// </summary>
        [Fact]
        public void RecordingIsSavedWhenTheSceneOrTheGameEnds()
        {
            using (StandInGame game = new StandInGame())
            {
                game.Click("Start");
                game.Seconds(2.0);
                // Entering flight again leaves the current scene, which ends and saves the
                // recording with scene_exit.
                game.EnterFlight();
                // Up to 2500 frames with 2 ms sleeps give the save roughly 5 s of real time to log
                // its path.
                for (int i = 0; i < 2500 && !game.Logged("Recording saved: "); i++)
                {
                    UnityEngine.EngineLoop.Frame();
                    System.Threading.Thread.Sleep(2);
                }
                string first = Directory.GetFiles(game.Recordings, "*.kerbtac").Single();
                Assert.Equal(new[] { "flight_start:manual", "scene_exit", "flight_end:scene_exit" }, StandInGame.Events(first));

                game.Click("Start");
                game.Seconds(2.0);
                // The archive and its log line are checked straight after Quit with no
                // WaitForSave, so Quit must wait for the save.
                UnityEngine.EngineLoop.Quit();
                string second = Directory.GetFiles(game.Recordings, "*.kerbtac").Single(f => f != first);
                Assert.True(game.Logged("[KerbTac] Recording saved: " + second));
                // Quitting ends the recording the same way as leaving the scene.
                Assert.Equal("flight_end:scene_exit", StandInGame.Events(second).Last());
            }
        }

        /// <summary>
        /// Debris or a flag is never the recorded active craft: a start on one does nothing and a
        /// switch to one is ignored, while a switch to another ship adds its track.
        /// </summary>
        [Fact]
        public void OnlyRecordableCraftBecomeTheActiveTrack()
        {
            // The starting craft is debris, so nothing is armed on the pad.
            using (StandInGame game = new StandInGame(type: VesselType.Debris))
            {
                Assert.Equal(RecorderState.Idle, game.Session.State);
                game.Click("Start");
                Assert.NotEqual(RecorderState.Recording, game.Session.State);
                Assert.True(game.Logged("Not recording Hopper: a Debris is not recorded"));

                Vessel ship = game.AddCraft("Lander", VesselType.Lander);
                Vessel flag = game.AddCraft("Flag", VesselType.Flag);
                FlightGlobals.SetActiveVessel(ship);
                game.Click("Start");
                game.Seconds(1.0);
                // Switching to the flag is ignored, and Lander stays the recorded vessel.
                FlightGlobals.SetActiveVessel(flag);
                game.Seconds(1.0);
                Assert.Equal("Lander", game.Session.VesselName);
                Vessel rover = game.AddCraft("Rover", VesselType.Rover);
                FlightGlobals.SetActiveVessel(rover);
                game.Seconds(1.0);
                Assert.Equal("Rover", game.Session.VesselName);
                game.Click("Stop");
                game.WaitForSave();

                JsonElement vessels = StandInGame.Json(game.Session.LastFilePath, "manifest.json").GetProperty("vessels");
                // The manifest lists only the ships that were recorded, not the debris Hopper or
                // the flag.
                Assert.Equal(new[] { "Lander", "Rover" }, vessels.EnumerateArray().Select(v => v.GetProperty("name").GetString()));
            }
        }

        /// <summary>
        /// Samples come at the configured rate, one interval apart for the whole flight, and a full
        /// ring buffer goes to disk as the next chunk of the same segment.
        /// </summary>
        [Fact]
        public void SamplesAtTheRateAndSpillsFullBuffersAsChunks()
        {
            // At 5 Hz samples are 0.2 s apart, and a 10 s buffer holds 50 of them.
            using (StandInGame game = new StandInGame("sampleRateHz = 5\nringBufferSeconds = 10\n"))
            {
                game.Click("Start");
                // 75 s gives 375 intervals, so 376 samples: seven full chunks of 50 and a last one
                // of 26.
                game.Seconds(75.0);
                // The largest gap between samples never exceeds the 0.2 s interval.
                Assert.Equal(0.2, game.Session.MaxSampleGap, 6);
                game.Click("Stop");
                game.WaitForSave();

                string archive = game.Session.LastFilePath;
                List<double[]> chunks = StandInGame.ChunkTimes(archive, game.Craft);
                Assert.Equal(Enumerable.Repeat(50, 7).Append(26), chunks.Select(c => c.Length));
                double[] times = chunks.SelectMany(c => c).ToArray();
                for (int i = 1; i < times.Length; i++)
                    Assert.Equal(0.2, times[i] - times[i - 1], 6);
                JsonElement segments = StandInGame.Json(archive, "vessels/" + game.Craft.id + ".json").GetProperty("segments");
                // Each of the 8 chunks has its own segment entry with index and chunkIndex i, and
                // all share logicalIndex 0, so they form one segment.
                Assert.Equal(Enumerable.Range(0, 8).Select(i => i + "/0/" + i), segments.EnumerateArray().Select(s =>
                    s.GetProperty("index").GetInt32() + "/" + s.GetProperty("logicalIndex").GetInt32() + "/" + s.GetProperty("chunkIndex").GetInt32()));
            }
        }

        /// <summary>A start that cannot make its folder reaches Error; the next manual start clears it and records.</summary>
        [Fact]
        public void FailedStartReachesErrorAndManualStartRecovers()
        {
            using (StandInGame game = new StandInGame())
            {
                // The parent folder is created so that a plain file can take the recordings
                // folder's path and block its creation.
                Directory.CreateDirectory(Path.GetDirectoryName(game.Recordings));
                File.WriteAllText(game.Recordings, "not a folder");
                game.Click("Start");
                Assert.Equal(RecorderState.Error, game.Session.State);
                Assert.StartsWith("Could not start recording: ", game.Session.LastError);

                File.Delete(game.Recordings);
                // With the file gone, a manual start records and clears the earlier error.
                game.Click("Start");
                Assert.Equal(RecorderState.Recording, game.Session.State);
                Assert.Null(game.Session.LastError);
            }
        }
    }
}
