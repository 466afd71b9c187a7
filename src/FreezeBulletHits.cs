/*
 * Projectile hits are skipped entirely while any freeze is active.
 */
using HarmonyLib;

namespace PeltaRio;

[HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.Hit))]
static class FreezeBulletHits
{
    private static bool Prefix() => !WorldFreeze.Active;
}
