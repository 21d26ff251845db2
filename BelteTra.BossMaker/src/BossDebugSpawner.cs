/*
 * Runs a test spawn of one boss at a chosen distance through the spawn runtime that is attached at
 * the time of the call. It checks the boss ID and the distance first. A missing runtime or an
 * exception thrown by the runtime comes back as a failed result rather than an exception.
 */
using System;

namespace BelteTra.BossMaker
{
    public static class BossDebugSpawner
    {
        private static IBossDebugSpawnRuntime _runtime;

        internal static void AttachRuntime(IBossDebugSpawnRuntime runtime)
        {
            _runtime = runtime;
        }

        internal static void DetachRuntime(IBossDebugSpawnRuntime runtime)
        {
            // The slot is cleared only when the caller is the runtime currently attached, so a
            // late detach from an older runtime leaves a newer one in place.
            if (ReferenceEquals(_runtime, runtime))
            {
                _runtime = null;
            }
        }

        public static BossSpawnResult TrySpawn(string bossId, float distance = 8f)
        {
            if (!BossDefinitionValidator.IsValidBossId(bossId) || !IsValidDistance(distance))
            {
                return BossSpawnResult.Failed(
                    BossSpawnFailureReason.InvalidRequest,
                    "Test spawning requires a valid boss ID and a finite distance between 2 and 20 metres."
                );
            }

            var runtime = _runtime;
            if (runtime == null)
            {
                return BossSpawnResult.Failed(
                    BossSpawnFailureReason.NetworkUnavailable,
                    "The test-spawn runtime is not ready."
                );
            }

            try
            {
                return runtime.TrySpawn(bossId, distance);
            }
            catch (Exception exception)
            {
                return BossSpawnResult.Failed(
                    BossSpawnFailureReason.SpawnFailed,
                    $"Test spawning failed safely: {exception.Message}"
                );
            }
        }

        internal static bool IsValidDistance(float distance)
        {
            // Both bounds are inclusive, so 2, 8 and 20 pass, while 1.5, 25, NaN and positive
            // infinity all fail.
            return !float.IsNaN(distance)
                && !float.IsInfinity(distance)
                && distance >= 2f
                && distance <= 20f;
        }
    }
}
