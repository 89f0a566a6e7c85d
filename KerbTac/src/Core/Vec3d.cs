using System;

namespace KerbTac.Core
{
    /// <summary>
    /// Double-precision vector, so body-fixed positions keep metre accuracy far from the origin
    /// where single precision would not.
    /// </summary>
    public struct Vec3d
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public Vec3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// netstandard2.0 has no double.IsFinite, and the game reports NaN or infinity for
        /// values it cannot compute.
        /// </summary>
        public static bool IsFiniteNumber(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public bool IsFinite
        {
            get { return IsFiniteNumber(X) && IsFiniteNumber(Y) && IsFiniteNumber(Z); }
        }

        public double LengthSquared
        {
            get { return X * X + Y * Y + Z * Z; }
        }

        /// <summary>
        /// A zero vector stays zero, so an unset direction scales to no velocity instead of NaN.
        /// </summary>
        public Vec3d Normalized()
        {
            double length = Math.Sqrt(LengthSquared);
            if (!(length > 0)) return this;
            return new Vec3d(X / length, Y / length, Z / length);
        }

        /// <summary>
        /// Angle between the two directions in degrees (0..180). A zero-length or NaN vector has no
        /// direction, so it counts as no change (0). Atan2 stays accurate for tiny angles where
        /// acos of the dot product would not.
        /// </summary>
        public double AngleDegrees(Vec3d other)
        {
            if (!(LengthSquared > 0) || !(other.LengthSquared > 0)) return 0;
            double cx = Y * other.Z - Z * other.Y;
            double cy = Z * other.X - X * other.Z;
            double cz = X * other.Y - Y * other.X;
            double cross = Math.Sqrt(cx * cx + cy * cy + cz * cz);
            double dot = X * other.X + Y * other.Y + Z * other.Z;
            return Math.Atan2(cross, dot) * (180.0 / Math.PI);
        }

        public static Vec3d operator +(Vec3d a, Vec3d b)
        {
            return new Vec3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vec3d operator -(Vec3d a, Vec3d b)
        {
            return new Vec3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vec3d operator *(Vec3d v, double scale)
        {
            return new Vec3d(v.X * scale, v.Y * scale, v.Z * scale);
        }
    }
}
