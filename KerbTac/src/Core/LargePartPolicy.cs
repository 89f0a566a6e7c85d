namespace KerbTac.Core
{
    /// <summary>Size rules: dry mass, part count, or a fuel tank together with an engine.</summary>
    public static class LargePartPolicy
    {
        /// <summary>
        /// A vessel is large when any one rule holds. Example: 300 kg and 3 parts, but carrying a
        /// tank and an engine, counts as large.
        /// </summary>
        public const double MinDryMassKg = 500;
        public const int MinPartCount = 8;

        public static bool IsLarge(double dryMassKg, int partCount, bool hasFuelTank, bool hasEngine)
        {
            return dryMassKg >= MinDryMassKg || partCount >= MinPartCount || (hasFuelTank && hasEngine);
        }

        /// <summary>
        /// Separated parts count only when they are a fairing, a command part, a fuel tank
        /// or an engine. Fairings and command parts always count; tanks and engines must
        /// also be large.
        /// </summary>
        public static bool IsSeparatedPartLarge(
            double massKg,
            int partCount,
            bool hasFuelTank,
            bool hasEngine,
            bool isFairing,
            bool hasCommand = false)
        {
            // Without one of these features even a heavy part returns false. Example: a 2000 kg
            // part with no fairing, command, tank or engine.
            if (!isFairing && !hasCommand && !hasFuelTank && !hasEngine) return false;
            return isFairing || hasCommand || IsLarge(massKg, partCount, hasFuelTank, hasEngine);
        }
    }
}
