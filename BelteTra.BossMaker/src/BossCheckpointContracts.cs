/*
 * Holds immutable execution-claim identities and checkpoints that pair a state snapshot with a
 * validated, ordered set of those claims. A claim's identity is its kind, sequence and operation
 * key, with the key compared ordinally; equality and hashing both use exactly these three fields.
 * The checkpoint constructor relies on that identity in a HashSet to reject duplicates while it
 * walks the input once, checking the claim budget, nulls, sequence bounds and lifecycle
 * compatibility for each claim. It then sorts its private copy, so the same claims supplied in any
 * order produce the same exposed list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BelteTra.BossMaker
{
    public sealed class EncounterExecutionClaimSnapshot : IEquatable<EncounterExecutionClaimSnapshot>
    {
        public EncounterExecutionClaimSnapshot(
            EncounterExecutionKind kind,
            long sequence,
            string operationKey)
        {
            // Enum.IsDefined rejects values cast into the enum that match no declared member,
            // which a plain range check would miss for a non-contiguous enum.
            if (!Enum.IsDefined(typeof(EncounterExecutionKind), kind))
            {
                throw new ArgumentOutOfRangeException(nameof(kind));
            }
            // Sequences are never negative, and only a Start claim is barred from 0: (Start, 0,
            // key) throws, while (Reward, 0, key) is accepted.
            if (sequence < 0L || (kind == EncounterExecutionKind.Start && sequence == 0L))
            {
                throw new ArgumentOutOfRangeException(nameof(sequence));
            }
            // The key is checked against the shared operation-key limit before any field is
            // assigned, so a rejected key leaves no partly built claim.
            EncounterContractValidation.RequireSafeToken(operationKey, nameof(operationKey), EncounterContractValidation.MaximumOperationKeyLength);
            Kind = kind;
            Sequence = sequence;
            OperationKey = operationKey;
        }

        public EncounterExecutionKind Kind { get; }
        public long Sequence { get; }
        public string OperationKey { get; }

        public bool Equals(EncounterExecutionClaimSnapshot other)
        {
            return other != null && Kind == other.Kind && Sequence == other.Sequence &&
                   string.Equals(OperationKey, other.OperationKey, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) =>
            obj is EncounterExecutionClaimSnapshot snapshot && Equals(snapshot);

        /// <summary>
        /// Mixes the same three fields Equals compares, with the usual multiply-by-397 then xor
        /// step, inside unchecked so multiplication overflow wraps rather than throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = (int)Kind;
                hash = (hash * 397) ^ Sequence.GetHashCode();
                return (hash * 397) ^ StringComparer.Ordinal.GetHashCode(OperationKey);
            }
        }
    }

    public sealed class EncounterCheckpointSnapshot
    {
        public EncounterCheckpointSnapshot(
            EncounterStateSnapshot snapshot,
            IEnumerable<EncounterExecutionClaimSnapshot> executionClaims)
        {
            // The throw expression runs before any claim is read, so the later checks against
            // snapshot.Sequence and snapshot.Lifecycle never see null.
            Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            if (executionClaims == null) throw new ArgumentNullException(nameof(executionClaims));
            var copy = new List<EncounterExecutionClaimSnapshot>();
            var seen = new HashSet<EncounterExecutionClaimSnapshot>();
            foreach (EncounterExecutionClaimSnapshot claim in executionClaims)
            {
                // The budget is checked before the next claim is added: an input of exactly
                // MaximumExecutionClaims entries passes, and the first entry beyond that throws,
                // even when that entry is null.
                if (copy.Count >= EncounterStateMachine.MaximumExecutionClaims)
                {
                    throw new ArgumentException(
                        "The checkpoint execution-claim budget is exceeded.",
                        nameof(executionClaims));
                }
                if (claim == null)
                {
                    throw new ArgumentException(
                        "Execution claims cannot contain null entries.", nameof(executionClaims));
                }
                // A claim may equal the checkpoint's sequence but not exceed it; with snapshot
                // sequence 5, a claim at 5 passes and a claim at 6 throws.
                if (claim.Sequence > snapshot.Sequence)
                {
                    throw new ArgumentException(
                        "Execution claims cannot refer to a future sequence.",
                        nameof(executionClaims));
                }
                // This sits inside the loop, so a Preparing checkpoint with an empty claim list is
                // accepted and only the first claim makes it throw.
                if (snapshot.Lifecycle == EncounterLifecycleState.Preparing)
                {
                    throw new ArgumentException(
                        "A preparing encounter cannot have execution claims.",
                        nameof(executionClaims));
                }
                // Reward claims fit Rewards or Cleanup checkpoints, Cleanup claims fit only
                // Cleanup, and other kinds meet no lifecycle rule here beyond the Preparing one.
                if (claim.Kind == EncounterExecutionKind.Reward &&
                    snapshot.Lifecycle != EncounterLifecycleState.Rewards &&
                    snapshot.Lifecycle != EncounterLifecycleState.Cleanup)
                {
                    throw new ArgumentException(
                        "Reward claims require a reward or cleanup checkpoint.",
                        nameof(executionClaims));
                }
                if (claim.Kind == EncounterExecutionKind.Cleanup &&
                    snapshot.Lifecycle != EncounterLifecycleState.Cleanup)
                {
                    throw new ArgumentException(
                        "Cleanup claims require a cleanup checkpoint.",
                        nameof(executionClaims));
                }
                // HashSet uses the claim's own Equals and GetHashCode, so two separate objects
                // with the same kind, sequence and key count as a duplicate.
                if (!seen.Add(claim))
                {
                    throw new ArgumentException(
                        "Execution claims cannot contain duplicate identities.",
                        nameof(executionClaims));
                }
                copy.Add(claim);
            }
            // Orders by the enum's numeric kind, then sequence, then ordinal key; for example
            // (Start, 2, "b") and (Start, 2, "a") end up with "a" first.
            copy.Sort((left, right) =>
            {
                int byKind = left.Kind.CompareTo(right.Kind);
                if (byKind != 0)
                {
                    return byKind;
                }
                int bySequence = left.Sequence.CompareTo(right.Sequence);
                return bySequence == 0
                    ? StringComparer.Ordinal.Compare(
                        left.OperationKey, right.OperationKey)
                    : bySequence;
            });
            // The wrapped list is the constructor's own copy, so later changes to the caller's
            // enumerable cannot alter the checkpoint's claims.
            ExecutionClaims = new ReadOnlyCollection<EncounterExecutionClaimSnapshot>(copy);
        }

        public EncounterStateSnapshot Snapshot { get; }
        public IReadOnlyList<EncounterExecutionClaimSnapshot> ExecutionClaims { get; }
    }
}
