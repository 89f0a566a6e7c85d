/*
 * Builds the body description a replay needs from the vessel's current main body. Capture returns
 * a dictionary keyed by body name that holds one root BodyDef, or an empty dictionary when there
 * is no vessel or main body. CreateRoot fills that def from the CelestialBody's fields. It takes
 * the body's current transform rotation as the starting quaternion and anchors it at the current
 * universal time, so a replay can turn the body forward from that moment. BodyName supplies the
 * string used as the key, the name and the style.
 */
using System;
using System.Collections.Generic;
using KerbTac.Core;

namespace KerbTac.Recorder
{
    internal static class BodyCatalog
    {
        /// Captures the vessel's main body definition for the replay: name,
        /// radius, gravParameter, atmosphere, SOI and an epoch-anchored rotation.
        public static Dictionary<string, BodyDef> Capture(Vessel vessel)
        {
            Dictionary<string, BodyDef> bodies = new Dictionary<string, BodyDef>();
            if (vessel == null || vessel.mainBody == null)
            {
                return bodies;
            }

            BodyDef root = CreateRoot(vessel.mainBody);
            bodies[root.Name] = root;
            return bodies;
        }

        /// <summary>
        /// Prefers bodyName and falls back to the object name when bodyName is empty; a null body
        /// gives null.
        /// </summary>
        public static string BodyName(CelestialBody body)
        {
            if (body == null)
            {
                return null;
            }

            return !string.IsNullOrEmpty(body.bodyName) ? body.bodyName : body.name;
        }

        private static BodyDef CreateRoot(CelestialBody body)
        {
            // Identity stays in place when the transform is missing or reading it throws, so a def
            // is still produced and the failure only shows in the log.
            Quatd rot = Quatd.Identity;
            try
            {
                if (body.bodyTransform != null)
                {
                    rot = ToQuatd(body.bodyTransform.rotation);
                }
            }
            catch (Exception e)
            {
                Log.Exception("Failed to compute rotation for " + BodyName(body), e);
            }

            // Degrees per second is 360 divided by the period, so a 21600 s period gives about
            // 0.0167 deg/s; a period of 1 s or less, including 0, gives a rate of 0.
            double rate = body.rotationPeriod > 1.0 ? 360.0 / body.rotationPeriod : 0.0;
            return new BodyDef
            {
                Name = BodyName(body),
                Parent = null,
                Radius = body.Radius,
                GravParameter = body.gravParameter,
                AtmosphereDepth = body.atmosphereDepth,
                SphereOfInfluence = body.sphereOfInfluence,
                Style = (BodyName(body) ?? "default").ToLowerInvariant(),
                Rotation = new BodyRotationDef
                {
                    EpochUt = Planetarium.GetUniversalTime(),
                    Q0 = new[] { rot.X, rot.Y, rot.Z, rot.W },
                    Axis = new[] { 0.0, 1.0, 0.0 },
                    RateDegPerSec = rate,
                },
                Orbit = null,
            };
        }

        /// <summary>
        /// Copies the four components as they are, with no normalisation.
        /// </summary>
        public static Quatd ToQuatd(UnityEngine.Quaternion q)
        {
            return new Quatd(q.x, q.y, q.z, q.w);
        }
    }
}
