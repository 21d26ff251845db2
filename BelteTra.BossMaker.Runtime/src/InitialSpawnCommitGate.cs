/*
 * Guards a single publication of a planned initial spawn: TryCommit moves the gate from Planning
 * through Publishing to Committed, and any failure, exception or Abort ends it in Aborted. The
 * state is re-checked after each callback, so an isUsable or publish delegate that calls Abort on
 * this gate makes the attempt fail even when the callback itself reports success. Committed and
 * Aborted are terminal, and no path here leads back to Planning.
 */
using System;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// One-way, in-process transition from a fully locally planned boss body to its one permitted registry publication.
    /// </summary>
    internal sealed class InitialSpawnCommitGate
    {
        private InitialSpawnCommitState _state;

        internal bool IsCommitted => _state == InitialSpawnCommitState.Committed;
        internal bool IsAborted => _state == InitialSpawnCommitState.Aborted;

        /// <summary>
        /// Re-reads encounter usability before and after the only publication and commits only if both hold.
        /// Every non-success path aborts the gate.
        /// </summary>
        internal bool TryCommit(Func<bool> isUsable, InitialSpawnPublisher publish, out string error)
        {
            // A second call, including one made from inside a callback while Publishing, is
            // refused here without touching the state, so a committed gate stays committed.
            if (_state != InitialSpawnCommitState.Planning)
            {
                error = $"Initial spawn publication cannot start from {_state}.";
                return false;
            }

            // Entering Publishing before any callback runs is what lets the post-callback checks
            // detect an Abort made during that callback.
            _state = InitialSpawnCommitState.Publishing;
            try
            {
                // Null arguments are thrown inside the try so they reach the catch and abort the
                // gate like any other failure.
                if (isUsable == null) throw new ArgumentNullException(nameof(isUsable));
                if (publish == null) throw new ArgumentNullException(nameof(publish));

                bool usableBeforePublish = isUsable();
                if (_state != InitialSpawnCommitState.Publishing)
                    return Fail("Initial spawn was aborted before publication.", out error);
                if (!usableBeforePublish)
                    return Fail("Encounter is unavailable before initial publication.", out error);

                bool published = publish(out string publishError);
                if (_state != InitialSpawnCommitState.Publishing)
                    return Fail("Initial spawn was aborted during publication.", out error);
                // An empty or whitespace publisher message is replaced by a generic one, so the
                // caller gets a non-empty error.
                if (!published)
                    return Fail(string.IsNullOrWhiteSpace(publishError)
                        ? "Initial spawn publication was not accepted." : publishError, out error);

                // Usability is read a second time because publication may itself have made the
                // encounter unusable; the publication is not undone here, only reported as a
                // failure.
                bool usableAfterPublish = isUsable();
                if (_state != InitialSpawnCommitState.Publishing)
                    return Fail("Initial spawn was aborted during final validation.", out error);
                if (!usableAfterPublish)
                    return Fail("Encounter became unavailable during initial publication.", out error);

                _state = InitialSpawnCommitState.Committed;
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                return Fail($"Initial spawn publication failed: {exception.Message}", out error);
            }
        }

        internal bool Abort()
        {
            // Returns false when the gate is already terminal, so only the first Abort from
            // Planning or Publishing reports true.
            if (_state == InitialSpawnCommitState.Aborted || _state == InitialSpawnCommitState.Committed) return false;
            _state = InitialSpawnCommitState.Aborted;
            return true;
        }

        private bool Fail(string reason, out string error)
        {
            // The Abort result is discarded, and an already aborted gate simply stays aborted.
            _ = Abort();
            error = reason;
            return false;
        }
    }
}
