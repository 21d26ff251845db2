/*
 * Captures a living boss's restorable state as an immutable value, and refuses to construct unless
 * every part checks out. The native item JSON, health, transform, encounter snapshot, ability
 * scheduler, reactive conditions and completed outcomes must each be in range and agree with one
 * another and with the marker. The marker and the owned-minion object are stored in encoded or
 * serialized form and are rebuilt on each property read. The completed outcome lists are copied,
 * checked and sorted once, during construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed class BossLivingCheckpoint
    {
        /// <summary>
        /// Encoded form of the marker; the Marker property decodes it on every read.
        /// </summary>
        private readonly BossSaveJsonObject _marker;
        /// <summary>
        /// Serialized text of the owned-minion object, or null when none was supplied; OwnedMinions
        /// parses it again on every access.
        /// </summary>
        private readonly string _ownedMinionsJson;
        /// <summary>
        /// Character limit for the native item JSON: 1,048,576.
        /// </summary>
        internal const int MaximumNativeItemJsonLength = 1024 * 1024;

        /// <summary>
        /// Any failed check throws, so no instance exists with inconsistent state: a null
        /// encounter, scheduler, conditions or stats argument throws ArgumentNullException, and
        /// every other violation throws ArgumentException.
        /// </summary>
        internal BossLivingCheckpoint(
            BossSavedItemMarker marker,
            string nativeSavedItemJson,
            int currentHealth,
            int maximumHealth,
            Vector3 position,
            Quaternion rotation,
            EncounterCheckpointSnapshot encounter,
            AbilitySchedulerCheckpoint scheduler,
            ReactiveConditionCheckpoint conditions,
            IEnumerable<string> completedActionResults,
            IEnumerable<string> completedPhaseAbilities,
            double? vanillaBossRemainingSeconds,
            BossStatModifierCheckpoint stats,
            BossSaveJsonObject ownedMinions = null)
        {
            _marker = BossSaveDocumentCodec.EncodeMarker(marker);
            // The native JSON must be non-null and within the length limit. It must parse to an
            // object whose "Exists" reads true and whose "ItemID" equals the marker's template id.
            if (nativeSavedItemJson == null ||
                nativeSavedItemJson.Length > MaximumNativeItemJsonLength ||
                !BossSaveJson.TryParse(nativeSavedItemJson, out var nativeValue, out _) ||
                !(nativeValue is BossSaveJsonObject native) ||
                !BossCheckpointJson.Bool(BossCheckpointJson.Get(native, "Exists")) ||
                BossCheckpointJson.Int32(BossCheckpointJson.Get(native, "ItemID")) != marker.TemplateItemId)
            {
                throw new ArgumentException("Living checkpoint native item must be a bounded existing item of the exact template.");
            }
            // Requires 1 <= current <= maximum <= the validator's maximum health, so a current
            // health of 0 throws and a checkpoint cannot describe a dead boss.
            if (maximumHealth <= 0 || maximumHealth > BossDefinitionValidator.MaximumHealth || currentHealth <= 0 || currentHealth > maximumHealth)
            {
                throw new ArgumentException("Living checkpoint requires bounded positive current and maximum health.");
            }
            RequireCoordinate(position.x);
            RequireCoordinate(position.y);
            RequireCoordinate(position.z);
            // The squared norm is summed in double and allowed to deviate from 1 by 0.001. For
            // example, (0,0,0,1) gives 1.0 and passes, while (0,0,0,0.9) gives 0.81 and throws.
            double rotationMagnitude = (double)rotation.x * rotation.x + (double)rotation.y * rotation.y +
                                       (double)rotation.z * rotation.z + (double)rotation.w * rotation.w;
            if (double.IsNaN(rotationMagnitude) || double.IsInfinity(rotationMagnitude) || Math.Abs(rotationMagnitude - 1.0) > 0.001)
            {
                throw new ArgumentException("Living checkpoint rotation must be finite and normalized.");
            }
            Encounter = encounter ?? throw new ArgumentNullException(nameof(encounter));
            Scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
            Conditions = conditions ?? throw new ArgumentNullException(nameof(conditions));
            Stats = stats ?? throw new ArgumentNullException(nameof(stats));
            EncounterStateSnapshot encounterState = encounter.Snapshot;
            // The encounter must be Active, for the marker's boss, and share the scheduler's seed.
            // Scheduler and conditions must hold the same capture time, at most 1e9, and the
            // encounter's time must not be after it. A null active phase is compared to the
            // conditions as an empty string, and the scheduler's phase is checked only when a
            // phase is active.
            if (encounterState.Lifecycle != EncounterLifecycleState.Active ||
                !string.Equals(encounterState.BossId, marker.BossId, StringComparison.Ordinal) ||
                encounterState.DeterministicSeed != scheduler.EncounterSeed ||
                !CheckpointCopies.IsTime(scheduler.CapturedServerTime) || scheduler.CapturedServerTime > 1000000000.0 ||
                !scheduler.CapturedServerTime.Equals(conditions.CapturedServerTime) ||
                encounterState.ServerTime > scheduler.CapturedServerTime ||
                !string.Equals(encounterState.ActivePhaseId ?? string.Empty, conditions.ActivePhaseId, StringComparison.Ordinal) ||
                encounterState.ActivePhaseEnteredServerTime != conditions.PhaseEnteredServerTime ||
                (encounterState.ActivePhaseId != null &&
                 !string.Equals(encounterState.ActivePhaseId, scheduler.PhaseId, StringComparison.Ordinal)))
            {
                throw new ArgumentException("Living checkpoint state, scheduler, conditions and specimen identities disagree.");
            }
            // A missing remainder skips the check; a present one must be a valid time, positive
            // and no longer than the validator's vanilla boss duration.
            if (vanillaBossRemainingSeconds.HasValue &&
                (!CheckpointCopies.IsTime(vanillaBossRemainingSeconds.Value) ||
                 vanillaBossRemainingSeconds.Value <= 0.0 || vanillaBossRemainingSeconds.Value > BossDefinitionValidator.MaximumVanillaBossDuration))
            {
                throw new ArgumentException("Living checkpoint native boss timer remainder is invalid.");
            }
            // Action results may contain no control characters, while phase abilities may contain
            // a newline as their separator.
            CompletedActionResults = CopyClaims(completedActionResults, false);
            CompletedPhaseAbilities = CopyClaims(completedPhaseAbilities, true);
            NativeSavedItemJson = nativeSavedItemJson;
            CurrentHealth = currentHealth;
            MaximumHealth = maximumHealth;
            Position = position;
            Rotation = rotation;
            VanillaBossRemainingSeconds = vanillaBossRemainingSeconds;
            // Serializing here keeps the checkpoint's minion data unchanged if the caller later
            // edits the object it passed in.
            _ownedMinionsJson = ownedMinions == null ? null : BossSaveJson.Serialize(ownedMinions);
        }

        internal BossSavedItemMarker Marker { get { return BossSaveDocumentCodec.DecodeMarker(_marker); } }
        /// <summary>
        /// The saved specimen and the scene its restored body belongs to: the active world scene,
        /// where the restore spawns it.
        /// </summary>
        internal (BossSavedItemMarker Marker, int SceneHandle) Trophy => (Marker, UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle);
        internal string NativeSavedItemJson { get; }
        internal int CurrentHealth { get; }
        internal int MaximumHealth { get; }
        internal Vector3 Position { get; }
        internal Quaternion Rotation { get; }
        internal EncounterCheckpointSnapshot Encounter { get; }
        internal AbilitySchedulerCheckpoint Scheduler { get; }
        internal ReactiveConditionCheckpoint Conditions { get; }
        internal IReadOnlyList<string> CompletedActionResults { get; }
        internal IReadOnlyList<string> CompletedPhaseAbilities { get; }
        internal double? VanillaBossRemainingSeconds { get; }
        internal BossStatModifierCheckpoint Stats { get; }
        internal BossSaveJsonObject OwnedMinions
        {
            get
            {
                // Null when no minions were captured; a parse failure surfaces as a
                // FormatException carrying the parser's message.
                if (_ownedMinionsJson == null) return null;
                if (!BossSaveJson.TryParse(_ownedMinionsJson, out var value, out string error))
                    throw new FormatException(error);
                return BossCheckpointJson.AsObject(value);
            }
        }

        private static IReadOnlyList<string> CopyClaims(IEnumerable<string> source, bool phaseAbilities)
        {
            // Copies the source with a limit of 4096 passed to the helper, then rejects ordinal
            // duplicates such as "a" given twice.
            ReadOnlyCollection<string> copy = CheckpointCopies.List(source, 4096);
            if (copy.Distinct(StringComparer.Ordinal).Count() != copy.Count)
                throw new ArgumentException("Living checkpoint completed outcomes contain duplicate identities.");
            foreach (string value in copy)
            {
                // Each entry must be non-blank and at most 1024 characters.
                if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 ||
                    value.Any(character => char.IsControl(character) && (!phaseAbilities || character != '\n')))
                    throw new ArgumentException("Living checkpoint completed outcome identity is invalid.");
                if (phaseAbilities)
                {
                    // A phase ability entry is "phase\nability": "p1\nslam" splits into two valid
                    // tokens, while "p1\nslam\nx" gives three parts and throws.
                    string[] parts = value.Split('\n');
                    if (parts.Length != 2 || !CheckpointCopies.IsToken(parts[0], BossDefinitionValidator.MaximumPhaseIdLength) || !CheckpointCopies.IsToken(parts[1], BossDefinitionValidator.MaximumAbilityIdLength))
                        throw new ArgumentException("A completed phase ability must contain an exact phase and ability identity.");
                }
            }
            // Sorting ordinally makes the stored order independent of input order, so {"b","a"} is
            // stored as {"a","b"}.
            return Array.AsReadOnly(copy.OrderBy(value => value, StringComparer.Ordinal).ToArray());
        }

        private static void RequireCoordinate(float value)
        {
            // Each coordinate must be finite and within ±1,000,000.
            if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 1000000.0f)
                throw new ArgumentException("Living checkpoint position is outside supported finite world bounds.");
        }
    }
}
