/*
 * Runs one timed ultimate effect per controller and makes native damage, force, firing and
 * blocking react to it through Harmony patches that read c.Timed. Start clears any earlier effect,
 * stores the variant and duration and applies side effects. Tick counts down each frame, and Clear
 * undoes the size, presentation and world freeze. Variant 2 (Fortress) enlarges the character,
 * cancels incoming hits and force and locks the gun and block. Any active variant up to 2 cuts
 * damage in DoDamage and reflects part of it. Variant 4 drives WorldFreeze, whose Frozen checks
 * also gate force, the gun and the block coroutines.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeltaRio
{
    internal static class TimedRules
    {
        internal const float GuardDuration = 8, VeilDuration = 5, StopDuration = 7;
        /// <summary>
        /// Minimum gap, in Elapsed time, between two contact hits on the same enemy. A hit at
        /// Elapsed 2.3 allows the next one from 3.3.
        /// </summary>
        internal const float ContactInterval = 1;
        /// <summary>
        /// A quarter of the caster's max HP, with negative values clamped to zero. For example, 200
        /// max HP gives 50 per contact.
        /// </summary>
        internal static float ContactDamage(float maxHP)
        {
            return Mathf.Max(0, maxHP) * .25f;
        }
    }

    internal sealed class TimedUltimateState
    {
        /// <summary>
        /// Maps each enemy playerID to the Elapsed value of its last contact hit. Clear empties it,
        /// so each Start begins with no cooldowns.
        /// </summary>
        private readonly Dictionary<int, float> contacts = new Dictionary<int, float>();
        /// <summary>
        /// Active depends only on Remaining being above zero. Elapsed counts up from Start and is
        /// the clock for contact cooldowns.
        /// </summary>
        internal float Remaining, Elapsed;
        internal int Variant, LastStarted;
        internal bool Active { get { return Remaining > 0; } }
        /// <summary>
        /// Because this covers every variant up to 2, Fortress is also a Guard. GuardDamage
        /// therefore runs for Fortress too and scales its damage to zero.
        /// </summary>
        internal bool Guard { get { return Active && Variant <= 2; } }
        internal bool Fortress { get { return Active && Variant == 2; } }
        internal bool Veiled { get { return Active && Variant == 3; } }
        internal bool Stop { get { return Active && Variant == 4; } }

        internal void Start(UltimateController c, int variant, float remaining, int sequence)
        {
            // Clearing first undoes the previous variant's size or freeze before the new variant
            // is applied. A zero or negative duration leaves the state inactive, so no audio
            // plays.
            Clear(c);
            Variant = variant;
            Remaining = Mathf.Max(0, remaining);
            Elapsed = 0;
            LastStarted = sequence;
            if (Fortress)
            {
                // Re-runs the native size setup now that Fortress is true, so the FortressSize
                // postfix applies the 1.5x scale.
                ConfigureSize(c.Data.stats);
                c.Data.block.sinceBlock = float.PositiveInfinity;
            }
            if (Stop)
            {
                WorldFreeze.Begin(c);
            }
            GuardVeilEffect.Ensure(c);
            if (Stop)
            {
                RecordedAudio.Play("time-stop-on", .55f);
            }
            else if (Active)
            {
                StrikeAudio.Target();
            }
        }

        internal void Tick(UltimateController c, float dt)
        {
            if (!Active)
            {
                return;
            }
            // This check runs before the freeze check, so a dead, respawning or ineligible caster
            // is cleared even while the world is frozen.
            if (c.Data.dead || c.Data.healthHandler.isRespawning || !c.HasUltimate || !c.AliveInBattle)
            {
                Clear(c);
                return;
            }
            // Any effect other than Stop pauses while a world freeze is running, keeping both its
            // remaining time and Elapsed unchanged.
            if (WorldFreeze.Active && !Stop)
            {
                return;
            }
            Remaining = Mathf.Max(0, Remaining - dt);
            Elapsed += dt;
            if (!Active)
            {
                // Without authority, Stop is pinned at a tiny remainder instead of ending locally.
                // The next Tick drops it to zero and pins it again, so only Clear or the check
                // above ends the freeze.
                if (Variant == 4 && !Plugin.Authority)
                {
                    Remaining = .001f;
                    return;
                }
                Clear(c);
                return;
            }
            // Contact damage applies only to active variant 1, and only with Plugin.Authority. It
            // skips the caster, teammates, dead or non-playing players and disabled colliders.
            if (Guard && Variant == 1 && Plugin.Authority)
            {
                foreach (Player player in PlayerManager.instance.players)
                {
                    if (player == null || player == c.Data.player || player.teamID == c.Data.player.teamID ||
                        player.data.dead || !player.data.isPlaying || !player.data.mainCol.enabled)
                    {
                        continue;
                    }
                    if (contacts.TryGetValue(player.playerID, out float last) && Elapsed - last < TimedRules.ContactInterval)
                    {
                        continue;
                    }
                    // Hits when the two main colliders are within 0.08 units, overlapping
                    // included, and the per-player cooldown has passed.
                    if (Physics2D.Distance(c.Data.mainCol, player.data.mainCol).distance <= .08f)
                    {
                        contacts[player.playerID] = Elapsed;
                        UltimateDamage.Deliver(player.data, c.Data.player, TimedRules.ContactDamage(c.Data.maxHealth),
                            0, false, false, false, false, false);
                        // Seed for the impact sound, e.g. CastSequence 3 and playerID 2 give 95.
                        RainAudio.Impact(false, player.transform.position, c.State.CastSequence * 31 + player.playerID);
                    }
                }
            }
        }

        internal void Clear(UltimateController c)
        {
            // The flags are read before Variant resets. ConfigureSize must run after Variant
            // becomes 0, so the postfix no longer sees Fortress and the 1.5x scale is not
            // reapplied.
            bool fortress = Variant == 2, stop = Variant == 4;
            Remaining = Elapsed = 0;
            Variant = 0;
            contacts.Clear();
            if (fortress && c.Data != null && c.Data.stats != null)
            {
                ConfigureSize(c.Data.stats);
            }
            // Presentation is restored for every variant, not only Veiled.
            InvisiblePresentation.Restore(c);
            if (stop)
            {
                WorldFreeze.End(c);
                RecordedAudio.Play("time-stop-off", .42f);
            }
        }

        internal static void ConfigureSize(CharacterStatModifiers stats)
        {
            // Invokes the private native method by reflection, looking it up on each call.
            AccessTools.Method(typeof(CharacterStatModifiers), "ConfigureMassAndSize")
                .Invoke(stats, null);
        }
    }

    /// <summary>
    /// Multiplies the scale by 1.5 after the native mass-and-size setup, only while the character's
    /// timed effect is Fortress.
    /// </summary>
    [HarmonyPatch(typeof(CharacterStatModifiers), "ConfigureMassAndSize")]
    internal static class FortressSize
    {
        private static void Postfix(CharacterStatModifiers __instance)
        {
            UltimateController c = __instance.GetComponent<UltimateController>();
            if (c != null && c.Timed.Fortress)
            {
                __instance.transform.localScale *= 1.5f;
            }
        }
    }

    /// <summary>
    /// The prefix snapshots health and overheal and scales the hit, and the postfix reflects 30% of
    /// the loss actually taken. Frozen worlds, non-Guard states, dead or non-playing or respawning
    /// characters, and blocked hits (unless the block is ignored) are left untouched.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class GuardDamage
    {
        /// <summary>
        /// Carries data from Prefix to Postfix through Harmony's __state. The default value has C
        /// null and Reflect false, so the postfix does nothing.
        /// </summary>
        internal struct Hit
        {
            internal UltimateController C;
            internal Player Attacker;
            internal float Health, Shield, Incoming;
            internal bool Reflect;
        }

        /// <summary>
        /// Low priority makes this prefix run after higher-priority prefixes on DoDamage, so it
        /// scales the damage they have already set.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(HealthHandler __instance, ref Vector2 damage, Player damagingPlayer,
            GameObject damagingWeapon, bool ignoreBlock, out Hit __state)
        {
            __state = new Hit();
            UltimateController c = __instance.GetComponent<UltimateController>();
            if (WorldFreeze.Active || c == null || !c.Timed.Guard || c.Data.dead || !c.Data.isPlaying ||
                __instance.isRespawning || (!ignoreBlock && c.Data.block.IsBlocking()))
            {
                return;
            }
            UltimateDamageOrigin origin = damagingWeapon != null
                ? damagingWeapon.GetComponent<UltimateDamageOrigin>() : null;
            __state = new Hit
            {
                C = c,
                Attacker = damagingPlayer,
                Health = c.Data.health,
                Shield = c.Overheal,
                Incoming = damage.magnitude,
                Reflect = damagingPlayer != null && damagingPlayer != c.Data.player &&
                    damagingPlayer.teamID != c.Data.player.teamID && (origin == null || !origin.Reflection)
            };
            // Fortress removes the hit entirely; otherwise 70% of it gets through.
            damage *= c.Timed.Fortress ? 0 : .7f;
        }

        private static void Postfix(Hit __state)
        {
            UltimateController c = __state.C;
            // The postfix runs on every peer, but only the authority delivers the reflected
            // damage.
            if (!Plugin.Authority || c == null || !__state.Reflect)
            {
                return;
            }
            // Fortress reflects the full incoming magnitude. Otherwise, health lost plus shield
            // lost is clamped to the pre-hit total and multiplied by 0.3. With health 100 and
            // shield 20, a 50 hit becomes 35; if the shield takes 20 and health 15, 10.5 is
            // reflected.
            float absorbed = c.Timed.Fortress ? __state.Incoming
                : Mathf.Clamp((__state.Health - c.Data.health) + __state.Shield - c.Overheal,
                    0, __state.Health + __state.Shield) * .3f;
            if (absorbed > 0)
            {
                UltimateDamage.Deliver(__state.Attacker.data, c.Data.player, absorbed, 0, false, false, false, true, false);
            }
        }
    }

    /// <summary>
    /// While Fortress is active, TakeDamage is skipped on every peer. The authority also returns
    /// the full hit magnitude to an enemy attacker, unless the weapon's origin is a Reflection. The
    /// original runs normally during a world freeze.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "TakeDamage", typeof(Vector2), typeof(Vector2), typeof(Color),
        typeof(GameObject), typeof(Player), typeof(bool), typeof(bool))]
    internal static class FortressIncomingHit
    {
        private static bool Prefix(HealthHandler __instance, Vector2 damage, GameObject damagingWeapon,
            Player damagingPlayer, bool ignoreBlock)
        {
            UltimateController c = __instance.GetComponent<UltimateController>();
            if (WorldFreeze.Active || c == null || !c.Timed.Fortress)
            {
                return true;
            }
            if (Plugin.Authority && !c.Data.dead && c.Data.isPlaying && !__instance.isRespawning &&
                (ignoreBlock || !c.Data.block.IsBlocking()) && damagingPlayer != null &&
                damagingPlayer != c.Data.player && damagingPlayer.teamID != c.Data.player.teamID)
            {
                UltimateDamageOrigin origin = damagingWeapon != null
                    ? damagingWeapon.GetComponent<UltimateDamageOrigin>() : null;
                if (origin == null || !origin.Reflection)
                {
                    UltimateDamage.Deliver(damagingPlayer.data, c.Data.player, damage.magnitude, 0, false, false, false, true, false);
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Skips knockback for a frozen character or one in Fortress.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "TakeForce")]
    internal static class FortressForce
    {
        private static bool Prefix(HealthHandler __instance)
        {
            UltimateController c = __instance.GetComponent<UltimateController>();
            return !WorldFreeze.Frozen(__instance) && (c == null || !c.Timed.Fortress);
        }
    }

    /// <summary>
    /// Reroutes each PlayerVelocity.AddForce call inside RPCA_DoHit to Apply. Apply forwards the
    /// impulse unless the target is frozen or in Fortress.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class FortressBulletImpulse
    {
        private static readonly System.Reflection.MethodInfo Native = AccessTools.Method(typeof(PlayerVelocity),
            "AddForce", new[] { typeof(Vector2), typeof(ForceMode2D) });
        /// <summary>
        /// Builds a delegate to the native instance method, with the PlayerVelocity as its first
        /// parameter.
        /// </summary>
        private static readonly AddImpulse ApplyNative = AccessTools.MethodDelegate<AddImpulse>(Native);
        private delegate void AddImpulse(PlayerVelocity player, Vector2 impulse, ForceMode2D mode);

        private static void Apply(PlayerVelocity player, Vector2 impulse, ForceMode2D mode)
        {
            UltimateController c = player.GetComponent<UltimateController>();
            if (!WorldFreeze.Frozen(player) && (c == null || !c.Timed.Fortress))
            {
                ApplyNative(player, impulse, mode);
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> code)
        {
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.Calls(Native))
                {
                    // Call replaces the original call instruction because Apply is static. The
                    // PlayerVelocity already on the stack becomes Apply's first argument, so the
                    // stack layout stays the same.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(FortressBulletImpulse), "Apply");
                }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(Gun), "Attack")]
    internal static class TimedWeaponLock
    {
        /// <summary>
        /// Setting __result to false reports that no attack happened while the gun's owner is
        /// frozen or in Fortress.
        /// </summary>
        private static bool Prefix(Gun __instance, ref bool __result)
        {
            CharacterData c = WorldFreeze.Character(__instance);
            UltimateController u = c != null ? c.GetComponent<UltimateController>() : null;
            if (WorldFreeze.Frozen(__instance) || (u != null && u.Timed.Fortress))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
    internal static class TimedBlockLock
    {
        /// <summary>
        /// First priority lets this veto run before other prefixes on RPCA_DoBlock.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Block __instance)
        {
            UltimateController c = __instance.GetComponent<UltimateController>();
            return !WorldFreeze.Frozen(__instance) && (c == null || !c.Timed.Fortress);
        }
    }

    [HarmonyPatch(typeof(Block), "TryBlock")]
    internal static class TimedBlockInputLock
    {
        private static bool Prefix(Block __instance)
        {
            UltimateController c = __instance.GetComponent<UltimateController>();
            return !WorldFreeze.Frozen(__instance) && (c == null || !c.Timed.Fortress);
        }
    }

    [HarmonyPatch]
    internal static class TimedBlockRoutines
    {
        /// <summary>
        /// Both native block coroutines get the same wrapper.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Block), "IDoBlock");
            yield return AccessTools.Method(typeof(Block), "DelayBlock");
        }

        private static void Postfix(Block __instance, ref System.Collections.IEnumerator __result)
        {
            __result = Run(__instance, __result);
        }

        /// <summary>
        /// Advances the native coroutine step by step. While frozen it yields without advancing,
        /// and under Fortress it ends the routine. A WaitForSeconds yielded for the caster is
        /// turned into a frame loop that subtracts Plugin.ActiveDelta. For example, 0.3 s with a
        /// delta of 0.1 takes three frames.
        /// </summary>
        private static System.Collections.IEnumerator Run(Block block, System.Collections.IEnumerator original)
        {
            while (true)
            {
                if (WorldFreeze.Frozen(block)) { yield return null; continue; }
                UltimateController c = block.GetComponent<UltimateController>();
                if (c != null && c.Timed.Fortress)
                {
                    yield break;
                }
                bool active;
                // The native step runs inside the CasterClock scope, which is disposed straight
                // after.
                using (WorldFreeze.Clock clock = WorldFreeze.CasterClock(block))
                {
                    active = original.MoveNext();
                }
                if (!active)
                {
                    yield break;
                }
                if (WorldFreeze.Caster(block) && original.Current is WaitForSeconds wait)
                {
                    for (float left = (float)AccessTools.Field(typeof(WaitForSeconds), "m_Seconds").GetValue(wait);
                        left > 0; left -= Plugin.ActiveDelta)
                    {
                        yield return null;
                    }
                    continue;
                }
                yield return original.Current;
            }
        }
    }
}
