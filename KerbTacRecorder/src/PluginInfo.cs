/*
 * Holds the plugin's display name and version constants and reads the game's and Unity's version
 * strings, giving "unknown" whenever a value cannot be read.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace KerbTac.Recorder
{
    internal static class PluginInfo
    {
        public const string Name = "KerbTac Recorder";
        public const string Version = "0.1.1";

        public static string KspVersion()
        {
            try
            {
                // The game's Versioning type is looked up by name in Assembly-CSharp; GetType
                // returns null if it is absent, and the code then falls through to "unknown".
                Type versioning = Type.GetType("Versioning, Assembly-CSharp");
                if (versioning != null)
                {
                    PropertyInfo property = versioning.GetProperty("VersionString", BindingFlags.Public | BindingFlags.Static);
                    if (property != null)
                    {
                        object value = property.GetValue(null, null);
                        if (value != null)
                            return value.ToString();
                    }
                    // Used only when the VersionString property is missing or returns null.
                    MethodInfo method = versioning.GetMethod("GetVersionStringFull", BindingFlags.Public | BindingFlags.Static);
                    if (method != null)
                    {
                        object value = method.Invoke(null, null);
                        if (value != null)
                            return value.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection failure is logged as a warning and ends in "unknown".
                Log.Warn("Could not read KSP version: " + ex.Message);
            }
            return "unknown";
        }

        public static string UnityVersion()
        {
            try
            {
                // A null value also becomes "unknown".
                return Application.unityVersion ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }
    }
}
