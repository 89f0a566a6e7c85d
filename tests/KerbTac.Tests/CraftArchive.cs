using System;
using System.Collections.Generic;
using System.Text.Json;
using KerbTac.Recorder;
using UnityEngine;
using Xunit;

namespace KerbTac.Tests
{
    /// <summary>
    /// What the other-craft and staging tests share: placing craft around the active one, a recording
    /// from the window, and the archive read per craft.
    /// </summary>
    internal static class CraftArchive
    {
        /// <summary>Moves a craft along the active craft's latitude to this straight-line distance from it.</summary>
        public static void PlaceAway(StandInGame game, Vessel craft, double km)
        {
            Vessel from = game.Craft;
            double r = game.Kerbin.Radius + from.altitude;
            double half = Math.Asin(km * 1000.0 / (2.0 * r * Math.Cos(from.latitude * Math.PI / 180.0)));
            craft.latitude = from.latitude;
            craft.altitude = from.altitude;
            craft.longitude = from.longitude + 2.0 * half * 180.0 / Math.PI;
        }

        /// <summary>
        /// Puts a craft on rails in a circular equatorial orbit 100 km up, at this longitude from
        /// the active craft now; it moves east, so a negative offset comes closer.
        /// </summary>
        public static void PutInOrbit(StandInGame game, Vessel craft, double lonOffsetDeg)
        {
            double ut = Planetarium.GetUniversalTime();
            double longitude = game.Craft.longitude + lonOffsetDeg;
            craft.orbit = new Orbit(0.0, 0.0, 700000.0, 0.0, 0.0, 0.0, ut, game.Kerbin);
            craft.UpdatePosition(ut);
            craft.orbit.meanAnomalyAtEpoch = (longitude - craft.longitude) * Math.PI / 180.0;
            craft.UpdatePosition(ut);
            craft.situation = Vessel.Situations.ORBITING;
            craft.loaded = false;
        }

        /// <summary>
        /// Records from the window for this many game seconds, calling the driver with the frame
        /// number before each frame, then stops and waits for the archive.
        /// </summary>
        public static string Record(StandInGame game, double seconds, Action<int> eachFrame = null)
        {
            game.Click("Start");
            Assert.Equal(RecorderState.Recording, game.Session.State);
            for (int i = 0; i < (int)Math.Round(seconds * 50.0); i++)
            {
                if (eachFrame != null)
                    eachFrame(i);
                EngineLoop.Frame();
            }
            game.Click("Stop");
            game.WaitForSave();
            Assert.Equal(RecorderState.Idle, game.Session.State);
            return game.Session.LastFilePath;
        }

        /// <summary>The craft's entry in the manifest, or null when it is not listed.</summary>
        public static JsonElement? Listed(string archive, Vessel craft)
        {
            foreach (JsonElement vessel in StandInGame.Json(archive, "manifest.json").GetProperty("vessels").EnumerateArray())
                if (vessel.GetProperty("id").GetString() == craft.id.ToString())
                    return vessel;
            return null;
        }

        public static List<JsonElement> Segments(string archive, Vessel craft)
        {
            List<JsonElement> segments = new List<JsonElement>();
            foreach (JsonElement segment in StandInGame.Json(archive, "vessels/" + craft.id + ".json").GetProperty("segments").EnumerateArray())
                segments.Add(segment);
            return segments;
        }

        /// <summary>
        /// Sample times of the craft's segments from this source ("active", "loaded", "unloaded"), or
        /// of all of them for null, in file order.
        /// </summary>
        public static List<double> Times(string archive, Vessel craft, string source)
        {
            List<double> times = new List<double>();
            JsonElement samples;
            foreach (JsonElement segment in Segments(archive, craft))
                if ((source == null || segment.GetProperty("source").GetString() == source) && segment.TryGetProperty("samples", out samples))
                    foreach (JsonElement t in samples.GetProperty("t").EnumerateArray())
                        times.Add(t.GetDouble());
            return times;
        }
    }
}
