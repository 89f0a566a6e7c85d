using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using KerbTac.Core;
using KerbTac.Core.Sampling;
using KerbTac.Recorder.Bda;

namespace KerbTac.Recorder
{
    internal struct PartStateChange
    {
        public string PartName;
        public string PartId;
        public int EngineIndex;
        public bool State;
    }
    /// <summary>
    /// Idle is the default value of an unset field of this type.
    /// </summary>
    internal enum RecorderState { Idle, Armed, Recording, Finalizing, Error }

    /// <summary>
    /// Runs one recording at a time for KerbTacAddon: arms on the pad, samples every tracked craft
    /// on the physics tick, gathers the flight's events, and on Stop hands the whole session to a
    /// background save. Every entry point is called on the Unity thread.
    /// </summary>
    internal sealed class RecordingSession
    {
        /// <summary>
        /// Surface speed, in m/s, above which the armed craft counts as rolling for takeoff. It
        /// stays well above the jitter of a craft settling on the pad.
        /// </summary>
        private const double TakeoffRollSpeed = 1.0;

        /// <summary>
        /// At most this many position samples are taken for one craft in a single tick, so a long
        /// warp step cannot flood a track.
        /// </summary>
        private const int MaxBatchSamples = 20;

        /// <summary>
        /// Consecutive position samples further apart than this per second elapsed (plus 1 km) are
        /// a jump, not flight: no craft near a body moves at 10 km/s.
        /// </summary>
        private const double JumpMetersPerSecond = 10000.0;

        private readonly KerbTacSettings _settings;
        private readonly EventRecorder _events = new EventRecorder();
        private readonly PartStateWatcher _partWatcher = new PartStateWatcher();
        private readonly FlightPhaseDetector _phases = new FlightPhaseDetector();
        private readonly GapDetector _gapDetector = new GapDetector();
        private readonly List<FlightPhaseEvent> _phaseEvents = new List<FlightPhaseEvent>();
        private readonly List<PartStateChange> _gearChanges = new List<PartStateChange>();
        private readonly List<PartStateChange> _engineChanges = new List<PartStateChange>();
        private readonly List<VesselTrackState> _tracks = new List<VesselTrackState>();
        private readonly List<OrbitSpan> _orbitSpans = new List<OrbitSpan>();
        private readonly System.Diagnostics.Stopwatch _captureClock = new System.Diagnostics.Stopwatch();

        private Vessel _armed;
        private Vessel _active;
        private SessionInfo _session;
        private Dictionary<string, BodyDef> _bodies;
        private string _tempDirectory;
        private ArchiveSaveJob _save;
        private int _ringCapacity;
        private double _sampleInterval;
        private double _lastTickUt;
        private long _captureCount;
        private double _captureMilliseconds;

        public RecordingSession(KerbTacSettings settings)
        {
            _settings = settings;
            BdaStatus = "not checked";
        }

        public RecorderState State { get; private set; }
        public string LastFilePath { get; private set; }
        public string LastError { get; private set; }
        public string BdaStatus { get; private set; }
        public long SampleCount { get; private set; }
        public double MaxSampleGap { get; private set; }
        public int EventCount { get { return _events.Count; } }
        public string RecordingsDirectory { get { return _settings.RecordingsDirectory; } }
        public string VesselName { get { return _active != null ? _active.vesselName : "-"; } }

        /// <summary>Game time covered by the current or last recording.</summary>
        public double ElapsedSeconds { get { return _session == null ? 0.0 : _lastTickUt - _session.StartUt; } }

        /// <summary>Mean wall-clock cost of one full sample, which shows what recording costs a frame.</summary>
        public double AverageSampleMilliseconds
        {
            get { return _captureCount > 0 ? _captureMilliseconds / _captureCount : 0.0; }
        }

        public void Arm(Vessel vessel)
        {
            if (State != RecorderState.Idle || vessel == null)
                return;
            _armed = vessel;
            State = RecorderState.Armed;
        }

        public void Disarm()
        {
            _armed = null;
            if (State == RecorderState.Armed)
                State = RecorderState.Idle;
        }

        /// <summary>
        /// True once the armed craft, still the active one, starts its takeoff roll or leaves the
        /// ground.
        /// </summary>
        public bool ShouldAutoStart(Vessel active)
        {
            return State == RecorderState.Armed && active != null && active == _armed
                && (active.srfSpeed > TakeoffRollSpeed || active.situation == Vessel.Situations.FLYING);
        }

        public void Start(Vessel vessel, string reason, double ut, DateTime wallUtc)
        {
            if (vessel == null || State == RecorderState.Recording || State == RecorderState.Finalizing)
                return;
            if (!VesselTrackFilter.IsActiveAllowed(vessel.vesselType.ToString()))
            {
                Log.Info("Not recording " + vessel.vesselName + ": a " + vessel.vesselType + " is not recorded");
                return;
            }

            try
            {
                string id = Guid.NewGuid().ToString("N");
                // Chunks go next to the recordings, so a failed save leaves them where a player
                // looks for their recordings.
                _tempDirectory = Path.Combine(RecordingsDirectory, "partial-" + id);
                Directory.CreateDirectory(_tempDirectory);
                // Rate and buffer are read once, so a recording keeps the settings it started with.
                _ringCapacity = _settings.RingCapacity;
                _sampleInterval = _settings.SampleInterval;
                _events.Clear();
                _tracks.Clear();
                _orbitSpans.Clear();
                SampleCount = 0;
                MaxSampleGap = 0.0;
                _captureCount = 0;
                _captureMilliseconds = 0.0;
                LastFilePath = null;
                LastError = null;
                _session = new SessionInfo
                {
                    GeneratorName = PluginInfo.Name,
                    GeneratorVersion = PluginInfo.Version,
                    KspVersion = PluginInfo.KspVersion(),
                    UnityVersion = PluginInfo.UnityVersion(),
                    SaveName = HighLogic.SaveFolder,
                    Scene = "FLIGHT",
                    Id = id,
                    Name = vessel.vesselName,
                    StartUt = ut,
                    Ut0 = ut,
                    StartWallUtc = wallUtc,
                    RecordingMode = RecordingModeResolver.Resolve(_settings.RecordingMode, vessel.landedAt),
                };
                _bodies = BodyCatalog.Capture(vessel);
                _lastTickUt = ut;
                _active = vessel;
                _armed = null;
                UnloadedPositionSampler.ObserveBodyRotation(vessel.mainBody, ut, true);
                VesselTrackState track = AddTrack(vessel, "active", TrackSampleMode.Full);
                _events.Add(EventTypes.FlightStart, ut, vessel).WithData("reason", JsonValue.Str(reason));
                WatchActive(vessel, ut);
                State = RecorderState.Recording;
                Sample(track, ut);
                Log.Info("Recording started (" + reason + ") on " + vessel.vesselName);
            }
            catch (Exception e)
            {
                Fail("Could not start recording: " + e.Message, e);
            }
        }

        /// <summary>
        /// Ends the recording and hands it to the background writer; TickFinalize picks up the
        /// result. All chunks are written to disk here, so the writer only reads files.
        /// </summary>
        public void Stop(string reason, double ut)
        {
            if (State != RecorderState.Recording)
                return;

            try
            {
                _lastTickUt = ut;
                _events.Add(EventTypes.FlightEnd, ut, _active).WithData("reason", JsonValue.Str(reason));
                _session.EndUt = ut;
                _session.EndWallUtc = DateTime.UtcNow;
                _session.Duration = ut - _session.StartUt;
                _events.NormalizeCombat();

                ArchiveSaveJob job = new ArchiveSaveJob
                {
                    OutputDirectory = RecordingsDirectory,
                    TempDirectory = _tempDirectory,
                    Session = _session,
                    VesselName = _session.Name,
                    Vessels = new List<VesselInfo>(),
                    Spills = new Dictionary<string, List<SegmentSpill>>(),
                    Stats = new Dictionary<string, VesselSummaryStats>(),
                    Bodies = _bodies,
                    Events = _events.Sorted(),
                };
                for (int i = 0; i < _orbitSpans.Count; i++)
                    CloseOrbitSpan(_orbitSpans[i]);
                for (int i = 0; i < _tracks.Count; i++)
                {
                    VesselTrackState track = _tracks[i];
                    Spill(track);
                    job.Vessels.Add(track.Info);
                    job.Spills[track.Info.Id] = track.Spills;
                    job.Stats[track.Info.Id] = track.Summary;
                }

                _save = job;
                State = RecorderState.Finalizing;
                RecordingSaveQueue.Shared.Start(job);
                Log.Info("Recording stopped (" + reason + "), saving " + _tracks.Count + " vessel(s)");
            }
            catch (Exception e)
            {
                _save = null;
                Fail("Could not save recording: " + e.Message, e);
            }
        }

        /// <summary>Moves a finished save on to Idle with its file, or to Error with its message.</summary>
        public void TickFinalize()
        {
            if (State != RecorderState.Finalizing || _save == null || !_save.Done)
                return;
            if (_save.Error != null)
            {
                State = RecorderState.Error;
                LastError = _save.FailureMessage;
            }
            else
            {
                LastFilePath = _save.OutputPath;
                State = RecorderState.Idle;
            }
            _save = null;
        }

        /// <summary>
        /// The scene or the game is ending: a running recording is stopped and saved. When the
        /// game quits, RecordingSaveAddon then waits for the save.
        /// </summary>
        public void Shutdown(bool quitting)
        {
            if (State == RecorderState.Recording)
            {
                double ut = Planetarium.GetUniversalTime();
                _events.Add(EventTypes.SceneExit, ut, _active);
                Log.Info(quitting ? "Game quitting while recording" : "Flight scene ending while recording");
                Stop(EventTypes.SceneExit, ut);
            }
            Disarm();
        }

        public void ClearError()
        {
            if (State != RecorderState.Error)
                return;
            State = RecorderState.Idle;
            LastError = null;
        }

        public bool IsTracking(Vessel vessel)
        {
            VesselTrackState track = Find(vessel);
            return State == RecorderState.Recording && track != null && !track.Retired;
        }

        public void FixedTick(Vessel active, double deltaTime, double ut)
        {
            if (State != RecorderState.Recording)
                return;

            // A step of game time with no tick in between is a gap the replay must not bridge,
            // such as a warp step.
            if (_gapDetector.ShouldAddGap(_lastTickUt, ut))
                _session.Gaps.Add(new SessionGap
                {
                    StartUt = _lastTickUt,
                    EndUt = ut,
                    Reason = TimeWarp.CurrentRate > 1.01f ? "time_warp" : "unknown",
                });
            _lastTickUt = ut;

            if (active != null && active != _active)
                SetActiveVessel(active, ut);
            if (_active == null)
                return;

            UnloadedPositionSampler.ObserveBodyRotation(_active.mainBody, ut);
            VesselTrackState activeTrack = Find(_active);
            if (activeTrack != null && !activeTrack.Retired)
                Follow(activeTrack, true, 0.0, ut);

            List<Vessel> vessels = FlightGlobals.Vessels;
            for (int i = 0; i < vessels.Count && State == RecorderState.Recording; i++)
            {
                Vessel vessel = vessels[i];
                if (vessel == null || vessel == _active)
                    continue;
                Consider(vessel, ut);
            }
        }

        /// <summary>
        /// The new active craft is tracked from now on; the previous one goes on as any other craft,
        /// sampled more often for a while through LastActiveUt.
        /// </summary>
        public void SetActiveVessel(Vessel vessel, double ut)
        {
            if (State != RecorderState.Recording || vessel == null || vessel == _active)
                return;
            if (!VesselTrackFilter.IsActiveAllowed(vessel.vesselType.ToString()))
                return;

            VesselTrackState previous = Find(_active);
            if (previous != null)
                previous.LastActiveUt = ut;
            _active = vessel;
            VesselTrackState track = Find(vessel);
            if (track == null)
                track = AddTrack(vessel, "active", TrackSampleMode.Full);
            else if (track.Retired)
                Resume(track, TrackSampleMode.Full, "active");
            track.Source = "active";
            UnloadedPositionSampler.ObserveBodyRotation(vessel.mainBody, ut, true);
            WatchActive(vessel, ut);
            Log.Info("Active vessel is now " + vessel.vesselName);
        }

        public void RecordDestroyed(Vessel vessel, string reason)
        {
            VesselTrackState track = Find(vessel);
            if (State != RecorderState.Recording || track == null || track.Retired)
                return;
            _events.RecordDestroyed(vessel, vessel == _active, reason);
            Retire(track);
        }

        public void RecordImpact(EventReport report)
        {
            if (State != RecorderState.Recording || report == null || report.origin == null)
                return;
            Vessel vessel = report.origin.vessel;
            _events.RecordImpact(vessel, vessel != null ? vessel.srfSpeed : 0.0, report.origin.flightID.ToString());
        }

        public void RecordStage(int stage)
        {
            if (State != RecorderState.Recording)
                return;
            _events.Add(EventTypes.Stage, Planetarium.GetUniversalTime(), _active)
                .WithData("stage", JsonValue.Num(stage));
        }

        /// <summary>The new body joins bodies.json, and the track goes on in a new segment on it.</summary>
        public void RecordSoiChange(Vessel vessel, string from, string to)
        {
            VesselTrackState track = Find(vessel);
            if (State != RecorderState.Recording || track == null)
                return;
            double ut = Planetarium.GetUniversalTime();
            _events.Add(EventTypes.SoiChange, ut, vessel)
                .WithData("from", JsonValue.Str(from))
                .WithData("to", JsonValue.Str(to));
            foreach (KeyValuePair<string, BodyDef> body in BodyCatalog.Capture(vessel))
                if (!_bodies.ContainsKey(body.Key))
                    _bodies.Add(body.Key, body.Value);
            track.Info.Body = to;
            CloseOrbitSpanOf(track);
            StartSegment(track);
        }

        /// <summary>A negative duration means none, and is left out of the note.</summary>
        public void RecordNote(string text, double durationSeconds)
        {
            if (State != RecorderState.Recording)
                return;
            KerbTacEvent note = _events.AddNote(text, Planetarium.GetUniversalTime());
            if (durationSeconds >= 0.0)
                note.WithData("seconds", JsonValue.Num(durationSeconds));
        }

        private void Fail(string message, Exception e)
        {
            State = RecorderState.Error;
            LastError = message;
            Log.Exception(message, e);
        }

        private VesselTrackState Find(Vessel vessel)
        {
            if (vessel == null)
                return null;
            for (int i = 0; i < _tracks.Count; i++)
                if (_tracks[i].Vessel == vessel)
                    return _tracks[i];
            return null;
        }

        /// <summary>
        /// The phase detector and the part watcher follow the active craft only; each starts from
        /// the craft's present state, so a switch reports no change of its own.
        /// </summary>
        private void WatchActive(Vessel vessel, double ut)
        {
            _phases.Reset(vessel.situation.ToString(), ut);
            _partWatcher.Reset();
            _partWatcher.Poll(vessel, _gearChanges, _engineChanges);
            _gearChanges.Clear();
            _engineChanges.Clear();
            PartStateWatcher.LogRelevantModules(vessel);
        }

        /// <summary>
        /// Asks the track policy about one craft beside the active one and samples it by the mode
        /// it gets; a craft out of range is retired.
        /// </summary>
        private void Consider(Vessel vessel, double ut)
        {
            VesselTrackState track = Find(vessel);
            if (track == null && VesselTrackFilter.IsIgnoredType(vessel.vesselType.ToString()))
                return;
            double distance = UnloadedPositionSampler.DistanceMeters(_active, vessel, ut);
            if (track == null)
            {
                TrackDecision first = Decide(vessel, false, distance, false, TrackSampleMode.None);
                if (first.Mode == TrackSampleMode.None)
                    return;
                track = AddTrack(vessel, first.Source, first.Mode);
            }
            Follow(track, false, distance, ut);
        }

        private TrackDecision Decide(Vessel vessel, bool active, double distance, bool wasTracked, TrackSampleMode previous)
        {
            bool physicsWarp = TimeWarp.WarpMode == TimeWarp.Modes.LOW;
            return TrackPolicy.Decide(active, vessel.loaded, vessel.packed, TimeWarp.CurrentRate, distance,
                _settings.UnloadedRangeKm, wasTracked, UnloadedPositionSampler.IsStaticSituation(vessel), previous,
                physicsWarp);
        }

        private void Follow(VesselTrackState track, bool active, double distance, double ut)
        {
            Vessel vessel = track.Vessel;
            TrackDecision decision = Decide(vessel, active, distance, track.WasTracked && !track.Retired,
                track.Retired ? TrackSampleMode.None : track.Mode);
            if (decision.Mode == TrackSampleMode.None)
            {
                if (!track.Retired)
                    Retire(track);
                return;
            }
            if (track.Retired)
            {
                Resume(track, decision.Mode, decision.Source);
            }
            else if (decision.StartNewSegment)
            {
                track.Mode = decision.Mode;
                track.Source = decision.Source;
                StartSegment(track);
            }
            track.WasTracked = true;
            Sample(track, ut);
        }

        private void Sample(VesselTrackState track, double ut)
        {
            Vessel vessel = track.Vessel;
            if (track.Mode == TrackSampleMode.Full)
            {
                // The interval is a float, so a tick landing on it can read a hair short.
                if (track.SampleCount > 0 && ut - track.LastSampleUt < _sampleInterval - 1e-6)
                    return;
                _captureClock.Reset();
                _captureClock.Start();
                VesselSample sample = VesselSampler.Capture(vessel, ut);
                _captureClock.Stop();
                _captureMilliseconds += _captureClock.Elapsed.TotalMilliseconds;
                _captureCount++;
                Append(track, sample);
                if (vessel == _active)
                    ObserveActive(vessel, ut);
                return;
            }

            if (track.Mode == TrackSampleMode.Static)
            {
                if (track.StaticWritten)
                    return;
                Append(track, UnloadedPositionSampler.Capture(vessel, ut, null));
                track.StaticWritten = true;
                return;
            }

            if (vessel.orbit != null && !UnloadedPositionSampler.IsStaticSituation(vessel))
                TrackOrbit(track, ut);
            bool recentlyActive = ut - track.LastActiveUt <= TrackPolicy.RecentActiveWindowSeconds;
            track.PositionIntervalSeconds = TrackPolicy.PositionInterval(vessel == _active, recentlyActive);
            SamplePositions(track, ut);
        }

        /// <summary>
        /// Takes every position sample that fell due since the last one. Several at once happen
        /// under time warp; the body's rotation at each is taken from the batch anchored at the
        /// last sample, and the longitude is corrected so the newest sample lies where the game
        /// puts the craft.
        /// </summary>
        private void SamplePositions(VesselTrackState track, double ut)
        {
            Vessel vessel = track.Vessel;
            double interval = track.PositionIntervalSeconds;
            if (track.SampleCount > 0 && ut - track.LastSampleUt < interval)
                return;
            double first = track.SampleCount > 0 ? track.LastSampleUt + interval : ut;
            first = Math.Max(first, ut - (MaxBatchSamples - 1) * interval);
            ObservedBodyRotation batch = UnloadedPositionSampler.BeginBatch(vessel.mainBody, track.LastSampleUt, track.LastPositionRotation);
            double correction = 0.0;
            if (first < ut && batch != null && !UnloadedPositionSampler.IsStaticSituation(vessel))
            {
                VesselSample now = UnloadedPositionSampler.Capture(vessel, ut, batch.At(ut));
                correction = OrbitBatchCorrection.Wrap(vessel.longitude - now.Longitude);
            }
            for (double sampleUt = first; sampleUt <= ut + 1e-9; sampleUt += interval)
            {
                Quatd? rotation = batch != null ? batch.At(sampleUt) : (Quatd?)null;
                VesselSample sample = UnloadedPositionSampler.Capture(vessel, sampleUt, rotation, correction);
                if (track.LastPositionSample.HasValue && IsJump(track.LastPositionSample.Value, sample, vessel.mainBody))
                {
                    track.BoundaryUnclaimed = true;
                    StartSegment(track);
                }
                Append(track, sample);
                track.LastPositionSample = sample;
                track.LastPositionRotation = rotation;
            }
        }

        private static bool IsJump(VesselSample previous, VesselSample next, CelestialBody body)
        {
            if (body == null)
                return false;
            Vec3d a = BodyFixed.FromLatLonAlt(previous.Latitude, previous.Longitude, previous.Altitude, body.Radius);
            Vec3d b = BodyFixed.FromLatLonAlt(next.Latitude, next.Longitude, next.Altitude, body.Radius);
            double meters;
            return BodyFixed.TryDistance(a, b, out meters)
                && meters > (next.T - previous.T) * JumpMetersPerSecond + 1000.0;
        }

        /// <summary>
        /// Adds a sample to the track's buffer. A full buffer of a sampled track goes to disk; an
        /// unloaded craft's buffer is capped instead, dropping the retained sample farthest from
        /// the active craft, so far craft cost the same memory however long the flight.
        /// </summary>
        private void Append(VesselTrackState track, VesselSample sample)
        {
            // Each chunk's times must rise strictly.
            if (sample.T <= track.LastWrittenSampleUt || (track.Buffer.Count > 0 && sample.T <= track.LastSampleUt))
                return;
            if (track.Buffer.IsFull)
            {
                if (track.Source == "unloaded" && !Evict(track, sample))
                    return;
                if (track.Buffer.IsFull)
                    Spill(track);
            }
            if (track.Vessel == _active && track.SampleCount > 0)
                MaxSampleGap = Math.Max(MaxSampleGap, sample.T - track.LastSampleUt);
            track.Buffer.Add(sample);
            string body = BodyCatalog.BodyName(track.Vessel.mainBody);
            track.Summary.Observe(sample, body, track.Vessel.mainBody != null ? track.Vessel.mainBody.Radius : 0.0);
            track.LastSampleUt = sample.T;
            track.SampleCount++;
            SampleCount++;
        }

        /// <summary>
        /// Returns false when the new sample is itself the one to skip. The first and newest
        /// retained samples are kept, so the track keeps its ends.
        /// </summary>
        private bool Evict(VesselTrackState track, VesselSample sample)
        {
            CelestialBody body = track.Vessel.mainBody;
            if (body == null || _active == null)
                return true;
            Vec3d live = BodyFixed.FromLatLonAlt(_active.latitude, _active.longitude, _active.altitude, body.Radius);
            List<double> distances = new List<double>(track.Buffer.Count);
            List<bool> evictable = new List<bool>(track.Buffer.Count);
            for (int i = 0; i < track.Buffer.Count; i++)
            {
                VesselSample held = track.Buffer[i];
                distances.Add(DistanceFrom(live, held, body.Radius));
                evictable.Add(i > 0 && i < track.Buffer.Count - 1);
            }
            int index = TrackCapPolicy.FindFarthestEvictable(distances, evictable, DistanceFrom(live, sample, body.Radius));
            if (index < 0)
                return false;
            track.Buffer.RemoveAt(index);
            return true;
        }

        private static double DistanceFrom(Vec3d live, VesselSample sample, double radius)
        {
            double meters;
            BodyFixed.TryDistance(live, BodyFixed.FromLatLonAlt(sample.Latitude, sample.Longitude, sample.Altitude, radius), out meters);
            return meters;
        }

        /// <summary>Flight phases, gear and engines of the active craft, checked at each of its samples.</summary>
        private void ObserveActive(Vessel vessel, double ut)
        {
            _phaseEvents.Clear();
            _phases.Observe(vessel.situation.ToString(), ut, vessel.srfSpeed, vessel.verticalSpeed,
                _settings.AutoStopOnLanding, _phaseEvents);
            bool autoStop = false;
            for (int i = 0; i < _phaseEvents.Count; i++)
            {
                FlightPhaseEvent phase = _phaseEvents[i];
                if (phase.Type == FlightPhaseDetector.AutoStopEvent)
                {
                    autoStop = true;
                    continue;
                }
                KerbTacEvent evt = _events.Add(phase.Type, phase.Ut, vessel).WithData("speed", JsonValue.Num(phase.Speed));
                if (phase.Type == EventTypes.Touchdown)
                    evt.WithData("verticalSpeed", JsonValue.Num(phase.VerticalSpeed));
            }

            _gearChanges.Clear();
            _engineChanges.Clear();
            _partWatcher.Poll(vessel, _gearChanges, _engineChanges);
            for (int i = 0; i < _gearChanges.Count; i++)
                AddPartEvent(_gearChanges[i].State ? EventTypes.GearDown : EventTypes.GearUp, _gearChanges[i], vessel, ut);
            for (int i = 0; i < _engineChanges.Count; i++)
                AddPartEvent(_engineChanges[i].State ? EventTypes.EngineIgnition : EventTypes.EngineShutdown, _engineChanges[i], vessel, ut);

            if (autoStop)
                Stop(FlightPhaseDetector.AutoStopEvent, ut);
        }

        private void AddPartEvent(string type, PartStateChange change, Vessel vessel, double ut)
        {
            KerbTacEvent evt = _events.Add(type, ut, vessel).WithData("part", JsonValue.Str(change.PartName));
            evt.PartId = change.PartId;
            evt.EngineIndex = change.EngineIndex;
        }

        private VesselTrackState AddTrack(Vessel vessel, string source, TrackSampleMode mode)
        {
            VesselTrackState track = new VesselTrackState
            {
                Vessel = vessel,
                Info = Describe(vessel),
                Buffer = new SampleRingBuffer(_ringCapacity),
                Mode = mode,
                Source = source,
            };
            _tracks.Add(track);
            StartSegment(track);
            return track;
        }

        /// <summary>
        /// A craft that comes back into range starts a new segment marked as a jump, since it was
        /// not followed in between.
        /// </summary>
        private void Resume(VesselTrackState track, TrackSampleMode mode, string source)
        {
            track.Retired = false;
            track.Mode = mode;
            track.Source = source;
            track.StaticWritten = false;
            track.BoundaryUnclaimed = true;
            StartSegment(track);
        }

        private void Retire(VesselTrackState track)
        {
            Spill(track);
            CloseOrbitSpanOf(track);
            track.Retired = true;
            track.WasTracked = false;
        }

        /// <summary>
        /// Closes the open segment's chunk and opens the next logical segment, on the craft's
        /// present body, in the track's present mode.
        /// </summary>
        private void StartSegment(VesselTrackState track)
        {
            Spill(track);
            track.Tail = new TrackSegment
            {
                LogicalIndex = track.Tail == null ? 0 : track.Tail.LogicalIndex + 1,
                Kind = track.Mode == TrackSampleMode.Static ? SegmentKinds.Static : SegmentKinds.Flight,
                Body = BodyCatalog.BodyName(track.Vessel.mainBody),
                Source = track.Source,
                PositionOnly = track.Mode != TrackSampleMode.Full,
            };
        }

        /// <summary>
        /// Writes the buffered samples as the next chunk of the open segment to the temporary
        /// folder, and frees the buffer.
        /// </summary>
        private void Spill(VesselTrackState track)
        {
            if (track.Buffer.Count == 0 || track.Tail == null)
                return;
            TrackSegment tail = track.Tail;
            TrackSegment chunk = new TrackSegment
            {
                Index = track.Spills.Count,
                LogicalIndex = tail.LogicalIndex,
                ChunkIndex = tail.ChunkIndex,
                Kind = tail.Kind,
                Body = tail.Body,
                Source = tail.Source,
                PositionOnly = tail.PositionOnly,
                Boundary = track.BoundaryUnclaimed,
                Samples = track.Buffer.ToList(),
            };
            chunk.StartUt = chunk.Samples[0].T;
            chunk.EndUt = chunk.Samples[chunk.Samples.Count - 1].T;
            WriteSpill(track, chunk);
            track.BoundaryUnclaimed = false;
            track.LastWrittenSampleUt = chunk.EndUt;
            track.Buffer.Clear();
            tail.ChunkIndex++;
        }

        private void WriteSpill(VesselTrackState track, TrackSegment chunk)
        {
            string path = Path.Combine(_tempDirectory, track.Info.Id + "-" + track.Spills.Count + ".json");
            track.Spills.Add(SegmentSpill.Write(path, SessionSerializer.WriteSegment(chunk)));
        }

        /// <summary>
        /// A craft on rails in orbit keeps its orbit as a span of elements; a span ends when the
        /// elements change or the craft stops being followed on rails.
        /// </summary>
        private void TrackOrbit(VesselTrackState track, double ut)
        {
            Orbit orbit = track.Vessel.orbit;
            for (int i = 0; i < _orbitSpans.Count; i++)
            {
                OrbitSpan span = _orbitSpans[i];
                if (span.State != track || span.EndUt < span.StartUt)
                    continue;
                if (span.Orbit.SemiMajorAxis == orbit.semiMajorAxis && span.Orbit.Eccentricity == orbit.eccentricity
                    && span.Orbit.InclinationDeg == orbit.inclination && span.Orbit.LanDeg == orbit.LAN
                    && span.Orbit.ArgPeDeg == orbit.argumentOfPeriapsis)
                {
                    span.EndUt = ut;
                    return;
                }
                CloseOrbitSpan(span);
            }
            _orbitSpans.Add(new OrbitSpan { State = track, Orbit = OrbitOf(orbit), StartUt = ut, EndUt = ut });
        }

        private void CloseOrbitSpanOf(VesselTrackState track)
        {
            for (int i = 0; i < _orbitSpans.Count; i++)
                if (_orbitSpans[i].State == track)
                    CloseOrbitSpan(_orbitSpans[i]);
        }

        /// <summary>
        /// Written as a segment of kind orbit with its own logical index and no samples. A span
        /// already written is marked by an end before its start.
        /// </summary>
        private void CloseOrbitSpan(OrbitSpan span)
        {
            if (span.EndUt < span.StartUt)
                return;
            VesselTrackState track = span.State;
            // The open segment's samples are written first; the orbit then takes the next logical
            // index and the track goes on in the one after it.
            Spill(track);
            track.Tail.LogicalIndex++;
            TrackSegment segment = new TrackSegment
            {
                Index = track.Spills.Count,
                LogicalIndex = track.Tail.LogicalIndex,
                Kind = SegmentKinds.Orbit,
                Body = track.Tail.Body,
                Source = track.Source,
                StartUt = span.StartUt,
                EndUt = span.EndUt,
                Orbit = span.Orbit,
            };
            WriteSpill(track, segment);
            span.EndUt = double.NegativeInfinity;
            StartSegment(track);
        }

        private static OrbitDef OrbitOf(Orbit orbit)
        {
            OrbitDef def = new OrbitDef
            {
                Epoch = orbit.epoch,
                SemiMajorAxis = orbit.semiMajorAxis,
                Eccentricity = orbit.eccentricity,
                InclinationDeg = orbit.inclination,
                LanDeg = orbit.LAN,
                ArgPeDeg = orbit.argumentOfPeriapsis,
                MeanAnomalyDeg = orbit.meanAnomalyAtEpoch * (180.0 / Math.PI),
            };
            CelestialBody body = orbit.referenceBody;
            if (body != null && body.bodyTransform != null)
            {
                // The body spins about its axis (+Y), so its rotation is one angle plus a rate.
                Quatd q = BodyCatalog.ToQuatd(body.bodyTransform.rotation);
                def.BodyFixedRotation = new OrbitBodyRotationDef
                {
                    EpochUt = Planetarium.GetUniversalTime(),
                    AngleDeg = 2.0 * Math.Atan2(q.Y, q.W) * (180.0 / Math.PI),
                    RateDegPerSec = body.rotationPeriod > 1.0 ? 360.0 / body.rotationPeriod : 0.0,
                };
            }
            return def;
        }

        /// <summary>
        /// The manifest's description of a craft, read from the parts it has when it is first
        /// tracked.
        /// </summary>
        private VesselInfo Describe(Vessel vessel)
        {
            string id = vessel.id.ToString();
            string type = vessel.vesselType.ToString();
            RoleFeatures features = new RoleFeatures
            {
                StartedSplashed = vessel.situation == Vessel.Situations.SPLASHED,
            };
            bool lifting = false, fireControl = false, pilotAi = false;
            if (vessel.parts != null)
                for (int p = 0; p < vessel.parts.Count; p++)
                {
                    Part part = vessel.parts[p];
                    if (part == null || part.Modules == null)
                        continue;
                    for (int m = 0; m < part.Modules.Count; m++)
                    {
                        if (part.Modules[m] == null)
                            continue;
                        string name = part.Modules[m].GetType().Name;
                        features.IsFairing |= name.IndexOf("Fairing", StringComparison.OrdinalIgnoreCase) >= 0;
                        features.HasRadar |= ModuleSignatures.IsRadar(name);
                        features.HasLauncher |= ModuleSignatures.IsMissileLauncher(name);
                        features.HasWeapon |= ModuleSignatures.IsWeapon(name);
                        features.HasWheel |= name.IndexOf("Wheel", StringComparison.OrdinalIgnoreCase) >= 0;
                        features.HasRotor |= name.IndexOf("Rotor", StringComparison.OrdinalIgnoreCase) >= 0;
                        features.HasRocketEngine |= name.IndexOf("ModuleEngines", StringComparison.OrdinalIgnoreCase) >= 0;
                        features.HasDecoupler |= ModuleSignatures.IsDecoupler(name);
                        lifting |= name.IndexOf("LiftingSurface", StringComparison.OrdinalIgnoreCase) >= 0;
                        fireControl |= ModuleSignatures.IsMissileFire(name);
                        pilotAi |= name.IndexOf("PilotAI", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                }
            bool onLand = vessel.situation == Vessel.Situations.LANDED || vessel.situation == Vessel.Situations.PRELAUNCH;
            return new VesselInfo
            {
                Id = id,
                Name = vessel.vesselName,
                Type = type,
                Body = BodyCatalog.BodyName(vessel.mainBody),
                Color = ColorPalette.ForId(id),
                Kind = VesselKindClassifier.Classify(type, features.HasRotor, features.HasWheel, lifting, fireControl, pilotAi),
                ModelRole = ObjectRoleClassifier.Classify(type, features, vessel.landedAt, onLand),
                Threat = ThreatRangeReader.Read(vessel),
                PartCount = vessel.parts != null ? vessel.parts.Count : 0,
                CrewCount = vessel.GetCrewCount(),
                RootPart = vessel.rootPart != null ? VesselSampler.PartName(vessel.rootPart) : null,
            };
        }
    }
}
