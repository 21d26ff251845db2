/*
 * Builds ability target captures from the live scene and maps captured references back to Player
 * objects. CapturePlayers reads the alive-player list, or searches the scene when that list is
 * null or empty. It counts each non-null player as observed and records the first reason a player
 * is ineligible. Eligible players become candidates with an identity string and a combat-anchor
 * position. An exception marks the capture as failed but keeps what was gathered. ResolvePlayer
 * matches a reference by identity string or network object ID, optionally requiring the same
 * eligibility checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>Game adapter that snapshots authoritative alive Player identity and position for ability targeting.</summary>
internal static class GameAbilityTargetSource
{
    /// <summary>
    /// Returns the candidates only; the observed count, the reasons and the failure flag are
    /// discarded.
    /// </summary>
    internal static IReadOnlyList<AbilityTargetCandidate> CaptureAlivePlayers(Action<string> warning)
        => CapturePlayers(warning).EligibleCandidates;

    internal static AbilityPlayerCapture CapturePlayers(Action<string> warning)
    {
        var candidates = new List<AbilityTargetCandidate>();
        var ineligibilityReasons = new Dictionary<AbilityPlayerIneligibilityReason, int>();
        int observedPlayerCount = 0;
        bool captureFailed = false;
        try
        {
            var players = PlayerManager.AlivePlayers;
            // The fallback search excludes inactive objects. Players found either way still go
            // through the eligibility checks below.
            Player[] snapshot = players is not null && players.Count > 0
                ? players.ToArray()
                : UnityEngine.Object.FindObjectsByType<Player>(FindObjectsInactive.Exclude);
            foreach (var player in snapshot)
            {
                // Unity's overloaded equality also treats destroyed objects as null, so they are
                // neither observed nor counted.
                if (player == null) continue;
                observedPlayerCount++;
                var ineligibilityReason = GetIneligibilityReason(player, out var position);
                if (ineligibilityReason is not null)
                {
                    // On the first occurrence of a reason, TryGetValue leaves current at 0, so the
                    // count starts at 1.
                    ineligibilityReasons.TryGetValue(ineligibilityReason.Value, out int current);
                    ineligibilityReasons[ineligibilityReason.Value] = current + 1;
                    continue;
                }
                int? networkObjectId = player.NetworkObject == null ? null : player.NetworkObject.ObjectId;
                // The owner is known to be non-null here because GetIneligibilityReason already
                // checked it.
                var entityId = networkObjectId.HasValue
                    ? "player:" + networkObjectId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "player-owner:" + player.Owner.ClientId.ToString(CultureInfo.InvariantCulture);
                candidates.Add(new AbilityTargetCandidate(entityId, networkObjectId, position, player));
            }
        }
        catch (Exception exception)
        {
            // Candidates and counts gathered before the exception are still returned. The flag
            // makes DiagnoseFailure report PlayerCaptureFailed.
            captureFailed = true;
            warning("Could not enumerate alive players for an ability: " + exception.Message);
        }
        return new AbilityPlayerCapture(candidates, observedPlayerCount, ineligibilityReasons, captureFailed);
    }

    internal static Player? ResolvePlayer(EncounterEntityReference reference, bool requireServerEligibility = true)
    {
        // A null reference, or an exception while searching, yields null rather than an error.
        if (reference is null) return null;
        Player[] players;
        try { players = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsInactive.Exclude); }
        catch { return null; }
        foreach (var player in players)
        {
            if (player == null) continue;
            if (requireServerEligibility && !IsEligible(player)) continue;
            // Uses the same identity format as CapturePlayers. With neither a network object nor
            // an owner it is empty, which never equals an ID from AbilityTargetCandidate, since
            // those reject blank IDs.
            var actualEntityId = player.NetworkObject != null
                ? "player:" + player.NetworkObject.ObjectId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : player.Owner == null ? string.Empty : "player-owner:" + player.Owner.ClientId.ToString(CultureInfo.InvariantCulture);
            // If the strings differ, a matching NetworkObjectId still resolves the player. A
            // reference without that ID needs an exact identity match.
            if (!string.Equals(actualEntityId, reference.EntityId, StringComparison.Ordinal))
            {
                if (!reference.NetworkObjectId.HasValue) continue;
                int? actualNetworkObjectId = player.NetworkObject == null ? null : player.NetworkObject.ObjectId;
                if (actualNetworkObjectId != reference.NetworkObjectId) continue;
            }
            return player;
        }
        return null;
    }

    /// <summary>
    /// Applies the same checks as GetIneligibilityReason but without the position check, so a
    /// player with no finite position can still pass.
    /// </summary>
    internal static bool IsEligible(Player player)
    {
        if (player == null || player.Vitals == null || player.Vitals.Health <= 0
            || !player.IsServerInitialized)
        {
            return false;
        }
        var owner = player.Owner;
        return owner != null && owner.IsValid && owner.IsActive && !owner.Disconnecting;
    }

    /// <summary>
    /// Checks run in a fixed order, and only the first failure is counted. A player missing both
    /// vitals and an owner counts as MissingVitals only.
    /// </summary>
    private static AbilityPlayerIneligibilityReason? GetIneligibilityReason(Player player, out Vector3 position)
    {
        position = default;
        if (player.Vitals == null) return AbilityPlayerIneligibilityReason.MissingVitals;
        if (player.Vitals.Health <= 0) return AbilityPlayerIneligibilityReason.NonPositiveHealth;
        if (!player.IsServerInitialized) return AbilityPlayerIneligibilityReason.ServerNotInitialized;
        var owner = player.Owner;
        if (owner == null) return AbilityPlayerIneligibilityReason.MissingOwner;
        if (!owner.IsValid) return AbilityPlayerIneligibilityReason.OwnerInvalid;
        if (!owner.IsActive) return AbilityPlayerIneligibilityReason.OwnerInactive;
        if (owner.Disconnecting) return AbilityPlayerIneligibilityReason.OwnerDisconnecting;
        // Position is read last, so it is fetched only for players that passed every other check.
        // A failed read is counted as NonFinitePosition.
        if (!PlayerCombatAnchorAdapter.TryGetPosition(player, out position))
            return AbilityPlayerIneligibilityReason.NonFinitePosition;
        return null;
    }
}
