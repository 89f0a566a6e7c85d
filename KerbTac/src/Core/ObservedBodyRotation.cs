using System;

namespace KerbTac.Core
{
    /// <summary>
    /// During time warp several samples fall due in one frame, but the body's transform only
    /// shows its rotation now. Keeping the last two observed rotations gives the spin rate, so the
    /// rotation at another UT can be worked out.
    /// </summary>
    public sealed class ObservedBodyRotation
    {
        private int _count;
        private double _previousUt;
        private Quatd _previous;
        private double _latestUt;
        private Quatd _latest;

        public void Observe(double ut, Quatd rotation)
        {
            // A second observation at the same UT would give no spin rate, so it replaces the
            // latest one.
            if (_count > 0 && ut == _latestUt)
            {
                _latest = rotation;
                return;
            }
            _previousUt = _latestUt;
            _previous = _latest;
            _latestUt = ut;
            _latest = rotation;
            if (_count < 2) _count++;
        }

        /// <summary>
        /// Slerps between the two observations and extrapolates at the same spin rate outside
        /// them. With one observation that one is the best guess; with none, Identity.
        /// </summary>
        public Quatd At(double ut)
        {
            if (_count == 0) return Quatd.Identity;
            if (_count == 1) return _latest;

            // The step from the previous rotation to the latest, taken the short way round.
            Quatd step = _latest * _previous.Conjugate();
            if (step.W < 0) step = new Quatd(-step.X, -step.Y, -step.Z, -step.W);
            double sinHalf = Math.Sqrt(step.X * step.X + step.Y * step.Y + step.Z * step.Z);
            if (sinHalf < 1e-12) return _latest;

            double halfAngle = Math.Atan2(sinHalf, step.W);
            double fraction = (ut - _previousUt) / (_latestUt - _previousUt);
            double half = halfAngle * fraction;
            double scale = Math.Sin(half) / sinHalf;
            var partial = new Quatd(step.X * scale, step.Y * scale, step.Z * scale, Math.Cos(half));
            return (partial * _previous).Normalized();
        }

        /// <summary>
        /// Anchoring the batch at the previous sample's rotation makes the batch run on from
        /// exactly where the last sample left off, up to the latest observation.
        /// </summary>
        public ObservedBodyRotation ForBatch(double anchorUt, Quatd anchorRotation)
        {
            var batch = new ObservedBodyRotation();
            batch.Observe(anchorUt, anchorRotation);
            if (_count > 0) batch.Observe(_latestUt, _latest);
            return batch;
        }
    }
}
