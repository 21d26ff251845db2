using System;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// One bounded, state-mutating step in a replicated phase presentation cycle.
    /// </summary>
    internal readonly struct ReplicatedPhasePresentationStep
    {
        /// <summary>
        /// Creates an immutable public-state authoring step.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="phaseId"/> is null.</exception>
        internal ReplicatedPhasePresentationStep(ReplicatedPhasePresentationKind kind, string phaseId)
        {
            Kind = kind;
            // Null is rejected here. However, default(ReplicatedPhasePresentationStep) skips this
            // constructor and leaves PhaseId null.
            PhaseId = phaseId ?? throw new ArgumentNullException(nameof(phaseId));
        }

        /// <summary>Runtime behavior transition to replicate.</summary>
        internal ReplicatedPhasePresentationKind Kind { get; }

        /// <summary>Authored public phase identity to pass to the transition API.</summary>
        internal string PhaseId { get; }
    }
}
