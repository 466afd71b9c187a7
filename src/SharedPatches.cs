/*
 * Harmony patches that give one kind of caster its own slower clock, stronger gravity under a
 * debuff, paced gun bursts and damage-absorbing overheal. PersonalTime collects per-frame methods
 * from WorldFreeze.ActorFrames and from player component types, then rewrites their IL. Each read
 * of Time.deltaTime, TimeHandler time fields or the chosen gravity values is routed through a
 * helper that also receives the running instance. Factor is shared by the IL helpers and by
 * PersonalBurstTime, which wraps gun coroutines so freezes hold them and their waits count down on
 * the scaled clock. TemporaryOverheal scales incoming damage down by whatever overheal it uses up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeltaRio
{
    [HarmonyPatch]
    internal static class PersonalTime
    {
        /// <summary>
        /// Finds the owner by trying the component as CharacterData, then a Gun's player data, then
        /// a parent search. The result is 0.2 only for an alive Ground Zero controller that is
        /// casting, e.g. a 0.016 delta becomes 0.0032.
        /// </summary>
        internal static float Factor(Component component)
        {
            CharacterData data = component as CharacterData;
            Gun gun = component as Gun;
            if (data == null && gun != null && gun.player != null) data = gun.player.data;
            if (data == null) data = component.GetComponentInParent<CharacterData>();
            UltimateController controller = data == null ? null : data.GetComponent<UltimateController>();
            return controller != null && controller.IsGroundZero && controller.State.Casting && controller.AliveInBattle
                ? 0.2f : 1f;
        }

        private static float Scale(float value, Component component)
        {
            return value * Factor(component);
        }

        /// <summary>
        /// For components WorldFreeze.Caster accepts, the scaled delta is replaced by
        /// Time.unscaledDeltaTime, so Unity's time scale no longer affects them.
        /// </summary>
        private static float UnityDelta(float value, Component component)
        {
            return WorldFreeze.Caster(component) ? Time.unscaledDeltaTime : value;
        }

        /// <summary>
        /// Doubles the value while DebuffRemaining is positive, e.g. 20 becomes 40; components
        /// without an UltimateController keep 1x.
        /// </summary>
        private static float GravityValue(float value, Component component)
        {
            UltimateController controller = component.GetComponent<UltimateController>();
            return value * (controller != null && controller.DebuffRemaining > 0f ? 2f : 1f);
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            // The set keeps a method listed by both sources from being patched twice.
            HashSet<MethodBase> methods = new HashSet<MethodBase>();
            foreach (MethodBase method in WorldFreeze.ActorFrames())
                if (methods.Add(method)) yield return method;
            Type[] actorHooks =
            {
                typeof(PlayerVelocity), typeof(PlayerMovement), typeof(PlayerJump), typeof(PlayerCollision),
                typeof(CharacterData), typeof(Gravity), typeof(Gun), typeof(GunAmmo), typeof(Block),
                typeof(CharacterStatModifiers), typeof(PlayerWobblePosition), typeof(Holding), typeof(HealthHandler),
                typeof(WeaponHandler), typeof(StunHandler), typeof(SilenceHandler)
            };
            foreach (Type type in actorHooks)
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
                    if (!method.IsStatic && method.GetMethodBody() != null
                        && (method.Name == "Update" || method.Name == "FixedUpdate" || method.Name == "Move"
                            || method.Name == "Jump" || method.Name == "Ground" || method.Name == "Wall")
                        && methods.Add(method)) yield return method;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> list = instructions.ToList();
            foreach (CodeInstruction instruction in list)
            {
                // The original load is emitted first, and each inserted pair pushes this and calls
                // a helper that takes the value plus the component and leaves the adjusted float
                // on the stack.
                yield return instruction;
                if (instruction.opcode == OpCodes.Call
                    && Equals(instruction.operand, AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime))))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(PersonalTime), nameof(UnityDelta));
                }
                if (instruction.opcode == OpCodes.Ldsfld && instruction.operand is FieldInfo field
                    && field.DeclaringType == typeof(TimeHandler) && field.FieldType == typeof(float)
                    && (field.Name == "deltaTime" || field.Name == "fixedDeltaTime" || field.Name == "timeScale"))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(PersonalTime), nameof(Scale));
                }
                // In PlayerVelocity every 20f literal goes through GravityValue, not only one
                // site.
                if (__originalMethod.DeclaringType == typeof(PlayerVelocity) && instruction.opcode == OpCodes.Ldc_R4
                    && Equals(instruction.operand, 20f))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(PersonalTime), nameof(GravityValue));
                }
                // In Gravity each read of the gravityForce field is doubled under the debuff.
                if (__originalMethod.DeclaringType == typeof(Gravity) && instruction.opcode == OpCodes.Ldfld
                    && Equals(instruction.operand, AccessTools.Field(typeof(Gravity), "gravityForce")))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(PersonalTime), nameof(GravityValue));
                }
            }
        }
    }

    [HarmonyPatch]
    internal static class PersonalBurstTime
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Gun), "FireBurst");
            yield return AccessTools.Method(typeof(Gun), "DoAttacks");
        }

        private static void Postfix(Gun __instance, ref IEnumerator __result)
        {
            // The original coroutine is replaced by a wrapper that steps it manually.
            __result = Run(__instance, __result);
        }

        private static IEnumerator Run(Gun gun, IEnumerator original)
        {
            while (true)
            {
                // While frozen the original is not advanced at all, so the burst resumes exactly
                // where it paused.
                if (WorldFreeze.Frozen(gun)) { yield return null; continue; }
                CharacterData data = WorldFreeze.Character(gun);
                UltimateController controller = data == null ? null : data.GetComponent<UltimateController>();
                // Fortress or a locking Arsenal ends the burst outright instead of finishing its
                // remaining shots.
                if (controller != null && (controller.Timed.Fortress || controller.Arsenal.LocksNativeGun)) yield break;
                bool more;
                // Advancing inside CasterClock makes the original's step run under that clock
                // scope.
                using (WorldFreeze.CasterClock(gun)) more = original.MoveNext();
                if (!more) yield break;
                if (original.Current is WaitForSeconds wait)
                {
                    // The private wait length is read and counted down on the personal clock, e.g.
                    // 0.1 s at factor 0.2 with 0.02 deltas takes 25 frames.
                    float left = (float)AccessTools.Field(typeof(WaitForSeconds), "m_Seconds").GetValue(wait);
                    while (left > 0f) { yield return null; left -= Plugin.ActiveDelta * PersonalTime.Factor(gun); }
                }
                else yield return original.Current;
            }
        }
    }

    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.DoDamage))]
    internal static class TemporaryOverheal
    {
        /// <summary>
        /// Running after other prefixes means overheal sees the damage they have already adjusted.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(HealthHandler __instance, ref Vector2 damage, bool ignoreBlock)
        {
            UltimateController controller = __instance.GetComponent<UltimateController>();
            // Blocked hits skip this unless ignoreBlock is set, so a block does not spend
            // overheal.
            if (controller == null || controller.Overheal <= 0f || !controller.AliveInBattle
                || (!ignoreBlock && controller.Data.block.IsBlocking())) return;
            float before = damage.magnitude;
            // Direction is kept and only magnitude shrinks: damage 30 against overheal 10 leaves
            // overheal 0 and damage 20; against overheal 50 it leaves overheal 20 and zero damage.
            // A zero vector is left as is, avoiding division by zero.
            float consumed = Mathf.Min(before, controller.Overheal);
            controller.Overheal -= consumed;
            damage = before > 0f ? damage * ((before - consumed) / before) : damage;
        }
    }
}
