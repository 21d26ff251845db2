/*
 * Checks a test boss spawn request one gate at a time, then hands it to an injected spawn
 * function. The order of checks is: main thread, boss ID and distance, runtime readiness, host
 * authority, then placement from the player locator. Each failure returns a BossSpawnResult with
 * its own reason, and the spawn function is called only when every earlier check has passed.
 */
using System.Threading;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal sealed class BossDebugSpawnExecutor
{
    private readonly System.Func<bool> _ready;
    private readonly System.Func<bool> _host;
    private readonly IPlayerLocator _locator;
    private readonly System.Func<BossSpawnRequest, BossSpawnResult> _spawn;
    private readonly int _mainThreadId;

    internal BossDebugSpawnExecutor(
        System.Func<bool> ready,
        System.Func<bool> host,
        IPlayerLocator locator,
        System.Func<BossSpawnRequest, BossSpawnResult> spawn,
        int mainThreadId
    )
    {
        _ready = ready;
        _host = host;
        _locator = locator;
        _spawn = spawn;
        _mainThreadId = mainThreadId;
    }

    internal BossSpawnResult TrySpawn(string bossId, float distance)
    {
        // Runs before any injected delegate is called, so none of them is invoked off the thread
        // whose ID was supplied at construction.
        if (Thread.CurrentThread.ManagedThreadId != _mainThreadId)
        {
            return BossSpawnResult.Failed(
                BossSpawnFailureReason.UnsupportedRuntimeSurface,
                "Test spawning must run on Unity's main thread."
            );
        }

        if (!BossDefinitionValidator.IsValidBossId(bossId)
            || !BossDebugSpawner.IsValidDistance(distance))
        {
            return BossSpawnResult.Failed(
                BossSpawnFailureReason.InvalidRequest,
                "Invalid test-spawn boss ID or distance."
            );
        }

        if (!_ready())
        {
            return BossSpawnResult.Failed(
                BossSpawnFailureReason.RuntimeUnavailable,
                "BossMakerAPI is not ready for testing."
            );
        }

        if (!_host())
        {
            return BossSpawnResult.Failed(
                BossSpawnFailureReason.AuthorityRequired,
                "Only the host may summon a test boss."
            );
        }

        // The locator's error text is added to the failure message, and its position and rotation
        // become the spawn request.
        if (!_locator.TryGetDebugSpawn(
                distance,
                out var position,
                out var rotation,
                out var locationError))
        {
            return BossSpawnResult.Failed(
                BossSpawnFailureReason.UnsupportedRuntimeSurface,
                "Test-spawn placement is unavailable: " + locationError
            );
        }

        return _spawn(new BossSpawnRequest
        {
            BossId = bossId,
            Position = position,
            Rotation = rotation
        });
    }
}
