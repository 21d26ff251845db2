/*
 * Routes combat feedback for BossMaker-owned creatures through server results instead of the
 * game's local prediction. A transpiler on Creature.LocalHit calls TryHandleLocalHit before the
 * native HitCreature send; for a creature with BossMetadata it records a pending hit, sends the
 * hit itself, plays hit effects and skips the rest of LocalHit. A transpiler on the server RPC
 * routes ServerChangeHp through ApplyServerHit, which reports the health change with a
 * per-creature sequence number to the active BossRuntimeContext. ApplyAuthoritativeHit later
 * matches a result against the pending hits and runs the kill path once per encounter.
 * Per-creature state lives in BossCombatFeedbackState.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using FishNet;
using HarmonyLib;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal static class NativeBossCombatFeedback
    {
        /// <summary>
        /// Weakly keyed by creature, so feedback state is dropped together with the creature and is
        /// reset by Bind when the creature's encounter ID changes.
        /// </summary>
        static readonly ConditionalWeakTable<Creature, BossCombatFeedbackState> States =
            new ConditionalWeakTable<Creature, BossCombatFeedbackState>();
        /// <summary>
        /// These accessors reach private Creature members by name and are resolved once, when this
        /// class is initialised.
        /// </summary>
        static readonly AccessTools.FieldRef<Creature, bool> SmallBlood =
            AccessTools.FieldRefAccess<Creature, bool>("_smallBloodParticles");
        static readonly AccessTools.FieldRef<Creature, float> BloodSize =
            AccessTools.FieldRefAccess<Creature, float>("_bloodSizeMulti");
        static readonly AccessTools.FieldRef<Creature, bool> LocalDead =
            AccessTools.FieldRefAccess<Creature, bool>("_localIsDead");
        static readonly AccessTools.FieldRef<Creature, int> BaseHealth =
            AccessTools.FieldRefAccess<Creature, int>("_maxHp");
        static readonly FieldInfo DeathEvent =
            AccessTools.Field(typeof(Creature), "OnCreatureDeath");
        static readonly Action<Creature, int> SetHitCount =
            AccessTools.MethodDelegate<Action<Creature, int>>(
                AccessTools.PropertySetter(typeof(Creature), "LocalHitsTaken"));

        // Remember the confirmed previous health while the kill-score bonuses
        // are calculated.
        [ThreadStatic] static Creature _bonusCreature;
        /// <summary>
        /// Both fields default to null and 0 on every thread, so ReadBonusHealth falls back to live
        /// Hp unless a calculation is running on the same thread.
        /// </summary>
        [ThreadStatic] static int _bonusPreviousHealth;

        // Returns true when BossMaker owns this creature and the native LocalHit
        // path should not run the vanilla prediction, audio, blood, or kill path.
        internal static bool TryHandleLocalHit(
            Creature creature,
            Player player,
            int damage,
            Vector3 hitPoint,
            Vector3 direction,
            bool rangedHit,
            bool fromNpc,
            bool withArrow,
            bool whileInspecting)
        {
            // Creatures without BossMetadata return false, so the injected Brfalse jumps back into
            // the unchanged native path.
            var metadata = creature.GetComponent<BossMetadata>();
            if (metadata == null) return false;
            // Non-positive damage, or a non-finite point or direction, skips all feedback but
            // still returns true, so the native path is suppressed in both cases.
            bool validGeometry = damage > 0 &&
                BossCombatFeedbackState.IsFinite(hitPoint) &&
                BossCombatFeedbackState.IsFinite(direction);
            if (validGeometry)
            {
                var state = States.GetValue(creature, _ => new BossCombatFeedbackState());
                // Bind resets the state first if the creature now belongs to a different
                // encounter, so pending hits from the earlier encounter can never match.
                state.Bind(metadata.EncounterId);
                var pending = state.Add(
                    damage,
                    hitPoint,
                    rangedHit,
                    fromNpc,
                    withArrow,
                    whileInspecting);
                // The pending hit is recorded before the send. If HitCreature throws, that entry
                // is removed and the exception is rethrown, so no orphan entry remains.
                try
                {
                    Server.Instance.HitCreature(creature, player, damage, hitPoint, direction);
                }
                catch
                {
                    state.Remove(pending);
                    throw;
                }
                // Effects use the creature's current IsDead and Hp. The blood flag is true for
                // every melee hit and follows _smallBloodParticles for ranged hits.
                AudioManager.PlayGlobalClip("Hitmarker", false, 1f, 0.1f, false);
                DazedUtils.PlayCreatureHitEffects(
                    hitPoint,
                    direction,
                    damage,
                    BloodSize(creature),
                    !rangedHit || SmallBlood(creature),
                    creature.IsDead,
                    creature.Hp,
                    player);
            }
            // Never forward untrusted BossMaker geometry to native effects.
            return true;
        }

        /// <summary>
        /// Stands in for the native ServerChangeHp call inside the server hit RPC. Non-boss
        /// creatures get only that call, while for bosses the health is read before and after it.
        /// </summary>
        internal static void ApplyServerHit(
            Creature creature,
            int damage,
            Player player,
            Vector3 hitPoint)
        {
            var metadata = creature.GetComponent<BossMetadata>();
            if (metadata == null)
            {
                creature.ServerChangeHp(damage);
                return;
            }

            int previous = creature._hp.Value;
            creature.ServerChangeHp(damage);
            int current = creature._hp.Value;
            // Only a non-increasing change from positive health with positive damage is reported.
            // Example: previous 100, damage 30, current 70 is sent, while previous 0 or a raise in
            // health is dropped.
            if (!creature.IsServerInitialized || previous <= 0 || damage <= 0 ||
                current < 0 || current > previous)
                return;

            var state = States.GetValue(
                creature,
                _ => new BossCombatFeedbackState());
            state.Bind(metadata.EncounterId);
            // With no active run nothing is reported and the sequence is not advanced.
            var context = BossRuntimeContext.Current;
            // Preserve native behavior when no run is active.
            if (context != null)
                context.NotifyAuthoritativeHit(
                    creature,
                    player,
                    previous,
                    current,
                    hitPoint,
                    damage,
                    state.NextServerSequence());
        }

        /// <summary>
        /// Runs the local feedback for a server result. TryConfirm must match the result to a
        /// pending hit; stale, invalid, overflowed or post-defeat results produce no feedback.
        /// </summary>
        internal static void ApplyAuthoritativeHit(
            Creature creature,
            Player player,
            BossCombatHitResult result)
        {
            var state = States.GetValue(creature, _ => new BossCombatFeedbackState());
            state.Bind(result.EncounterId);
            BossPendingLocalHit pendingHit;
            bool defeated;
            if (!state.TryConfirm(
                    result.Sequence,
                    result.RequestedDamage,
                    result.HitPoint,
                    result.PreviousHealth,
                    result.CurrentHealth,
                    out pendingHit,
                    out defeated))
                return;
            // The hit marker appears only when health actually fell; a result with equal health
            // still consumes the pending hit.
            if (result.CurrentHealth < result.PreviousHealth)
                PlayerUI.AddHitMarker(result.HitPoint, defeated);
            // The kill path runs at most once per encounter, because TryConfirm reports defeat
            // only for the first zero-health result. NPC hits never run it, and neither does a
            // creature already flagged _localIsDead.
            if (defeated && !pendingHit.FromNpc && !LocalDead(creature))
            {
                LocalDead(creature) = true;
                // A _maxHp of 0 skips the death event and the first-creature achievement, but
                // scoring and the other achievements still run.
                if (BaseHealth(creature) != 0)
                {
                    (DeathEvent.GetValue(null) as Action)?.Invoke();
                    AchievementManager.CheckFirstCreatureAchievement();
                }
                // Bonuses are computed against the result's previous health rather than the now
                // reduced Hp; see ReadBonusHealth.
                var bonuses = CalculateConfirmedBonuses(
                    creature,
                    pendingHit,
                    result.PreviousHealth);
                NativeCombatVersionAdapter.CheckBowAchievement(pendingHit.WithArrow);
                AchievementManager.CheckKillscoreMultiplierAchievement(bonuses);
                Server.Instance.SetItemMultiplier(creature, KillScoreCalculator.GetMultiplier(bonuses));
                player.KillScore.AddKillScore(creature.GetName(), creature.TotalWorth, bonuses);
                PlayerSkills.OnKill(1);
                AchievementManager.CheckDripCreatureAchievement(creature._isDrip.Value);
            }
            if (result.CurrentHealth < result.PreviousHealth)
                SetHitCount(creature, creature.LocalHitsTaken + 1);
        }

        /// <summary>
        /// Sets the thread-static pair only for the duration of the bonus calculation and restores
        /// the earlier values in finally, so nested or throwing calls leave the previous pair in
        /// place.
        /// </summary>
        static List<Bonus> CalculateConfirmedBonuses(
            Creature creature,
            BossPendingLocalHit hit,
            int previousHealth)
        {
            var priorCreature = _bonusCreature;
            int priorHealth = _bonusPreviousHealth;
            try
            {
                _bonusCreature = creature;
                _bonusPreviousHealth = previousHealth;
                return hit.RangedHit
                    ? NativeCombatVersionAdapter.GetRangedBonuses(
                        creature,
                        hit.Point,
                        hit.Damage,
                        hit.WithArrow,
                        hit.WhileInspecting)
                    : KillScoreCalculator.GetMeleeBonuses(creature);
            }
            finally
            {
                _bonusCreature = priorCreature;
                _bonusPreviousHealth = priorHealth;
            }
        }

        /// <summary>
        /// Returns the confirmed previous health only while CalculateConfirmedBonuses is running
        /// for this exact creature, and live Hp otherwise.
        /// </summary>
        internal static int ReadBonusHealth(Creature creature)
        {
            return BossCombatFeedbackState.ResolveBonusHealth(
                creature.Hp,
                ReferenceEquals(creature, _bonusCreature),
                _bonusPreviousHealth);
        }
    }

    /// <summary>
    /// Record of a hit sent locally. TryConfirm matches it by Damage and exact Point, FromNpc
    /// blocks the kill path, and the other flags choose the bonus calculation.
    /// </summary>
    internal sealed class BossPendingLocalHit
    {
        internal BossPendingLocalHit(
            int damage,
            Vector3 point,
            bool rangedHit,
            bool fromNpc,
            bool withArrow = false,
            bool whileInspecting = false)
        {
            Damage = damage;
            Point = point;
            RangedHit = rangedHit;
            FromNpc = fromNpc;
            WithArrow = withArrow;
            WhileInspecting = whileInspecting;
        }

        internal int Damage { get; }
        internal Vector3 Point { get; }
        internal bool RangedHit { get; }
        internal bool FromNpc { get; }
        internal bool WithArrow { get; }
        internal bool WhileInspecting { get; }
    }

    /// <summary>
    /// Bookkeeping for one creature in one encounter: pending hits awaiting results, the server
    /// sequence counter, the last accepted result sequence, and one-shot defeat and overflow flags.
    /// </summary>
    internal sealed class BossCombatFeedbackState
    {
        /// <summary>
        /// Once this many hits are pending, the state overflows. The list is cleared and every
        /// later result is rejected until Bind switches to another encounter.
        /// </summary>
        internal const int MaximumPendingHits = 128;
        readonly List<BossPendingLocalHit> _pending = new List<BossPendingLocalHit>();
        string _encounter = string.Empty;
        long _serverSequence;
        long _lastResultSequence;
        bool _defeatConfirmed;
        bool _overflowed;

        internal int PendingCount { get { return _pending.Count; } }

        internal void Bind(string encounter)
        {
            // The same encounter keeps all state; a different ID resets every list, counter and
            // flag.
            if (string.Equals(_encounter, encounter, StringComparison.Ordinal)) return;
            _encounter = encounter;
            _pending.Clear();
            _serverSequence = 0;
            _lastResultSequence = 0;
            _defeatConfirmed = false;
            _overflowed = false;
        }

        /// <summary>
        /// checked makes overflow of the counter throw instead of wrapping. The first value is 1,
        /// which fits TryConfirm's rejection of sequences at or below 0.
        /// </summary>
        internal long NextServerSequence() { return checked(++_serverSequence); }

        internal BossPendingLocalHit Add(
            int damage,
            Vector3 point,
            bool ranged,
            bool npc,
            bool withArrow = false,
            bool whileInspecting = false)
        {
            var hit = new BossPendingLocalHit(
                damage,
                point,
                ranged,
                npc,
                withArrow,
                whileInspecting);
            // After overflow, hits are still created and returned so the caller can pass them to
            // Remove, but they are no longer tracked.
            if (_overflowed) return hit;
            // Example: with 128 hits pending, the 129th call sets _overflowed and empties the list
            // instead of adding to it.
            if (_pending.Count >= MaximumPendingHits)
            {
                _overflowed = true;
                _pending.Clear();
                return hit;
            }
            _pending.Add(hit);
            return hit;
        }

        /// <summary>
        /// BossPendingLocalHit does not override Equals, so this removes the exact instance that
        /// Add returned.
        /// </summary>
        internal void Remove(BossPendingLocalHit hit) { _pending.Remove(hit); }

        internal bool TryConfirm(
            long sequence,
            int requestedDamage,
            Vector3 point,
            int previous,
            int current,
            out BossPendingLocalHit hit,
            out bool defeated)
        {
            hit = null;
            defeated = false;
            // Rejects repeated or out-of-order sequences, non-positive sequences, health that is
            // not positive before or that rose, non-positive damage and non-finite points.
            if (_overflowed || sequence <= _lastResultSequence || sequence <= 0 ||
                previous <= 0 || current < 0 || current > previous ||
                requestedDamage <= 0 || !IsFinite(point))
                return false;
            // The sequence is recorded before matching, so even an unmatched result advances the
            // cursor and makes any lower sequence stale.
            _lastResultSequence = sequence;
            // Takes the first pending entry with equal damage and exactly equal coordinates; when
            // two identical hits are pending, the earlier one is consumed.
            int index = _pending.FindIndex(value =>
                value.Damage == requestedDamage &&
                value.Point.x.Equals(point.x) &&
                value.Point.y.Equals(point.y) &&
                value.Point.z.Equals(point.z));
            if (index < 0) return false;
            hit = _pending[index];
            _pending.RemoveAt(index);
            // After a confirmed defeat, a matching hit is still removed but reported as
            // unconfirmed, so the kill feedback cannot repeat.
            if (_defeatConfirmed) return false;
            // Defeat means health reached exactly 0, and it discards every other pending hit.
            defeated = current == 0;
            if (defeated)
            {
                _defeatConfirmed = true;
                _pending.Clear();
            }
            return true;
        }

        internal static bool IsFinite(Vector3 value) { return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z); }
        static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        internal static int ResolveBonusHealth(
            int actual,
            bool isExactConfirmedHit,
            int previous)
        {
            // Example: actual 0, exact hit and previous 40 gives 40. A previous value of 0 or a
            // different creature gives actual.
            return isExactConfirmedHit && previous > 0 ? previous : actual;
        }
    }

    /// <summary>
    /// Patches Creature.LocalHit so that TryHandleLocalHit runs just before the native
    /// Server.Instance.HitCreature send.
    /// </summary>
    [HarmonyPatch(typeof(Creature), "LocalHit")]
    internal static class NativeBossLocalHitPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions,
            ILGenerator generator,
            MethodBase __originalMethod)
        {
            // HasExtendedLocalHit decides whether arguments 9 and 10 are forwarded as withArrow
            // and whileInspecting; otherwise false is pushed for both.
            return InjectLocalHitContext(
                instructions,
                generator,
                NativeCombatVersionAdapter.HasExtendedLocalHit(__originalMethod));
        }

        internal static IEnumerable<CodeInstruction> InjectLocalHitContext(
            IEnumerable<CodeInstruction> instructions,
            ILGenerator generator,
            bool extendedContext)
        {
            var code = new List<CodeInstruction>(instructions);
            // The site is accepted only if get_Instance is followed six instructions later by the
            // method's single HitCreature call and carries no exception-block markers. Anything
            // else throws, which fails the patch rather than injecting at an unknown place.
            int serverStart = code.FindIndex(value =>
                IsCall(value, typeof(Server), "get_Instance"));
            if (serverStart < 0 || serverStart + 6 >= code.Count ||
                !IsCall(code[serverStart + 6], typeof(Server), "HitCreature") ||
                code.FindAll(value => IsCall(value, typeof(Server), "HitCreature")).Count != 1 ||
                code[serverStart].blocks.Count != 0)
                throw new InvalidOperationException("The audited native LocalHit send site is unavailable.");

            // Labels that pointed at get_Instance move to the inserted first instruction, so
            // existing jumps still enter the new check. get_Instance then carries the fallback
            // label that Brfalse targets.
            var fallback = generator.DefineLabel();
            var load = new CodeInstruction(OpCodes.Ldarg_0);
            var labels = (System.Collections.IList)typeof(CodeInstruction).GetField("labels").GetValue(code[serverStart]);
            var movedLabels = (System.Collections.IList)typeof(CodeInstruction).GetField("labels").GetValue(load);
            foreach (var label in labels) movedLabels.Add(label);
            labels.Clear();
            labels.Add(fallback);
            // Pushes this and then arguments 4, 5, 2, 3, 6 and 8 (plus 9 and 10, or two falses) in
            // TryHandleLocalHit's parameter order. After the call, LocalHit returns when the
            // result is true.
            code.InsertRange(serverStart, new[]
            {
                load,
                new CodeInstruction(OpCodes.Ldarg_S, (byte)4),
                new CodeInstruction(OpCodes.Ldarg_S, (byte)5),
                new CodeInstruction(OpCodes.Ldarg_2),
                new CodeInstruction(OpCodes.Ldarg_3),
                new CodeInstruction(OpCodes.Ldarg_S, (byte)6),
                new CodeInstruction(OpCodes.Ldarg_S, (byte)8),
                extendedContext
                    ? new CodeInstruction(OpCodes.Ldarg_S, (byte)9)
                    : new CodeInstruction(OpCodes.Ldc_I4_0),
                extendedContext
                    ? new CodeInstruction(OpCodes.Ldarg_S, (byte)10)
                    : new CodeInstruction(OpCodes.Ldc_I4_0),
                new CodeInstruction(OpCodes.Call, typeof(NativeBossCombatFeedback).GetMethod(
                    "TryHandleLocalHit", BindingFlags.Static | BindingFlags.NonPublic)),
                new CodeInstruction(OpCodes.Brfalse, fallback),
                new CodeInstruction(OpCodes.Ret)
            });
            return code;
        }

        internal static bool IsCall(
            CodeInstruction instruction,
            Type owner,
            string name)
        {
            // Matches a call or callvirt to a method declared exactly on owner with that name; a
            // method declared only on a base type does not match.
            if (instruction.opcode != OpCodes.Call &&
                instruction.opcode != OpCodes.Callvirt)
                return false;
            var method = instruction.operand as MethodInfo;
            return method != null && method.DeclaringType == owner && method.Name == name;
        }
    }

    /// <summary>
    /// Patches the server's HitCreature RPC body so its single Creature.ServerChangeHp call goes
    /// through ApplyServerHit.
    /// </summary>
    [HarmonyPatch(typeof(Server), "RpcLogic___HitCreature___215526726")]
    internal static class NativeBossServerHitPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (var instruction in instructions)
            {
                if (NativeBossLocalHitPatch.IsCall(
                    instruction,
                    typeof(Creature),
                    "ServerChangeHp"))
                {
                    count++;
                    // A ServerChangeHp call that sits on an exception-block boundary aborts the
                    // patch.
                    if (instruction.blocks.Count != 0)
                        throw new InvalidOperationException(
                            "Unexpected exception boundary at the native server hit site.");
                    // Keep the native labels on the first replacement
                    // instruction, which loads the player argument.
                    yield return new CodeInstruction(instruction)
                    {
                        opcode = OpCodes.Ldarg_2,
                        operand = null
                    };
                    // Creature and damage are already on the stack for the instance call, so
                    // loading arguments 2 and 4 completes ApplyServerHit(creature, damage, player,
                    // hitPoint).
                    yield return new CodeInstruction(OpCodes.Ldarg_S, (byte)4);
                    yield return new CodeInstruction(OpCodes.Call, typeof(NativeBossCombatFeedback)
                        .GetMethod("ApplyServerHit", BindingFlags.Static | BindingFlags.NonPublic));
                }
                else
                {
                    yield return instruction;
                }
            }
            // Checked after enumeration, so having no call site or several throws only once
            // Harmony has consumed the whole sequence.
            if (count != 1)
                throw new InvalidOperationException(
                    "The audited native server hit damage site is unavailable.");
        }
    }
}
