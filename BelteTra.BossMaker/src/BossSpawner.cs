using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelteTra.BossMaker
{
    /// <summary>Server-authored request to spawn one boss.</summary>
    public sealed class BossSpawnRequest
    {
        /// <summary>
        /// Defaults to empty rather than null. The request is not validated here.
        /// </summary>
        public string BossId { get; set; } = string.Empty;

        public Vector3 Position { get; set; }

        /// <summary>
        /// Defaults to identity because default(Quaternion) is all zeros and is not a usable
        /// rotation.
        /// </summary>
        public Quaternion Rotation { get; set; } = Quaternion.identity;

        /// <summary>Optional externally supplied correlation identifier.</summary>
        public string EncounterId { get; set; }

        /// <summary>Optional caller effect identifier.</summary>
        public string IdempotencyKey { get; set; }

        /// <summary>Explicit encounter seed.</summary>
        public int? DeterministicSeed { get; set; }

        /// <summary>Protected introduction window, in seconds.</summary>
        public float IntroductionGraceSeconds { get; set; }
    }

    /// <summary>Stable failure categories for spawn requests.</summary>
    public enum BossSpawnFailureReason
    {
        /// <summary>
        /// Members take their values from position. Inserting or reordering changes the number of
        /// every later member.
        /// </summary>
        None,
        RuntimeUnavailable,
        InvalidRequest,
        TemplateUnavailable,
        ClassificationFailed,
        NetworkUnavailable,
        AuthorityRequired,
        SpawnFailed,
        ActiveInstanceLimit,
        ManifestContentMismatch,
        UnsupportedRuntimeSurface
    }

    /// <summary>Outcome and owned-instance handle of a spawn.</summary>
    public sealed class BossSpawnResult
    {
        /// <summary>
        /// The setters are internal, so only this assembly can build results.
        /// </summary>
        public bool Success { get; internal set; }

        public BossSpawnFailureReason FailureReason { get; internal set; }

        public string Message { get; internal set; } = string.Empty;

        public BossInstanceHandle Handle { get; internal set; }

        internal static BossSpawnResult Failed(
            BossSpawnFailureReason reason,
            string message
        )
        {
            // Success stays false and Handle stays null.
            return new BossSpawnResult { FailureReason = reason, Message = message, };
        }

        internal static BossSpawnResult Succeeded(BossInstanceHandle handle)
        {
            return new BossSpawnResult
            {
                Success = true,
                Handle = handle,
                Message = "Spawn completed."
            };
        }
    }

    /// <summary>Handle to an object explicitly spawned and owned by this API.</summary>
    public sealed class BossInstanceHandle
    {
        public string BossId { get; internal set; } = string.Empty;

        public string EncounterId { get; internal set; } = string.Empty;

        public GameObject GameObject { get; internal set; }

        public Component NetworkObject { get; internal set; }

        public IBossRuntimeController Controller { get; internal set; }

        /// <summary>
        /// False when no controller is set. The same applies to IsSpawned.
        /// </summary>
        public bool IsAlive => Controller != null && Controller.IsAlive;

        public bool IsSpawned => Controller != null && Controller.IsSpawned;

        /// <summary>Encounter state snapshot; null when the controller does not expose one.</summary>
        public EncounterStateSnapshot EncounterState =>
            (Controller as IBossEncounterRuntimeController)?.EncounterState;

        /// <summary>Convenience accessor for the encounter state's active ability.</summary>
        public EncounterAbilitySnapshot ActiveAbility => EncounterState?.ActiveAbility;

        /// <summary>Owned minions; empty when the controller lacks ownership tracking.</summary>
        public IReadOnlyList<BossOwnedMinionSnapshot> OwnedMinions =>
            (Controller as IBossEncounterRuntimeControllerV3)?.OwnedMinions
            ?? Array.Empty<BossOwnedMinionSnapshot>();

        /// <summary>Active modifiers from the controller or the encounter state; empty when unavailable.</summary>
        public IReadOnlyList<BossActiveModifierSnapshot> ActiveModifiers =>
            (Controller as IBossEncounterRuntimeControllerV4)?.ActiveModifiers
            ?? EncounterState?.ActiveModifiers
            ?? Array.Empty<BossActiveModifierSnapshot>();

        /// <summary>Hook state from the controller or the encounter state; null when unavailable.</summary>
        public BossHookStateSnapshot HookState =>
            (Controller as IBossEncounterRuntimeControllerV4)?.HookState
            ?? EncounterState?.HookState;
    }

    /// <summary>
    /// Static facade. AttachRuntime accepts null, which acts as a detach.
    /// </summary>
    public static class BossSpawner
    {
        private static IBossSpawnRuntime _runtime;

        internal static void AttachRuntime(IBossSpawnRuntime runtime)
        {
            _runtime = runtime;
        }

        internal static void DetachRuntime(IBossSpawnRuntime runtime)
        {
            if (ReferenceEquals(_runtime, runtime))
            {
                _runtime = null;
            }
        }

        /// <summary>
        /// Asks the runtime to spawn the requested boss as a server-authored object.
        /// </summary>
        public static BossSpawnResult TrySpawn(BossSpawnRequest request)
        {
            // Only a null request is rejected here. All other request checks are left to the
            // runtime.
            if (request == null)
            {
                return BossSpawnResult.Failed(
                    BossSpawnFailureReason.InvalidRequest,
                    "Spawn request cannot be null."
                );
            }

            // The field is read once into a local, so a concurrent detach cannot null it between
            // the check and the call.
            var runtime = _runtime;
            if (runtime == null)
            {
                // A missing runtime is reported as NetworkUnavailable.
                return BossSpawnResult.Failed(
                    BossSpawnFailureReason.NetworkUnavailable,
                    "BossMakerAPI runtime is not ready."
                );
            }

            try
            {
                return runtime.TrySpawn(request);
            }
            catch (Exception exception)
            {
                // Any exception becomes SpawnFailed, with the type name and message in the text.
                return BossSpawnResult.Failed(
                    BossSpawnFailureReason.SpawnFailed,
                    $"Boss spawn failed safely: {exception.GetType().Name}: {exception.Message}"
                );
            }
        }
    }
}
