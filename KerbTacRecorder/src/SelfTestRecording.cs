/*
 * Builds a ten-sample flight of one vessel over Kerbin in memory and spills its single track
 * segment as JSON into a fresh temporary folder. It then hands the vessel, its stats, the body and
 * two events to an ArchiveSaveJob that writes into the given directory. The job runs to completion
 * inside Write. An error recorded by the job is raised as an IOException carrying its failure
 * message; otherwise the path the job reports is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KerbTac.Core;

namespace KerbTac.Recorder
{
    /// <summary>
    /// A small made-up recording written through the same archive writer as a real one, so a
    /// player can check from the window, without flying, that archives can be written here.
    /// </summary>
    internal static class SelfTestRecording
    {
        /// <summary>
        /// saveName names the save in the file name and manifest; null leaves it out, as for a
        /// recording made outside any save.
        /// </summary>
        public static string Write(string directory, DateTime utc, string kspVersion, string saveName)
        {
            // The Guid in "N" form is 32 hex digits with no dashes. It makes the temporary folder
            // unique for each call, so two self-tests in one directory never share spill files.
            // The folder is created before the spill below is written into it.
            string temp = Path.Combine(directory, "partial-selftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);

            // One id ties the vessel entry, its spill list, its stats and both events together.
            // The job's dictionaries are keyed by it, so every use must carry the same string.
            const string Id = "selftest";
            // The same radius feeds the stats and the Kerbin BodyDef, so the summary figures and
            // the body the archive describes agree.
            const double Radius = 600000.0;
            TrackSegment segment = new TrackSegment { Kind = SegmentKinds.Flight, Body = "Kerbin", Source = "active", StartUt = 0.0, EndUt = 9.0 };
            VesselSummaryStats stats = new VesselSummaryStats();
            // The loop counter is passed as the first argument and runs 0 to 9, which lines up
            // with the segment's StartUt 0 and EndUt 9 and the session's 0 to 9.
            for (int i = 0; i < 10; i++)
            {
                VesselSample sample = VesselSample.PositionOnly(i, 0.0, i * 0.001, 100.0 + i * 10.0, Quatd.Identity, "FLYING");
                segment.Samples.Add(sample);
                // Each sample goes into the segment, which is serialised into the spill, and into
                // the stats, so the summary is computed over exactly the ten points that are
                // written.
                stats.Observe(sample, "Kerbin", Radius);
            }

            ArchiveSaveJob job = new ArchiveSaveJob
            {
                OutputDirectory = directory,
                TempDirectory = temp,
                VesselName = "self-test",
                Session = new SessionInfo
                {
                    GeneratorName = PluginInfo.Name,
                    GeneratorVersion = PluginInfo.Version,
                    KspVersion = kspVersion,
                    SaveName = saveName,
                    Id = Id,
                    Name = "Self-test",
                    StartUt = 0.0,
                    EndUt = 9.0,
                    Duration = 9.0,
                    StartWallUtc = utc,
                    EndWallUtc = utc,
                },
                Vessels = new List<VesselInfo>
                {
                    new VesselInfo { Id = Id, Name = "Self-test", Type = "Probe", Body = "Kerbin", Color = ColorPalette.ForId(Id), PartCount = 1 },
                },
                Spills = new Dictionary<string, List<SegmentSpill>>
                {
                    { Id, new List<SegmentSpill> { SegmentSpill.Write(Path.Combine(temp, Id + "-0.json"), SessionSerializer.WriteSegment(segment)) } },
                },
                Stats = new Dictionary<string, VesselSummaryStats> { { Id, stats } },
                Bodies = new Dictionary<string, BodyDef>
                {
                    { "Kerbin", new BodyDef { Name = "Kerbin", Radius = Radius, Rotation = new BodyRotationDef { Q0 = new[] { 0.0, 0.0, 0.0, 1.0 }, Axis = new[] { 0.0, 1.0, 0.0 } } } },
                },
                Events = new List<KerbTacEvent>
                {
                    new KerbTacEvent { Ut = 0.0, Type = EventTypes.FlightStart, VesselId = Id },
                    new KerbTacEvent { Ut = 9.0, Type = EventTypes.FlightEnd, VesselId = Id },
                },
            };
            // The save runs within this call. Error is checked only after Run returns.
            job.Run();
            if (job.Error != null)
                throw new IOException(job.FailureMessage);
            return job.OutputPath;
        }
    }
}
