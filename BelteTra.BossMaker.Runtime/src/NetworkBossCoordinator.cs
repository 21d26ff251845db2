using System.Collections.Concurrent;
using FishNet.Connection;
using FishNet.Transporting;
using UnityEngine.SceneManagement;

namespace BelteTra.BossMaker.Runtime;

internal enum BossManifestHelloPoll
{
    /// <summary>No negotiation is active or the negotiating session used collection-id sync.</summary>
    Inactive,
    /// <summary>The random initial window has not elapsed.</summary>
    Waiting,
    /// <summary>Send one exact coordinator hello.</summary>
    Send,
    /// <summary>The bounded eight-second negotiation has expired.</summary>
    TimedOut,
}

/// <summary>
/// These byte values go over the wire, so renumbering breaks peers on a different build. Zero is
/// never used.
/// </summary>
internal enum BossWireMessageKind : byte
{
    ManifestHello = 1,
    ManifestVerdict = 2,
    EncounterSnapshot = 3,
    EncounterForget = 4,
    ServerClockSync = 5,
    RodReturnSession = 6,
    RodCastState = 7,
    RodReturn = 8,
    PersistentItem = 9,
    PersistentItemForget = 10,
    RestoredEncounterSnapshot = 11,
    SessionSettingsOffer = 12,
    SessionSettingsAcknowledgement = 13,
    SessionSettingsUpdate = 14,
    EncounterSettings = 15,
    CombatHitResult = 16,
}
