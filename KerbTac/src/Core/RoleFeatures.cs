namespace KerbTac.Core
{
    /// <summary>
    /// Part and module evidence for one vessel, consumed by the role classifier.
    /// </summary>
    public sealed class RoleFeatures
    {
        /// <summary>
        /// Plain flags that default to false; a missing feature reads as absent.
        /// </summary>
        public bool IsFairing;

        public bool IsStage;

        public bool HasRadar;
        public bool HasLauncher;
        public bool HasWeapon;
        public bool HasWheel;
        public bool HasRotor;

        public bool HasRocketEngine;

        public bool HasDecoupler;

        public bool StartedSplashed;
    }
}
