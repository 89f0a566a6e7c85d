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

        /// <summary>
        /// A craft that appears this close, in metres, to a tracked craft right after a staging,
        /// decoupling or undocking split from it.
        /// </summary>
        private const double SeparationMeters = 500.0;

        /// <summary>
        /// A missile that detonates this close, in metres, to its target hit it; further out it
        /// was a proximity detonation.
        /// </summary>
        private const double DirectHitMeters = 20.0;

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
        private readonly HashSet<Guid> _presentAtStart = new HashSet<Guid>();
        private readonly HashSet<Guid> _lineageChecked = new HashSet<Guid>();
        private readonly HashSet<Guid> _rejectedSeparations = new HashSet<Guid>();
        /// <summary>UT of each separation event that dropped a stage, oldest first.</summary>
        private readonly List<double> _stageSeparations = new List<double>();
        private readonly HealthDropTracker _healthDrops = new HealthDropTracker();
        private readonly CombatAttribution _attribution = new CombatAttribution();
        private readonly CountermeasureBurstTracker _countermeasureBursts = new CountermeasureBurstTracker();
        private readonly List<GunfireBurstSignal> _gunfire = new List<GunfireBurstSignal>();
        private readonly List<CountermeasureReleaseSignal> _releases = new List<CountermeasureReleaseSignal>();
        private readonly List<ActorTrackState> _actors = new List<ActorTrackState>();
        private List<EffectInfo> _effects = new List<EffectInfo>();
        private List<RadarLockInfo> _locks = new List<RadarLockInfo>();
        private IBdaAdapter _bda = new NullBdaAdapter();
        private BdaCombatAdapter _combat;
        private double _lastStageUt = double.NegativeInfinity;
        private int _lastStage = -1;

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

        /// <summary>A craft that is never recorded, such as debris, is never armed either.</summary>
        public void Arm(Vessel vessel)
        {
            if (State != RecorderState.Idle || vessel == null || !VesselTrackFilter.IsActiveAllowed(vessel.vesselType.ToString()))
                return;
            State = RecorderState.Armed;
        }

        public void Disarm()
        {
            if (State == RecorderState.Armed)
                State = RecorderState.Idle;
        }

        /// <summary>
        /// True once the active craft starts its takeoff roll or leaves the ground. KerbTacAddon
        /// weighs arming again at each switch of craft, so while armed the active craft is the
        /// armed one.
        /// </summary>
        public bool ShouldAutoStart(Vessel active)
        {
            return State == RecorderState.Armed && active != null
                && VesselTrackFilter.IsActiveAllowed(active.vesselType.ToString())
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
                _presentAtStart.Clear();
                _lineageChecked.Clear();
                _rejectedSeparations.Clear();
                _stageSeparations.Clear();
                _lastStageUt = double.NegativeInfinity;
                _lastStage = -1;
                for (int i = 0; i < FlightGlobals.Vessels.Count; i++)
                    _presentAtStart.Add(FlightGlobals.Vessels[i].id);
                StartCombat();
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
                StopCombat();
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
                    Effects = _effects,
                    Locks = _locks,
                };
                for (int i = 0; i < _actors.Count; i++)
                    job.Actors.Add(_actors[i].Info);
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
            // such as a warp step; the steps of one warp join into one gap.
            if (_gapDetector.ShouldAddGap(_lastTickUt, ut))
            {
                SessionGap last = _session.Gaps.Count > 0 ? _session.Gaps[_session.Gaps.Count - 1] : null;
                if (last != null && last.EndUt == _lastTickUt)
                    last.EndUt = ut;
                else
                    _session.Gaps.Add(new SessionGap
                    {
                        StartUt = _lastTickUt,
                        EndUt = ut,
                        Reason = TimeWarp.CurrentRate > 1.01f ? "time_warp" : "unknown",
                    });
            }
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
            if (State == RecorderState.Recording)
                PollCombat(ut);
        }

        /// <summary>
        /// The new active craft is tracked from now on; the previous one goes on as any other craft,
        /// sampled more often for a while through LastActiveUt. A craft that appeared during the
        /// recording gets the same one-time separation check here as in Consider.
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
            if (track == null && !_presentAtStart.Contains(vessel.id) && _lineageChecked.Add(vessel.id))
                track = Separate(vessel, ut);
            if (track == null)
                track = AddTrack(vessel, "active", TrackSampleMode.Full);
            else if (track.Retired)
                Resume(track, TrackSampleMode.Full, "active");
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
            // A kill needs an attacker within the attribution window; a plain crash is no kill.
            CombatAttacker attacker;
            if (_attribution.TryFind(track.Info.Id, Planetarium.GetUniversalTime(), out attacker))
                _events.RecordKill(vessel, attacker.AttackerId, attacker.Weapon, attacker.ActorId);
            _healthDrops.Remove(track.Info.Id);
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
            _lastStageUt = Planetarium.GetUniversalTime();
            _lastStage = stage;
            _events.Add(EventTypes.Stage, _lastStageUt, _active)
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
            // A craft that appeared during the recording is looked at once as a separated piece.
            if (track == null && !_presentAtStart.Contains(vessel.id) && _lineageChecked.Add(vessel.id))
                track = Separate(vessel, ut);
            if (track == null && (_rejectedSeparations.Contains(vessel.id)
                || VesselTrackFilter.IsIgnoredType(vessel.vesselType.ToString())))
                return;
            double distance = UnloadedPositionSampler.DistanceMeters(_active, vessel, ut);
            if (track == null)
            {
                // The parts are read only for a craft the policy would take, not each tick for all.
                TrackDecision first = Decide(vessel, false, distance, false, TrackSampleMode.None);
                if (first.Mode == TrackSampleMode.None || ScanParts(vessel).IsTransientActor)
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
            TrackDecision decision = Decide(track.Vessel, active, distance, track.WasTracked && !track.Retired,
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
            else if (decision.StartNewSegment || decision.Source != track.Source)
            {
                // A switch of the active craft changes a track's source, which its segment records.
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
                // The interval and the physics step are floats, so the tick that lands on a due
                // sample can read short of it by a drift that grows with the flight; half a step
                // tells that tick from the one before.
                if (track.SampleCount > 0 && ut < track.NextSampleUt - Time.fixedDeltaTime * 0.5)
                    return;
                // A craft that fell behind by more than an interval starts counting again from now.
                track.NextSampleUt += _sampleInterval;
                if (track.NextSampleUt <= ut)
                    track.NextSampleUt = ut + _sampleInterval;
                _captureClock.Reset();
                _captureClock.Start();
                VesselSample sample = VesselSampler.Capture(vessel, ut);
                _captureClock.Stop();
                _captureMilliseconds += _captureClock.Elapsed.TotalMilliseconds;
                _captureCount++;
                ObserveCombatState(track, ut);
                BdaSampleHealth.Apply(ref sample, _bda.IsAvailable, track.Bda.Health);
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
            return body != null && Meters(previous.Latitude, previous.Longitude, previous.Altitude,
                next.Latitude, next.Longitude, next.Altitude, body.Radius) > (next.T - previous.T) * JumpMetersPerSecond + 1000.0;
        }

        /// <summary>
        /// Straight-line distance between two points on one body; NaN when either is unknown, which
        /// every comparison treats as no distance at all.
        /// </summary>
        private static double Meters(double lat1, double lon1, double alt1, double lat2, double lon2, double alt2, double radius)
        {
            double meters;
            BodyFixed.TryDistance(BodyFixed.FromLatLonAlt(lat1, lon1, alt1, radius),
                BodyFixed.FromLatLonAlt(lat2, lon2, alt2, radius), out meters);
            return meters;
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
            List<double> distances = new List<double>(track.Buffer.Count);
            List<bool> evictable = new List<bool>(track.Buffer.Count);
            for (int i = 0; i < track.Buffer.Count; i++)
            {
                distances.Add(FromActive(track.Buffer[i], body.Radius));
                evictable.Add(i > 0 && i < track.Buffer.Count - 1);
            }
            int index = TrackCapPolicy.FindFarthestEvictable(distances, evictable, FromActive(sample, body.Radius));
            if (index < 0)
                return false;
            track.Buffer.RemoveAt(index);
            return true;
        }

        private double FromActive(VesselSample sample, double radius)
        {
            return Meters(_active.latitude, _active.longitude, _active.altitude,
                sample.Latitude, sample.Longitude, sample.Altitude, radius);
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
            ObserveCombatState(track, Planetarium.GetUniversalTime());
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
        /// present body, in the track's present mode. Its position batches start afresh, with no
        /// sample or body rotation from before.
        /// </summary>
        private void StartSegment(VesselTrackState track)
        {
            Spill(track);
            track.LastPositionSample = null;
            track.LastPositionRotation = null;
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
                if (span.Track != track || span.EndUt < span.StartUt)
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
            _orbitSpans.Add(new OrbitSpan { Track = track, Orbit = OrbitOf(orbit), StartUt = ut, EndUt = ut });
        }

        private void CloseOrbitSpanOf(VesselTrackState track)
        {
            for (int i = 0; i < _orbitSpans.Count; i++)
                if (_orbitSpans[i].Track == track)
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
            VesselTrackState track = span.Track;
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
            CraftParts parts = ScanParts(vessel);
            return new VesselInfo
            {
                Id = id,
                Name = vessel.vesselName,
                Type = type,
                Body = BodyCatalog.BodyName(vessel.mainBody),
                Color = ColorPalette.ForId(id),
                Kind = VesselKindClassifier.Classify(type, parts.Roles.HasRotor, parts.Roles.HasWheel, parts.Lifting,
                    parts.FireControl, parts.PilotAi),
                ModelRole = ModelRole(vessel, parts),
                Threat = ThreatRangeReader.Read(vessel),
                PartCount = vessel.parts != null ? vessel.parts.Count : 0,
                CrewCount = vessel.GetCrewCount(),
                RootPart = vessel.rootPart != null ? VesselSampler.PartName(vessel.rootPart) : null,
            };
        }

        private static string ModelRole(Vessel vessel, CraftParts parts)
        {
            bool onLand = vessel.situation == Vessel.Situations.LANDED || vessel.situation == Vessel.Situations.PRELAUNCH;
            return ObjectRoleClassifier.Classify(vessel.vesselType.ToString(), parts.Roles, vessel.landedAt, onLand);
        }

        /// <summary>What a craft's parts and modules say about it, read by module type name.</summary>
        private sealed class CraftParts
        {
            public readonly RoleFeatures Roles = new RoleFeatures();
            public bool Lifting;
            public bool FireControl;
            public bool PilotAi;
            public bool Missile;
            public bool Command;
            public bool FuelTank;
            public bool Docking;
            public double DryMassKg;

            /// <summary>A missile without fire control of its own lives only until it hits.</summary>
            public bool IsTransientActor { get { return ActorClassifier.IsTransientActor(Missile, FireControl || PilotAi); } }
        }

        private static CraftParts ScanParts(Vessel vessel)
        {
            CraftParts parts = new CraftParts();
            parts.Roles.StartedSplashed = vessel.situation == Vessel.Situations.SPLASHED;
            if (vessel.parts == null)
                return parts;
            for (int p = 0; p < vessel.parts.Count; p++)
            {
                Part part = vessel.parts[p];
                if (part == null)
                    continue;
                parts.DryMassKg += part.mass * 1000.0;
                if (part.Resources != null)
                    foreach (PartResource resource in part.Resources)
                        parts.FuelTank |= resource != null && (resource.resourceName == "LiquidFuel"
                            || resource.resourceName == "Oxidizer" || resource.resourceName == "SolidFuel");
                if (part.Modules == null)
                    continue;
                for (int m = 0; m < part.Modules.Count; m++)
                {
                    if (part.Modules[m] == null)
                        continue;
                    string name = part.Modules[m].GetType().Name;
                    parts.Roles.IsFairing |= Has(name, "Fairing");
                    parts.Roles.HasRadar |= ModuleSignatures.IsRadar(name);
                    parts.Roles.HasLauncher |= ModuleSignatures.IsMissileLauncher(name);
                    parts.Roles.HasWeapon |= ModuleSignatures.IsWeapon(name);
                    parts.Roles.HasWheel |= Has(name, "Wheel");
                    parts.Roles.HasRotor |= Has(name, "Rotor");
                    parts.Roles.HasRocketEngine |= Has(name, "ModuleEngines");
                    parts.Roles.HasDecoupler |= ModuleSignatures.IsDecoupler(name);
                    parts.Lifting |= Has(name, "LiftingSurface");
                    parts.FireControl |= ModuleSignatures.IsMissileFire(name);
                    parts.PilotAi |= Has(name, "PilotAI");
                    parts.Missile |= ModuleSignatures.IsMissileLauncher(name) || name == "MissileBase";
                    parts.Command |= Has(name, "ModuleCommand");
                    parts.Docking |= Has(name, "DockingNode");
                }
            }
            return parts;
        }

        private static bool Has(string typeName, string fragment)
        {
            return typeName.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A new craft next to a tracked one, right after a staging, a decoupling or an undocking,
        /// split from it. A large enough piece is recorded as a craft of its own with its lineage;
        /// a small one never is. Returns null when the craft is not recorded this way.
        /// </summary>
        private VesselTrackState Separate(Vessel vessel, double ut)
        {
            VesselTrackState parent = null;
            double nearest = SeparationMeters;
            for (int i = 0; i < _tracks.Count; i++)
            {
                double distance = UnloadedPositionSampler.DistanceMeters(_tracks[i].Vessel, vessel, ut);
                if (!_tracks[i].Retired && distance <= nearest)
                {
                    nearest = distance;
                    parent = _tracks[i];
                }
            }
            CraftParts parts = ScanParts(vessel);
            bool docked = parts.Docking && vessel.vesselType != VesselType.Debris;
            bool split = ut - _lastStageUt <= SeparationHierarchy.SameEventSeconds || parts.Roles.HasDecoupler || docked;
            if (parent == null || !split || !StageLineagePolicy.IsEligibleForLineage(false, vessel.loaded, docked))
                return null;

            double massKg = vessel.GetTotalMass() * 1000.0;
            int partCount = vessel.parts != null ? vessel.parts.Count : 0;
            if (!LargePartPolicy.IsSeparatedPartLarge(parts.DryMassKg, partCount, parts.FuelTank, parts.Roles.HasRocketEngine,
                parts.Roles.IsFairing, parts.Command))
            {
                _rejectedSeparations.Add(vessel.id);
                Log.Info("Separated part " + vessel.vesselName + " is too small to record");
                return null;
            }

            // Pieces that separate within a few seconds of each other belong to one event, and
            // count as one earlier stage for the pieces after them.
            bool sameEvent = _stageSeparations.Count > 0
                && SeparationHierarchy.IsSameSeparationEvent(ut, _stageSeparations[_stageSeparations.Count - 1]);
            int priorStages = sameEvent ? _stageSeparations.Count - 1 : _stageSeparations.Count;
            string role = StageRoleAssigner.Assign(parts.Roles.IsFairing, parts.FuelTank && !parts.Roles.HasRocketEngine,
                docked, parts.Command && !parts.Roles.HasRocketEngine, priorStages);
            if (SeparationHierarchy.ShouldPromotePayload(parent.Info.Role, role, parent.Info.Id, parent.Info.Id, massKg,
                parent.Vessel.GetTotalMass() * 1000.0))
                role = "payload";
            if (role.StartsWith("stage.", StringComparison.Ordinal) && !sameEvent)
                _stageSeparations.Add(ut);

            VesselTrackState track = AddTrack(vessel, "loaded", TrackSampleMode.Full);
            track.Info.Role = role;
            track.Info.ParentId = parent.Info.Id;
            track.Info.StageIndex = _lastStage;
            track.Info.SeparatedUt = ut;
            parts.Roles.IsStage = role.StartsWith("stage.", StringComparison.Ordinal);
            track.Info.ModelRole = ModelRole(vessel, parts);
            // The parent lost the piece's parts, so its model role is read again by the same rules.
            parent.Info.ModelRole = ModelRole(parent.Vessel, ScanParts(parent.Vessel));
            Log.Info("Recording separated " + role + " " + vessel.vesselName + " from " + parent.Info.Name);
            return track;
        }

        /// <summary>
        /// Builds the combat adapters over the game's loaded plug-ins; without the combat add-on
        /// they stay silent, and the window says so.
        /// </summary>
        private void StartCombat()
        {
            List<System.Reflection.Assembly> assemblies = new List<System.Reflection.Assembly>();
            for (int i = 0; i < AssemblyLoader.loadedAssemblies.Count; i++)
                assemblies.Add(AssemblyLoader.loadedAssemblies[i].assembly);
            BdaReflectionAdapter reflection = new BdaReflectionAdapter(assemblies, Planetarium.GetUniversalTime, Log.Warn);
            _bda = reflection.IsAvailable ? (IBdaAdapter)reflection : new NullBdaAdapter();
            _combat = new BdaCombatAdapter(assemblies);
            BdaStatus = reflection.IsAvailable || _combat.IsAvailable ? "active" : "absent";
            _healthDrops.Clear();
            _attribution.Clear();
            _countermeasureBursts.Reset();
            _actors.Clear();
            _effects = new List<EffectInfo>();
            _locks = new List<RadarLockInfo>();
        }

        /// <summary>Closes the adapters and flushes what their trackers still hold.</summary>
        private void StopCombat()
        {
            RecordGunfire(_combat.Stop());
            RecordCountermeasures(_countermeasureBursts.FlushAll());
            BdaReflectionAdapter reflection = _bda as BdaReflectionAdapter;
            if (reflection != null)
                reflection.Stop();
            DrainLocksAndEffects();
        }

        /// <summary>
        /// The team, side, health and primary weapon of a tracked craft. A team that changes
        /// during the recording is an event of its own.
        /// </summary>
        private void ObserveCombatState(VesselTrackState track, double ut)
        {
            BdaVesselSnapshot snapshot = _bda.Snapshot(track.Vessel);
            VesselInfo info = track.Info;
            if (info.Team != null && snapshot.Team != info.Team)
                _events.Add(EventTypes.TeamChange, ut, track.Vessel)
                    .WithData("from", JsonValue.Str(info.Team))
                    .WithData("to", JsonValue.Str(snapshot.Team));
            track.Bda = snapshot;
            info.Team = snapshot.Team;
            info.Side = snapshot.Side;
            if (!_bda.IsAvailable || float.IsNaN(snapshot.Health))
                return;
            info.Health = snapshot.Health;
            info.Loadout = snapshot.PrimaryWeapon != null ? new List<string> { snapshot.PrimaryWeapon } : null;

            IReadOnlyList<HealthDropSignal> drops = _healthDrops.Poll(
                new[] { new HealthInput { VesselId = info.Id, Ut = ut, Health = snapshot.Health } }, ut);
            for (int i = 0; i < drops.Count; i++)
            {
                KerbTacEvent hit = _events.Add(EventTypes.Hit, ut, track.Vessel).WithData("health", JsonValue.Num(drops[i].After));
                hit.TargetId = info.Id;
                hit.Damage = drops[i].Damage;
                CombatAttacker attacker;
                if (!_attribution.TryFind(info.Id, ut, out attacker))
                    continue;
                hit.WithSource(attacker.AttackerId);
                if (attacker.Weapon != null)
                    hit.WithWeapon(attacker.Weapon);
                if (attacker.ActorId != null)
                    hit.WithData("actorId", JsonValue.Str(attacker.ActorId));
            }
        }

        /// <summary>
        /// Hands the combat add-on's signals on to the recording each tick: gunfire and
        /// countermeasure bursts, missiles as actors, closed radar locks and effects.
        /// </summary>
        private void PollCombat(double ut)
        {
            if (_active.mainBody != null && _active.mainBody.bodyTransform != null)
                _combat.SetBodyRotation(BodyCatalog.ToQuatd(_active.mainBody.bodyTransform.rotation));
            List<Vessel> loaded = new List<Vessel>();
            for (int i = 0; i < _tracks.Count; i++)
                if (!_tracks[i].Retired && _tracks[i].Vessel.loaded)
                    loaded.Add(_tracks[i].Vessel);
            _gunfire.Clear();
            _releases.Clear();
            _combat.PollCombat(loaded, ut, _gunfire, _releases);
            RecordGunfire(_gunfire);
            if (_settings.RecordCombatDetail)
                for (int i = 0; i < _releases.Count; i++)
                    AddReleaseEffect(_releases[i]);
            RecordCountermeasures(_countermeasureBursts.Poll(_releases, ut));

            ActorPollResult actors = _combat.PollActors(ut);
            for (int i = 0; i < actors.Spawns.Count; i++)
                StartActor(actors.Spawns[i]);
            for (int i = 0; i < _actors.Count; i++)
            {
                ActorTrackState actor = _actors[i];
                if (actor.Vessel == null || ut - actor.LastSampleUt < _sampleInterval - 1e-6)
                    continue;
                actor.Info.Samples.Add(VesselSampler.Capture(actor.Vessel, ut));
                actor.LastSampleUt = ut;
            }
            for (int i = 0; i < actors.Ends.Count; i++)
                EndActor(actors.Ends[i]);
            DrainLocksAndEffects();
        }

        private VesselTrackState FindById(string id)
        {
            for (int i = 0; i < _tracks.Count; i++)
                if (_tracks[i].Info.Id == id)
                    return _tracks[i];
            return null;
        }

        /// <summary>
        /// Gunfire counts as an engagement of the firing craft's locked target, so later damage to
        /// that target is credited to it; countermeasures are no attack.
        /// </summary>
        private string RecordAttack(string vesselId, string weapon, double ut)
        {
            VesselTrackState track = FindById(vesselId);
            string target = track != null ? track.Bda.LockedTargetId : null;
            _attribution.Record(vesselId, target, weapon, null, ut);
            return target;
        }

        private void RecordGunfire(IReadOnlyList<GunfireBurstSignal> bursts)
        {
            for (int i = 0; i < bursts.Count; i++)
            {
                GunfireBurstSignal burst = bursts[i];
                string weapon = burst.WeaponType ?? burst.Ammo;
                string target = RecordAttack(burst.VesselId, weapon, burst.EndUt);
                VesselTrackState shooter = FindById(burst.VesselId);
                if (!_settings.RecordGunfire || shooter == null)
                    continue;
                KerbTacEvent evt = At(_events.Add(EventTypes.Gunfire, burst.StartUt, shooter.Vessel), shooter.Vessel, burst.PositionBf)
                    .WithSource(burst.VesselId)
                    .WithData("rounds", JsonValue.Num(burst.Rounds))
                    .WithData("duration", JsonValue.Num(burst.EndUt - burst.StartUt));
                if (weapon != null)
                    evt.WithWeapon(weapon);
                evt.TargetId = target;
            }
        }

        private void RecordCountermeasures(IReadOnlyList<CountermeasureReleaseSignal> bursts)
        {
            for (int i = 0; i < bursts.Count; i++)
            {
                CountermeasureReleaseSignal burst = bursts[i];
                string name = BdaCombatKinds.CountermeasureName(burst.Kind);
                VesselTrackState dropper = FindById(burst.VesselId);
                if (!_settings.RecordCombatDetail || dropper == null)
                    continue;
                string type = burst.Kind == BdaCountermeasureKind.Chaff ? EventTypes.Chaff
                    : burst.Kind == BdaCountermeasureKind.Flare ? EventTypes.Flare : EventTypes.Countermeasure;
                At(_events.Add(type, burst.Ut, dropper.Vessel), dropper.Vessel, burst.PositionBf)
                    .WithSource(burst.VesselId)
                    .WithWeapon(name)
                    .WithData("count", JsonValue.Num(burst.Count))
                    .WithData("duration", JsonValue.Num(burst.EndUt - burst.Ut));
            }
        }

        /// <summary>
        /// A burst is written after it ends, so the event takes the position the signal carries
        /// from the burst rather than where the craft is now.
        /// </summary>
        private static KerbTacEvent At(KerbTacEvent evt, Vessel vessel, Vec3d positionBf)
        {
            CelestialBody body = vessel.mainBody;
            if (body == null)
                return evt;
            double lat, lon, alt;
            BodyFixed.ToLatLonAlt(positionBf, body.Radius, out lat, out lon, out alt);
            return evt.WithPosition(BodyCatalog.BodyName(body), lat, lon, alt);
        }

        private void AddReleaseEffect(CountermeasureReleaseSignal release)
        {
            VesselTrackState dropper = FindById(release.VesselId);
            CelestialBody body = dropper != null ? dropper.Vessel.mainBody : null;
            if (body == null)
                return;
            double lat, lon, alt;
            BodyFixed.ToLatLonAlt(release.PositionBf, body.Radius, out lat, out lon, out alt);
            _effects.Add(new EffectInfo
            {
                Ut = release.Ut,
                Kind = BdaCombatKinds.CountermeasureName(release.Kind),
                Body = BodyCatalog.BodyName(body),
                Lat = lat,
                Lon = lon,
                Alt = alt,
                Count = release.Count,
                Seed = _effects.Count,
                Vx = release.VelocityBf.X,
                Vy = release.VelocityBf.Y,
                Vz = release.VelocityBf.Z,
                SourceId = release.VesselId,
            });
        }

        /// <summary>A released missile, bomb or rocket flies as an actor from its parent at its target.</summary>
        private void StartActor(ActorSpawnSignal spawn)
        {
            Vessel vessel = _combat.FindLoadedVessel(spawn.ActorId);
            VesselTrackState parent = FindById(spawn.ParentId);
            ActorInfo info = new ActorInfo
            {
                Id = spawn.ActorId,
                Name = spawn.Name,
                Kind = spawn.Kind,
                Side = parent != null ? parent.Info.Side : spawn.Side,
                ParentId = spawn.ParentId,
                TargetId = spawn.TargetId,
                Weapon = spawn.Weapon,
                Body = vessel != null ? BodyCatalog.BodyName(vessel.mainBody) : null,
                StartUt = spawn.Ut,
                EndUt = spawn.Ut,
            };
            _actors.Add(new ActorTrackState { Vessel = vessel, Info = info, LastSampleUt = double.NegativeInfinity });
            KerbTacEvent evt = _events.Add(EventTypes.WeaponRelease, spawn.Ut, parent != null ? parent.Vessel : null)
                .WithData("actorId", JsonValue.Str(spawn.ActorId));
            if (spawn.ParentId != null)
                evt.WithSource(spawn.ParentId);
            if (spawn.Weapon != null)
                evt.WithWeapon(spawn.Weapon);
            evt.TargetId = spawn.TargetId;
            _attribution.Record(spawn.ParentId, spawn.TargetId, spawn.Weapon, spawn.ActorId, spawn.Ut);
        }

        /// <summary>
        /// An actor's end is a hit when it detonates at its target, a proximity detonation when it
        /// detonates further out, and a miss otherwise.
        /// </summary>
        private void EndActor(ActorEndSignal end)
        {
            for (int i = 0; i < _actors.Count; i++)
                if (_actors[i].Info.Id == end.ActorId)
                {
                    _actors[i].Info.EndUt = end.Ut;
                    _actors[i].Vessel = null;
                }
            ImpactAttributionRecord impact = new ImpactAttributionRecord
            {
                Ut = end.Ut, SourceId = end.ParentId, TargetId = end.TargetId, Weapon = end.Weapon,
                ActorId = end.ActorId, Body = end.Body, Lat = end.Lat, Lon = end.Lon, Alt = end.Alt,
            };
            string type = end.Reason != "exploded" ? EventTypes.Miss
                : IsDirectHit(impact) ? EventTypes.Hit : EventTypes.ProximityDetonation;
            KerbTacEvent evt = _events.Add(type, impact.Ut, null).WithData("actorId", JsonValue.Str(impact.ActorId));
            evt.VesselId = impact.TargetId;
            evt.TargetId = impact.TargetId;
            if (impact.SourceId != null)
                evt.WithSource(impact.SourceId);
            if (impact.Weapon != null)
                evt.WithWeapon(impact.Weapon);
            if (impact.Body != null)
                evt.WithPosition(impact.Body, impact.Lat, impact.Lon, impact.Alt);
        }

        private bool IsDirectHit(ImpactAttributionRecord impact)
        {
            VesselTrackState target = FindById(impact.TargetId);
            if (target == null || target.Vessel.mainBody == null)
                return false;
            Vessel vessel = target.Vessel;
            return Meters(impact.Lat, impact.Lon, impact.Alt, vessel.latitude, vessel.longitude, vessel.altitude,
                vessel.mainBody.Radius) <= DirectHitMeters;
        }

        /// <summary>Closed radar locks become locks and target_lock events; the add-on's effects are kept as they come.</summary>
        private void DrainLocksAndEffects()
        {
            IReadOnlyList<BdaLockSnapshot> locks = _bda.DrainClosedLocks();
            for (int i = 0; i < locks.Count; i++)
            {
                BdaLockSnapshot closed = locks[i];
                _locks.Add(new RadarLockInfo
                {
                    SourceId = closed.SourceId, TargetId = closed.TargetId, Sensor = closed.Sensor,
                    Mode = closed.Mode, StartUt = closed.StartUt, EndUt = closed.EndUt,
                });
                VesselTrackState source = FindById(closed.SourceId);
                KerbTacEvent evt = _events.Add(EventTypes.TargetLock, closed.StartUt, source != null ? source.Vessel : null)
                    .WithSource(closed.SourceId)
                    .WithData("duration", JsonValue.Num(closed.EndUt - closed.StartUt));
                evt.TargetId = closed.TargetId;
                if (closed.Mode != null)
                    evt.WithData("mode", JsonValue.Str(closed.Mode));
            }
            IReadOnlyList<BdaEffectSnapshot> effects = _bda.DrainEffects();
            for (int i = 0; i < effects.Count; i++)
            {
                BdaEffectSnapshot effect = effects[i];
                _effects.Add(new EffectInfo
                {
                    Ut = effect.Ut, Kind = effect.Kind, Body = effect.Body, Lat = effect.Lat, Lon = effect.Lon,
                    Alt = effect.Alt, Count = effect.Count, Seed = effect.Seed, Vx = effect.Vx, Vy = effect.Vy,
                    Vz = effect.Vz, Spread = effect.Spread, Life = effect.Life, SourceId = effect.SourceId,
                    TargetId = effect.TargetId,
                });
            }
        }
    }
}
