/*
 * Tracks the minions and hazards that boss encounters spawn. An OwnershipLedger holds one
 * descriptor per resource id, next to a dictionary of the matching Unity objects and, for minions,
 * the spawn recipe under the same id. Tracking calls register a descriptor against a budget first
 * and add the Unity-side entry only once the ledger accepts it. Cleanup calls ask the ledger which
 * descriptors to drop, then despawn or destroy the matching objects and raise boss events. Most
 * queries prune destroyed, despawned or dead objects first. Minion checkpoints are captured from
 * these stores, and restored records are registered back into them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FishNet;
using FishNet.Object;
using BelteTra.BossMaker;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Owns the records for every encounter at once; global caps apply across encounters, while
/// per-call limits come from each tracking request.
/// </summary>
internal sealed class EncounterOwnershipRegistry : IDisposable
{
    private readonly IBossLogger _log;
    /// <summary>
    /// Holds the descriptors that budgets and cleanup triggers are evaluated against; the two
    /// dictionaries below must stay keyed in step with it by resource id.
    /// </summary>
    private readonly OwnershipLedger _ledger = new();
    private readonly int _maximumGlobalOwnedMinions;
    private readonly int _maximumGlobalOwnedHazards;
    /// <summary>
    /// Ledger record ids map to live objects here; a ledger record whose id is absent is treated as
    /// missing and pruned.
    /// </summary>
    private readonly Dictionary<string, OwnedUnityResource> _resources = new(StringComparer.Ordinal);
    /// <summary>
    /// Only minions tracked with a recipe get an entry; checkpoint capture fails for a
    /// living-restore minion that has none.
    /// </summary>
    private readonly Dictionary<string, SpawnMinionsAction> _minionRecipes = new(StringComparer.Ordinal);
    /// <summary>
    /// Incremented before use, so the first generated id ends in 0000000000000001; restores can
    /// raise it to a restored record's sequence.
    /// </summary>
    private long _nextResourceSequence;
    private bool _disposed;

    /// <summary>
    /// Raised only from pruning, and only when the pruned minion's health adapter reports it dead.
    /// </summary>
    internal event Action<BossOwnedMinionSnapshot>? MinionDefeated;

    internal EncounterOwnershipRegistry(
        IBossLogger log,
        int maximumGlobalOwnedMinions,
        int maximumGlobalOwnedHazards)
    {
        // Negative caps are rejected; zero is accepted and passed to the budget as given.
        _log = log ?? throw new ArgumentNullException(nameof(log));
        if (maximumGlobalOwnedMinions < 0) throw new ArgumentOutOfRangeException(nameof(maximumGlobalOwnedMinions));
        if (maximumGlobalOwnedHazards < 0) throw new ArgumentOutOfRangeException(nameof(maximumGlobalOwnedHazards));
        _maximumGlobalOwnedMinions = maximumGlobalOwnedMinions;
        _maximumGlobalOwnedHazards = maximumGlobalOwnedHazards;
    }

    /// <summary>
    /// Pruning first keeps despawned or dead minions out of the count.
    /// </summary>
    internal int CountMinions(string encounterId, string scopeId)
    {
        PruneMissing();
        return _ledger.CountScope(encounterId, scopeId, OwnedResourceKind.Minion);
    }

    /// <summary>
    /// On every false return the Unity-side stores are left untouched; the ledger is the only gate
    /// on budget, and its message becomes the error.
    /// </summary>
    internal bool TryTrackMinion(
        BossRuntimeController owner,
        NetworkObject minion,
        string groupId,
        string phaseId,
        string abilityId,
        string scopeId,
        MinionCleanupPolicy cleanupPolicy,
        float lifetimeSeconds,
        int maximumEncounterMinions,
        int maximumInScope,
        long spawnedSequence,
        double serverTime,
        out string error,
        SpawnMinionsAction? recipe = null)
    {
        if (_disposed)
        {
            error = "The ownership registry is disposed.";
            return false;
        }
        if (owner == null || minion == null)
        {
            error = "Owner and minion are required.";
            return false;
        }

        SpawnMinionsAction? normalizedRecipe;
        try
        {
            // The recipe is cloned before anything is registered, so a recipe the clone rejects
            // fails the call without consuming a resource id.
            normalizedRecipe = recipe is null ? null : OwnedMinionCheckpoint.CloneRecipe(recipe);
        }
        catch (ArgumentException exception)
        {
            error = exception.Message;
            return false;
        }

        // Stale records are removed before registering so they do not count against the budget.
        PruneMissing();

        // The sequence advances even if the ledger later rejects the registration, so ids can have
        // gaps.
        string resourceId = CreateResourceId(owner.EncounterId, "minion");
        // A non-positive lifetime yields 0, which means no expiry; for example serverTime 120.5
        // with lifetime 30 gives 150.5.
        double expiresAt = lifetimeSeconds > 0f
            ? serverTime + lifetimeSeconds
            : 0d;
        // Map throws for an undefined cleanup policy, and that exception leaves this method
        // instead of becoming a false return.
        OwnedResourceDescriptor descriptor = new(
            resourceId,
            owner.EncounterId,
            owner.BossId,
            owner.NetworkObject.ObjectId,
            OwnedResourceKind.Minion,
            groupId,
            phaseId,
            abilityId,
            scopeId,
            Map(cleanupPolicy),
            expiresAt);
        OwnershipBudget budget = new(
            maximumEncounterMinions,
            _maximumGlobalOwnedHazards,
            _maximumGlobalOwnedMinions,
            _maximumGlobalOwnedHazards,
            maximumInScope);
        if (!_ledger.TryRegister(descriptor, budget, out error)) return false;

        // The 0 sentinel becomes null in the public snapshot, so consumers see no expiry rather
        // than time zero.
        double? expiry = expiresAt > 0d
            ? expiresAt
            : null;
        // The entity key is "minion:" plus the invariant object id, for example "minion:42"; empty
        // phase and ability ids are published as null.
        BossOwnedMinionSnapshot snapshot = new(
            owner.EncounterId,
            owner.BossId,
            groupId,
            new EncounterEntityReference($"minion:{minion.ObjectId.ToString(CultureInfo.InvariantCulture)}", minion.ObjectId),
            cleanupPolicy,
            phaseId.Length == 0 ? null : phaseId,
            abilityId.Length == 0 ? null : abilityId,
            spawnedSequence,
            expiry,
            minion.IsSpawned);
        // Added only after the ledger accepted the record, keeping the two stores in step; the
        // fresh sequence keeps the key unique.
        _resources.Add(resourceId, new OwnedUnityResource(minion, owner.Handle, snapshot));
        if (normalizedRecipe is not null)
        {
            _minionRecipes.Add(resourceId, normalizedRecipe);
        }
        // Raised last, once the ledger, resource and recipe entries all exist.
        BossEvents.RaiseMinionSpawned(owner.Handle, snapshot, true);
        return true;
    }

    /// <summary>
    /// Hazards are plain GameObjects: no network object, snapshot, recipe or events, and a stored
    /// hazard is considered alive while its GameObject exists.
    /// </summary>
    internal bool TryTrackHazard(
        BossRuntimeController owner,
        GameObject hazard,
        string phaseId,
        string abilityId,
        float lifetimeSeconds,
        int maximumEncounterHazards,
        double serverTime,
        out string error)
    {
        if (_disposed)
        {
            error = "The ownership registry is disposed.";
            return false;
        }
        if (owner == null || hazard == null)
        {
            error = "Owner and hazard are required.";
            return false;
        }

        PruneMissing();

        string resourceId = CreateResourceId(owner.EncounterId, "hazard");
        double expiresAt = lifetimeSeconds > 0f
            ? serverTime + lifetimeSeconds
            : 0d;
        // A hazard without an ability id is cleared on phase exit, boss defeat or owner despawn;
        // with an ability id, ability end replaces boss defeat.
        OwnedResourceCleanupTrigger cleanupTriggers = abilityId.Length == 0
            ? OwnedResourceCleanupTrigger.PhaseExit | OwnedResourceCleanupTrigger.BossDefeat | OwnedResourceCleanupTrigger.OwnerDespawn
            : OwnedResourceCleanupTrigger.PhaseExit | OwnedResourceCleanupTrigger.AbilityEnd | OwnedResourceCleanupTrigger.OwnerDespawn;
        // The ability id doubles as the scope id, so hazards from the same ability share one scope
        // count.
        OwnedResourceDescriptor descriptor = new(
            resourceId,
            owner.EncounterId,
            owner.BossId,
            owner.NetworkObject.ObjectId,
            OwnedResourceKind.Hazard,
            string.Empty,
            phaseId,
            abilityId,
            abilityId,
            cleanupTriggers,
            expiresAt);
        // The caller's hazard limit is passed in both the second and last budget positions.
        OwnershipBudget budget = new(
            _maximumGlobalOwnedMinions,
            maximumEncounterHazards,
            _maximumGlobalOwnedMinions,
            _maximumGlobalOwnedHazards,
            maximumEncounterHazards);
        if (!_ledger.TryRegister(descriptor, budget, out error)) return false;

        // The GameObject-only constructor leaves NetworkObject null, so session resets destroy
        // hazards locally.
        _resources.Add(resourceId, new OwnedUnityResource(hazard));
        return true;
    }

    /// <summary>
    /// Only minions whose NetworkObject still compares non-null in Unity are returned.
    /// </summary>
    internal IReadOnlyList<NetworkObject> GetOwnedMinions(string encounterId)
    {
        PruneMissing();
        List<NetworkObject> minions = [];
        foreach (OwnedResourceDescriptor descriptor in _ledger.Snapshot(encounterId, OwnedResourceKind.Minion))
        {
            if (_resources.TryGetValue(descriptor.ResourceId, out OwnedUnityResource resource)
                && resource.NetworkObject != null)
            {
                minions.Add(resource.NetworkObject);
            }
        }
        return minions;
    }

    /// <summary>
    /// Returns fresh snapshots whose last field reflects IsAlive at query time instead of the
    /// spawn-time IsSpawned value.
    /// </summary>
    internal IReadOnlyList<BossOwnedMinionSnapshot> GetOwnedMinionSnapshots(string encounterId)
    {
        PruneMissing();
        List<BossOwnedMinionSnapshot> minions = [];
        foreach (OwnedResourceDescriptor descriptor in _ledger.Snapshot(encounterId, OwnedResourceKind.Minion))
        {
            if (!_resources.TryGetValue(descriptor.ResourceId, out OwnedUnityResource resource)
                || resource.MinionSnapshot is null)
            {
                continue;
            }

            BossOwnedMinionSnapshot snapshot = resource.MinionSnapshot;
            minions.Add(new BossOwnedMinionSnapshot(
                snapshot.OwnerEncounterId,
                snapshot.OwnerBossId,
                snapshot.GroupId,
                snapshot.Entity,
                snapshot.CleanupPolicy,
                snapshot.PhaseId,
                snapshot.AbilityId,
                snapshot.SpawnedSequence,
                snapshot.ExpiresAtServerTime,
                resource.IsAlive));
        }
        return minions;
    }

    /// <summary>
    /// Pruning runs before expiry collection, so destroyed objects leave as natural removals and
    /// raise defeated or despawned events rather than being released again.
    /// </summary>
    internal void Tick(double serverTime)
    {
        if (_disposed) return;
        PruneMissing();
        Release(_ledger.CollectExpired(serverTime));
    }
    /// <summary>
    /// Filters by phase only; the ledger decides which descriptors carry PhaseExit.
    /// </summary>
    internal void CleanupPhase(string encounterId, string phaseId) => Release(_ledger.CollectForTrigger(encounterId,
        OwnedResourceCleanupTrigger.PhaseExit,
        phaseId,
        null));
    /// <summary>
    /// Filters by ability only, matching ability-scoped hazards.
    /// </summary>
    internal void CleanupAbility(string encounterId, string abilityId) => Release(_ledger.CollectForTrigger(encounterId,
        OwnedResourceCleanupTrigger.AbilityEnd,
        null,
        abilityId));
    internal void CleanupBossDefeat(string encounterId) => Release(_ledger.CollectForTrigger(encounterId,
        OwnedResourceCleanupTrigger.BossDefeat,
        null,
        null));
    internal void CleanupOwnerDespawn(string encounterId) => Release(_ledger.CollectForTrigger(encounterId,
        OwnedResourceCleanupTrigger.OwnerDespawn,
        null,
        null));

    /// <summary>
    /// Drops every record of the encounter regardless of triggers, without despawning: network
    /// objects stay in the scene, no events are raised, and only local objects are destroyed.
    /// </summary>
    internal void CleanupOwnerDespawnWithoutServer(string encounterId)
    {
        foreach (OwnedResourceDescriptor descriptor in _ledger.RemoveWhere(value => string.Equals(value.EncounterId, encounterId, StringComparison.Ordinal)))
        {
            // Records without a resource entry are already gone from the ledger after RemoveWhere
            // and need nothing else.
            if (!_resources.TryGetValue(descriptor.ResourceId, out OwnedUnityResource resource)) continue;

            _resources.Remove(descriptor.ResourceId);
            _minionRecipes.Remove(descriptor.ResourceId);
            ReleaseSessionPresentation(resource);
        }
    }

    /// <summary>
    /// Uses the EncounterCleanup trigger, which neither Map nor hazard tracking assigns here.
    /// </summary>
    internal void CleanupEncounter(string encounterId) => Release(_ledger.CollectForTrigger(encounterId,
        OwnedResourceCleanupTrigger.EncounterCleanup,
        null,
        null));

    /// <summary>
    /// Removes all of the encounter's ledger records up front, then rolls back each spawned object,
    /// collecting failures so every object is attempted before one combined exception.
    /// </summary>
    internal void CleanupFailedSpawn(string encounterId)
    {
        IReadOnlyList<OwnedResourceDescriptor> removed = _ledger.RemoveWhere(descriptor =>
            string.Equals(descriptor.EncounterId, encounterId, StringComparison.Ordinal));
        List<string> failures = [];
        foreach (OwnedResourceDescriptor descriptor in removed)
        {
            if (!_resources.TryGetValue(descriptor.ResourceId, out OwnedUnityResource resource)) continue;
            try
            {
                // On a rollback failure, the resource and recipe entries stay in place even though
                // the ledger record is already removed.
                if (!FishNetSpawnAdapter.TryRollbackSpawn(
                        resource.GameObject,
                        out string reason))
                {
                    failures.Add($"{descriptor.ResourceId}: {reason}");
                    continue;
                }

                // Entries are removed only after a successful rollback; PublishDespawn raises an
                // event only for minions with an owner and snapshot.
                _resources.Remove(descriptor.ResourceId);
                _minionRecipes.Remove(descriptor.ResourceId);
                resource.PublishDespawn();
            }
            catch (Exception exception)
            {
                failures.Add($"{descriptor.ResourceId}: {exception.GetType().Name}: {exception.Message}");
            }
        }

        if (failures.Count > 0)
        {
            // Failures are joined with " | ", for example "e1/minion/...01: reason |
            // e1/hazard/...02: reason".
            throw new InvalidOperationException(
                "Failed-spawn owned cleanup was incomplete: "
                + string.Join(" | ", failures));
        }
    }

    /// <summary>
    /// Clears every ownership record before the scene controllers are torn
    /// down. The locally predicted NetworkObject is intentionally not
    /// server-despawned here because the whole scene is being unloaded; doing
    /// so creates FishNet teardown warnings and spurious gameplay evidence.
    /// </summary>
    internal void ResetForSessionStop()
    {
        // Values are copied before clearing so the release loop iterates a stable array after the
        // stores are empty.
        OwnedUnityResource[] resources = [.. _resources.Values];
        _resources.Clear();
        _minionRecipes.Clear();
        _ledger.RemoveWhere(_ => true);
        foreach (OwnedUnityResource resource in resources)
        {
            ReleaseSessionPresentation(resource);
        }
    }

    /// <summary>
    /// Removes only records whose object is local (no NetworkObject); networked records stay
    /// tracked.
    /// </summary>
    internal void ResetClientPresentation()
    {
        foreach (OwnedResourceDescriptor descriptor in _ledger.RemoveWhere(descriptor =>
            _resources.TryGetValue(descriptor.ResourceId, out OwnedUnityResource resource)
            && !resource.IsNetworkResource))
        {
            // Looked up again because the lambda's out variable is not in scope here.
            if (!_resources.TryGetValue(descriptor.ResourceId, out OwnedUnityResource resource)) continue;

            _resources.Remove(descriptor.ResourceId);
            _minionRecipes.Remove(descriptor.ResourceId);
            ReleaseSessionPresentation(resource);
        }
    }

    /// <summary>
    /// Networked objects are never touched here; destroy failures are logged so a loop over many
    /// resources keeps going.
    /// </summary>
    private void ReleaseSessionPresentation(OwnedUnityResource resource)
    {
        if (resource.IsNetworkResource) return;

        try
        {
            if (resource.GameObject != null)
            {
                UnityEngine.Object.Destroy(resource.GameObject);
            }
        }
        catch (Exception exception)
        {
            _log.Error(exception, "Owned local presentation could not be cleared at session stop.");
        }
    }

    /// <summary>
    /// A record is pruned when it has no resource entry or its object is destroyed, despawned, or
    /// dead by its health adapter.
    /// </summary>
    private void PruneMissing()
    {
        foreach (OwnedResourceDescriptor descriptor in _ledger.RemoveWhere(descriptor =>
            !_resources.TryGetValue(descriptor.ResourceId, out OwnedUnityResource resource) || !resource.IsAlive))
        {
            if (_resources.TryGetValue(descriptor.ResourceId, out OwnedUnityResource resource))
            {
                // MinionDefeated fires before the boss event and before the entries are removed,
                // so handlers can still query the registry.
                if (resource.WasDefeated && resource.MinionSnapshot is not null)
                {
                    MinionDefeated?.Invoke(resource.MinionSnapshot);
                }
                resource.PublishNaturalRemoval();
            }
            _resources.Remove(descriptor.ResourceId);
            _minionRecipes.Remove(descriptor.ResourceId);
        }
    }

    /// <summary>
    /// Dictionary entries are removed before releasing, so a throwing despawn is logged and the
    /// record does not linger; descriptors without entries are skipped.
    /// </summary>
    private void Release(IReadOnlyList<OwnedResourceDescriptor> descriptors)
    {
        foreach (OwnedResourceDescriptor descriptor in descriptors)
        {
            if (!_resources.TryGetValue(descriptor.ResourceId, out OwnedUnityResource resource)) continue;
            _resources.Remove(descriptor.ResourceId);
            _minionRecipes.Remove(descriptor.ResourceId);
            try
            {
                resource.Release();
                resource.PublishDespawn();
            }
            catch (Exception exception)
            {
                _log.Error(exception, $"Owned {descriptor.Kind} '{descriptor.ResourceId}' could not be cleaned up.");
            }
        }
    }

    /// <summary>
    /// Checked before incrementing so the counter never wraps; encounter "e1", kind "minion" and
    /// sequence 26 give "e1/minion/000000000000001a".
    /// </summary>
    private string CreateResourceId(string encounterId, string kind)
    {
        if (_nextResourceSequence == long.MaxValue)
            throw new InvalidOperationException("Owned resource identity sequence is exhausted.");
        ++_nextResourceSequence;
        return encounterId + '/' + kind + '/' + _nextResourceSequence.ToString("x16");
    }

    /// <summary>
    /// Every policy except Persist includes OwnerDespawn; Persist maps to None, so no trigger-based
    /// cleanup selects it.
    /// </summary>
    internal static OwnedResourceCleanupTrigger Map(MinionCleanupPolicy policy) => policy switch
    {
        MinionCleanupPolicy.DefeatOnlyControlledMinions => OwnedResourceCleanupTrigger.BossDefeat |
                                                           OwnedResourceCleanupTrigger.OwnerDespawn,
        MinionCleanupPolicy.DestroyWhenBossDespawns => OwnedResourceCleanupTrigger.OwnerDespawn,
        MinionCleanupPolicy.DespawnOnPhaseExit => OwnedResourceCleanupTrigger.OwnerDespawn | OwnedResourceCleanupTrigger.PhaseExit,
        MinionCleanupPolicy.Persist => OwnedResourceCleanupTrigger.None,
        _ => throw new ArgumentOutOfRangeException(nameof(policy))
    };

    /// <summary>
    /// Idempotent; setting the flag first makes later tracking and capture calls fail.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Records with any trigger are despawned or destroyed with events, while trigger-less
        // records, Persist minions, are dropped and their objects left in the scene.
        Release(_ledger.RemoveWhere(value => value.CleanupTriggers != OwnedResourceCleanupTrigger.None));
        foreach (OwnedResourceDescriptor descriptor in _ledger.RemoveWhere(_ => true))
        {
            _resources.Remove(descriptor.ResourceId);
        }
        _resources.Clear();
        _minionRecipes.Clear();
    }

    /// <summary>
    /// Maps each registered child encounter id to its parent encounter id; a child id seen twice
    /// throws. Enumeration throws once the registry is disposed.
    /// </summary>
    internal IReadOnlyDictionary<string, string> CaptureRegisteredMinionOwners()
    {
        Dictionary<string, string> owners = new(StringComparer.Ordinal);
        foreach ((OwnedResourceDescriptor descriptor, _, string childEncounterId) in RegisteredMinionResources())
        {
            if (owners.ContainsKey(childEncounterId))
            {
                throw new InvalidOperationException(
                    "A registered child encounter has multiple ownership records.");
            }
            owners.Add(childEncounterId, descriptor.EncounterId);
        }
        return owners;
    }

    /// <summary>
    /// Returns the sorted child and parent encounter ids that checkpoints should omit, after
    /// propagating exclusion down non-Persist edges.
    /// </summary>
    internal IReadOnlyList<string> GetPersistenceExcludedRegisteredChildEncounterIds(
        double now)
    {
        // now must be finite and non-negative.
        if (double.IsNaN(now) || double.IsInfinity(now) || now < 0d)
            throw new ArgumentOutOfRangeException(nameof(now));
        HashSet<string> excluded = new(StringComparer.Ordinal);
        (OwnedResourceDescriptor Descriptor,
         OwnedUnityResource Resource,
         string ChildEncounterId)[] records = [.. RegisteredMinionResources()];
        foreach ((OwnedResourceDescriptor descriptor,
                  OwnedUnityResource resource,
                  string childEncounterId) in records)
        {
            // A child with no controller has a null remaining time, which the pattern below treats
            // as not expired.
            BossRuntimeController? child = resource.GameObject.GetComponent<BossRuntimeController>();
            double? childRemaining = child == null ? null : child.CaptureNativeTimeRemaining(now);
            // A child is excluded when it is ability-scoped, past its expiry, or its own native
            // time has run out.
            if ((descriptor.CleanupTriggers & OwnedResourceCleanupTrigger.AbilityEnd) != 0
                || (descriptor.ExpiresAtServerTime > 0d && descriptor.ExpiresAtServerTime <= now)
                || childRemaining is <= 0d)
            {
                excluded.Add(childEncounterId);
            }
            // A parent whose native time has run out is excluded, and the expansion below then
            // excludes its non-Persist children.
            BossRuntimeController? owner = resource.Owner?.Controller as BossRuntimeController;
            double? ownerRemaining = owner == null ? null : owner.CaptureNativeTimeRemaining(now);
            if (ownerRemaining is <= 0d)
                excluded.Add(descriptor.EncounterId);
        }
        return ExpandRegisteredMinionExclusions(excluded,
            [.. records.Select(entry => (entry.ChildEncounterId,
                entry.Descriptor.EncounterId,
                entry.Resource.MinionSnapshot!.CleanupPolicy))]);
    }

    /// <summary>
    /// Computes a fixed point: a child joins the excluded set when its parent is excluded and its
    /// policy is not Persist. Example: start {A}, edges (B,A,DespawnOnPhaseExit), (C,B,Persist),
    /// (D,B,DestroyWhenBossDespawns); the first pass adds B then D, skips C, the second pass
    /// changes nothing, result [A,B,D].
    /// </summary>
    internal static IReadOnlyList<string> ExpandRegisteredMinionExclusions(
        IEnumerable<string> initiallyExcluded,
        IReadOnlyList<(string ChildEncounterId,
            string ParentEncounterId,
            MinionCleanupPolicy CleanupPolicy)> edges)
    {
        // Edge and initial-id inputs are capped at 512 each.
        if (initiallyExcluded is null || edges is null || edges.Count > 512)
            throw new ArgumentException("The registered minion exclusion graph is invalid or oversized.");
        // Takes at most 513 ids so an oversized input is detected without enumerating all of it.
        string[] initial = [.. initiallyExcluded.Take(513)];
        if (initial.Length > 512
            || initial.Any(value => !EncounterIdValidator.Validate(value).IsValid))
            throw new ArgumentException("Excluded minion encounter identities are invalid or excessive.");
        HashSet<string> excluded = new(initial, StringComparer.Ordinal);
        bool changed = true;
        while (changed)
        {
            changed = false;
            foreach ((string childEncounterId,
                      string parentEncounterId,
                      MinionCleanupPolicy cleanupPolicy) in edges)
            {
                // Edges are revalidated on every pass; any invalid id or undefined policy rejects
                // the whole call.
                if (!EncounterIdValidator.Validate(childEncounterId).IsValid
                    || !EncounterIdValidator.Validate(parentEncounterId).IsValid
                    || !Enum.IsDefined(typeof(MinionCleanupPolicy), cleanupPolicy))
                    throw new ArgumentException("A registered minion exclusion edge is invalid.");
                if (cleanupPolicy != MinionCleanupPolicy.Persist
                    && excluded.Contains(parentEncounterId)
                    && excluded.Add(childEncounterId))
                {
                    // Any addition forces another pass, since an earlier edge may now have an
                    // excluded parent.
                    changed = true;
                }
            }
        }
        // Ordinal sorting makes the output independent of input order.
        return excluded
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Yields live minions whose recipe names a registered boss, paired with the child encounter id
    /// on their BossMetadata. Being an iterator, the disposed check runs on first enumeration, not
    /// at the call.
    /// </summary>
    private IEnumerable<(OwnedResourceDescriptor Descriptor,
                         OwnedUnityResource Resource,
                         string ChildEncounterId)> RegisteredMinionResources()
    {
        if (_disposed) throw new InvalidOperationException("The minion ownership registry is disposed.");
        // Owner encounter ids come from the stored snapshots, so minions restored without an owner
        // are covered too.
        string[] ownerIds = [.. _resources.Values
            .Where(value => value.MinionSnapshot is not null)
            .Select(value => value.MinionSnapshot!.OwnerEncounterId)
            .Distinct(StringComparer.Ordinal)];
        foreach (OwnedResourceDescriptor descriptor in ownerIds.SelectMany(owner =>
            _ledger.Snapshot(owner, OwnedResourceKind.Minion)))
        {
            if (!_resources.TryGetValue(descriptor.ResourceId, out OwnedUnityResource resource)
                || !resource.IsAlive
                || !_minionRecipes.TryGetValue(descriptor.ResourceId, out SpawnMinionsAction recipe)
                || string.IsNullOrEmpty(recipe.RegisteredBossId)) continue;
            // Skips the minion when its parent definition is committed with another persistence
            // mode; when the lookup fails the minion is kept.
            if (BossRegistry.TryGetCommitted(descriptor.BossId, out BossDefinition? parentDefinition)
                && parentDefinition.Persistence.Mode != BossPersistenceMode.LivingEncounterRestoreV1) continue;
            // The child's metadata must match the recipe's registered boss id and carry an
            // encounter id, otherwise the capture throws.
            BossMetadata? metadata = resource.GameObject.GetComponent<BossMetadata>();
            if (metadata == null
                || metadata.BossId != recipe.RegisteredBossId
                || string.IsNullOrEmpty(metadata.EncounterId))
                throw new InvalidOperationException(
                    "A registered minion lacks its exact child encounter identity.");
            yield return (descriptor, resource, metadata.EncounterId);
        }
    }

    /// <summary>
    /// Captures one encounter's minions and encodes them with the checkpoint codec.
    /// </summary>
    internal BossSaveJsonObject CaptureMinions(string encounterId, double now)
        => OwnedMinionCheckpointCodec.EncodeMany(CaptureDescriptors(
            _ledger.Snapshot(encounterId, OwnedResourceKind.Minion), now));

    /// <summary>
    /// Captures every owner encounter found in the stored snapshots, in one list.
    /// </summary>
    internal IReadOnlyList<OwnedMinionCheckpoint> CaptureAllMinionCheckpoints(double now)
    {
        string[] ownerIds = [.. _resources.Values
            .Where(value => value.MinionSnapshot is not null)
            .Select(value => value.MinionSnapshot!.OwnerEncounterId)
            .Distinct(StringComparer.Ordinal)];
        return CaptureDescriptors([.. ownerIds.SelectMany(owner =>
            _ledger.Snapshot(owner, OwnedResourceKind.Minion))], now);
    }

    /// <summary>
    /// Turns ledger descriptors into checkpoints, skipping anything dead, expired, ability-scoped,
    /// non-living-restore or in an excluded child encounter. Throws rather than silently drop a
    /// minion that lacks data it needs.
    /// </summary>
    private IReadOnlyList<OwnedMinionCheckpoint> CaptureDescriptors(
        IReadOnlyList<OwnedResourceDescriptor> descriptors,
        double now)
    {
        if (_disposed || double.IsNaN(now) || double.IsInfinity(now) || now < 0d)
            throw new InvalidOperationException("The minion registry is unavailable or the checkpoint clock is invalid.");
        List<OwnedMinionCheckpoint> checkpoints = [];
        Dictionary<string, (string Version, string Digest)> definitions = new(StringComparer.Ordinal);
        // The exclusion set is computed once per capture and reused for every descriptor.
        HashSet<string> omittedChildEncounters = new(
            GetPersistenceExcludedRegisteredChildEncounterIds(now), StringComparer.Ordinal);
        foreach (OwnedResourceDescriptor descriptor in descriptors)
        {
            if (!_resources.TryGetValue(descriptor.ResourceId, out OwnedUnityResource resource)
                || !resource.IsAlive
                || resource.NetworkObject == null
                || resource.MinionSnapshot is null
                || descriptor.ExpiresAtServerTime > 0d && descriptor.ExpiresAtServerTime <= now
                || (descriptor.CleanupTriggers & OwnedResourceCleanupTrigger.AbilityEnd) != 0)
                continue;
            // The definition captured when tracking or restoring wins; the committed registry is
            // only a fallback, and both missing throws.
            BossDefinition? boss = resource.OwnerDefinition;
            if (boss is null && !BossRegistry.TryGetCommitted(descriptor.BossId, out boss))
                throw new InvalidOperationException("The owning boss definition is unavailable for a minion checkpoint.");
            if (boss.Persistence.Mode != BossPersistenceMode.LivingEncounterRestoreV1) continue;
            if (!_minionRecipes.TryGetValue(
                    descriptor.ResourceId,
                    out SpawnMinionsAction? recipe))
                throw new InvalidOperationException(
                    "An active owned minion has no captured declarative recipe; saving it would lose state.");
            // The manifest version and digest are built once per owner encounter and reused for
            // its other minions.
            if (!definitions.TryGetValue(descriptor.EncounterId, out (string Version, string Digest) manifest))
            {
                manifest = (boss.ContentVersion,
                    BossManifestBuilder.Build([boss]).Definitions[0].DefinitionDigest);
                definitions.Add(descriptor.EncounterId, manifest);
            }
            global::Creature? creature = resource.GameObject.GetComponent<global::Creature>();
            global::Item? item = resource.GameObject.GetComponent<global::Item>();
            // Both Creature and Item components are required because the native item and health
            // are saved.
            if (creature == null || item == null)
                throw new InvalidOperationException("A minion is not an audited native creature item.");
            BossMetadata? metadata = resource.GameObject.GetComponent<BossMetadata>();
            string? childEncounterId = null;
            if (!string.IsNullOrEmpty(recipe.RegisteredBossId))
            {
                if (metadata == null
                    || metadata.BossId != recipe.RegisteredBossId
                    || string.IsNullOrEmpty(metadata.EncounterId))
                {
                    throw new InvalidOperationException(
                        "A registered minion lacks its exact child encounter identity.");
                }
                childEncounterId = metadata.EncounterId;
                // Excluded children are skipped after validation, so an invalid identity still
                // throws.
                if (omittedChildEncounters.Contains(childEncounterId)) continue;
            }
            SavedItem savedItem = BossRuntimeServices.CaptureNativePersistentItem(item);
            if (!savedItem.Exists)
                throw new InvalidOperationException("Native minion capture did not preserve an existing item.");
            CreatureHealthAdapter health = new(creature);
            // Remaining lifetime is the smaller of the recipe lifetime and the time left, for
            // example min(30, 150.5 − 140) = 10.5; no expiry gives null.
            checkpoints.Add(new OwnedMinionCheckpoint(
                descriptor.ResourceId,
                descriptor.EncounterId,
                descriptor.BossId,
                descriptor.GroupId,
                descriptor.PhaseId,
                descriptor.AbilityId,
                descriptor.ScopeId,
                resource.MinionSnapshot.CleanupPolicy,
                resource.MinionSnapshot.SpawnedSequence,
                descriptor.ExpiresAtServerTime <= 0d ? null : Math.Min(recipe.LifetimeSeconds,
                    descriptor.ExpiresAtServerTime - now),
                recipe, UnityEngine.JsonUtility.ToJson(savedItem),
                health.CurrentHealth, health.MaximumHealth,
                resource.GameObject.transform.position,
                resource.GameObject.transform.rotation,
                resource.GameObject.transform.localScale,
                childEncounterId,
                manifest.Version,
                manifest.Digest,
                resource.OwnerSettings));
        }
        // Checked after collection, so an overflow fails the whole capture instead of truncating
        // it.
        if (checkpoints.Count > OwnedMinionCheckpointCodec.MaximumRecords)
            throw new InvalidOperationException("The minion checkpoint capacity was exceeded.");
        return checkpoints;
    }

    /// <summary>
    /// The living owner must match the checkpoint's encounter and boss ids before restoring.
    /// </summary>
    internal bool TryTrackRestoredMinion(
        BossRuntimeController owner,
        NetworkObject minion,
        OwnedMinionCheckpoint record,
        int maximumEncounterMinions,
        double now,
        out string error)
    {
        if (owner == null || record is null
            || owner.EncounterId != record.OwnerEncounterId
            || owner.BossId != record.OwnerBossId)
        {
            error = "The restored minion owner identity does not match its checkpoint.";
            return false;
        }
        return TryTrackRestoredResource(owner, minion, record, maximumEncounterMinions, now, out error);
    }

    /// <summary>
    /// Restores a Persist minion whose owner is gone; the record gets a null owner and raises no
    /// boss events later.
    /// </summary>
    internal bool TryTrackRestoredOrphan(
        NetworkObject minion,
        OwnedMinionCheckpoint record,
        int maximumEncounterMinions,
        double now,
        out string error)
    {
        if (record is null || record.CleanupPolicy != MinionCleanupPolicy.Persist)
        {
            error = "Only Persist minions may be restored without a living owner.";
            return false;
        }
        return TryTrackRestoredResource(null, minion, record, maximumEncounterMinions, now, out error);
    }

    private bool TryTrackRestoredResource(
        BossRuntimeController? owner,
        NetworkObject minion,
        OwnedMinionCheckpoint record,
        int maximumEncounterMinions,
        double now,
        out string error)
    {
        // The restored object must already be network-spawned and must not already be tracked,
        // which is a linear scan over all resources.
        if (_disposed || minion == null || !minion.IsSpawned)
        {
            error = "The restored minion registry or network object is unavailable.";
            return false;
        }
        if (_resources.Values.Any(resource => resource.NetworkObject == minion))
        {
            error = "The restored minion network object already belongs to an ownership record.";
            return false;
        }

        bool registered = false;
        try
        {
            // The owner's object id, or null for orphans, is passed to the record's descriptor
            // factory with the restore time.
            OwnedResourceDescriptor descriptor = record.CreateDescriptor(
                owner == null ? (int?)null : owner.NetworkObject.ObjectId, now);
            // The per-scope limit comes from the recipe's MaxAliveFromThisAction.
            OwnershipBudget budget = new(
                maximumEncounterMinions,
                _maximumGlobalOwnedHazards,
                _maximumGlobalOwnedMinions,
                _maximumGlobalOwnedHazards,
                record.Recipe.MaxAliveFromThisAction);
            if (!_ledger.TryRegister(descriptor, budget, out error)) return false;
            // Marks that the ledger now holds the record, so the catch block knows to roll it
            // back.
            registered = true;
            BossOwnedMinionSnapshot snapshot = new(
                record.OwnerEncounterId,
                record.OwnerBossId,
                record.GroupId,
                new EncounterEntityReference(
                    $"minion:{minion.ObjectId.ToString(CultureInfo.InvariantCulture)}",
                    minion.ObjectId),
                record.CleanupPolicy,
                record.PhaseId.Length == 0 ? null : record.PhaseId,
                record.AbilityId.Length == 0 ? null : record.AbilityId,
                record.SpawnedSequence,
                descriptor.ExpiresAtServerTime > 0d ? descriptor.ExpiresAtServerTime : null,
                true);
            // The initializer runs after the constructor, so the definition resolved from the
            // checkpoint's saved identity replaces any taken from the owner controller.
            _resources.Add(record.ResourceId, new OwnedUnityResource(minion, owner?.Handle, snapshot)
            {
                OwnerDefinition = BossSavedSessionSettings.Resolve(
                    record.OwnerBossId, record.OwnerContentVersion, record.OwnerDefinitionDigest, record.OwnerSettings),
                OwnerSettings = record.OwnerSettings
            });
            _minionRecipes.Add(record.ResourceId, record.Recipe);
            // The next generated id's sequence is then above every restored record's sequence.
            _nextResourceSequence = Math.Max(_nextResourceSequence, record.ResourceSequence);
            error = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            // Undoes the ledger and both dictionaries together so none of them keeps a partial
            // record.
            if (registered)
            {
                _ledger.RemoveWhere(value => value.ResourceId == record.ResourceId);
                _resources.Remove(record.ResourceId);
                _minionRecipes.Remove(record.ResourceId);
            }
            error = "Minion ownership restoration failed: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Drops the record from all three stores without releasing the object or raising events.
    /// </summary>
    internal void ForgetRestoredMinion(string resourceId)
    {
        _ledger.RemoveWhere(value => value.ResourceId == resourceId);
        _resources.Remove(resourceId);
        _minionRecipes.Remove(resourceId);
    }

    /// <summary>
    /// Pairs a tracked Unity object with its optional owner handle, minion snapshot and health
    /// adapter, and derives liveness and cleanup from them.
    /// </summary>
    private sealed class OwnedUnityResource
    {
        internal OwnedUnityResource(
            NetworkObject networkObject,
            BossInstanceHandle? owner = null,
            BossOwnedMinionSnapshot? minionSnapshot = null)
        {
            // The health adapter exists only when the object has a Creature; owner definition and
            // settings are copied from a BossRuntimeController owner.
            NetworkObject = networkObject ?? throw new ArgumentNullException(nameof(networkObject));
            GameObject = networkObject.gameObject;
            Creature? creature = GameObject.GetComponent<Creature>();
            Health = creature == null ? null : new CreatureHealthAdapter(creature);
            Owner = owner;
            MinionSnapshot = minionSnapshot;
            if (owner?.Controller is BossRuntimeController runtime)
            {
                OwnerDefinition = runtime.Definition;
                OwnerSettings = runtime.SessionSettings;
            }
        }

        /// <summary>
        /// Hazard constructor: no network object, owner, snapshot or health.
        /// </summary>
        internal OwnedUnityResource(GameObject gameObject)
        {
            GameObject = gameObject ?? throw new ArgumentNullException(nameof(gameObject));
        }

        internal NetworkObject? NetworkObject { get; }
        internal bool IsNetworkResource => NetworkObject is not null;
        internal GameObject GameObject { get; }
        internal BossInstanceHandle? Owner { get; }
        internal BossOwnedMinionSnapshot? MinionSnapshot { get; }
        internal BossDefinition? OwnerDefinition { get; set; }
        internal System.Collections.Generic.IReadOnlyList<BossSessionSettingValue> OwnerSettings { get; set; } = [];
        private ICreatureHealthAdapter? Health { get; }
        internal bool WasDefeated => Health?.IsDead == true;
        /// <summary>
        /// Alive means the GameObject exists, a networked object is still spawned, and health does
        /// not report dead; a missing adapter counts as not dead.
        /// </summary>
        internal bool IsAlive => GameObject != null
                                 && (NetworkObject == null || NetworkObject.IsSpawned)
                                 && Health?.IsDead != true;

        /// <summary>
        /// Despawns through the server manager only when spawned and a server is running; otherwise
        /// destroys the GameObject locally.
        /// </summary>
        internal void Release()
        {
            if (GameObject == null) return;
            if (NetworkObject != null && NetworkObject.IsSpawned && InstanceFinder.IsServerStarted)
            {
                InstanceFinder.ServerManager.Despawn(NetworkObject);
            }
            else
            {
                UnityEngine.Object.Destroy(GameObject);
            }
        }

        /// <summary>
        /// Owned minions raise defeated when health reports dead and despawned otherwise; ownerless
        /// or snapshot-less resources raise nothing.
        /// </summary>
        internal void PublishNaturalRemoval()
        {
            if (Owner is null || MinionSnapshot is null) return;
            if (Health?.IsDead == true)
            {
                BossEvents.RaiseMinionDefeated(Owner, MinionSnapshot, true);
                return;
            }
            BossEvents.RaiseMinionDespawned(Owner, MinionSnapshot, true);
        }

        /// <summary>
        /// Always reports a despawn, even for a dead minion, because callers here release objects
        /// deliberately.
        /// </summary>
        internal void PublishDespawn()
        {
            if (Owner is not null && MinionSnapshot is not null)
            {
                BossEvents.RaiseMinionDespawned(Owner, MinionSnapshot, true);
            }
        }
    }
}
