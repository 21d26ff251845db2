/*
 * A Harmony transpiler that swaps every call to the Creature.Hp getter in three
 * KillScoreCalculator methods for a call to NativeBossCombatFeedback.ReadBonusHealth.
 * TargetMethods hands Harmony the three methods, Transpiler decides how many Hp reads each must
 * contain, and RewriteHealthReads copies the instructions, replaces the matches and counts them. A
 * missing method or a wrong count throws, so patching stops instead of leaving a method half
 * rewritten.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Rewrites the creature health reads in the three audited bonus calculators
/// so they read the bonus health supplied by the combat feedback instead.
/// </summary>
[HarmonyPatch]
internal static class NativeBossConfirmedBonusHealthPatch
{
    /// <summary>
    /// Harmony patches each method yielded here; a name that no longer resolves throws during
    /// enumeration rather than being skipped.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[]
        {
            nameof(KillScoreCalculator.GetRangedBonuses),
            nameof(KillScoreCalculator.CheckOneShotOneKill),
            nameof(KillScoreCalculator.CheckKillsteal)
        })
        {
            yield return typeof(KillScoreCalculator).GetMethod(
                name,
                BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public) ??
                throw new InvalidOperationException(
                    "The audited bonus calculator is unavailable: " + name);
        }
    }

    /// <summary>
    /// Harmony fills __originalMethod with the method being patched; CheckOneShotOneKill must
    /// contain exactly two Hp reads, the other two methods exactly one each.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod) =>
        RewriteHealthReads(
            instructions,
            __originalMethod.Name == nameof(KillScoreCalculator.CheckOneShotOneKill)
                ? 2
                : 1);

    internal static IEnumerable<CodeInstruction> RewriteHealthReads(
        IEnumerable<CodeInstruction> instructions,
        int expectedCount)
    {
        var replaced = 0;
        var rewritten = new List<CodeInstruction>();
        foreach (var source in instructions)
        {
            // Copying each instruction keeps its labels and exception blocks while leaving
            // Harmony's input list untouched.
            var instruction = new CodeInstruction(source);
            if (NativeBossLocalHitPatch.IsCall(
                    instruction,
                    typeof(Creature),
                    "get_" + nameof(Creature.Hp)))
            {
                // Call is used because the replacement is a static method, and callvirt is meant
                // for instance calls.
                instruction.opcode = OpCodes.Call;
                instruction.operand = typeof(NativeBossCombatFeedback).GetMethod(
                    nameof(NativeBossCombatFeedback.ReadBonusHealth),
                    BindingFlags.Static | BindingFlags.NonPublic);
                replaced++;
            }
            rewritten.Add(instruction);
        }

        // The exact count guards against a changed game build: CheckOneShotOneKill with one or
        // three matches throws here, and no rewritten body is returned.
        if (replaced != expectedCount)
            throw new InvalidOperationException(
                "The audited bonus health operands are unavailable.");
        return rewritten;
    }
}
