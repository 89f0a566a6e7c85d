namespace KerbTac.Core
{
    /// <summary>
    /// Assigns a role to a separated part; the first matching rule wins.
    /// </summary>
    public static class StageRoleAssigner
    {
        public static string Assign(
            bool isFairing, bool isExternalTank, bool isDockedSeparation, bool isPayload,
            int priorSeparatedStages)
        {
            // The order decides ties: a docked separation is a payload even when it is also a
            // fairing.
            if (isDockedSeparation || isPayload) return "payload";
            if (isFairing) return "fairing";
            if (isExternalTank) return "stage.et";
            // With no earlier separated stage, the part is a booster.
            if (priorSeparatedStages <= 0) return "stage.booster";
            return "stage.upper";
        }
    }
}
