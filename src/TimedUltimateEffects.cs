using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PeltaRio
{
    /// <summary>
    /// Durations and the interval are in seconds.
    /// </summary>
    internal static class TimedRules
    {
        internal const float GuardDuration = 8f;
        internal const float VeilDuration = 5f;
        internal const float StopDuration = 7f;
        internal const float ContactInterval = 1f;

        internal static float ContactDamage(float maxHP)
        {
            // A quarter of the caster's max health per touch, e.g. 100 gives 25. A negative max is
            // treated as 0.
            return Mathf.Max(0f, maxHP) * .25f;
        }
    }

    /// <summary>
    /// Variant 0 means cleared, 1–2 guard, 2 fortress, 3 veiled and 4 time stop. Every flag also
    /// requires Remaining &gt; 0.
    /// </summary>
    internal sealed class TimedUltimateState
    {
        readonly Dictionary<int, float> contacts = new Dictionary<int, float>();

        internal float Remaining;
        internal float Elapsed;
        internal int Variant;
        internal int LastStarted;
        internal bool Active { get { return Remaining > 0f; } }
        internal bool Guard { get { return Active && Variant <= 2; } }
        internal bool Fortress { get { return Active && Variant == 2; } }
        internal bool Veiled { get { return Active && Variant == 3; } }
        internal bool Stop { get { return Active && Variant == 4; } }

        internal void Start(UltimateController c, int variant, float remaining, int sequence)
        {
            // Clearing first undoes the old variant's size change and freeze before the new one
            // starts.
            Clear(c);
            Variant = variant;
            Remaining = Mathf.Max(0f, remaining);
            Elapsed = 0f;
            LastStarted = sequence;
            if (Fortress)
            {
                // Reruns the game's sizing now that Fortress is true, so the FortressSize postfix
                // applies the 1.5x scale.
                ConfigureSize(c.Data.stats);
                c.Data.block.sinceBlock = float.PositiveInfinity;
            }
            if (Stop)
                WorldFreeze.Begin(c);
            GuardVeilEffect.Ensure(c);
            // A start with zero remaining plays no sound, because both branches need Active.
            if (Stop)
                RecordedAudio.Play("time-stop-on", .55f);
            else if (Active)
                StrikeAudio.Target();
        }

        internal void Tick(UltimateController c, float dt)
        {
            if (!Active) return;
            // Dying, respawning, losing the ultimate or leaving the battle ends the effect at
            // once.
            if (c.Data.dead || c.Data.healthHandler.isRespawning || !c.HasUltimate || !c.AliveInBattle)
            {
                Clear(c);
                return;
            }
            // During a world freeze only the time stop itself keeps counting down. Other effects
            // pause.
            if (WorldFreeze.Active && !Stop) return;
            Remaining = Mathf.Max(0f, Remaining - dt);
            Elapsed += dt;
            if (!Active)
            {
                // Only the authority ends a time stop. Other clients hold it just above zero until
                // Clear is called from outside this tick.
                if (Variant == 4 && !Plugin.Authority)
                {
                    Remaining = .001f;
                    return;
                }
                Clear(c);
                return;
            }
            // Contact damage applies only to variant 1 and is dealt only on the authority.
            if (!Guard || Variant != 1 || !Plugin.Authority) return;

            foreach (Player other in PlayerManager.instance.players)
            {
                if (other == null || other == c.Data.player || other.teamID == c.Data.player.teamID) continue;
                if (other.data.dead || !other.data.isPlaying || !other.data.mainCol.enabled) continue;
                float last;
                // Each enemy has its own cooldown, keyed by playerID and measured in this effect's
                // Elapsed.
                if (contacts.TryGetValue(other.playerID, out last) && Elapsed - last < TimedRules.ContactInterval)
                    continue;
                // Only colliders within 0.08 units count as touching.
                if (Physics2D.Distance(c.Data.mainCol, other.data.mainCol).distance > .08f) continue;
                contacts[other.playerID] = Elapsed;
                UltimateDamage.Deliver(other.data, c.Data.player, TimedRules.ContactDamage(c.Data.maxHealth),
                    0f, false, false, false, false, false);
                RainAudio.Impact(false, other.transform.position, c.State.CastSequence * 31 + other.playerID);
            }
        }

        internal void Clear(UltimateController c)
        {
            // Read before Variant is reset, because the Fortress and Stop properties depend on it.
            bool fortress = Variant == 2;
            bool stop = Variant == 4;
            Remaining = Elapsed = 0f;
            Variant = 0;
            contacts.Clear();
            // Runs after Variant is zeroed, so the postfix no longer scales and size returns to
            // normal.
            if (fortress && c.Data != null && c.Data.stats != null)
                ConfigureSize(c.Data.stats);
            InvisiblePresentation.Restore(c);
            if (stop)
            {
                WorldFreeze.End(c);
                RecordedAudio.Play("time-stop-off", .42f);
            }
        }

        internal static void ConfigureSize(CharacterStatModifiers stats)
        {
            // Calls the game's own recompute through reflection so the FortressSize postfix runs
            // with it.
            AccessTools.Method(typeof(CharacterStatModifiers), "ConfigureMassAndSize").Invoke(stats, null);
        }
    }

    [HarmonyPatch(typeof(CharacterStatModifiers), "ConfigureMassAndSize")]
    internal static class FortressSize
    {
        /// <summary>
        /// Runs after the game's sizing and scales a fortress caster by 1.5x.
        /// </summary>
        static void Postfix(CharacterStatModifiers __instance)
        {
            UltimateController controller = __instance.GetComponent<UltimateController>();
            if (controller != null && controller.Timed.Fortress)
                __instance.transform.localScale *= 1.5f;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class GuardDamage
    {
        /// <summary>
        /// Carries pre-hit values from Prefix to Postfix. A default Hit has a null C and skips the
        /// postfix.
        /// </summary>
        internal struct Hit
        {
            internal UltimateController C;
            internal Player Attacker;
            internal float Health;
            internal float Shield;
            internal float Incoming;
            internal bool Reflect;
        }

        /// <summary>
        /// Low priority makes this run after other prefixes, so it sees damage they have already
        /// changed.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Prefix(HealthHandler __instance, ref Vector2 damage, Player damagingPlayer,
            GameObject damagingWeapon, bool ignoreBlock, out Hit __state)
        {
            __state = new Hit();
            UltimateController c = __instance.GetComponent<UltimateController>();
            // No guard applies during a freeze, while dead, not playing or respawning, or when an
            // unignored block is up.
            if (WorldFreeze.Active || c == null || !c.Timed.Guard || c.Data.dead) return;
            if (!c.Data.isPlaying || __instance.isRespawning || (!ignoreBlock && c.Data.block.IsBlocking())) return;
            UltimateDamageOrigin origin = damagingWeapon != null ? damagingWeapon.GetComponent<UltimateDamageOrigin>() : null;
            // Reflection needs an enemy on another team. Hits whose origin is marked Reflection
            // are never reflected again, so two guards cannot bounce damage back and forth.
            __state = new Hit
            {
                C = c,
                Attacker = damagingPlayer,
                Health = c.Data.health,
                Shield = c.Overheal,
                Incoming = damage.magnitude,
                Reflect = damagingPlayer != null && damagingPlayer != c.Data.player &&
                    damagingPlayer.teamID != c.Data.player.teamID &&
                    (origin == null || !origin.Reflection)
            };
            // A fortress takes nothing. A guard takes 70%, e.g. 50 becomes 35.
            damage = damage * (c.Timed.Fortress ? 0f : .7f);
        }

        static void Postfix(Hit __state)
        {
            UltimateController c = __state.C;
            if (!Plugin.Authority || c == null || !__state.Reflect) return;
            // A fortress returns the full incoming damage. A guard returns 30% of health plus
            // overheal actually lost, clamped to what it had. E.g. 100 health drops to 65, so 35
            // is lost and 10.5 is returned.
            float amount = c.Timed.Fortress ? __state.Incoming :
                Mathf.Clamp(__state.Health - c.Data.health + __state.Shield - c.Overheal, 0f,
                    __state.Health + __state.Shield) * .3f;
            if (amount > 0f)
                UltimateDamage.Deliver(__state.Attacker.data, c.Data.player, amount, 0f, false, false, false, true, false);
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "TakeDamage", new[]
    {
        typeof(Vector2), typeof(Vector2), typeof(Color), typeof(GameObject), typeof(Player), typeof(bool), typeof(bool)
    })]
    internal static class FortressIncomingHit
    {
        // A fortress skips TakeDamage entirely, even on non-authority clients where no reflection
        // is sent.
        static bool Prefix(HealthHandler __instance, Vector2 damage, GameObject damagingWeapon,
            Player damagingPlayer, bool ignoreBlock)
        {
            UltimateController c = __instance.GetComponent<UltimateController>();
            if (WorldFreeze.Active || c == null || !c.Timed.Fortress) return true;
            if (Plugin.Authority && !c.Data.dead && c.Data.isPlaying && !__instance.isRespawning &&
                (ignoreBlock || !c.Data.block.IsBlocking()) && damagingPlayer != null && damagingPlayer != c.Data.player &&
                damagingPlayer.teamID != c.Data.player.teamID)
            {
                UltimateDamageOrigin origin = damagingWeapon != null ? damagingWeapon.GetComponent<UltimateDamageOrigin>() : null;
                if (origin == null || !origin.Reflection)
                    UltimateDamage.Deliver(damagingPlayer.data, c.Data.player, damage.magnitude, 0f, false, false, false, true, false);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "TakeForce")]
    internal static class FortressForce
    {
        static bool Prefix(HealthHandler __instance)
        {
            UltimateController c = __instance.GetComponent<UltimateController>();
            // Knockback is ignored while frozen or in fortress.
            return !WorldFreeze.Frozen(__instance) && (c == null || !c.Timed.Fortress);
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class FortressBulletImpulse
    {
        /// <summary>
        /// Looked up and turned into a delegate once, so Apply can still reach the real AddForce.
        /// </summary>
        static readonly System.Reflection.MethodInfo Native = AccessTools.Method(
            typeof(PlayerVelocity), "AddForce", new[] { typeof(Vector2), typeof(ForceMode2D) });
        static readonly AddImpulse ApplyNative = AccessTools.MethodDelegate<AddImpulse>(Native);

        delegate void AddImpulse(PlayerVelocity player, Vector2 impulse, ForceMode2D mode);

        static void Apply(PlayerVelocity player, Vector2 impulse, ForceMode2D mode)
        {
            UltimateController c = player.GetComponent<UltimateController>();
            if (!WorldFreeze.Frozen(player) && (c == null || !c.Timed.Fortress))
                ApplyNative(player, impulse, mode);
        }

        /// <summary>
        /// Reroutes every AddForce call in RPCA_DoHit through Apply. The opcode becomes Call
        /// because Apply is static.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.Calls(Native))
                {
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
        static bool Prefix(Gun __instance, ref bool __result)
        {
            CharacterData data = WorldFreeze.Character(__instance);
            UltimateController c = data != null ? data.GetComponent<UltimateController>() : null;
            // Refuses the attack and reports through __result that no shot was fired.
            if (WorldFreeze.Frozen(__instance) || (c != null && c.Timed.Fortress))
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
        /// First priority refuses the block before any other prefix acts on it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Block __instance)
        {
            UltimateController c = __instance.GetComponent<UltimateController>();
            return !WorldFreeze.Frozen(__instance) && (c == null || !c.Timed.Fortress);
        }
    }

    [HarmonyPatch(typeof(Block), "TryBlock")]
    internal static class TimedBlockInputLock
    {
        static bool Prefix(Block __instance)
        {
            UltimateController c = __instance.GetComponent<UltimateController>();
            return !WorldFreeze.Frozen(__instance) && (c == null || !c.Timed.Fortress);
        }
    }

    [HarmonyPatch]
    internal static class TimedBlockRoutines
    {
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Block), "IDoBlock");
            yield return AccessTools.Method(typeof(Block), "DelayBlock");
        }

        /// <summary>
        /// Wraps the block coroutines so a freeze pauses them and a fortress ends them.
        /// </summary>
        static void Postfix(Block __instance, ref IEnumerator __result)
        {
            __result = Run(__instance, __result);
        }

        static IEnumerator Run(Block block, IEnumerator original)
        {
            while (true)
            {
                // While frozen, the wrapped routine does not advance.
                if (WorldFreeze.Frozen(block)) { yield return null; continue; }
                UltimateController c = block.GetComponent<UltimateController>();
                if (c != null && c.Timed.Fortress) yield break;

                bool keepGoing;
                using (var clock = WorldFreeze.CasterClock(block))
                    keepGoing = original.MoveNext();
                if (!keepGoing) yield break;

                // For the caster, a WaitForSeconds is replaced by per-frame countdown using
                // Plugin.ActiveDelta. E.g. 0.5 s at 0.25 per frame takes 2 frames. The private
                // m_Seconds field is read through reflection.
                if (WorldFreeze.Caster(block) &&
                    original.Current is WaitForSeconds wait)
                {
                    for (float left = (float)AccessTools.Field(typeof(WaitForSeconds), "m_Seconds").GetValue(wait);
                        left > 0f; left -= Plugin.ActiveDelta)
                        yield return null;
                }
                else
                {
                    yield return original.Current;
                }
            }
        }
    }
}
