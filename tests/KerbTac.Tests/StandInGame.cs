using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using KerbTac.Recorder;
using UnityEngine;
using Xunit;

namespace KerbTac.Tests
{
    /// <summary>
    /// Does the game's part for a test, as example/Program.cs does: Kerbin, a craft on the pad, the
    /// main menu, then the flight scene with the recorder plug-in. The stand-ins keep static state,
    /// so each game gets its own save folder and Dispose quits and resets what it touched.
    /// </summary>
    internal sealed class StandInGame : IDisposable
    {
        /// <summary>The test bin's parent, as KerbTacSettings.DetectModDirectory finds it.</summary>
        public static readonly string ModDirectory = KerbTacSettings.DetectModDirectory();
        public static readonly string SettingsPath = Path.Combine(ModDirectory, "PluginData", "settings.cfg");

        public readonly CelestialBody Kerbin = new CelestialBody
        {
            bodyName = "Kerbin", name = "Kerbin", Radius = 600000.0, gravParameter = 3.5316e12,
            atmosphereDepth = 70000.0, sphereOfInfluence = 84159286.0, rotationPeriod = 21549.425,
        };
        public readonly Vessel Craft;
        public readonly string Recordings;

        /// <param name="settings">Text of settings.cfg, or null for none.</param>
        public StandInGame(string settings = null, VesselType type = VesselType.Ship, bool openWindow = true)
        {
            lock (UnityEngine.Debug.Lines)
                UnityEngine.Debug.Lines.Clear();
            FlightGlobals.Vessels.Clear();
            FlightGlobals.Bodies.Clear();
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.Delete(SettingsPath);
            if (settings != null)
                File.WriteAllText(SettingsPath, settings);
            HighLogic.SaveFolder = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Recordings = Path.Combine(ModDirectory, "Recordings", HighLogic.SaveFolder);
            FlightGlobals.Bodies.Add(Kerbin);
            Planetarium.SetUniversalTime(1000.0);

            AddonLoader.Register(typeof(KerbTacAddon).Assembly);
            AddonLoader.StartScene(KSPAddon.Startup.MainMenu);
            Craft = AddCraft("Hopper", type);
            FlightGlobals.SetActiveVessel(Craft);
            EnterFlight(openWindow);
        }

        public KerbTacAddon Addon { get { return KerbTacAddon.Instance; } }
        public RecordingSession Session { get { return KerbTacAddon.Instance.Session; } }
        public string Window { get { return GUI.FrameText; } }
        public ModuleEngines Engine { get { return (ModuleEngines)Craft.parts[2].Modules[0]; } }

        /// <summary>A craft on the launch pad with a pod, a tank, an engine and landing gear.</summary>
        public Vessel AddCraft(string name, VesselType type)
        {
            Vessel craft = new Vessel
            {
                vesselName = name, vesselType = type, situation = Vessel.Situations.PRELAUNCH, loaded = true,
                landedAt = "LaunchPad", launchTime = Planetarium.GetUniversalTime(), mainBody = Kerbin,
                latitude = -0.0972, longitude = -74.5577, altitude = 70.0, currentStage = 1,
            };
            craft.ActionGroups[KSPActionGroup.Gear] = true;
            craft.parts.Add(NewPart("mk1pod", new ModuleCommand()));
            Part tank = NewPart("fuelTank", null);
            tank.Resources.Add(new PartResource { resourceName = "LiquidFuel", amount = 180.0, maxAmount = 180.0 });
            craft.parts.Add(tank);
            craft.parts.Add(NewPart("liquidEngine", new ModuleEngines()));
            craft.parts.Add(NewPart("landingLeg", new ModuleWheelDeployment { stateString = "Deployed" }));
            FlightGlobals.AddVessel(craft);
            return craft;
        }

        /// <summary>Enters the flight scene; the window is opened from the toolbar unless it opened by itself.</summary>
        public void EnterFlight(bool openWindow = true)
        {
            AddonLoader.StartScene(KSPAddon.Startup.Flight);
            KSP.UI.Screens.ApplicationLauncherButton button = KSP.UI.Screens.ApplicationLauncher.Instance.Buttons[0];
            if (openWindow && !button.IsOn)
                button.Click();
            EngineLoop.Frame();
        }

        public void Seconds(double seconds)
        {
            for (int i = 0; i < (int)Math.Round(seconds * 50.0); i++)
                EngineLoop.Frame();
        }

        /// <summary>The click is taken in the next pass; the pass after it shows the result.</summary>
        public void Click(string text)
        {
            GUI.Click(text);
            EngineLoop.Frame();
            EngineLoop.Frame();
        }

        public void Press(KeyCode key)
        {
            Input.PressKey(key);
            EngineLoop.Frame();
            EngineLoop.Frame();
        }

        /// <summary>Sets height and vertical speed as the game's physics would; the craft lands when it comes down.</summary>
        public void Move(double height, double verticalSpeed)
        {
            Craft.altitude = 70.0 + height;
            Craft.radarAltitude = height;
            Craft.verticalSpeed = verticalSpeed;
            Craft.srfSpeed = Math.Abs(verticalSpeed);
            Craft.srf_velocity = new Vector3d(0.0, verticalSpeed, 0.0);
            if (height > 5.0)
                Craft.situation = Vessel.Situations.FLYING;
            else if (height <= 0.0 && Craft.situation == Vessel.Situations.FLYING)
                Craft.situation = Vessel.Situations.LANDED;
        }

        /// <summary>Saves run on a real thread; frames go on until the recorder leaves Finalizing.</summary>
        public void WaitForSave()
        {
            for (int i = 0; i < 2500 && Session.State == RecorderState.Finalizing; i++)
            {
                EngineLoop.Frame();
                Thread.Sleep(2);
            }
            Assert.NotEqual(RecorderState.Finalizing, Session.State);
            EngineLoop.Frame();
        }

        public static JsonElement Json(string archive, string entry)
        {
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            using (Stream stream = zip.GetEntry(entry).Open())
            using (JsonDocument document = JsonDocument.Parse(stream))
                return document.RootElement.Clone();
        }

        /// <summary>events.json as "type" or "type:reason/text" strings, in file order.</summary>
        public static List<string> Events(string archive)
        {
            List<string> types = new List<string>();
            foreach (JsonElement evt in Json(archive, "events.json").EnumerateArray())
            {
                string type = evt.GetProperty("type").GetString();
                JsonElement data, value;
                if (evt.TryGetProperty("data", out data) && data.ValueKind == JsonValueKind.Object
                    && (data.TryGetProperty("reason", out value) || data.TryGetProperty("text", out value)))
                    type += ":" + value.GetString();
                types.Add(type);
            }
            return types;
        }

        /// <summary>The samples' times of every chunk of a craft's track, in file order.</summary>
        public static List<double[]> ChunkTimes(string archive, Vessel craft)
        {
            List<double[]> chunks = new List<double[]>();
            foreach (JsonElement segment in Json(archive, "vessels/" + craft.id + ".json").GetProperty("segments").EnumerateArray())
            {
                List<double> times = new List<double>();
                foreach (JsonElement t in segment.GetProperty("samples").GetProperty("t").EnumerateArray())
                    times.Add(t.GetDouble());
                chunks.Add(times.ToArray());
            }
            return chunks;
        }

        public bool Logged(string text)
        {
            lock (UnityEngine.Debug.Lines)
                return UnityEngine.Debug.Lines.Exists(line => line.Contains(text));
        }

        public void Dispose()
        {
            EngineLoop.Quit();
            FlightDriver.SetPause(false);
            TimeWarp.CurrentRate = 1f;
            FlightGlobals.Vessels.Clear();
            FlightGlobals.Bodies.Clear();
            File.Delete(SettingsPath);
            if (File.Exists(Recordings))
                File.Delete(Recordings);
            if (Directory.Exists(Recordings))
                Directory.Delete(Recordings, true);
        }

        private static Part NewPart(string name, PartModule module)
        {
            Part part = new Part { name = name, partInfo = new AvailablePart { name = name, title = name }, mass = 0.5f };
            if (module != null)
                part.Modules.Add(module);
            return part;
        }
    }
}
