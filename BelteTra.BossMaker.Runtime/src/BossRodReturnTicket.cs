/*
 * Holds the server-side state of one pending rod return, captured from the catch context at
 * creation with a deadline 3 seconds later. Disposing the ticket before it is committed or
 * cancelled marks it cancelled and asks the protocol service to cancel the return, ignoring any
 * exception from that call. BossPendingSettingsUpdate is a separate snapshot holding cloned
 * definitions, a copied list of setting values and a manifest for a settings change.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using FishNet.Connection;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed class BossRodReturnTicket : IDisposable
    {
        /// <summary>
        /// Requires context.Rod and context.CaughtItem.NetworkObject to be present, since both are
        /// dereferenced here. With now = 40, Deadline becomes 43.
        /// </summary>
        internal BossRodReturnTicket(
            BossNetworkProtocolService protocol,
            GameCatchContext context,
            NetworkConnection owner,
            BossRodCastStamp stamp,
            double now)
        {
            Protocol = protocol;
            Rod = context.Rod;
            Bait = context.CatchBait;
            Holder = context.Rod.Holder;
            Owner = owner;
            Stamp = stamp;
            CatchObjectId = context.CaughtItem.NetworkObject.ObjectId;
            CatchId = context.CatchId;
            Created = now;
            Deadline = now + BossRodReturnPolicy.MaximumWaitSeconds;
        }

        internal BossNetworkProtocolService Protocol { get; }
        internal FishingRod Rod { get; }
        internal Bait Bait { get; }
        internal Player Holder { get; }
        internal NetworkConnection Owner { get; }
        internal BossRodCastStamp Stamp { get; }
        internal int CatchObjectId { get; }
        internal string CatchId { get; }
        /// <summary>
        /// Created and Deadline stay settable while the identity fields are fixed, so the timing
        /// window can be moved without issuing a new ticket.
        /// </summary>
        internal double Created { get; set; }
        internal double Deadline { get; set; }
        internal bool Committed { get; set; }
        internal bool Cancelled { get; set; }

        public void Dispose()
        {
            if (Committed || Cancelled)
                return;
            // Setting Cancelled before calling the protocol makes a re-entrant Dispose during
            // CancelRodReturn return early instead of cancelling twice.
            Cancelled = true;
            // Network cancellation must never turn teardown into an unhandled exception.
            try { Protocol.CancelRodReturn(this); }
            catch { }
        }
    }

    internal sealed class BossPendingSettingsUpdate
    {
        /// <summary>
        /// Each definition is cloned into a new ordinal-keyed dictionary and the values are copied
        /// into an array, so later changes to the caller's collections do not show here. The
        /// manifest is kept as given.
        /// </summary>
        internal BossPendingSettingsUpdate(System.Collections.Generic.IReadOnlyDictionary<string, BossDefinition> definitions,
            System.Collections.Generic.IReadOnlyList<BossSessionSettingValue> values, BossRuntimeManifestDescriptor manifest)
        {
            Definitions = new ReadOnlyDictionary<string, BossDefinition>(definitions
                .ToDictionary(pair => pair.Key, pair => BossDefinitionSnapshot.Clone(pair.Value), StringComparer.Ordinal));
            Values = Array.AsReadOnly(values.ToArray());
            Manifest = manifest;
        }
        internal System.Collections.Generic.IReadOnlyDictionary<string, BossDefinition> Definitions { get; }
        internal System.Collections.Generic.IReadOnlyList<BossSessionSettingValue> Values { get; }
        internal BossRuntimeManifestDescriptor Manifest { get; }
    }
}
