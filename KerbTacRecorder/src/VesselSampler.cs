/*
 * Builds a full sample from a vessel's live state. Attitude and surface velocity are rotated into
 * the body's fixed frame. The sample also holds flight readouts, control inputs, gear and brake
 * states and totals of four resources. Readings that are not finite become null, or 0 for position
 * inputs, so samples carry no NaN or infinity. HasResourceModules and PartName are standalone
 * helpers over the same vessel data.
 */
using KerbTac.Core;
using UnityEngine;

namespace KerbTac.Recorder
{
    internal static class VesselSampler
    {
        public static VesselSample Capture(Vessel vessel, double ut)
        {
            CelestialBody body = vessel.mainBody;
            // Without a body transform, identity passes world vectors through unrotated.
            Quatd world = body != null && body.bodyTransform != null
                ? BodyCatalog.ToQuatd(body.bodyTransform.rotation)
                : Quatd.Identity;
            // For a unit rotation the conjugate is its inverse, mapping world vectors into the
            // body frame.
            Quatd inverse = world.Conjugate();
            Transform reference = vessel.ReferenceTransform != null
                ? vessel.ReferenceTransform : vessel.transform;
            Quatd attitude = Quatd.FromKspReference(
                inverse.Rotate(new Vec3d(
                    reference.forward.x, reference.forward.y, reference.forward.z)),
                inverse.Rotate(new Vec3d(
                    reference.up.x, reference.up.y, reference.up.z)));
            // Heading and angle calculations then work from a defined orientation.
            if (!attitude.IsFinite) attitude = Quatd.Identity;

            // Velocity goes through the same inverse as attitude, so FlightAngles compares both in
            // one frame.
            Vec3d velocity = inverse.Rotate(new Vec3d(
                vessel.srf_velocity.x, vessel.srf_velocity.y, vessel.srf_velocity.z));
            // Safe matters before WrapLongitude: an infinite longitude would never leave its
            // loops, since ∞ − 360 is still ∞.
            double lat = Safe(vessel.latitude);
            double lon = Safe(vessel.longitude);
            double alt = Safe(vessel.altitude);
            // A zero velocity has no direction, so AoA and AoS are recorded as null rather than as
            // meaningless numbers.
            bool velocityValid = velocity.IsFinite && velocity.LengthSquared > 0;
            FlightAngles angles = FlightAngles.Compute(velocity, attitude);

            var sample = new VesselSample
            {
                T = ut,
                Latitude = ClampLatitude(lat),
                Longitude = WrapLongitude(lon),
                Altitude = alt,
                Heading = attitude.HeadingDegrees(
                    ClampLatitude(lat), WrapLongitude(lon)),
                Attitude = attitude,
                VelocityX = Finite(velocity.X),
                VelocityY = Finite(velocity.Y),
                VelocityZ = Finite(velocity.Z),
                Throttle = vessel.ctrlState == null
                    || !Vec3d.IsFiniteNumber(vessel.ctrlState.mainThrottle)
                    ? null : (float?)Mathf.Clamp(vessel.ctrlState.mainThrottle, 0f, 1f),
                Mass = Finite(vessel.GetTotalMass() * 1000.0),
                GeeForce = Finite(vessel.geeForce),
                Stage = vessel.currentStage,
                Situation = vessel.situation.ToString(),
                VerticalSpeed = Finite(vessel.verticalSpeed),
                SurfaceSpeed = Finite(vessel.srfSpeed),
                Ias = Finite(vessel.indicatedAirSpeed),
                Mach = Finite(vessel.mach),
                Aoa = velocityValid ? Finite(angles.Aoa) : null,
                Aos = velocityValid ? Finite(angles.Aos) : null,
                Agl = Finite(vessel.radarAltitude),
                DynPressure = Finite(vessel.dynamicPressurekPa),
                PitchInput = vessel.ctrlState == null
                    ? null : Finite(vessel.ctrlState.pitch),
                RollInput = vessel.ctrlState == null
                    ? null : Finite(vessel.ctrlState.roll),
                YawInput = vessel.ctrlState == null
                    ? null : Finite(vessel.ctrlState.yaw),
                Gear = vessel.ActionGroups == null ? null
                    : (double?)(vessel.ActionGroups[KSPActionGroup.Gear] ? 1 : 0),
                Brakes = vessel.ActionGroups == null ? null
                    : (double?)(vessel.ActionGroups[KSPActionGroup.Brakes] ? 1 : 0)
            };
            // Resource fields stay null when no part carries the resource. Null therefore means
            // absent, while 0 means an empty tank.
            ReadResources(vessel, ref sample);
            return sample;
        }

        public static bool HasResourceModules(Vessel vessel)
        {
            // True as soon as any part has at least one resource. A null vessel or part list gives
            // false.
            if (vessel == null || vessel.parts == null) return false;
            for (int i = 0; i < vessel.parts.Count; i++)
            {
                Part part = vessel.parts[i];
                if (part != null && part.Resources != null && part.Resources.Count > 0)
                    return true;
            }
            return false;
        }

        private static void ReadResources(Vessel vessel, ref VesselSample sample)
        {
            if (vessel.parts == null) return;
            for (int p = 0; p < vessel.parts.Count; p++)
            {
                Part part = vessel.parts[p];
                if (part == null || part.Resources == null) continue;
                foreach (PartResource resource in part.Resources)
                {
                    if (resource == null) continue;
                    // Exact, case-sensitive names. Any other resource is ignored.
                    switch (resource.resourceName)
                    {
                        case "LiquidFuel":
                            AddResource(ref sample.LiquidFuel, resource.amount);
                            break;
                        case "Oxidizer":
                            AddResource(ref sample.Oxidizer, resource.amount);
                            break;
                        case "ElectricCharge":
                            AddResource(ref sample.ElectricCharge, resource.amount);
                            break;
                        case "MonoPropellant":
                            AddResource(ref sample.MonoPropellant, resource.amount);
                            break;
                    }
                }
            }
        }

        private static void AddResource(ref double? total, double amount)
        {
            // The first amount replaces null. For example, 100 then 50 gives 150.
            total = (total ?? 0) + amount;
        }

        public static string PartName(Part part)
        {
            if (part == null) return "unknown";
            // Prefers the part definition's name, then the part's own name, then "unknown".
            if (part.partInfo != null && !string.IsNullOrEmpty(part.partInfo.name))
                return part.partInfo.name;
            return part.name ?? "unknown";
        }

        private static double Safe(double value)
        {
            return Vec3d.IsFiniteNumber(value) ? value : 0;
        }

        private static double? Finite(double value)
        {
            return Vec3d.IsFiniteNumber(value) ? (double?)value : null;
        }

        private static double ClampLatitude(double lat)
        {
            if (lat > 90) return 90;
            if (lat < -90) return -90;
            return lat;
        }

        /// <summary>
        /// Results lie in [-180, 180): 190 becomes −170, 180 becomes −180, −190 becomes 170.
        /// </summary>
        private static double WrapLongitude(double lon)
        {
            while (lon >= 180) lon -= 360;
            while (lon < -180) lon += 360;
            return lon;
        }
    }
}
