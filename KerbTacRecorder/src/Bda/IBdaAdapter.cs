/*
 * Contract for per-vessel combat snapshots and for draining closed radar locks and effects between
 * polls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KerbTac.Recorder.Bda
{
    public interface IBdaAdapter
    {
        bool IsAvailable { get; }
        BdaVesselSnapshot Snapshot(Vessel vessel);
        IReadOnlyList<BdaLockSnapshot> DrainClosedLocks();
        IReadOnlyList<BdaEffectSnapshot> DrainEffects();
    }
}
