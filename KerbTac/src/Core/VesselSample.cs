namespace KerbTac.Core
{
    /// <summary>
    /// One track row. Fields rather than properties, because samplers add resource totals onto
    /// them by ref. Optional columns are null when unknown, so a recorded zero stays distinct.
    /// </summary>
    public struct VesselSample
    {
        public double T;
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public Quatd Attitude;

        public double? VelocityX;
        public double? VelocityY;
        public double? VelocityZ;
        public double? Throttle;
        public double? Mass;
        public double? GeeForce;
        public double? Stage;
        public double? Heading;
        public double? VerticalSpeed;
        public double? SurfaceSpeed;
        public double? Ias;
        public double? Mach;
        public double? Aoa;
        public double? Aos;
        public double? Agl;
        public double? DynPressure;
        public double? PitchInput;
        public double? RollInput;
        public double? YawInput;
        public double? Gear;
        public double? Flaps;
        public double? Brakes;
        public double? Health;
        public double? LiquidFuel;
        public double? Oxidizer;
        public double? ElectricCharge;
        public double? MonoPropellant;

        public string Situation;

        /// <summary>Unloaded vessels only yield a position, so every optional column stays null.</summary>
        public static VesselSample PositionOnly(double ut, double lat, double lon, double alt, Quatd attitude, string situation)
        {
            return new VesselSample
            {
                T = ut,
                Latitude = lat,
                Longitude = lon,
                Altitude = alt,
                Attitude = attitude,
                Situation = situation
            };
        }
    }
}
