// Stand-in for the game's celestial bodies, Keplerian orbits and double-precision vector. It is
// not the real game: a body turns about world +Y with the game clock, and an orbit gives real
// positions from its elements by Kepler's equation, in the game's z-up inertial frame.
using System;
using UnityEngine;

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static Vector3d operator *(double d, Vector3d a) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
}

public class CelestialBody
{
    private readonly Transform _bodyTransform = new Transform();

    public string bodyName;
    public string name;
    /// <summary>Metres.</summary>
    public double Radius;
    /// <summary>m^3/s^2.</summary>
    public double gravParameter;
    public double atmosphereDepth;
    public double sphereOfInfluence;
    /// <summary>Seconds per turn; 0 means the body does not turn.</summary>
    public double rotationPeriod;
    /// <summary>Degrees turned at UT 0.</summary>
    public double initialRotation;
    /// <summary>Its own orbit about its parent body; null for the root body.</summary>
    public Orbit orbit;

    /// <summary>
    /// Maps body-fixed to world. Its rotation is worked out from the game clock on each read, so
    /// it always matches the current UT.
    /// </summary>
    public Transform bodyTransform
    {
        get
        {
            double half = RotationDegreesAt(Planetarium.GetUniversalTime()) * Math.PI / 360.0;
            _bodyTransform.rotation = new Quaternion(0f, (float)Math.Sin(half), 0f, (float)Math.Cos(half));
            return _bodyTransform;
        }
    }

    internal double RotationDegreesAt(double ut)
    {
        double turned = rotationPeriod > 0.0 ? 360.0 * ut / rotationPeriod : 0.0;
        // Reduced before use, so the float quaternion keeps its precision late in a game.
        double angle = (initialRotation + turned) % 360.0;
        return angle < 0.0 ? angle + 360.0 : angle;
    }
}

/// <summary>
/// Angles in degrees except the mean anomaly at epoch (radians). Elliptic (e &lt; 1, a &gt; 0)
/// and hyperbolic (e &gt; 1, a &lt; 0) orbits.
/// </summary>
public class Orbit
{
    public double semiMajorAxis;
    public double eccentricity;
    public double inclination;
    public double LAN;
    public double argumentOfPeriapsis;
    public double meanAnomalyAtEpoch;
    public double epoch;
    public CelestialBody referenceBody;

    public Orbit()
    {
    }

    public Orbit(double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body)
    {
        inclination = inc;
        eccentricity = e;
        semiMajorAxis = sma;
        LAN = lan;
        argumentOfPeriapsis = argPe;
        meanAnomalyAtEpoch = mEp;
        epoch = t;
        referenceBody = body;
    }

    /// <summary>
    /// Position relative to the body's centre at this UT, in the z-up inertial frame.
    /// </summary>
    public Vector3d getRelativePositionAtUT(double ut)
    {
        double a = semiMajorAxis;
        double e = eccentricity;
        double mu = referenceBody.gravParameter;
        double px, py;
        if (e < 1.0)
        {
            double n = Math.Sqrt(mu / (a * a * a));
            double m = meanAnomalyAtEpoch + n * (ut - epoch);
            m %= 2.0 * Math.PI;
            if (m < 0.0)
                m += 2.0 * Math.PI;
            double eccentricAnomaly = SolveElliptic(m, e);
            px = a * (Math.Cos(eccentricAnomaly) - e);
            py = a * Math.Sqrt(1.0 - e * e) * Math.Sin(eccentricAnomaly);
        }
        else
        {
            double n = Math.Sqrt(mu / -(a * a * a));
            double m = meanAnomalyAtEpoch + n * (ut - epoch);
            double h = SolveHyperbolic(m, e);
            px = a * (Math.Cosh(h) - e);
            py = -a * Math.Sqrt(e * e - 1.0) * Math.Sinh(h);
        }

        // Perifocal to inertial: turn by the argument of periapsis in the orbital plane, tilt by
        // the inclination about the node line, then turn by the LAN about z.
        double w = argumentOfPeriapsis * Math.PI / 180.0;
        double i = inclination * Math.PI / 180.0;
        double o = LAN * Math.PI / 180.0;
        double x1 = px * Math.Cos(w) - py * Math.Sin(w);
        double y1 = px * Math.Sin(w) + py * Math.Cos(w);
        double y2 = y1 * Math.Cos(i);
        double z2 = y1 * Math.Sin(i);
        return new Vector3d(
            x1 * Math.Cos(o) - y2 * Math.Sin(o),
            x1 * Math.Sin(o) + y2 * Math.Cos(o),
            z2);
    }

    /// <summary>
    /// Newton's method on E - e sin E = M; starting at pi keeps high eccentricities converging.
    /// </summary>
    private static double SolveElliptic(double m, double e)
    {
        double eccentricAnomaly = e < 0.8 ? m : Math.PI;
        for (int k = 0; k < 50; k++)
        {
            double step = (eccentricAnomaly - e * Math.Sin(eccentricAnomaly) - m) / (1.0 - e * Math.Cos(eccentricAnomaly));
            eccentricAnomaly -= step;
            if (Math.Abs(step) < 1e-12)
                break;
        }
        return eccentricAnomaly;
    }

    /// <summary>
    /// Newton's method on e sinh H - H = M.
    /// </summary>
    private static double SolveHyperbolic(double m, double e)
    {
        double h = Math.Sign(m) * Math.Log(2.0 * Math.Abs(m) / e + 1.8);
        for (int k = 0; k < 100; k++)
        {
            double step = (e * Math.Sinh(h) - h - m) / (e * Math.Cosh(h) - 1.0);
            h -= step;
            if (Math.Abs(step) < 1e-12)
                break;
        }
        return h;
    }
}
