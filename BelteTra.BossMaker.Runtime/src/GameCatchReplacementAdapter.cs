/*
 * Performs the server-side removal of a vanilla fishing catch so a boss can replace it, and undoes
 * the detach when that removal fails. Preflight gathers identity and liveness facts from a
 * GameCatchContext and evaluates them through CatchReplacementPreflight. TryReplace reruns
 * Preflight, detaches the item from rod and bait, verifies the detach, then despawns the
 * NetworkObject through FishNet. Any failure before a confirmed despawn goes through
 * PreserveAfterFailure, which reattaches the catch and checks rod and bait ownership.
 * GameCatchContext carries the catch's objects and matches rod and bait requirement strings
 * against them.
 */
using System;
using System.Globalization;
using FishNet.Object;
using FishNet;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed class GameCatchReplacementAdapter : ICatchReplacementAdapter
    {
        public CatchReplacementPreflightCode Preflight(
            GameCatchContext context,
            out string message)
        {
            if (context == null)
            {
                message = "Catch replacement received no context; the vanilla catch was preserved.";
                return CatchReplacementPreflightCode.InvalidObjects;
            }

            Item caught = context.CaughtItem;
            Bait bait = context.CatchBait;
            FishingRod rod = context.Rod;
            // The NetworkObject is read only when an item exists; if it is missing,
            // HasRequiredObjects fails below.
            NetworkObject networkObject = caught == null
                ? null
                : caught.NetworkObject;
            // On a host the client bait copy must also hold the catch;
            // otherwise no destructive action is attempted and the vanilla
            // catch is preserved.
            bool clientCopyIsReady =
                !InstanceFinder.IsClientStarted ||
                (caught != null &&
                    bait != null &&
                    ReferenceEquals(bait.ItemOnBait, caught));

            // Each later flag is ANDed with this one first, so none of the member reads after it
            // can dereference a null object.
            bool hasRequiredObjects = caught != null &&
                bait != null &&
                rod != null &&
                networkObject != null;
            bool baitRodMatches = hasRequiredObjects &&
                ReferenceEquals(bait.FishingRod, rod) &&
                ReferenceEquals(rod.Bait, bait);
            bool serverCatchMatches = hasRequiredObjects &&
                ReferenceEquals(bait.ServerItemOnBait, caught);
            bool clientCatchMatches = hasRequiredObjects && clientCopyIsReady;
            bool catchRodMatches = hasRequiredObjects &&
                ReferenceEquals(caught.AttachedRod, rod);
            // Available means initialized on the server, not being torn down and still spawned.
            bool catchIsAvailable = hasRequiredObjects &&
                caught.IsServerInitialized &&
                !caught.IsDeinitializing &&
                !caught.IsDestroying &&
                networkObject.IsSpawned;

            // IsServerStarted is read live, so a client without a server always gets NotServer.
            CatchReplacementPreflightCode code = CatchReplacementPreflight.Evaluate(
                new CatchReplacementFacts(
                    InstanceFinder.IsServerStarted,
                    hasRequiredObjects,
                    baitRodMatches,
                    serverCatchMatches,
                    clientCatchMatches,
                    catchRodMatches,
                    catchIsAvailable));
            // Failure messages include the code name, for example "Catch replacement preflight
            // failed (BaitRodMismatch): ...".
            if (code != CatchReplacementPreflightCode.Ready)
            {
                message = $"Catch replacement preflight failed ({code}): " +
                    CatchReplacementPreflight.Describe(code) +
                    " The vanilla catch was preserved.";
                return code;
            }

            message = CatchReplacementPreflight.Describe(code);
            return code;
        }

        /// <summary>
        /// Reports Replaced only after despawn, once the NetworkObject is confirmed unspawned; a
        /// preflight failure returns before anything is touched and carries no rollback flag.
        /// </summary>
        public CatchReplacementResult TryReplace(GameCatchContext context)
        {
            string firstMessage;
            CatchReplacementPreflightCode code = Preflight(
                context,
                out firstMessage);
            if (code != CatchReplacementPreflightCode.Ready)
            {
                return CatchReplacementResult.Preserved(firstMessage);
            }

            Item caught = context.CaughtItem;
            Bait bait = context.CatchBait;
            FishingRod rod = context.Rod;
            NetworkObject networkObject = caught.NetworkObject;
            // Captured before despawn so the success message can still name the object afterwards.
            int objectId = networkObject.ObjectId;

            try
            {
                // The joint is removed while either slot still holds the catch, and only then is
                // the server slot cleared; in the reverse order, a catch held only in the server
                // slot would keep its joint.
                caught.SetAttachedRod(null);
                if (ReferenceEquals(bait.ItemOnBait, caught) ||
                    ReferenceEquals(bait.ServerItemOnBait, caught))
                {
                    caught.RemoveBaitJointOnItemReleased(rod);
                }

                if (ReferenceEquals(bait.ServerItemOnBait, caught))
                {
                    bait.AddItemOnBait(null, true);
                }

                bait.ToggleDrag(true);
            }
            catch (Exception exception)
            {
                return PreserveAfterFailure(
                    caught,
                    bait,
                    rod,
                    networkObject,
                    "Vanilla catch detach threw " +
                    exception.GetType().Name + ": " + exception.Message);
            }

            // A detach that returns normally but leaves the catch on the rod or in either slot
            // counts as a failure and is rolled back.
            if (!IsDetached(caught, bait))
            {
                return PreserveAfterFailure(
                    caught,
                    bait,
                    rod,
                    networkObject,
                    "Vanilla catch detach did not satisfy the verified bait/rod invariants.");
            }

            try
            {
                InstanceFinder.ServerManager.Despawn(networkObject);
            }
            catch (Exception exception)
            {
                // FishNet's ServerObjects.RemoveFromSpawned can call a
                // third-party Destroyed handler after the object has already
                // been removed from its spawned collection. In that order
                // the lifecycle callback completes the boss commit; turning
                // the exception into a vanilla preservation would leave two
                // live bosses for one catch.
                if (!networkObject.IsSpawned)
                {
                    return CatchReplacementResult.Success(
                        "Vanilla catch FishNet object " + objectId +
                        " was detached and despawned; the despawn callback " +
                        "completed before reporting " +
                        exception.GetType().Name + ".");
                }

                return PreserveAfterFailure(
                    caught,
                    bait,
                    rod,
                    networkObject,
                    "Vanilla catch despawn threw " +
                    exception.GetType().Name + ": " + exception.Message);
            }

            // A despawn that returns without error but leaves the object spawned is also rolled
            // back, so the vanilla catch is kept.
            if (networkObject.IsSpawned)
            {
                return PreserveAfterFailure(
                    caught,
                    bait,
                    rod,
                    networkObject,
                    "FishNet returned from catch despawn while the NetworkObject remained spawned.");
            }

            return CatchReplacementResult.Success(
                "Vanilla catch FishNet object " + objectId +
                " was safely detached and despawned after boss spawn commit.");
        }

        /// <summary>
        /// Detached means no attached rod and neither bait slot referencing the catch.
        /// </summary>
        private static bool IsDetached(Item caught, Bait bait)
        {
            return caught.AttachedRod == null &&
                !ReferenceEquals(bait.ServerItemOnBait, caught) &&
                !ReferenceEquals(bait.ItemOnBait, caught);
        }

        /// <summary>
        /// RollbackSucceeded in the result mirrors TryRestore, and the message joins the failure,
        /// the rollback outcome and a closing note.
        /// </summary>
        private static CatchReplacementResult PreserveAfterFailure(
            Item caught,
            Bait bait,
            FishingRod rod,
            NetworkObject networkObject,
            string failure)
        {
            bool restored = TryRestore(
                caught,
                bait,
                rod,
                networkObject,
                out string restoreMessage);
            return CatchReplacementResult.Preserved(
                failure + " " + restoreMessage +
                (restored
                    ? " The vanilla catch was preserved."
                    : " The caught object was not despawned; manual vanilla recovery remains possible."),
                restored);
        }

        /// <summary>
        /// Changes nothing once the catch is no longer a live, spawned object. Otherwise it
        /// restores the rod link, then the server slot, then on a host the client slot, and finally
        /// verifies all of them.
        /// </summary>
        private static bool TryRestore(
            Item caught,
            Bait bait,
            FishingRod rod,
            NetworkObject networkObject,
            out string message)
        {
            if (caught == null ||
                bait == null ||
                rod == null ||
                networkObject == null ||
                !networkObject.IsSpawned ||
                caught.IsDeinitializing ||
                caught.IsDestroying)
            {
                message = "Rollback could not run because the vanilla catch was no longer live.";
                return false;
            }

            try
            {
                // Each step runs only if its link is missing, so links that the partial detach
                // left in place are not applied twice.
                if (!ReferenceEquals(caught.AttachedRod, rod))
                {
                    caught.SetAttachedRod(rod);
                }

                if (!ReferenceEquals(bait.ServerItemOnBait, caught))
                {
                    bait.AddItemOnBait(caught, true);
                }

                if (InstanceFinder.IsClientStarted &&
                    !ReferenceEquals(bait.ItemOnBait, caught))
                {
                    // The normal catch path never becomes client-owned before
                    // Bait.AddItemOnBait. Re-apply both server and owner slots
                    // deliberately, then verify every client invariant rather
                    // than relying on add/remove symmetry across a rollback.
                    caught.SetAttachedRod(null);
                    caught.SetAttachedRod(rod);
                    if (!ReferenceEquals(bait.ServerItemOnBait, caught))
                    {
                        bait.AddItemOnBait(caught, true);
                    }
                }

                // On a dedicated server the client slot is not required, matching
                // clientCopyIsReady in Preflight.
                bool restored = ReferenceEquals(caught.AttachedRod, rod) &&
                    ReferenceEquals(bait.ServerItemOnBait, caught) &&
                    (!InstanceFinder.IsClientStarted ||
                        ReferenceEquals(bait.ItemOnBait, caught));
                message = restored
                    ? "Verified rollback restored the original rod and bait ownership."
                    : "Rollback returned without restoring every rod and bait ownership invariant.";
                return restored;
            }
            catch (Exception exception)
            {
                // A rollback that throws reports false, and the steps it already completed stay in
                // place.
                message = "Rollback threw " + exception.GetType().Name +
                    ": " + exception.Message + ".";
                return false;
            }
        }
    }

    /// <summary>
    /// An immutable description of one catch: the caught item, its rod, the live bait object, the
    /// BaitInfo and a position.
    /// </summary>
    internal sealed class GameCatchContext
    {
        internal GameCatchContext(
            string catchId,
            string caughtTemplate,
            Item caughtItem,
            FishingRod rod,
            Bait catchBait,
            BaitInfo bait,
            Vector3 position)
        {
            CatchId = catchId;
            CaughtTemplate = caughtTemplate;
            CaughtItem = caughtItem;
            Rod = rod;
            CatchBait = catchBait;
            Bait = bait;
            Position = position;
        }

        internal string CatchId { get; }
        internal string CaughtTemplate { get; }
        internal Item CaughtItem { get; }
        internal FishingRod Rod { get; }
        internal Bait CatchBait { get; }
        internal BaitInfo Bait { get; }
        internal Vector3 Position { get; }

        /// <summary>
        /// A null requirement matches any rod and an empty one matches none. Otherwise the
        /// requirement must equal, ordinally, one of: the rod's name without a trailing (Clone),
        /// its short or full type name, or "id:" followed by its ID. For example, a rod named "Rod
        /// (Clone)" of type FishingRodCast with ID 7 matches "Rod", "FishingRodCast" or "id:7".
        /// </summary>
        internal bool MatchesRod(string required)
        {
            if (required == null)
            {
                return true;
            }
            if (required.Length == 0)
            {
                return false;
            }

            string actualName = StableAssetName(Rod.name);
            string actualType = Rod.GetType().Name;
            string actualFullType = Rod.GetType().FullName;
            string actualId = "id:" +
                Rod.ID.ToString(CultureInfo.InvariantCulture);
            return string.Equals(required, actualName, StringComparison.Ordinal) ||
                string.Equals(required, actualType, StringComparison.Ordinal) ||
                string.Equals(required, actualFullType, StringComparison.Ordinal) ||
                string.Equals(required, actualId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses the same null and empty rules as MatchesRod. Otherwise the requirement must equal
        /// the bait's cleaned name or "index:N", where N is the position of this exact BaitInfo in
        /// GameInfo.AllBaits; "index:3" matches the fourth entry. The first reference match
        /// decides, and a bait missing from the list fails.
        /// </summary>
        internal bool MatchesBait(string required)
        {
            if (required == null)
            {
                return true;
            }
            if (required.Length == 0)
            {
                return false;
            }

            string actualName = StableAssetName(Bait.name);
            if (string.Equals(
                required,
                actualName,
                StringComparison.Ordinal))
            {
                return true;
            }

            var allBaits = GameInfo.AllBaits;
            for (int index = 0; index < allBaits.Count; index++)
            {
                if (!ReferenceEquals(allBaits[index], Bait))
                {
                    continue;
                }

                string actualIndex = "index:" + index.ToString(
                    CultureInfo.InvariantCulture);
                return string.Equals(
                    required,
                    actualIndex,
                    StringComparison.Ordinal);
            }

            return false;
        }

        /// <summary>
        /// Strips one trailing (Clone) and any whitespace before it, so "Worm (Clone)" gives
        /// "Worm"; null gives an empty string.
        /// </summary>
        private static string StableAssetName(string value)
        {
            const string Clone = "(Clone)";
            return value != null && value.EndsWith(Clone, StringComparison.Ordinal)
                ? value.Substring(0, value.Length - Clone.Length).TrimEnd()
                : value ?? string.Empty;
        }
    }
}
