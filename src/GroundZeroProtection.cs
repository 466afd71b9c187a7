/*
 * Harmony patches on HealthHandler. Before DoDamage, it cuts incoming damage for a Ground Zero
 * controller that is mid-cast, then records whether a hit that will land came from an ultimate
 * damage marker. After Revive, it drops queued damage-over-time packets and clears that flag so
 * neither carries into the new life.
 */
using HarmonyLib;
using UnityEngine;

namespace PeltaRio;

[HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.DoDamage))]
internal static class GroundZeroProtection {
    [HarmonyPriority(Priority.Low)]
    private static void Prefix(HealthHandler __instance, ref Vector2 damage, GameObject damagingWeapon, bool ignoreBlock) {
        UltimateController controller = __instance.GetComponent<UltimateController>();
        if (controller == null) return;
        // Scaling the ref argument changes what DoDamage itself applies: a 50-point hit becomes
        // 10.
        if (controller.IsGroundZero && controller.State.Casting && controller.AliveInBattle) damage *= 0.2f;
        // The flag is only overwritten when the hit would actually land, so zero, blocked or
        // respawning hits keep the previous value.
        if (damage != Vector2.zero && controller.Data.isPlaying && !controller.Data.dead && (!controller.Data.block.IsBlocking() || ignoreBlock) && !__instance.isRespawning)
            controller.LastDamageWasUltimate = UltimateDamage.IsUltimate(damagingWeapon);
    }
}

[HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.Revive))]
internal static class ClearUltimateDamageOnRevive {
    private static void Postfix(HealthHandler __instance) {
        UltimateController controller = __instance.GetComponent<UltimateController>();
        if (controller != null) { controller.DamagePackets.Clear(); controller.LastDamageWasUltimate = false; }
    }
}
