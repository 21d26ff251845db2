/*
 * Decides from seven boolean facts whether a vanilla catch may be replaced, and reports the
 * outcome. GameCatchReplacementAdapter fills CatchReplacementFacts, and Evaluate turns them into
 * the first failing CatchReplacementPreflightCode or Ready. Describe gives each code its message,
 * and CatchReplacementResult records whether the replacement happened and, if it did not, whether
 * the rollback succeeded.
 */
using FishNet.Object;
using FishNet;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Plain input to Evaluate; every flag is computed by the caller.
    /// </summary>
    internal readonly struct CatchReplacementFacts
    {
        internal CatchReplacementFacts(
            bool isServer,
            bool hasRequiredObjects,
            bool baitRodMatches,
            bool serverCatchMatches,
            bool clientCatchMatches,
            bool catchRodMatches,
            bool catchIsAvailable)
        {
            IsServer = isServer;
            HasRequiredObjects = hasRequiredObjects;
            BaitRodMatches = baitRodMatches;
            ServerCatchMatches = serverCatchMatches;
            ClientCatchMatches = clientCatchMatches;
            CatchRodMatches = catchRodMatches;
            CatchIsAvailable = catchIsAvailable;
        }

        internal bool IsServer { get; }
        internal bool HasRequiredObjects { get; }
        internal bool BaitRodMatches { get; }
        internal bool ServerCatchMatches { get; }
        internal bool ClientCatchMatches { get; }
        internal bool CatchRodMatches { get; }
        internal bool CatchIsAvailable { get; }
    }

    internal static class CatchReplacementPreflight
    {
        /// <summary>
        /// Checks run in a fixed order and the first false flag wins, so IsServer false with every
        /// other flag also false still gives NotServer; only all seven flags true gives Ready.
        /// </summary>
        internal static CatchReplacementPreflightCode Evaluate(
            CatchReplacementFacts facts)
        {
            if (!facts.IsServer)
            {
                return CatchReplacementPreflightCode.NotServer;
            }

            if (!facts.HasRequiredObjects)
            {
                return CatchReplacementPreflightCode.InvalidObjects;
            }

            if (!facts.BaitRodMatches)
            {
                return CatchReplacementPreflightCode.BaitRodMismatch;
            }

            if (!facts.ServerCatchMatches)
            {
                return CatchReplacementPreflightCode.ServerCatchMismatch;
            }

            if (!facts.ClientCatchMatches)
            {
                return CatchReplacementPreflightCode.ClientCatchMismatch;
            }

            if (!facts.CatchRodMatches)
            {
                return CatchReplacementPreflightCode.CatchRodMismatch;
            }

            if (!facts.CatchIsAvailable)
            {
                return CatchReplacementPreflightCode.CatchUnavailable;
            }

            return CatchReplacementPreflightCode.Ready;
        }

        /// <summary>
        /// The default branch covers CatchUnavailable and any undefined value.
        /// </summary>
        internal static string Describe(CatchReplacementPreflightCode code)
        {
            switch (code)
            {
                case CatchReplacementPreflightCode.Ready:
                    return "The vanilla catch is safe to replace.";
                case CatchReplacementPreflightCode.NotServer:
                    return "Catch replacement is server-authoritative.";
                case CatchReplacementPreflightCode.InvalidObjects:
                    return "The caught item, bait, rod or NetworkObject is unavailable.";
                case CatchReplacementPreflightCode.BaitRodMismatch:
                    return "The bait no longer belongs to the authenticated fishing rod.";
                case CatchReplacementPreflightCode.ServerCatchMismatch:
                    return "The server bait slot no longer owns the authenticated catch.";
                case CatchReplacementPreflightCode.ClientCatchMismatch:
                    return "The host bait slot no longer owns the authenticated catch.";
                case CatchReplacementPreflightCode.CatchRodMismatch:
                    return "The caught item is no longer attached to the authenticated fishing rod.";
                default:
                    return "The caught item is no longer a live server-spawned object.";
            }
        }
    }

    /// <summary>
    /// Replaced and RollbackSucceeded are never both true, because Success fixes the rollback flag
    /// to false; a null message becomes an empty string.
    /// </summary>
    internal readonly struct CatchReplacementResult
    {
        private CatchReplacementResult(bool replaced, bool rollbackSucceeded, string message)
        {
            Replaced = replaced;
            RollbackSucceeded = rollbackSucceeded;
            Message = message ?? string.Empty;
        }

        internal bool Replaced { get; }
        internal bool RollbackSucceeded { get; }
        internal string Message { get; }

        internal static CatchReplacementResult Success(string message)
        {
            return new CatchReplacementResult(true, false, message);
        }

        /// <summary>
        /// The catch was kept; rollbackSucceeded defaults to false, and preflight failures also use
        /// that default because nothing was changed.
        /// </summary>
        internal static CatchReplacementResult Preserved(
            string message,
            bool rollbackSucceeded = false)
        {
            return new CatchReplacementResult(false, rollbackSucceeded, message);
        }
    }
}
