using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Unavailable is kept separate from False, so a missing proof is never read as the gate deciding
/// against.
/// </summary>
internal enum BossConditionEvaluationState
{
    /// <summary>No publication, target, time, or required value can currently be proven.</summary>
    Unavailable,
    /// <summary>A fresh deterministic condition proof decided against the gate.</summary>
    False,
    /// <summary>A fresh deterministic condition proof satisfied the gate.</summary>
    True,
}
