/*
 * Turns a vessel's orbit or cached surface coordinates at a given UT into body-fixed positions,
 * latitude/longitude/altitude samples and distances between vessels. Static state remembers one
 * body and its observed rotation history. ObserveBodyRotation must be fed for that body, so that
 * BodyRotation, BeginBatch and Capture can read its rotation at arbitrary UTs. Any other body
 * falls back to its transform's current rotation.
 */
using KerbTac.Core;
using UnityEngine;

namespace KerbTac.Recorder
{
    internal static class UnloadedPositionSampler
    {
        /// <summary>
        /// Null until the first observation. Only this body's rotation is answered from history.
        /// </summary>
        private static CelestialBody _trackedBody;
        private static ObservedBodyRotation _rotation = new ObservedBodyRotation();

        public static void ObserveBodyRotation(CelestialBody body, double ut, bool reset = false)
        {
            // Changing body or asking for a reset discards earlier observations, so histories of
            // different bodies never mix. A null body clears tracking without recording anything.
            if (reset || body != _trackedBody)
            {
                _trackedBody = body;
                _rotation = new ObservedBodyRotation();
            }

            if (body != null && body.bodyTransform != null)
                _rotation.Observe(ut, BodyCatalog.ToQuatd(body.bodyTransform.rotation));
        }

        /// <summary>
        /// The fallback reads the transform at call time, so for untracked bodies ut has no effect.
        /// </summary>
        private static Quatd BodyRotation(CelestialBody body, double ut)
        {
            return body == _trackedBody
                ? _rotation.At(ut)
                : BodyCatalog.ToQuatd(body.bodyTransform.rotation);
        }

        public static ObservedBodyRotation BeginBatch(
            CelestialBody body, double lastSampleUt, Quatd? lastSampleRotation)
        {
            // Null tells the caller no observed rotation exists for this body.
            if (body != _trackedBody) return null;
            // With a previous sample's rotation, ForBatch derives a tracker anchored at that UT
            // and rotation. Otherwise the shared tracker itself is returned.
            return lastSampleRotation.HasValue
                ? _rotation.ForBatch(lastSampleUt, lastSampleRotation.Value)
                : _rotation;
        }

        public static bool IsStaticSituation(Vessel vessel)
        {
            Vessel.Situations situation = vessel.situation;
            // These situations are treated as fixed on the surface, so the cached surface
            // coordinates are used instead of propagating an orbit.
            return situation == Vessel.Situations.LANDED
                || situation == Vessel.Situations.SPLASHED
                || situation == Vessel.Situations.PRELAUNCH;
        }

        public static double DistanceMeters(Vessel active, Vessel other, double ut)
        {
            // Any missing vessel or body, or a failed distance, yields positive infinity, so a
            // range comparison treats it as out of range.
            if (active == null || other == null) return double.PositiveInfinity;
            // Both positions are expressed in the same body's frame, preferring the other vessel's
            // body. An active vessel about another body is taken about its own, then moved into
            // that frame by the offset between the two bodies.
            CelestialBody body = other.mainBody ?? active.mainBody;
            if (body == null) return double.PositiveInfinity;
            // An active vessel with no body is assumed to orbit the shared body.
            CelestialBody activeBody = active.mainBody ?? body;
            Vec3d activePosition = BodyFixedPosition(active, ut, activeBody);
            if (activeBody != body)
            {
                Quatd frame = BodyRotation(body, ut);
                // The active position is rotated to world axes by its own body's rotation,
                // re-expressed in the target body's frame, then shifted by the centre-to-centre
                // offset. For a moon and its parent, Offset(moon) − Offset(parent) leaves just the
                // moon's orbital position, since the shared chain above the parent cancels.
                activePosition = BodyFixed.DirectionFromWorld(BodyRotation(activeBody, ut).Rotate(activePosition), frame)
                    + BodyFixed.FromRelative(Offset(activeBody, ut) - Offset(body, ut), frame);
            }
            Vec3d otherPosition = BodyFixedPosition(other, ut, body);
            double meters;
            return BodyFixed.TryDistance(activePosition, otherPosition, out meters)
                ? meters : double.PositiveInfinity;
        }

        /// <summary>
        /// Where a body's centre lies from the root body's, through its chain of orbits, in the
        /// orbits' own z-up frame.
        /// </summary>
        private static Vec3d Offset(CelestialBody body, double ut)
        {
            Vec3d offset = new Vec3d(0, 0, 0);
            // Stops at the body with no orbit, which contributes nothing. For a moon of a planet
            // of a star, the result is moon-from-planet plus planet-from-star.
            for (CelestialBody current = body; current.orbit != null; current = current.orbit.referenceBody)
            {
                var relative = current.orbit.getRelativePositionAtUT(ut);
                offset = offset + new Vec3d(relative.x, relative.y, relative.z);
            }
            return offset;
        }

        private static Vec3d BodyFixedPosition(Vessel vessel, double ut, CelestialBody body)
        {
            // Orbitless vessels also use surface coordinates, projected with the body radius.
            if (IsStaticSituation(vessel) || vessel.orbit == null)
                return BodyFixed.FromLatLonAlt(
                    vessel.latitude, vessel.longitude, vessel.altitude, body.Radius);

            var relative = vessel.orbit.getRelativePositionAtUT(ut);
            return BodyFixed.FromRelative(
                new Vec3d(relative.x, relative.y, relative.z), BodyRotation(body, ut));
        }

        /// <summary>
        /// A supplied rotation overrides the body's rotation at ut. Static vessels ignore both
        /// rotation and longitudeCorrection.
        /// </summary>
        public static VesselSample Capture(
            Vessel vessel, double ut, Quatd? rotation, double longitudeCorrection = 0)
        {
            CelestialBody body = vessel.mainBody;
            double lat, lon, alt;
            if (IsStaticSituation(vessel))
            {
                // Use the game's cached surface coordinates.
                lat = vessel.latitude;
                lon = vessel.longitude;
                alt = vessel.altitude;
            }
            else
            {
                var relative = vessel.orbit.getRelativePositionAtUT(ut);
                Vec3d fixedPosition = BodyFixed.FromRelative(
                    new Vec3d(relative.x, relative.y, relative.z),
                    rotation ?? BodyRotation(body, ut));
                BodyFixed.ToLatLonAlt(
                    fixedPosition, body.Radius, out lat, out lon, out alt);
                // Apply the offset once, at this UT, after the reverse solve.
                lon = OrbitBatchCorrection.Wrap(lon + longitudeCorrection);
            }
            // The computed lat/lon feed the surface-attitude fallback.
            Quatd attitude = Attitude(vessel, body, lat, lon);

            return VesselSample.PositionOnly(
                ut, lat, lon, alt, attitude, vessel.situation.ToString());
        }

        /// <summary>
        /// World-space forward and up vectors are brought into the body frame by the conjugate of
        /// the body rotation. Unloaded vessels, missing transforms or a non-finite result fall back
        /// to a surface attitude at lat/lon.
        /// </summary>
        private static Quatd Attitude(Vessel vessel, CelestialBody body, double lat, double lon)
        {
            if (vessel.loaded && body != null && body.bodyTransform != null
                && vessel.ReferenceTransform != null)
            {
                Quatd world = BodyCatalog.ToQuatd(body.bodyTransform.rotation);
                Quatd inverse = world.Conjugate();
                Transform reference = vessel.ReferenceTransform;
                Quatd rotation = Quatd.FromKspReference(
                    inverse.Rotate(new Vec3d(reference.forward.x, reference.forward.y, reference.forward.z)),
                    inverse.Rotate(new Vec3d(reference.up.x, reference.up.y, reference.up.z)));
                if (rotation.IsFinite) return rotation.Normalized();
            }

            return BodyFixed.SurfaceAttitude(lat, lon);
        }
    }
}
