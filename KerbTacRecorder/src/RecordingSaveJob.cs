using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using KerbTac.Core;

namespace KerbTac.Recorder
{
    /// <summary>
    /// A background archive save, tracked from the Unity thread until it is done.
    /// </summary>
    internal abstract class RecordingSaveJob
    {
        /// <summary>
        /// State shared between the Unity thread and the background save worker.
        /// </summary>
        public string TempDirectory;
        public string OutputPath;
        public Thread Worker;
        /// <summary>
        /// Volatile, so once the Unity thread reads true, it also sees what the worker wrote to the
        /// other fields before setting it.
        /// </summary>
        public volatile bool Done;
        public string Error;
        public string CleanupError;

        public string FailureMessage
        {
            get
            {
                // The output path is left out of the message while it is null.
                string output = OutputPath != null ? " " + OutputPath : "";
                return "Failed to write archive" + output + ": " + Error + "\nRecoverable chunks (if written): " + TempDirectory;
            }
        }
    }
}

namespace KerbTac.Recorder
{
    /// <summary>
    /// Writes one finished recording as a .kerbtac archive. Everything it reads is handed over
    /// when the recording stops and is not touched by the Unity thread afterwards, so the worker
    /// needs no locks.
    /// </summary>
    internal sealed class ArchiveSaveJob : RecordingSaveJob
    {
        public string OutputDirectory;
        public SessionInfo Session;
        public string VesselName;
        public List<VesselInfo> Vessels;
        /// <summary>Spilled segment chunks of each vessel, by vessel id, in write order.</summary>
        public Dictionary<string, List<SegmentSpill>> Spills;
        public Dictionary<string, VesselSummaryStats> Stats;
        public IDictionary<string, BodyDef> Bodies;
        public List<KerbTacEvent> Events;
        public List<ActorInfo> Actors = new List<ActorInfo>();
        public List<EffectInfo> Effects = new List<EffectInfo>();
        public List<RadarLockInfo> Locks = new List<RadarLockInfo>();

        public ArchiveSaveJob()
        {
            // A background thread, so a save still running cannot keep the game process alive;
            // RecordingSaveQueue.WaitForExit gives it its time at quit.
            Worker = new Thread(Run) { IsBackground = true, Name = "KerbTac archive writer" };
        }

        /// <summary>
        /// The worker's body; the self-test calls it directly. The temporary folder is removed
        /// only after a successful write, so a failed save leaves its chunks for recovery.
        /// </summary>
        public void Run()
        {
            try
            {
                Write();
                try
                {
                    if (TempDirectory != null && Directory.Exists(TempDirectory))
                        Directory.Delete(TempDirectory, true);
                }
                catch (Exception e) { CleanupError = e.Message; }
            }
            catch (Exception e)
            {
                Error = e.Message;
            }
            finally
            {
                Done = true;
            }
        }

        private void Write()
        {
            Directory.CreateDirectory(OutputDirectory);
            OutputPath = FileNameUtil.EnsureUnique(OutputDirectory,
                FileNameUtil.BuildRecordingFileName(Session.SaveName, VesselName, Session.StartWallUtc));
            SummaryInfo summary = SummaryBuilder.Build(Session, Vessels, Events, Actors, Bodies, Stats);
            using (FileStream file = new FileStream(OutputPath, FileMode.CreateNew))
            using (ZipWriter zip = new ZipWriter(file))
            {
                try
                {
                    WriteEntries(zip, summary);
                }
                catch
                {
                    // A half-written archive would be listed as a recording; the chunks stay in
                    // the temporary folder for recovery instead.
                    file.Dispose();
                    File.Delete(OutputPath);
                    throw;
                }
            }
        }

        private void WriteEntries(ZipWriter zip, SummaryInfo summary)
        {
            zip.AddText("manifest.json", SessionSerializer.WriteManifest(Session, Vessels,
                Actors.Count > 0, Effects.Count > 0, Locks.Count > 0, true));
            zip.AddText("bodies.json", SessionSerializer.WriteBodies(Bodies));
            zip.AddText("events.json", SessionSerializer.WriteEvents(Events));
            for (int i = 0; i < Vessels.Count; i++)
            {
                VesselInfo vessel = Vessels[i];
                List<SegmentSpill> spills;
                if (!Spills.TryGetValue(vessel.Id, out spills)) spills = new List<SegmentSpill>();
                // Chunks are read back one at a time while the entry streams, so a long
                // recording never sits in memory whole.
                zip.AddStreamedEntry(SessionSerializer.TrackPath(vessel.Id), delegate(Stream stream)
                {
                    using (StreamWriter text = new StreamWriter(stream, new UTF8Encoding(false), 65536, true))
                        SessionSerializer.WriteVessel(text, vessel, ReadAll(spills));
                });
            }
            if (Actors.Count > 0) zip.AddText("actors.json", SessionSerializer.WriteActors(Actors));
            if (Effects.Count > 0) zip.AddText("effects.json", SessionSerializer.WriteEffects(Effects));
            if (Locks.Count > 0) zip.AddText("locks.json", SessionSerializer.WriteLocks(Locks));
            zip.AddText("summary.json", SessionSerializer.WriteSummary(summary));
            zip.AddText("README.txt", SessionSerializer.WriteReadme(Session, Vessels, Events, summary));
            zip.Finish();
        }

        private static IEnumerable<string> ReadAll(List<SegmentSpill> spills)
        {
            for (int i = 0; i < spills.Count; i++) yield return spills[i].ReadVerified();
        }
    }
}
