/*
 * Rewrites the server's native creature-hit RPC reader with Harmony so that its single call to the
 * hit logic goes through Dispatch instead, and passes the reader's connection argument along as an
 * extra parameter. Dispatch runs the original logic only when Allows approves. Hits on creatures
 * without BossMetadata always pass. Boss hits must pass every readiness, shared-manager,
 * authentication, ownership and peer-verification check, combined in ShouldAllow. Both reflected
 * methods are found by exact name and signature, and an absent method or an unexpected call shape
 * throws during patching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    [HarmonyLib.HarmonyPatch]
    internal static class NativeBossHitOwnershipPatch
    {
        /// <summary>
        /// These names must match the generated members exactly; TargetMethod resolves the reader
        /// and Transpiler resolves the logic by them.
        /// </summary>
        internal const string ReaderName = "RpcReader___HitCreature___215526726";
        internal const string LogicName = "RpcLogic___HitCreature___215526726";
        /// <summary>
        /// Read once, at type initialization, through reflection as a non-generic IList; if Harmony
        /// has no public instance field with this name, the type fails to initialize before any
        /// patching happens.
        /// </summary>
        private static readonly System.Reflection.FieldInfo InstructionLabels =
            typeof(HarmonyLib.CodeInstruction).GetField(
                "labels",
                System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public)
            ?? throw new InvalidOperationException(
                "Harmony instruction labels are unavailable.");

        /// <summary>
        /// Tells Harmony which method to patch. The parameter list is matched exactly, and the
        /// NetworkConnection is the third declared parameter, which is why Transpiler emits
        /// Ldarg_3.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return typeof(global::Server).GetMethod(
                    ReaderName,
                    System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.DeclaredOnly,
                    null,
                    new[]
                    {
                        typeof(FishNet.Serializing.PooledReader),
                        typeof(FishNet.Transporting.Channel),
                        typeof(FishNet.Connection.NetworkConnection)
                    },
                    null)
                ?? throw new InvalidOperationException(
                    "The audited native creature-hit RPC reader is unavailable.");
        }

        /// <summary>
        /// At the matched call, the stack already holds the Server instance and the five logic
        /// arguments. Inserting ldarg.3 pushes the sender on top, and retargeting the call to
        /// static Dispatch consumes all seven values in the same order as Dispatch's parameters
        /// (server, creature, player, damage, hitPoint, direction, sender).
        /// </summary>
        internal static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var logic = typeof(global::Server).GetMethod(
                    LogicName,
                    System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.DeclaredOnly,
                    null,
                    new[]
                    {
                        typeof(global::Creature),
                        typeof(global::Player),
                        typeof(int),
                        typeof(Vector3),
                        typeof(Vector3)
                    },
                    null)
                ?? throw new InvalidOperationException(
                    "The audited native creature-hit RPC logic is unavailable.");
            var dispatch = typeof(NativeBossHitOwnershipPatch).GetMethod(
                nameof(Dispatch),
                System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.NonPublic
            );
            // Materialized so that each instruction can be matched by index and then copied.
            var source = instructions.ToList();
            var matches = source
                .Select((instruction, index) => new { instruction, index })
                .Where(
                    item => (
                        item.instruction.opcode == System.Reflection.Emit.OpCodes.Call ||
                        item.instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt) &&
                        Equals(item.instruction.operand, logic)
                )
                .ToArray();
            // Zero matches, several matches, or a match inside an exception block all abort the
            // patch instead of guessing which call to reroute.
            if (matches.Length != 1 || matches[0].instruction.blocks.Count != 0)
            {
                throw new InvalidOperationException(
                    "The native creature-hit RPC dispatch was not found exactly once " +
                    "in its audited shape.");
            }
            // The capacity allows for the single inserted instruction.
            var replacement = new List<HarmonyLib.CodeInstruction>(source.Count + 1);
            for (var index = 0; index < source.Count; index++)
            {
                // Each instruction is copied, so the list Harmony passed in is left unmodified.
                var copy = new HarmonyLib.CodeInstruction(source[index]);
                if (index == matches[0].index)
                {
                    // Keep section entries attached to the ownership-check prologue.
                    var auth = new HarmonyLib.CodeInstruction(
                        System.Reflection.Emit.OpCodes.Ldarg_3
                        );
                    // Because this is an instance method, argument 0 is the Server, so argument 3
                    // is the connection.
                    MoveInstructionLabels(copy, auth);
                    replacement.Add(auth);
                    copy.opcode = System.Reflection.Emit.OpCodes.Call;
                    copy.operand = dispatch;
                }
                replacement.Add(copy);
            }
            return replacement;
        }


        /// <summary>
        /// Appends every label from source to destination and then empties source, so each label
        /// ends up on exactly one instruction.
        /// </summary>
        private static void MoveInstructionLabels(
            HarmonyLib.CodeInstruction source,
            HarmonyLib.CodeInstruction destination)
        {
            var sourceLabels = (System.Collections.IList)InstructionLabels.GetValue(source);
            var destinationLabels =
                (System.Collections.IList)InstructionLabels.GetValue(destination);
            foreach (var label in sourceLabels) destinationLabels.Add(label);
            sourceLabels.Clear();
        }

        /// <summary>
        /// Hits that are rejected are dropped silently, with no reply or log.
        /// </summary>
        private static void Dispatch(
            global::Server server,
            global::Creature creature,
            global::Player player,
            int damage,
            Vector3 hitPoint,
            Vector3 direction,
            NetworkConnection sender)
        {
            if (!Allows(server, creature, player, sender)) return;
            server.RpcLogic___HitCreature___215526726(
                creature,
                player,
                damage,
                hitPoint,
                direction
            );
        }

        private static bool Allows(
            global::Server server,
            global::Creature creature,
            global::Player player,
            NetworkConnection sender)
        {
            // A null creature or one without BossMetadata keeps the vanilla path unchanged.
            if (creature == null ||
                creature.GetComponent<BossMetadata>() == null) return true;
            // For a boss, a missing server, player or sender is rejected before any of their
            // members are read.
            if (server == null || player == null || sender == null) return false;
            // The manager must be non-null and must be the same instance as the creature's, the
            // player's and the sender's.
            var manager = server.NetworkManager;
            // A boss hit must be sent by the same fully authenticated, verified
            // peer that owns the character. Ordinary creatures keep the vanilla path.
            return ShouldAllow(
                true,
                server.IsServerInitialized,
                creature.IsServerInitialized && creature.IsSpawned &&
                    !creature.IsDeinitializing,
                player.IsServerInitialized && player.IsSpawned &&
                    !player.IsDeinitializing,
                manager != null &&
                    ReferenceEquals(manager, creature.NetworkManager) &&
                    ReferenceEquals(manager, player.NetworkManager) &&
                    ReferenceEquals(manager, sender.NetworkManager),
                sender.IsActive,
                sender.IsAuthenticated,
                ReferenceEquals(player.Owner, sender),
                BossRuntimeContext.Current?.IsCombatPeerVerified(sender) == true);
        }

        /// <summary>
        /// A pure combination of the checks. With isCustomBoss false it returns true whatever the
        /// rest are. With isCustomBoss true, a single false, such as manifestVerified, returns
        /// false. Allows always passes true here.
        /// </summary>
        internal static bool ShouldAllow(
            bool isCustomBoss,
            bool serverReady,
            bool creatureReady,
            bool playerReady,
            bool sameNetworkManager,
            bool senderActive,
            bool senderAuthenticated,
            bool senderOwnsPlayer,
            bool manifestVerified)
        {
            return !isCustomBoss ||
                (serverReady &&
                    creatureReady &&
                    playerReady &&
                    sameNetworkManager &&
                    senderActive &&
                    senderAuthenticated &&
                    senderOwnsPlayer &&
                    manifestVerified);
        }
    }
}
