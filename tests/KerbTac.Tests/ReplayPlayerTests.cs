/*
 * Writes a small one-vessel archive with the core serializers into a temporary file and runs the
 * Node player test on it from the repository root. If the player rejects the archive, the test
 * fails with Node's output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using KerbTac.Core;
using Xunit;

namespace KerbTac.Tests
{
    public class ReplayPlayerTests
    {
        /// <summary>
        /// The bundled player must read what the project's own writer produces, so the archive is
        /// written through SessionSerializer and ZipWriter and opened in headless Chromium by
        /// tests/player/player.test.mjs, which checks the title, vessel, events and slider.
        /// </summary>
        [Fact]
        public async System.Threading.Tasks.Task PlayerShowsArchiveWrittenByTheCore()
        {
            // Game time runs from UT 1000 to 1040, 40 s, matching the 40 s wall-clock span set
            // beside it.
            var session = new SessionInfo
            {
                Id = "s1", Name = "session", GeneratorName = "KerbTac", GeneratorVersion = "test",
                Mission = new MissionInfo { Title = "Player test flight" },
                StartUt = 1000, EndUt = 1040, Duration = 40,
                StartWallUtc = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                EndWallUtc = new DateTime(2024, 1, 1, 0, 0, 40, DateTimeKind.Utc)
            };
            var segment = new TrackSegment { Kind = "flight", Body = "Kerbin", StartUt = 1000, EndUt = 1040 };
            // Five samples 10 s apart cover 1000 to 1040 and climb from 70 m to 470 m.
            for (int i = 0; i <= 4; i++)
                segment.Samples.Add(new VesselSample
                {
                    T = 1000 + i * 10, Latitude = -0.1 + i * 0.01, Longitude = -74.6 + i * 0.02,
                    Altitude = 70 + i * 100, Attitude = Quatd.Identity
                });
            var vessel = new VesselInfo { Id = "v1", Name = "Test Craft", Type = "Plane", Body = "Kerbin", Color = ColorPalette.Get(0) };
            vessel.Segments.Add(segment);
            var vessels = new List<VesselInfo> { vessel };
            // Both events fall inside the track, at 5 s and 35 s after its start.
            var events = new List<KerbTacEvent>
            {
                new KerbTacEvent { Ut = 1005, Type = "takeoff", VesselId = "v1" },
                new KerbTacEvent { Ut = 1035, Type = "landed", VesselId = "v1" }
            };
            var bodies = new Dictionary<string, BodyDef>
            {
                { "Kerbin", new BodyDef { Name = "Kerbin", Radius = 600000, Rotation = new BodyRotationDef() } }
            };

            // A GUID in the name keeps concurrent runs apart, and finally deletes the file
            // whatever the outcome.
            string archive = Path.Combine(Path.GetTempPath(), "kerbtac-player-" + Guid.NewGuid().ToString("N") + ".kerbtac");
            try
            {
                // The using blocks close the file before node opens it.
                using (var file = File.Create(archive))
                using (var zip = new ZipWriter(file))
                {
                    zip.AddText("manifest.json", SessionSerializer.WriteManifest(session, vessels));
                    zip.AddText("bodies.json", SessionSerializer.WriteBodies(bodies));
                    zip.AddText("events.json", SessionSerializer.WriteEvents(events));
                    zip.AddText(SessionSerializer.TrackPath("v1"), SessionSerializer.WriteVessel(vessel));
                    zip.Finish();
                }

                // Walks up from the test binaries to the folder holding KerbTac.sln, which the
                // script path is relative to.
                string root = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "KerbTac.sln"))) root = Path.GetDirectoryName(root);
                var start = new ProcessStartInfo("node")
                {
                    WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true
                };
                start.ArgumentList.Add(Path.Combine("tests", "player", "player.test.mjs"));
                start.ArgumentList.Add(archive);
                using (var node = Process.Start(start))
                {
                    // Stderr is read asynchronously while stdout is read to the end, so neither
                    // redirected pipe can fill and stall the child.
                    var stderr = node.StandardError.ReadToEndAsync();
                    string output = node.StandardOutput.ReadToEnd();
                    node.WaitForExit();
                    // A nonzero exit fails with both streams as the message.
                    Assert.True(node.ExitCode == 0, output + await stderr);
                }
            }
            finally
            {
                File.Delete(archive);
            }
        }
    }
}
