using System;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Schedules a client's single manifest hello. Begin opens a random initial window of up to
    /// two seconds, so many clients joining together do not send at once; after it the hello goes
    /// out on the first poll with a nonzero network tick. Eight seconds after the window the
    /// negotiation times out, so a hello is sent or abandoned within ten seconds of Begin.
    /// </summary>
    internal sealed class BossManifestHelloSchedule
    {
        internal const double MaximumInitialWindowSeconds = 2d;
        internal const double NegotiationSeconds = 8d;
        private readonly Random _random = new Random();
        private double _sendAfter;
        private double _deadline;

        internal bool IsPending { get; private set; }

        /// <summary>
        /// Arms the schedule, replacing any earlier one. False, with nothing armed, when the clock
        /// reading is not a finite non-negative number.
        /// </summary>
        internal bool Begin(double now)
        {
            IsPending = false;
            if (!IsValidTime(now)) return false;
            _sendAfter = now + _random.NextDouble() * MaximumInitialWindowSeconds;
            _deadline = _sendAfter + NegotiationSeconds;
            IsPending = true;
            return true;
        }

        /// <summary>
        /// Send is returned once, and the schedule then stops. TimedOut also stops it. Polls while
        /// nothing is pending return Inactive.
        /// </summary>
        internal BossManifestHelloPoll Poll(uint localTick, double now)
        {
            if (!IsPending) return BossManifestHelloPoll.Inactive;
            // An unusable clock can never reach the window, so it ends the negotiation at once.
            if (!IsValidTime(now) || now >= _deadline)
            {
                Stop();
                return BossManifestHelloPoll.TimedOut;
            }
            if (now < _sendAfter || localTick == 0u) return BossManifestHelloPoll.Waiting;
            Stop();
            return BossManifestHelloPoll.Send;
        }

        internal void Stop()
        {
            IsPending = false;
        }

        private static bool IsValidTime(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
    }
}
