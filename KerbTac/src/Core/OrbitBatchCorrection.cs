namespace KerbTac.Core
{
    /// <summary>
    /// Corrected longitudes can leave the valid range, and the archive expects [-180, 180).
    /// </summary>
    public static class OrbitBatchCorrection
    {
        public static double Wrap(double lonDeg)
        {
            double shifted = (lonDeg + 180) % 360;
            if (shifted < 0) shifted += 360;
            // A tiny negative remainder rounds up to 360, which is -180 again.
            if (shifted >= 360) shifted -= 360;
            return shifted - 180;
        }
    }
}
