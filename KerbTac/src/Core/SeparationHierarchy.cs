using System;

namespace KerbTac.Core
{
    /// <summary>Rules for relating parts at a staging event.</summary>
    public static class SeparationHierarchy
    {
        /// <summary>Separations this many seconds apart or less belong to one event.</summary>
        public const double SameEventSeconds = 3.0;

        public static bool IsSameSeparationEvent(double ut, double otherUt)
        {
            // Inclusive: separations exactly 3.0 seconds apart still count as one event.
            return Math.Abs(ut - otherUt) <= SameEventSeconds;
        }

        /// <summary>An upper stage or payload without a previous role is promoted when it
        /// split from the previous vessel and weighs less than half of it.</summary>
        public static bool ShouldPromotePayload(
            string previousRole,
            string childRole,
            string childParentId,
            string previousId,
            double childMassKg,
            double previousMassKg)
        {
            // Only a previous vessel with no role can take a promotion.
            if (previousRole != null) return false;
            if (childRole != "stage.upper" && childRole != "payload") return false;

            if (string.IsNullOrEmpty(childParentId) || childParentId != previousId) return false;
            if (previousMassKg <= 0 || childMassKg <= 0) return false;
            // Strictly less than half. Example: next to a 10000 kg vessel, 4999 kg is promoted and
            // 5000 kg is not.
            return childMassKg < previousMassKg * 0.5;
        }
    }

    /// <summary>Decides which separated vessels take part in stage lineage.</summary>
    public static class StageLineagePolicy
    {
        public static bool IsEligibleForLineage(bool existedAtStart, bool loaded, bool dockedSeparation)
        {
            // Unloaded vessels never qualify. Vessels present at start qualify only through a
            // docked separation.
            return loaded && (!existedAtStart || dockedSeparation);
        }
    }
}
