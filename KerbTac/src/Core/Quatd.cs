using System;

namespace KerbTac.Core
{
    /// <summary>
    /// Double-precision rotation with the engine's component order and product, so a game
    /// quaternion copied component by component rotates vectors the same way.
    /// </summary>
    public struct Quatd
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;
        public readonly double W;

        public Quatd(double x, double y, double z, double w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public static Quatd Identity
        {
            get { return new Quatd(0, 0, 0, 1); }
        }

        /// <summary>
        /// For a unit rotation the conjugate is the inverse, which turns world vectors back into
        /// the rotated frame.
        /// </summary>
        public Quatd Conjugate()
        {
            return new Quatd(-X, -Y, -Z, W);
        }

        public bool IsFinite
        {
            get
            {
                return Vec3d.IsFiniteNumber(X) && Vec3d.IsFiniteNumber(Y)
                    && Vec3d.IsFiniteNumber(Z) && Vec3d.IsFiniteNumber(W);
            }
        }

        /// <summary>
        /// Game quaternions arrive in single precision and drift from unit length; rotations
        /// assume unit length.
        /// </summary>
        public Quatd Normalized()
        {
            double length = Math.Sqrt(X * X + Y * Y + Z * Z + W * W);
            return new Quatd(X / length, Y / length, Z / length, W / length);
        }

        /// <summary>
        /// q v q*, written out as v + w t + (q × t) with t = 2 (q × v).
        /// </summary>
        public Vec3d Rotate(Vec3d v)
        {
            double tx = 2 * (Y * v.Z - Z * v.Y);
            double ty = 2 * (Z * v.X - X * v.Z);
            double tz = 2 * (X * v.Y - Y * v.X);
            return new Vec3d(
                v.X + W * tx + (Y * tz - Z * ty),
                v.Y + W * ty + (Z * tx - X * tz),
                v.Z + W * tz + (X * ty - Y * tx));
        }

        /// <summary>
        /// a * b applies b first, then a, as in the engine.
        /// </summary>
        public static Quatd operator *(Quatd a, Quatd b)
        {
            return new Quatd(
                a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }

        /// <summary>
        /// The game's reference transform points `up` along the nose and `forward` out of the
        /// belly, while the archive's model frame has +Z at the nose and +Y on top. So model +Z
        /// maps to `up` and model +Y to `-forward`. NaN inputs give a non-finite result for the
        /// caller to reject.
        /// </summary>
        public static Quatd FromKspReference(Vec3d forward, Vec3d up)
        {
            Vec3d z = up.Normalized();
            Vec3d top = forward * -1;
            // Remove the part along the nose so the axes stay perpendicular.
            Vec3d y = (top - z * Dot(top, z)).Normalized();
            Vec3d x = Cross(y, z);
            return FromAxes(x, y, z).Normalized();
        }

        /// <summary>
        /// Compass heading (0 north, 90 east, [0, 360)) of the nose projected on the local
        /// horizontal plane, the directions of increasing latitude and longitude at the point.
        /// </summary>
        public double HeadingDegrees(double latDeg, double lonDeg)
        {
            double lat = latDeg * (Math.PI / 180.0);
            double lon = lonDeg * (Math.PI / 180.0);
            var north = new Vec3d(-Math.Sin(lat) * Math.Cos(lon), Math.Cos(lat), -Math.Sin(lat) * Math.Sin(lon));
            var east = new Vec3d(-Math.Sin(lon), 0, Math.Cos(lon));
            Vec3d nose = Rotate(new Vec3d(0, 0, 1));
            double heading = Math.Atan2(Dot(nose, east), Dot(nose, north)) * (180.0 / Math.PI);
            if (heading < 0) heading += 360;
            // A tiny negative angle rounds up to 360, which is north again.
            if (heading >= 360) heading -= 360;
            return heading;
        }

        private static double Dot(Vec3d a, Vec3d b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        private static Vec3d Cross(Vec3d a, Vec3d b)
        {
            return new Vec3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// Rotation matrix (columns x, y, z) to quaternion, taking the largest diagonal term as
        /// the divisor so it stays accurate for every rotation.
        /// </summary>
        private static Quatd FromAxes(Vec3d x, Vec3d y, Vec3d z)
        {
            double trace = x.X + y.Y + z.Z;
            if (trace > 0)
            {
                double s = Math.Sqrt(trace + 1) * 2;
                return new Quatd((y.Z - z.Y) / s, (z.X - x.Z) / s, (x.Y - y.X) / s, s / 4);
            }
            if (x.X > y.Y && x.X > z.Z)
            {
                double s = Math.Sqrt(1 + x.X - y.Y - z.Z) * 2;
                return new Quatd(s / 4, (y.X + x.Y) / s, (z.X + x.Z) / s, (y.Z - z.Y) / s);
            }
            if (y.Y > z.Z)
            {
                double s = Math.Sqrt(1 + y.Y - x.X - z.Z) * 2;
                return new Quatd((y.X + x.Y) / s, s / 4, (z.Y + y.Z) / s, (z.X - x.Z) / s);
            }
            double t = Math.Sqrt(1 + z.Z - x.X - y.Y) * 2;
            return new Quatd((z.X + x.Z) / t, (z.Y + y.Z) / t, t / 4, (x.Y - y.X) / t);
        }
    }
}
