/*
 * A Unity component that KSP creates in the flight scene to drive a RecordingSession. Awake loads
 * settings, builds the session and UI and subscribes to game events. Update handles hotkeys,
 * session finalisation, auto-start and arming checks at most once per real-time second, and
 * FixedUpdate passes physics steps to the session for sampling. The game-event handlers forward
 * staging, SOI changes, crashes, destruction and vessel switches to the session. Pausing the game
 * sets _paused, which stops sampling and auto-start but not hotkeys or finalisation. OnDestroy
 * unsubscribes and shuts the session down.
 */
using System;
using KerbTac.Core;

namespace KerbTac.Recorder
{
    /// <summary>
    /// The KerbTac flight recorder. Records the active vessel's state during
    /// flight. Arms shortly after launch and starts automatically, or is
    /// started and stopped manually by hotkey.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class KerbTacAddon : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy.
        /// </summary>
        internal static KerbTacAddon Instance;

        internal KerbTacSettings Settings;
        internal RecordingSession Session;

        private KerbTacUI _ui;
        private bool _paused;
        private DateTime? _pauseWallStart;
        /// <summary>
        /// Stops BindEvents from subscribing twice and UnbindEvents from removing handlers that
        /// were never added.
        /// </summary>
        private bool _bound;
        /// <summary>
        /// Real-time deadline for the next arming check; starting at 0 means the first Update
        /// checks at once.
        /// </summary>
        private float _nextArmCheck;
        /// <summary>
        /// Set once any start reaches Recording, after which arming is refused; nothing in this
        /// component resets it.
        /// </summary>
        private bool _autoStartUsed;

        internal void Awake()
        {
            try
            {
                // Instance is set before anything that can throw. If a later step fails, Session
                // or _ui may stay null, which every caller below checks for.
                Instance = this;
                Settings = KerbTacSettings.Load(KerbTacSettings.DetectModDirectory());
                Log.Info("settings: unloadedRangeKm=" + Settings.UnloadedRangeKm
                    + ", sampleRateHz=" + Settings.SampleRateHz
                    + ", debugLogging=" + Settings.DebugLogging);
                Session = new RecordingSession(Settings);
                _ui = new KerbTacUI();
                BindEvents();
                Log.Info("loaded v" + PluginInfo.Version + " (KSP " + PluginInfo.KspVersion() + ", Unity " + PluginInfo.UnityVersion() + ")");
            }
            catch (Exception e)
            {
                Log.Exception("Awake failed", e);
            }
        }

        internal void Start()
        {
            try
            {
                if (_ui != null)
                {
                    _ui.TryCreateToolbar();
                }

                // Arming is checked straight away rather than waiting for the first
                // once-per-second check in Update.
                EvaluateArming();
            }
            catch (Exception e)
            {
                Log.Exception("Start failed", e);
            }
        }

        internal void Update()
        {
            try
            {
                if (_ui != null)
                {
                    _ui.TryCreateToolbar();
                }

                HandleHotkeys();

                if (Session != null)
                {
                    // Finalisation runs before the pause check, so a recording that is being
                    // finalised keeps progressing while the game is paused.
                    Session.TickFinalize();
                }

                if (_paused || Settings == null || Session == null)
                {
                    return;
                }

                Vessel active = FlightGlobals.ActiveVessel;

                // Auto-start fires only from Armed and only if no recording has started yet in
                // this scene.
                if (Session.State == RecorderState.Armed && !_autoStartUsed && Session.ShouldAutoStart(active))
                {
                    Session.Start(active, "auto", Planetarium.GetUniversalTime(), DateTime.UtcNow);
                    // The flag is set only when Start really reached Recording, so a failed start
                    // is tried again on later frames while still Armed.
                    if (Session.State == RecorderState.Recording)
                    {
                        _autoStartUsed = true;
                    }
                }

                // Arming is re-evaluated at most once per real-time second, and only while Idle or
                // Armed, so an armed craft past the grace window or off the ground disarms.
                if (UnityEngine.Time.realtimeSinceStartup >= _nextArmCheck)
                {
                    _nextArmCheck = UnityEngine.Time.realtimeSinceStartup + 1.0f;
                    if (Session.State == RecorderState.Idle || Session.State == RecorderState.Armed)
                    {
                        EvaluateArming();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception("Update failed", e);
            }
        }

        internal void FixedUpdate()
        {
            // While paused or after OnDestroy has cleared Session, no samples are taken.
            if (_paused || Session == null)
            {
                return;
            }

            try
            {
                Session.FixedTick(FlightGlobals.ActiveVessel, UnityEngine.Time.fixedDeltaTime,
                    Planetarium.GetUniversalTime());
            }
            catch (Exception e)
            {
                Log.Exception("FixedUpdate failed", e);
            }
        }

        internal void OnGUI()
        {
            if (_ui != null)
            {
                _ui.Draw(this);
            }
        }

        internal void OnDestroy()
        {
            try
            {
                // Unsubscribing first stops game events from reaching the session while it shuts
                // down.
                UnbindEvents();
                if (Session != null)
                {
                    Session.Shutdown(false);
                }

                if (_ui != null)
                {
                    _ui.RemoveToolbar();
                }
            }
            catch (Exception e)
            {
                Log.Exception("OnDestroy failed", e);
            }
            finally
            {
                // These are cleared even when shutdown throws, so handlers that check for null do
                // nothing afterwards.
                Session = null;
                Instance = null;
            }
        }

        internal void ManualStart()
        {
            Vessel active = FlightGlobals.ActiveVessel;
            if (active == null || Session == null)
            {
                return;
            }

            // An Error state is cleared first so that a manual start can recover the session.
            if (Session.State == RecorderState.Error)
            {
                Session.ClearError();
            }

            Session.Start(active, "manual", Planetarium.GetUniversalTime(), DateTime.UtcNow);
            if (Session.State == RecorderState.Recording)
            {
                // A manual start that succeeds also blocks later auto-arming, the same as an auto
                // start.
                _autoStartUsed = true;
            }
        }

        internal void ManualStop()
        {
            if (Session != null)
            {
                Session.Stop("manual", Planetarium.GetUniversalTime());
            }
        }

        internal void RunSelfTest()
        {
            try
            {
                if (Settings == null || Session == null || _ui == null)
                {
                    return;
                }

                // The self-test archive goes into the session's recordings directory; only the
                // file name is shown in the UI.
                string path = SelfTestRecording.Write(Session.RecordingsDirectory, DateTime.UtcNow, PluginInfo.KspVersion(), null);
                _ui.SelfTestStatus = "Self-test OK: " + System.IO.Path.GetFileName(path);
                Log.Info("Self-test archive written: " + path);
            }
            catch (Exception e)
            {
                if (_ui != null)
                {
                    _ui.SelfTestStatus = "Self-test failed: " + e.Message;
                }

                Log.Exception("Self-test failed", e);
            }
        }

        /// <summary>
        /// Makes the same Stop call, with reason "manual", that ManualStop makes.
        /// </summary>
        internal void SaveNow()
        {
            if (Session != null)
            {
                Session.Stop("manual", Planetarium.GetUniversalTime());
            }
        }

        private void HandleHotkeys()
        {
            if (Settings == null || Session == null)
            {
                return;
            }

            // KeyCode.None disables a hotkey. Toggle stops while Recording, is ignored while
            // Finalizing, and starts from any other state, including Error.
            if (Settings.HotkeyToggle != UnityEngine.KeyCode.None && UnityEngine.Input.GetKeyDown(Settings.HotkeyToggle))
            {
                if (Session.State == RecorderState.Recording)
                {
                    ManualStop();
                }
                else if (Session.State != RecorderState.Finalizing)
                {
                    ManualStart();
                }
            }

            if (Settings.HotkeySave != UnityEngine.KeyCode.None && UnityEngine.Input.GetKeyDown(Settings.HotkeySave))
            {
                // Save only acts while a recording is running.
                if (Session.State == RecorderState.Recording)
                {
                    SaveNow();
                }
            }
        }

        private void EvaluateArming()
        {
            if (Session == null || Settings == null)
            {
                return;
            }

            // Once a recording has started in this scene, arming is never offered again; an Armed
            // session is disarmed.
            if (_autoStartUsed)
            {
                if (Session.State == RecorderState.Armed)
                {
                    Session.Disarm();
                }
                return;
            }

            Vessel active = FlightGlobals.ActiveVessel;
            // With no active vessel or with AutoStart off, the session is disarmed on every check.
            if (active == null || !Settings.AutoStart)
            {
                Session.Disarm();
                return;
            }

            double ut = Planetarium.GetUniversalTime();
            bool hasLaunch = active.launchTime > 0;
            // Without a launch time, age is set to MaxValue so the grace test fails. The window is
            // [-1, 120) seconds: a vessel launched at UT 1000 is in grace at UT 1090 (age 90) and
            // disarms from UT 1120 (age 120).
            double age = hasLaunch ? (ut - active.launchTime) : double.MaxValue;
            bool withinGrace = hasLaunch && age >= -1.0 && age < 120.0;
            Vessel.Situations sit = active.situation;
            // Arming also needs the craft to be resting as PRELAUNCH, LANDED or SPLASHED; once it
            // flies, the next check disarms.
            bool atLaunchRest = sit == Vessel.Situations.PRELAUNCH
                || sit == Vessel.Situations.LANDED || sit == Vessel.Situations.SPLASHED;

            if (withinGrace && atLaunchRest)
            {
                // Arm runs only on the change into Armed, so it is called and logged once rather
                // than every second.
                if (Session.State != RecorderState.Armed)
                {
                    Session.Arm(active);
                    Log.Info("Armed on " + active.vesselName + " (age " + age.ToString("F1") + "s)");
                }
            }
            else
            {
                Session.Disarm();
            }
        }

        private void BindEvents()
        {
            if (_bound)
            {
                return;
            }

            _bound = true;
            GameEvents.onFlightReady.Add(OnFlightReady);
            GameEvents.onVesselChange.Add(OnVesselChange);
            GameEvents.onVesselWillDestroy.Add(OnVesselWillDestroy);
            GameEvents.onCrash.Add(OnCrash);
            GameEvents.onStageActivate.Add(OnStageActivate);
            GameEvents.onVesselSOIChanged.Add(OnSoiChanged);
            GameEvents.onGamePause.Add(OnGamePause);
            GameEvents.onGameUnpause.Add(OnGameUnpause);
        }

        private void UnbindEvents()
        {
            if (!_bound)
            {
                return;
            }

            _bound = false;
            GameEvents.onFlightReady.Remove(OnFlightReady);
            GameEvents.onVesselChange.Remove(OnVesselChange);
            GameEvents.onVesselWillDestroy.Remove(OnVesselWillDestroy);
            GameEvents.onCrash.Remove(OnCrash);
            GameEvents.onStageActivate.Remove(OnStageActivate);
            GameEvents.onVesselSOIChanged.Remove(OnSoiChanged);
            GameEvents.onGamePause.Remove(OnGamePause);
            GameEvents.onGameUnpause.Remove(OnGameUnpause);
        }

        private void OnFlightReady()
        {
            try
            {
                EvaluateArming();
            }
            catch (Exception e)
            {
                Log.Exception("onFlightReady failed", e);
            }
        }

        private void OnVesselChange(Vessel vessel)
        {
            try
            {
                // While recording, a switch hands the new vessel to the session, and a null vessel
                // does nothing. In any other state, arming is evaluated again for the new active
                // vessel.
                if (Session != null && Session.State == RecorderState.Recording && vessel != null)
                {
                    Session.SetActiveVessel(vessel, Planetarium.GetUniversalTime());
                }
                else if (Session == null || Session.State != RecorderState.Recording)
                {
                    EvaluateArming();
                }
            }
            catch (Exception e)
            {
                Log.Exception("onVesselChange failed", e);
            }
        }

        private void OnVesselWillDestroy(Vessel vessel)
        {
            try
            {
                if (Session != null)
                {
                    // Every destruction is forwarded without the IsTracking check that OnCrash
                    // applies.
                    Session.RecordDestroyed(vessel, "vessel_destroyed");
                }
            }
            catch (Exception e)
            {
                Log.Exception("onVesselWillDestroy failed", e);
            }
        }

        private void OnCrash(EventReport report)
        {
            try
            {
                // An impact is recorded only when the crash's origin part belongs to a vessel the
                // session is tracking.
                if (Session != null && report != null && report.origin != null && Session.IsTracking(report.origin.vessel))
                {
                    Session.RecordImpact(report);
                }
            }
            catch (Exception e)
            {
                Log.Exception("onCrash failed", e);
            }
        }

        private void OnStageActivate(int stage)
        {
            try
            {
                if (Session != null)
                {
                    Session.RecordStage(stage);
                }
            }
            catch (Exception e)
            {
                Log.Exception("onStageActivate failed", e);
            }
        }

        private void OnSoiChanged(GameEvents.HostedFromToAction<Vessel, CelestialBody> change)
        {
            try
            {
                if (Session != null)
                {
                    // Names go through BodyName, so a null from or to body arrives as null.
                    Session.RecordSoiChange(change.host, BodyCatalog.BodyName(change.from), BodyCatalog.BodyName(change.to));
                }
            }
            catch (Exception e)
            {
                Log.Exception("onVesselSOIChanged failed", e);
            }
        }

        private void OnGamePause()
        {
            _paused = true;
            // The pause is measured in wall-clock time.
            _pauseWallStart = DateTime.UtcNow;
            if (Session != null)
            {
                Session.RecordNote("game_paused", -1.0);
            }
        }

        private void OnGameUnpause()
        {
            _paused = false;
            // The pause length is -1.0 when no start time was stored.
            double wallSeconds = _pauseWallStart.HasValue
                ? (DateTime.UtcNow - _pauseWallStart.Value).TotalSeconds
                : -1.0;
            _pauseWallStart = null;
            if (Session != null)
            {
                // Pauses shorter than 0.5 s are sent as -1.0: a 0.3 s pause gives -1.0, while a
                // 4.2 s pause gives 4.2.
                Session.RecordNote("game_resumed", wallSeconds >= 0.5 ? wallSeconds : -1.0);
            }
        }
    }
}
