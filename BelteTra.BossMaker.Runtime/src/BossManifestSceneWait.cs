namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// The grace a peer gets to send its manifest hello once it has loaded the start scenes. The
    /// wait is armed once, by the first scene load, and ends when the hello arrives.
    /// </summary>
    internal sealed class BossManifestSceneWait
    {
        internal const double GraceSeconds = 15d;
        private bool _armed;
        private bool _completed;
        private double _deadline;

        /// <summary>
        /// Arms the wait on its first call. A later call changes nothing. False when the wait has
        /// already expired or the clock reading is unusable.
        /// </summary>
        internal bool ArmOnce(double now)
        {
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0d) return false;
            if (!_armed && !_completed)
            {
                _armed = true;
                _deadline = now + GraceSeconds;
            }
            return !IsExpired(now);
        }

        /// <summary>
        /// Only an armed, uncompleted wait expires: when now reaches the deadline or the clock
        /// reading is unusable.
        /// </summary>
        internal bool IsExpired(double now)
        {
            return _armed && !_completed && (double.IsNaN(now) || double.IsInfinity(now) || now >= _deadline);
        }

        internal void Complete()
        {
            _completed = true;
        }
    }
}
