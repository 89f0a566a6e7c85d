// Stand-in for the game's add-on loading and scene switching (KSPAddon, HighLogic, Versioning,
// AssemblyLoader), plus the AddonLoader driver that does the game's part of it. It is not the real game: it loads
// plug-in DLLs, starts their [KSPAddon] components per scene and runs them in the engine loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Marks a MonoBehaviour that the game creates when the given scene starts.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Instantly,
        MainMenu,
        SpaceCentre,
        EditorAny,
        Flight,
        TrackingStation,
    }

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }

    public Startup startup { get; private set; }

    /// <summary>True: created only the first time its scene starts in a game run.</summary>
    public bool once { get; private set; }
}

public enum GameScenes
{
    LOADING = 0,
    MAINMENU = 2,
    SPACECENTER = 5,
    EDITOR = 6,
    FLIGHT = 7,
    TRACKSTATION = 8,
}

public static class HighLogic
{
    /// <summary>The current save's folder name; drivers set it.</summary>
    public static string SaveFolder;

    public static GameScenes LoadedScene { get; internal set; }
}

public static class Versioning
{
    public static string VersionString { get { return "1.12.5-standin"; } }
}

/// <summary>
/// The game's list of loaded plug-in assemblies, through which plug-ins find each other.
/// AddonLoader fills it.
/// </summary>
public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;

        internal LoadedAssembly(Assembly assembly)
        {
            this.assembly = assembly;
        }
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

/// <summary>
/// Driver: the game's add-on loader and scene switcher.
/// </summary>
public static class AddonLoader
{
    private static readonly HashSet<Type> CreatedOnce = new HashSet<Type>();

    static AddonLoader()
    {
        GameLoop.Attach();
        // A new game run after a quit creates once-only add-ons again.
        EngineLoop.AfterQuit += CreatedOnce.Clear;
    }

    /// <summary>
    /// Loads every DLL in GameData/*/Plugins/, as the game does; one that fails to load is logged
    /// and skipped.
    /// </summary>
    public static void LoadPlugins(string gameDataDirectory)
    {
        string[] mods = Directory.GetDirectories(gameDataDirectory);
        Array.Sort(mods, StringComparer.Ordinal);
        foreach (string mod in mods)
        {
            string plugins = Path.Combine(mod, "Plugins");
            if (!Directory.Exists(plugins))
                continue;
            string[] dlls = Directory.GetFiles(plugins, "*.dll");
            Array.Sort(dlls, StringComparer.Ordinal);
            foreach (string dll in dlls)
            {
                try
                {
                    Register(Assembly.LoadFrom(dll));
                }
                catch (Exception e)
                {
                    Debug.LogError("Could not load plugin " + dll + ": " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Adds an assembly that is already loaded, e.g. a plug-in a test references directly.
    /// </summary>
    public static void Register(Assembly assembly)
    {
        if (IndexOf(assembly) < 0)
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(assembly));
    }

    /// <summary>
    /// Uninstalls a registered plug-in, so a test can run without an add-on another test installed
    /// (tests share one process).
    /// </summary>
    public static void Unregister(Assembly assembly)
    {
        int index = IndexOf(assembly);
        if (index >= 0)
            AssemblyLoader.loadedAssemblies.RemoveAt(index);
    }

    private static int IndexOf(Assembly assembly)
    {
        for (int i = 0; i < AssemblyLoader.loadedAssemblies.Count; i++)
        {
            if (AssemblyLoader.loadedAssemblies[i].assembly == assembly)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Switches scene: destroys what the old scene owned, creates the new scene's add-ons, runs
    /// one frame so they get Start, and in flight then fires onFlightReady.
    /// </summary>
    public static void StartScene(KSPAddon.Startup scene)
    {
        EngineLoop.DestroyAllExceptPersistent();
        // Cleared only after the old scene's add-ons are gone, so they can still remove buttons.
        KSP.UI.Screens.ApplicationLauncher.Instance =
            scene == KSPAddon.Startup.Flight ? new KSP.UI.Screens.ApplicationLauncher() : null;
        HighLogic.LoadedScene = ToGameScene(scene);

        foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
        {
            foreach (Type type in LoadableTypes(loaded.assembly))
            {
                if (type == null || type.IsAbstract || !typeof(MonoBehaviour).IsAssignableFrom(type))
                    continue;
                KSPAddon addon = (KSPAddon)Attribute.GetCustomAttribute(type, typeof(KSPAddon), false);
                if (addon == null || addon.startup != scene)
                    continue;
                if (addon.once && !CreatedOnce.Add(type))
                    continue;
                new GameObject(type.Name).AddComponent(type);
            }
        }

        EngineLoop.Frame();
        if (scene == KSPAddon.Startup.Flight)
            GameEvents.onFlightReady.Fire();
    }

    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            Debug.LogError("Some types of " + assembly.GetName().Name + " could not load: " + e.Message);
            return e.Types;
        }
    }

    private static GameScenes ToGameScene(KSPAddon.Startup scene)
    {
        switch (scene)
        {
            case KSPAddon.Startup.MainMenu: return GameScenes.MAINMENU;
            case KSPAddon.Startup.SpaceCentre: return GameScenes.SPACECENTER;
            case KSPAddon.Startup.EditorAny: return GameScenes.EDITOR;
            case KSPAddon.Startup.Flight: return GameScenes.FLIGHT;
            case KSPAddon.Startup.TrackingStation: return GameScenes.TRACKSTATION;
            default: return GameScenes.LOADING;
        }
    }
}
