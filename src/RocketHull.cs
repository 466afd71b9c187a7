/*
 * Makes the missiles of a StrikeWorld salvo shootable. RocketHull is a trigger capsule placed
 * through Pose, and it turns any damage into a Plugin.RequestRocketDamage request for its salvo
 * and index. RocketBulletSurface catches bullets that touch the capsule. It applies their damage
 * through the hull, marks them with RocketContactConsumed and removes them. A Harmony transpiler
 * on PlayerCollision.FixedUpdate strips hull hits out of Physics2D ray results, so missiles do not
 * act as platforms for players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeltaRio
{
    public sealed class RocketHull : Damagable
    {
        internal StrikeWorld Salvo;
        internal int Index;
        internal static RocketHull Create(StrikeWorld salvo, int index)
        {
            GameObject host = new GameObject("Shootable missile " + index, typeof(CapsuleCollider2D), typeof(RocketHull), typeof(RocketBulletSurface));
            host.transform.SetParent(salvo.transform, false);
            CapsuleCollider2D collider = host.GetComponent<CapsuleCollider2D>(); collider.direction = CapsuleDirection2D.Horizontal; collider.size = new Vector2(1.6f, .55f); collider.offset = new Vector2(.05f, 0); collider.isTrigger = true;
            // Borrow the first layer covered by this player's existing RayCastTrail masks.
            int covered = -1; Gun gun = salvo.Owner.Data.weaponHandler.gun;
            // With no projectile or no trail, covered stays -1 with every bit set, so layer 0 is
            // chosen; layer 2 is skipped even when it is covered.
            if (gun.projectiles.Length != 0)
            { RayCastTrail trail = gun.projectiles[0].objectToSpawn.GetComponent<RayCastTrail>(); if (trail != null) covered = trail.mask.value | trail.playerMask.value; }
            for (int layer = 0; layer < 32; layer++) if (layer != 2 && (covered & 1 << layer) != 0) { host.layer = layer; break; }
            RocketHull hull = host.GetComponent<RocketHull>(); hull.Salvo = salvo; hull.Index = index; host.GetComponent<RocketBulletSurface>().Hull = hull; return hull;
        }
        /// <summary>
        /// Inactive hulls take no hits; the rotation lays the capsule's long axis along velocity,
        /// so (0, -1) gives -90 degrees.
        /// </summary>
        internal void Pose(Vector2 point, Vector2 velocity, bool alive)
        { gameObject.SetActive(alive); transform.position = point; transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg); }
        /// <summary>
        /// Damage is reduced to the vector's length and forwarded with the attacker; both
        /// TakeDamage overloads route here and drop color and ignoreBlock.
        /// </summary>
        public override void CallTakeDamage(Vector2 d, Vector2 p, GameObject w = null, Player attacker = null, bool lethal = true)
        { if (Salvo != null) Plugin.RequestRocketDamage(Salvo, Index, d.magnitude, attacker); }
        public override void TakeDamage(Vector2 d, Vector2 p, GameObject w = null, Player attacker = null, bool lethal = true, bool ignoreBlock = false) => CallTakeDamage(d, p, w, attacker, lethal);
        public override void TakeDamage(Vector2 d, Vector2 p, Color color, GameObject w = null, Player attacker = null, bool lethal = true, bool ignoreBlock = false) => CallTakeDamage(d, p, w, attacker, lethal);
    }

    public sealed class RocketBulletSurface : ProjectileHitSurface
    {
        internal RocketHull Hull;
        private static readonly MethodInfo DestroyBullet = AccessTools.Method(typeof(ProjectileHit), "DestroyMe");
        private static readonly AccessTools.FieldRef<RayCastTrail, Vector3> LastPosition = AccessTools.FieldRefAccess<RayCastTrail, Vector3>("lastPos");
        private static readonly AccessTools.FieldRef<RayCastTrail, float> SpawnTime = AccessTools.FieldRefAccess<RayCastTrail, float>("timeAtSpawn");
        private static readonly AccessTools.FieldRef<RayCastTrail, Rigidbody2D> IgnoredBody = AccessTools.FieldRefAccess<RayCastTrail, Rigidbody2D>("ignoredRig");
        /// <summary>
        /// Recasts the trail's last step from lastPos and drops hits on the bullet's own root, on
        /// its ignored rigidbody, and on the player whose id equals its teamID during its first 0.2
        /// s. Returns true only if this hull is the nearest remaining hit; with no hits, the
        /// default hit's null collider fails the test.
        /// </summary>
        private static bool IsFirstContact(RayCastTrail trail, Collider2D hull)
        {
            if (trail == null) return true;
            Vector2 previous = LastPosition(trail), delta = (Vector2)trail.transform.position - previous;
            IEnumerable<RaycastHit2D> ordinary = Physics2D.RaycastAll(previous, delta, delta.magnitude, trail.mask), player = Physics2D.CircleCastAll(previous, trail.size, delta, delta.magnitude, trail.playerMask);
            return ordinary.Concat(player).Where(h => h.collider != null && h.transform.root != trail.transform.root && (IgnoredBody(trail) == null || h.rigidbody != IgnoredBody(trail)) && (h.transform.root.GetComponent<Player>() == null || h.transform.root.GetComponent<Player>().playerID != trail.teamID || SpawnTime(trail) + .2f < Time.time)).OrderBy(h => h.distance).FirstOrDefault().collider == hull;
        }
        public override HasToStop HitSurface(HitInfo hit, GameObject projectile)
        {
            ProjectileHit bullet = projectile != null ? projectile.GetComponent<ProjectileHit>() : null;
            if (bullet == null) return HasToStop.DoesNotHaveToStop;
            // Damage is applied only by the client that owns the bullet, or by any client offline
            // or outside a room; other copies just stop.
            if (!(PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || bullet.view != null && bullet.view.IsMine) || Hull == null || Hull.Salvo == null) return HasToStop.HasToStop;
            // One bullet damages at most one hull, even when its step crosses several.
            if (projectile.GetComponent<RocketContactConsumed>() != null) return HasToStop.HasToStop;
            // Something nearer lies on the path, so the bullet passes on and reaches that first.
            if (!IsFirstContact(projectile.GetComponent<RayCastTrail>(), hit.collider)) return HasToStop.DoesNotHaveToStop;
            projectile.AddComponent<RocketContactConsumed>();
            // Bullet damage times its multiplier, floored at 0 and sent as an upward vector's
            // length: 55 × 0.5 gives 27.5.
            Hull.CallTakeDamage(Vector2.up * Mathf.Max(0, bullet.damage * bullet.dealDamageMultiplierr), hit.point, bullet.ownWeapon, bullet.ownPlayer);
            if (DynamicParticles.instance != null) DynamicParticles.instance.PlayBulletHit(bullet.damage, projectile.transform, hit, bullet.projectileColor);
            if (bullet.deathEvent != null) bullet.deathEvent();
            if (bullet.view == null || bullet.view.IsMine) DestroyBullet.Invoke(bullet, null);
            else if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) UnityEngine.Object.Destroy(bullet.gameObject);
            return HasToStop.HasToStop;
        }
    }
    public sealed class RocketContactConsumed : MonoBehaviour { }

    // Filter rocket hull colliders out of the Physics2D results that PlayerCollision treats as platforms.
    [HarmonyPatch(typeof(PlayerCollision), "FixedUpdate")]
    internal static class RocketsAreNotPlatforms
    {
        /// <summary>
        /// Hits with a null collider are kept; any hit on a collider under a RocketHull is dropped.
        /// </summary>
        internal static RaycastHit2D[] Filter(RaycastHit2D[] hits) => hits.Where(h => h.collider == null || h.collider.GetComponentInParent<RocketHull>() == null).ToArray();
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            foreach (CodeInstruction instruction in code)
            {
                yield return instruction;
                // After each call to a Physics2D method returning RaycastHit2D[], inserts Filter,
                // which takes the array left on the stack and leaves the filtered one; methods
                // that return a count are untouched.
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Call || instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt)
                    if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(Physics2D) && method.ReturnType == typeof(RaycastHit2D[]))
                        yield return CodeInstruction.Call(typeof(RocketsAreNotPlatforms), nameof(Filter));
            }
        }
    }
}
