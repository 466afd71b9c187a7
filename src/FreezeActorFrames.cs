using HarmonyLib;
using InControl;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PeltaRio;

[HarmonyPatch]
static class FreezeActorFrames
{
    private static IEnumerable<MethodBase> TargetMethods() => WorldFreeze.ActorFrames();
    // Frames of frozen characters (and their equipment) do not run; the
    // caster's frames run on the captured game clock.
    private static bool Prefix(MonoBehaviour __instance, out WorldFreeze.Clock __state)
    {
        __state = default;
        if (!WorldFreeze.Active) return true;
        // Projectiles stay still while the world is frozen.
        if (__instance.GetComponentInParent<ProjectileHit>() != null) return false;
        if (WorldFreeze.Frozen(__instance))
            return false;
        __state = WorldFreeze.CasterClock(__instance);
        return true;
    }

    /// <summary>
    /// Finalizer restores the clock even if the patched frame throws.
    /// </summary>
    private static void Finalizer(WorldFreeze.Clock __state) => __state.Dispose();
}
