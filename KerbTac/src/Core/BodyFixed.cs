using System;

namespace KerbTac.Core
{
    /// <summary>
    /// The archive stores positions and directions in the body-fixed frame so a replay does not
    /// depend on how far the body had spun. The body's rotation maps body-fixed vectors to world
    /// (Y up); latitude and longitude are in degrees, east positive.
    /// </summary>
    public static class BodyFixed
    {
        private const double Deg = Math.PI / 180.0;

        public static Vec3d FromLatLonAlt(double latDeg, double lonDeg, double alt, double radius)
        {
            double r = radius + alt;
            double lat = latDeg * Deg;
            double lon = lonDeg * Deg;
            return new Vec3d(
                r * Math.Cos(lat) * Math.Cos(lon),
                r * Math.Sin(lat),
                r * Math.Cos(lat) * Math.Sin(lon));
        }

        /// <summary>
        /// Orbit positions come in the game's z-up frame, so Y and Z swap before the world vector
        /// is turned into the body-fixed frame.
        /// </summary>
        public static Vec3d FromRelative(Vec3d relative, Quatd bodyRotation)
        {
            return DirectionFromWorld(new Vec3d(relative.X, relative.Z, relative.Y), bodyRotation);
        }

        /// <summary>
        /// Exact inverse of FromLatLonAlt. Latitude from atan2 keeps the origin at 0 instead of NaN.
        /// </summary>
        public static void ToLatLonAlt(Vec3d p, double radius, out double lat, out double lon, out double alt)
        {
            double horizontal = Math.Sqrt(p.X * p.X + p.Z * p.Z);
            lat = Math.Atan2(p.Y, horizontal) / Deg;
            lon = Math.Atan2(p.Z, p.X) / Deg;
            alt = Math.Sqrt(p.LengthSquared) - radius;
        }

        /// <summary>
        /// False when either position is not finite, so callers can treat the range as unknown.
        /// </summary>
        public static bool TryDistance(Vec3d a, Vec3d b, out double meters)
        {
            if (!a.IsFinite || !b.IsFinite)
            {
                meters = double.NaN;
                return false;
            }
            meters = Math.Sqrt((a - b).LengthSquared);
            return true;
        }

        /// <summary>
        /// Attitude of a craft resting level, used when no transform can be read: top along local
        /// up and nose toward local north. That is a reference whose up (nose) points north and
        /// whose forward (belly) points down.
        /// </summary>
        public static Quatd SurfaceAttitude(double latDeg, double lonDeg)
        {
            double lat = latDeg * Deg;
            double lon = lonDeg * Deg;
            var up = new Vec3d(Math.Cos(lat) * Math.Cos(lon), Math.Sin(lat), Math.Cos(lat) * Math.Sin(lon));
            var north = new Vec3d(-Math.Sin(lat) * Math.Cos(lon), Math.Cos(lat), -Math.Sin(lat) * Math.Sin(lon));
            return Quatd.FromKspReference(up * -1, north);
        }

        /// <summary>
        /// The conjugate of the body's rotation undoes it, giving the body-fixed vector.
        /// </summary>
        public static Vec3d DirectionFromWorld(Vec3d worldDirection, Quatd bodyRotation)
        {
            return bodyRotation.Conjugate().Rotate(worldDirection);
        }
    }
}
