// The game's part, and no more: loads the plug-in from GameData as the game does, enters the main
// menu and the flight scene, flies a short hop with a two-stage craft while the recorder runs,
// stops the recording from its window, and quits the game.
using System;
using System.IO;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Shared by Main, Fly and Stage. Stage removes three parts from it mid-flight, so part indices
    /// taken after staging differ from those in BuildCraft.
    /// </summary>
    private static Vessel _craft;

    private static int Main(string[] args)
    {
        // A first argument overrides where the plug-in is loaded from; otherwise FindGameData
        // searches upward from the executable.
        string gameData = args.Length > 0 ? args[0] : FindGameData();
        HighLogic.SaveFolder = "example";
        CelestialBody kerbin = new CelestialBody
        {
            bodyName = "Kerbin", name = "Kerbin", Radius = 600000.0, gravParameter = 3.5316e12,
            atmosphereDepth = 70000.0, sphereOfInfluence = 84159286.0, rotationPeriod = 21549.425,
        };
        // Kerbin is registered and the clock set to 1000 before any plug-in loads. BuildCraft
        // reads this time as the craft's launch time.
        FlightGlobals.Bodies.Add(kerbin);
        Planetarium.SetUniversalTime(1000.0);

        AddonLoader.LoadPlugins(gameData);
        AddonLoader.StartScene(KSPAddon.Startup.MainMenu);
        // The craft is added and made active before the flight scene starts, so it is already the
        // active vessel when that scene begins.
        _craft = BuildCraft(kerbin);
        FlightGlobals.AddVessel(_craft);
        FlightGlobals.SetActiveVessel(_craft);
        AddonLoader.StartScene(KSPAddon.Startup.Flight);

        Fly(kerbin);
        Console.WriteLine("--- window while recording ---");
        Console.WriteLine(GUI.FrameText);

        GUI.Click("Stop");
        // Keeps the engine ticking until the window shows "Saved: ". It gives up after 2500
        // frames, each followed by a 2 ms sleep, so the wait lasts at least about five seconds.
        for (int i = 0; i < 2500 && GUI.FrameText.IndexOf("Saved: ", StringComparison.Ordinal) < 0; i++)
        {
            EngineLoop.Frame();
            System.Threading.Thread.Sleep(2);
        }
        Console.WriteLine("--- window after the save ---");
        Console.WriteLine(GUI.FrameText);
        EngineLoop.Quit();

        // Looks for the first log line with "Recording saved: " and prints what follows it. The
        // exit code is 0 if such a line exists and 1 if none does.
        foreach (string line in Debug.Lines)
        {
            int at = line.IndexOf("Recording saved: ", StringComparison.Ordinal);
            if (at >= 0)
            {
                Console.WriteLine("Recording: " + line.Substring(at + "Recording saved: ".Length));
                return 0;
            }
        }
        Console.Error.WriteLine("No recording was saved.");
        return 1;
    }

    /// <summary>
    /// Launch, climb with the booster, stage, coast up on the upper engine, come down on the gear
    /// and stand still. The craft's state is set each frame, as the game's physics would.
    /// </summary>
    private static void Fly(CelestialBody kerbin)
    {
        // Index 5 is liquidEngine2 and index 2 is liquidEngine, in BuildCraft's order. Both
        // references are taken before Stage removes parts 3 to 5, so they stay valid afterwards.
        ModuleEngines booster = (ModuleEngines)_craft.parts[5].Modules[0];
        ModuleEngines upper = (ModuleEngines)_craft.parts[2].Modules[0];
        double height = 0.0, speed = 0.0;
        // 50 × 55 = 2750 frames of 0.02 s each, which is 55 s of flight.
        for (int frame = 0; frame < 50 * 55; frame++)
        {
            double t = frame * 0.02;
            // Acceleration is 0 on the pad until 2 s, then 8 m/s² on the booster until 8 s, then 2
            // m/s² on the upper engine until 12 s, then -9.81. At 12 s the climb rate is 6 × 8 + 4
            // × 2 = 56 m/s.
            double accel = t < 2.0 ? 0.0 : t < 8.0 ? 8.0 : t < 12.0 ? 2.0 : -9.81;
            booster.EngineIgnited = t >= 2.0 && t < 8.0;
            upper.EngineIgnited = t >= 8.0 && t < 12.0;
            _craft.ctrlState.mainThrottle = booster.EngineIgnited || upper.EngineIgnited ? 1f : 0f;
            // Frame 400 is t = 8.0 s, the frame where the booster goes out and the upper engine
            // lights.
            if (frame == 400)
                Stage(kerbin);
            // The gear is down until 6 s and again after 30 s, which matches the initial setting
            // in BuildCraft.
            _craft.ActionGroups[KSPActionGroup.Gear] = t < 6.0 || t > 30.0;

            // The state is integrated only while airborne or thrusting. This holds the craft still
            // on the pad for the first 2 s and after touchdown.
            if (height > 0.0 || accel > 0.0)
            {
                // The parachute holds the descent at 20 m/s.
                speed = Math.Max(-20.0, speed + accel * 0.02);
                height = Math.Max(0.0, height + speed * 0.02);
                // Zeroing the speed on touchdown, together with the guard above, keeps the craft
                // at rest once it lands instead of accumulating gravity.
                if (height == 0.0)
                    speed = 0.0;
            }
            // Altitude is the pad's 70 m plus the height. Longitude drifts by 1e-6 degrees per
            // metre of height, so the track is not a single point.
            _craft.altitude = 70.0 + height;
            _craft.radarAltitude = height;
            _craft.verticalSpeed = speed;
            _craft.srfSpeed = Math.Abs(speed);
            _craft.srf_velocity = new Vector3d(0.0, speed, 0.0);
            _craft.longitude = -74.5577 + height * 1e-6;
            // Above 5 m the craft is FLYING. It becomes LANDED only after having flown and reached
            // zero height; on the way up below 5 m it keeps PRELAUNCH.
            if (height > 5.0)
                _craft.situation = Vessel.Situations.FLYING;
            else if (_craft.situation == Vessel.Situations.FLYING && height == 0.0)
                _craft.situation = Vessel.Situations.LANDED;
            EngineLoop.Frame();
        }
    }

    /// <summary>The decoupler fires: the booster's parts become a craft of their own.</summary>
    private static void Stage(CelestialBody kerbin)
    {
        // The stage event fires before the parts move, and the craft drops to stage 0.
        GameEvents.onStageActivate.Fire(0);
        _craft.currentStage = 0;
        Vessel booster = new Vessel
        {
            vesselName = "Hopper Debris", vesselType = VesselType.Debris, situation = Vessel.Situations.FLYING,
            loaded = true, mainBody = kerbin, latitude = _craft.latitude, longitude = _craft.longitude,
            altitude = _craft.altitude,
        };
        // Indices 3 to 5 are the decoupler, the long tank and liquidEngine2. The landing leg at
        // index 6 shifts down to 3 and stays on the upper craft.
        booster.parts.AddRange(_craft.parts.GetRange(3, 3));
        _craft.parts.RemoveRange(3, 3);
        FlightGlobals.AddVessel(booster);
    }

    private static Vessel BuildCraft(CelestialBody kerbin)
    {
        Vessel craft = new Vessel
        {
            vesselName = "Hopper", vesselType = VesselType.Ship, situation = Vessel.Situations.PRELAUNCH,
            loaded = true, landedAt = "LaunchPad", launchTime = Planetarium.GetUniversalTime(),
            mainBody = kerbin, latitude = -0.0972, longitude = -74.5577, altitude = 70.0, currentStage = 1,
        };
        craft.ActionGroups[KSPActionGroup.Gear] = true;
        craft.parts.Add(NewPart("mk1pod", 0.8, new ModuleCommand()));
        craft.parts.Add(NewPart("fuelTank", 0.25, null, 180.0, 220.0));
        craft.parts.Add(NewPart("liquidEngine", 0.5, new ModuleEngines()));
        craft.parts.Add(NewPart("decoupler", 0.05, new ModuleDecouple()));
        craft.parts.Add(NewPart("fuelTank.long", 0.5, null, 360.0, 440.0));
        craft.parts.Add(NewPart("liquidEngine2", 1.0, new ModuleEngines()));
        craft.parts.Add(NewPart("landingLeg", 0.05, new ModuleWheelDeployment { stateString = "Deployed" }));
        return craft;
    }

    private static Part NewPart(string name, double mass, PartModule module, double fuel = 0.0, double oxidizer = 0.0)
    {
        Part part = new Part { name = name, partInfo = new AvailablePart { name = name, title = name }, mass = (float)mass };
        if (module != null)
            part.Modules.Add(module);
        // Oxidizer is added only alongside fuel. A part given oxidizer but no fuel gets no
        // resources.
        if (fuel > 0.0)
        {
            part.Resources.Add(new PartResource { resourceName = "LiquidFuel", amount = fuel, maxAmount = fuel });
            part.Resources.Add(new PartResource { resourceName = "Oxidizer", amount = oxidizer, maxAmount = oxidizer });
        }
        return part;
    }

    private static string FindGameData()
    {
        // Walks from the executable's folder through each parent, and the nearest GameData wins.
        // It throws once the root is passed without a match.
        for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "GameData");
            if (Directory.Exists(candidate))
                return candidate;
        }
        throw new DirectoryNotFoundException("GameData not found; build the solution first.");
    }
}
