/*
 * Rotates a velocity by the attitude's conjugate into a local frame, then returns Aoa from
 * atan2(-Y, Z) and Aos from atan2(X, Z), in degrees.
 */
using System;
using KerbTac.Core;

namespace KerbTac
{
    public struct FlightAngles
    {
        public double Aoa;
        public double Aos;

        public static FlightAngles Compute(Vec3d velocityBf, Quatd attitude)
        {
            Vec3d local = attitude.Conjugate().Rotate(velocityBf);
            return new FlightAngles
            {
                Aoa = Math.Atan2(-local.Y, local.Z) * (180.0 / Math.PI),
                Aos = Math.Atan2(local.X, local.Z) * (180.0 / Math.PI)
            };
        }
    }
}
