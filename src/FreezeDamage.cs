/*
 * While a freeze runs, each damage call is skipped and its arguments are kept, so WorldFreeze.End
 * can apply the hit later.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeltaRio;

[HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.DoDamage))]
static class FreezeDamage
{
    /// <summary>
    /// First priority puts this prefix ahead of other prefixes on DoDamage.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(HealthHandler __instance, Vector2 damage, Vector2 position,
        Color blinkColor, GameObject damagingWeapon, Player damagingPlayer, bool healthRemoval, bool lethal)
    {
        if (!WorldFreeze.Active) return true;
        WorldFreeze.HoldDamage(__instance, damage, position, blinkColor, damagingWeapon,
            damagingPlayer, healthRemoval, lethal);
        return false;
    }
}
