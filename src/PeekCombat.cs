/*
 * Teleports a player and resolves the attacks tied to that jump. SafeDestination finds a landing
 * spot that keeps the collider inside a field rectangle and clear of solid colliders. Receive
 * moves the player there without losing velocity, plays the effect, and, unless boom is set,
 * spawns two copies of every Shockwave card prefab before blocking at the destination. Boom, run
 * only with authority, applies knockback, silence and damage to enemies near a point.
 * ShockwavesSpawned is the one shared counter and is only ever incremented.
 */
using System;
using UnityEngine;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace PeltaRio
{
    internal static class PeekCombat
    {
        /// <summary>
        /// Private fields reached by name, so a rename of either field breaks these accessors at
        /// load.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> Velocity = AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");
        private static readonly AccessTools.FieldRef<Photon.Pun.SyncPlayerMovement, List<Photon.Pun.PlayerSyncPackage>> Packages = AccessTools.FieldRefAccess<Photon.Pun.SyncPlayerMovement, List<Photon.Pun.PlayerSyncPackage>>("syncPackages");
        internal static int ShockwavesSpawned;

        /// <summary>
        /// Finds the loaded card named Shockwave, ignoring case. It prefers the card's Block spawn
        /// list and otherwise falls back to the distinct SpawnObjects prefabs under
        /// AddObjectToPlayer; it returns an empty array when neither exists.
        /// </summary>
        internal static GameObject[] ShockwaveTemplates()
        {
            var card = Resources.FindObjectsOfTypeAll<CardInfo>().FirstOrDefault(c => string.Equals(c.cardName, "Shockwave", StringComparison.OrdinalIgnoreCase));
            if (card == null) return new GameObject[0];
            var block = card.GetComponent<Block>();
            if (block != null && block.objectsToSpawn.Count > 0) return block.objectsToSpawn.Where(x => x != null).ToArray();
            var mods = card.GetComponent<CharacterStatModifiers>();
            return mods != null && mods.AddObjectToPlayer ? mods.AddObjectToPlayer.GetComponentsInChildren<SpawnObjects>(true).SelectMany(s => s.objectToSpawn).Where(x => x != null).Distinct().ToArray() : new GameObject[0];
        }

        /// <summary>
        /// Returns false when nothing fits, leaving safe at the clamped target.
        /// </summary>
        internal static bool SafeDestination(CharacterData data, Rect field, Vector2 target, out Vector2 safe)
        {
            var bounds = data.mainCol.bounds;
            // The offset handles a collider whose centre is not at the transform position.
            Vector2 size = bounds.size; Vector2 offset = bounds.center - data.transform.position;
            var mask = data.GetComponent<PlayerCollision>().mask.value;
            // A spot counts as clear when the box fits inside field and, widened by 0.04, overlaps
            // nothing that StrikeNavigation.Solid accepts.
            Func<Vector2, bool> clear = p => p.x - size.x * .5f >= field.xMin && p.x + size.x * .5f <= field.xMax
                && p.y - size.y * .5f >= field.yMin && p.y + size.y * .5f <= field.yMax
                && !Physics2D.OverlapBoxAll(p + offset, size + Vector2.one * .04f, 0, mask).Any(StrikeNavigation.Solid);
            // Clamping first keeps even an out-of-field target as the centre of the ring search.
            target = new Vector2(Mathf.Clamp(target.x, field.xMin + size.x * .5f, field.xMax - size.x * .5f),
                Mathf.Clamp(target.y, field.yMin + size.y * .5f, field.yMax - size.y * .5f));
            if (clear(target)) { safe = target; return true; }
            // There are 20 rings from 0.25 to 5 with 32 points each, so at most 640 candidates are
            // tried, nearest ring first.
            for (var radius = .25f; radius <= 5f; radius += .25f)
                for (var i = 0; i < 32; i++)
                {
                    // For example, i = 8 gives an angle of π/2, which puts the candidate straight
                    // above the target.
                    var angle = i * Mathf.PI * 2 / 32;
                    var candidate = target + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                    if (clear(candidate)) { safe = candidate; return true; }
                }
            safe = target; return false;
        }

        internal static void Receive(UltimateController c, Vector2 from, Vector2 destination, bool boom)
        {
            var data = c.Data;
            if (data.dead) return;
            // Velocity is read before the move and written back after it, so the jump keeps the
            // player's momentum.
            var momentum = Velocity(data.playerVel);
            data.playerVel.position = destination;
            data.transform.position = destination;
            Velocity(data.playerVel) = momentum;
            data.GetComponent<PlayerCollision>().IgnoreWallForFrames(2);
            var sync = data.GetComponent<Photon.Pun.SyncPlayerMovement>();
            // Stale movement packages from before the jump are discarded.
            if (sync != null) Packages(sync).Clear();
            // Clearing trails stops a streak being drawn from the old position to the new one.
            foreach (var trail in data.GetComponentsInChildren<TrailRenderer>()) trail.Clear();
            var skin = data.GetComponentInChildren<PlayerSkinHandler>();
            if (skin != null) skin.BlinkColor(new Color(1, .2f, .7f));
            // SyncTransforms lets physics queries in the block and the shockwaves see the new
            // position.
            Physics2D.SyncTransforms(); PeekEffect.Create(data, from, destination, boom);
            using (new PeekBlockScope(c.State.CastSequence))
            {
                if (!boom)
                {
                    var shockwaves = ShockwaveTemplates();
                    // With no templates found, only the error is logged and the block below still
                    // fires.
                    if (shockwaves.Length == 0) Debug.LogError("Peek-a-boo: native Shockwave prefab not found.");
                    // Each template is spawned twice, so three templates give six instances and
                    // add six to ShockwavesSpawned.
                    for (var index = 0; index < 2; index++) foreach (var source in shockwaves)
                        {
                            var shockwave = UnityEngine.Object.Instantiate(source, (Vector3)destination, Quaternion.identity);
                            shockwave.name = "Peek native Shockwave";
                            (shockwave.GetComponent<SpawnedAttack>() ?? shockwave.AddComponent<SpawnedAttack>()).spawner = data.player;
                            (shockwave.GetComponent<UltimateDamageOrigin>() ?? shockwave.AddComponent<UltimateDamageOrigin>()).ProcSequence = c.State.CastSequence;
                            ShockwavesSpawned++;
                        }
                }
                // Runs in both modes.
                data.block.DoBlockAtPosition(true, true, BlockTrigger.BlockTriggerType.Default, destination, false);
            }
        }

        internal static void Boom(UltimateController c, Vector2 point, float magazine)
        {
            if (!Plugin.Authority) return;
            // Range and force come from the first Explosion under the templates, falling back to
            // 10 and 2000.
            var template = ShockwaveTemplates().SelectMany(x => x.GetComponentsInChildren<Explosion>(true)).FirstOrDefault();
            var range = template != null ? template.range : 10f; var force = template != null ? Mathf.Abs(template.force) : 2000f;
            foreach (var target in PlayerManager.instance.players)
            {
                // Skips the caster, teammates, and dead or idle players.
                if (target == null || target == c.Data.player || target.teamID == c.Data.player.teamID || target.data.dead || !target.data.isPlaying) continue;
                var distance = Vector2.Distance(point, target.transform.position);
                // The point must lie inside the target's collider or have line of sight to it.
                if (!target.data.mainCol.OverlapPoint(point) && !PlayerManager.instance.CanSeePlayer(point, target).canSee) continue;
                if (distance <= range)
                {
                    var direction = ((Vector2)target.transform.position - point); if (direction.sqrMagnitude < .0001f) direction = Vector2.up;
                    // Force falls linearly to 40% at the edge of the range; with distance 5, range
                    // 10 and force 2000, the impulse is 2000 × 6 × 0.7 = 8400.
                    target.data.healthHandler.CallTakeForce(direction.normalized * force * 6f * Mathf.Lerp(1, .4f, Mathf.Clamp01(distance / range)), ForceMode2D.Impulse, true, false, .5f);
                }
                if (distance <= PeekRules.Radius)
                {
                    // A blocking target escapes the 3-second silence but still takes the damage
                    // below.
                    if (!target.data.block.IsBlocking()) target.data.view.RPC("RPCA_AddSilence", Photon.Pun.RpcTarget.All, 3f);
                    UltimateDamage.Deliver(target.data, c.Data.player, PeekRules.Damage(magazine, distance), 0, false, false, false, false, false);
                }
            }
        }
    }
}
