/*
 * Jumps of any character except the freeze caster are skipped.
 */
using HarmonyLib;

namespace PeltaRio;

[HarmonyPatch(typeof(PlayerJump), nameof(PlayerJump.Jump))]
static class FreezeJumpActions
{
    private static bool Prefix(PlayerJump __instance) => !WorldFreeze.Frozen(__instance);
}
