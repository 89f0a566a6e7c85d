/*
 * Stands in when no combat add-on is found: it is never available, reports a neutral craft at full
 * health and never produces locks or effects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KerbTac.Recorder.Bda
{
    public sealed class NullBdaAdapter : IBdaAdapter
    {
        private static readonly BdaLockSnapshot[] NoLocks = new BdaLockSnapshot[0];
        private static readonly BdaEffectSnapshot[] NoEffects = new BdaEffectSnapshot[0];

        public bool IsAvailable { get { return false; } }

        /// <summary>
        /// The vessel is ignored; every call returns the same neutral values, with no team, weapon
        /// or target.
        /// </summary>
        public BdaVesselSnapshot Snapshot(Vessel vessel)
        {
            return new BdaVesselSnapshot
            {
                Team = null,
                Side = "neutral",
                Health = 1.0f,
                PrimaryWeapon = null,
                LockedTargetId = null
            };
        }

        public IReadOnlyList<BdaLockSnapshot> DrainClosedLocks()
        {
            return NoLocks;
        }

        public IReadOnlyList<BdaEffectSnapshot> DrainEffects()
        {
            return NoEffects;
        }
    }
}
