/*
 * Runs one strike effect: an orbital beam column at the clicked x, a salvo of two homing missiles
 * that enter the field from an edge, or a single straight-flying launcher rocket. Start builds a
 * world-space canvas with a StrikeWorldGraphic child and registers the strike in the static Active
 * list, and StartLauncher builds on Start. Each frame Update calls Advance: when Plugin.Authority
 * is true, missiles are stepped in sub-steps, hits detonate and deal damage, and a snapshot is
 * broadcast every 0.05 s. Otherwise motion is extrapolated and corrected through ReceiveSnapshot
 * and ReceiveBlast. The owner's StrikeRemaining is recomputed from every active non-launcher
 * strike of that owner.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PeltaRio
{
    public sealed class StrikeWorld : MonoBehaviour
    {
        internal UltimateController Owner;
        internal Rect Field;
        internal Vector2 Click;
        internal float Magazine;
        /// <summary>
        /// Blast overlap radius used by Detonate; StartLauncher replaces it with
        /// ArsenalRules.RocketRadius.
        /// </summary>
        internal float Radius = StrikeRules.MissileRadius;
        internal bool Orbital;
        /// <summary>
        /// Elapsed counts seconds from creation, starting at the age passed to Start; missile slot
        /// i spawns once Elapsed reaches LaunchAt + i.
        /// </summary>
        internal float Elapsed, LaunchAt = StrikeRules.MissileWarning;
        internal float MaxRocketHealth;
        internal bool Launcher;
        internal Vector2 EntryPoint;
        internal Vector2 EntryDirection;
        internal int Sequence;
        /// <summary>
        /// ReceiveSnapshot ignores any snapshot whose revision is not above LastRevision, so late
        /// or repeated packets cannot roll state back.
        /// </summary>
        internal int Revision, LastRevision;
        /// <summary>
        /// Exactly two slots; the loops, the intercept seeds and the 23-float snapshot layout all
        /// assume indices 0 and 1.
        /// </summary>
        internal readonly Missile[] Missiles = { new Missile(), new Missile() };
        internal readonly List<Blast> Blasts = new List<Blast>();
        internal static readonly List<StrikeWorld> Active = new List<StrikeWorld>();
        /// <summary>
        /// Beam damage collected per player between flushes in BeamDamage.
        /// </summary>
        private readonly Dictionary<Player, float> pending = new Dictionary<Player, float>();
        /// <summary>
        /// Indices that have already exploded; a second ReceiveBlast for the same index is ignored,
        /// and ReceiveSnapshot cannot mark that missile alive again.
        /// </summary>
        private readonly HashSet<int> explosions = new HashSet<int>();
        internal int Mask;
        /// <summary>
        /// sync counts down to the next snapshot broadcast and is set to 0 to force one on the next
        /// authority frame; damageClock sums beam time since the last damage flush.
        /// </summary>
        private float sync, damageClock;
        private AudioSource loop;

        internal sealed class Missile
        {
            internal Vector2 Position, Velocity, SearchGoal;
            internal Vector2 LaunchDirection;
            internal float Health;
            internal RocketHull Hull;
            internal bool Spawned;
            internal bool Alive;
            /// <summary>
            /// -1 means no lock; otherwise it holds the playerID of the locked target.
            /// </summary>
            internal int LockedId = -1;
            /// <summary>
            /// Seconds since this missile launched; Move ends the missile when it reaches
            /// StrikeRules.MissileLife.
            /// </summary>
            internal float Flight;
            internal readonly List<SmokeStamp> Trail = new List<SmokeStamp>();
            /// <summary>
            /// Waypoints from StrikeNavigation.Route; Repath counts down to the next replan, which
            /// happens every 0.35 s.
            /// </summary>
            internal List<Vector2> Route = new List<Vector2>();
            internal float Repath;
        }

        /// <summary>
        /// Explosion record for drawing and sound; Advance ages it and drops it after 1.1 s.
        /// </summary>
        internal sealed class Blast { internal Vector2 Position; internal float Age; internal int Seed; internal bool Intercepted; }
        /// <summary>
        /// Orbital strikes count down to the 4.5 s beam end. A salvo with any missile alive or not
        /// yet spawned reports LaunchAt + 13 - Elapsed, floored at 0.1 so it never reads zero while
        /// still live. For example, LaunchAt 2 and Elapsed 5 give 10. Otherwise the result is 0.
        /// </summary>
        private float Remaining => Orbital ? Mathf.Max(0f, 4.5f - Elapsed) :
            Missiles.Any(m => m.Alive || !m.Spawned) ? Mathf.Max(.1f, LaunchAt + 13f - Elapsed) : 0f;

        private void UpdateOwnerRemaining()
        {
            // Takes the largest Remaining over all of the owner's non-launcher strikes;
            // DefaultIfEmpty makes it 0 once none are left.
            if (Owner != null) Owner.StrikeRemaining = Active.Where(e => e != null && e.Owner == Owner && !e.Launcher)
                .Select(e => e.Remaining).DefaultIfEmpty(0f).Max();
        }

        internal static StrikeWorld Start(UltimateController c, Rect field, Vector2 click, float magazine,
            bool orbital, float age = 0f, float maxHP = -1f, Vector2? entry = null, Vector2? inward = null,
            bool launcher = false)
        {
            GameObject o = new GameObject(orbital ? "Orbital Cannon" : "Heat-seeking missile salvo", typeof(RectTransform), typeof(Canvas), typeof(StrikeWorld));
            Canvas canvas = o.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace; canvas.sortingOrder = 170;
            SpriteRenderer actor = c.Data.GetComponentInChildren<SpriteRenderer>();
            // Uses the owner sprite's sorting layer with an order 170 above it, so the effect
            // draws over the character.
            if (actor != null) { canvas.sortingLayerID = actor.sortingLayerID; canvas.sortingOrder = actor.sortingOrder + 170; }
            o.GetComponent<RectTransform>().sizeDelta = new Vector2(250f, 200f);
            StrikeWorld e = o.GetComponent<StrikeWorld>();
            e.Owner = c; e.Field = field; e.Click = click; e.Magazine = magazine; e.Orbital = orbital; e.Elapsed = age; e.Sequence = c.State.CastSequence;
            e.Launcher = launcher;
            PlayerCollision collision = c.Data.GetComponent<PlayerCollision>();
            // Without a PlayerCollision, the literal mask -5 is used for every cast and overlap.
            e.Mask = collision != null ? collision.mask.value : -5;
            // A negative maxHP means half the owner's max health, at least 1; for example,
            // maxHealth 100 gives 50.
            e.MaxRocketHealth = maxHP >= 0f ? maxHP : Mathf.Max(1f, c.Data.maxHealth * .5f);
            if (!orbital)
            {
                // An explicit entry is used as given, with inward defaulting to right. Otherwise
                // it is computed now, and Advance keeps recomputing it until the first missile
                // spawns.
                if (entry.HasValue) { e.EntryPoint = entry.Value; e.EntryDirection = inward ?? Vector2.right; }
                else StrikeNavigation.Entry(field, click, e.Mask, out e.EntryPoint, out e.EntryDirection);
            }
            GameObject rendererObject = new GameObject("Strike trails / plasma / pressure", typeof(RectTransform), typeof(StrikeWorldGraphic));
            rendererObject.transform.SetParent(o.transform, false);
            UltimateArtTemplate.Stretch(rendererObject.transform as RectTransform);
            rendererObject.GetComponent<StrikeWorldGraphic>().Effect = e;
            e.loop = StrikeAudio.LoopSource(o, orbital);
            // Launcher rockets get no warning sound; the age lets the warning account for time
            // already elapsed.
            if (!launcher) StrikeAudio.Warning(age);
            Active.Add(e);
            e.UpdateOwnerRemaining();
            return e;
        }

        internal static StrikeWorld StartLauncher(UltimateController c, Vector2 point, Vector2 aim, int sequence,
            float health, float age = 0f)
        {
            // A repeat call for the same owner and sequence returns the existing strike instead of
            // creating a second one.
            StrikeWorld existing = Find(c, sequence); if (existing != null) return existing;
            // Start copies the owner's CastSequence, so the next line overwrites Sequence with the
            // value supplied here.
            StrikeWorld e = Start(c, RainBarrage.ScreenBounds(), point, 100f, false, age, health, point, aim, true);
            e.Sequence = sequence; e.Radius = ArsenalRules.RocketRadius;
            // The rocket is alive at once, and its position is advanced by the distance travelled
            // over age, so a strike created late starts where the rocket should already be.
            e.LaunchAt = 0f; Missile projectile = e.Missiles[0]; projectile.Spawned = projectile.Alive = true;
            projectile.Position = e.EntryPoint + aim.normalized * ArsenalRules.RocketTravel(0f, age);
            projectile.LaunchDirection = aim.normalized;
            projectile.Velocity = aim.normalized * ArsenalRules.RocketSpeedAt(age); projectile.Health = health; projectile.Flight = age;
            // Slot 1 is marked spawned but never alive, so it never counts as pending in Remaining
            // or in the live count, and the strike can end when the single rocket does.
            e.Missiles[1].Spawned = true;
            e.PoseHull(0, projectile);
            StrikeAudio.Launch(point); c.Arsenal.Flash = .1f;
            e.UpdateOwnerRemaining();
            return e;
        }

        private void Update()
        {
            // While the world is frozen nothing advances, including timers.
            if (WorldFreeze.Active) return;
            // The strike is destroyed if the owner is gone, if no battle is running and no active
            // test scene exists, or while cards are being picked.
            if (Owner == null || Owner.Data == null || (!Plugin.Battle && (GM_Test.instance == null || !GM_Test.instance.gameObject.activeInHierarchy)) || (CardChoice.instance != null && CardChoice.instance.IsPicking))
            { Destroy(gameObject); return; }
            Advance(Plugin.ActiveDelta);
        }

        internal void Advance(float dt)
        {
            // The previous Elapsed is kept so that threshold events such as the beam opening and
            // releasing fire once, on the frame that crosses them.
            float before = Elapsed; Elapsed += dt;
            if (Orbital)
            {
                UpdateOwnerRemaining();
                // Only the authority deals beam damage, and only on frames that advanced time.
                if (Plugin.Authority && dt > 0f) BeamDamage(before, Elapsed);
                StrikeAudio.UpdateLoop(loop, Elapsed > StrikeRules.OrbitalWarning && Elapsed < 4.5f ? .34f : 0f, Click.x, dt);
                if (before < StrikeRules.OrbitalWarning && Elapsed >= StrikeRules.OrbitalWarning) StrikeAudio.Open(Click);
                if (before < 4.5f && Elapsed >= 4.5f) StrikeAudio.Release(Click);
                // The return runs on every orbital frame, so orbital strikes never reach the
                // missile code; the object lives 0.5 s past the 4.5 s release.
                if (Elapsed > 5f) Destroy(gameObject); return;
            }

            // Until the first salvo missile spawns, the authority re-evaluates the entry. If the
            // direction changes, the warning restarts and sync is reset so clients learn at once.
            // If no entry exists, launch is held at least 0.1 s ahead.
            if (Plugin.Authority && !Launcher && !Missiles[0].Spawned)
            {
                if (StrikeNavigation.Entry(Field, Click, Mask, out Vector2 entry, out Vector2 inward))
                {
                    if (inward != EntryDirection) { LaunchAt = Elapsed + StrikeRules.MissileWarning; sync = 0f; }
                    EntryPoint = entry; EntryDirection = inward;
                }
                else LaunchAt = Mathf.Max(LaunchAt, Elapsed + .1f);
            }
            for (int index = 0; index < 2; index++)
            {
                Missile m = Missiles[index];
                // Slot i spawns at LaunchAt + i; with LaunchAt 2, missile 0 spawns at 2 and
                // missile 1 at 3.
                if (Plugin.Authority && !Launcher && !m.Spawned && Elapsed >= LaunchAt + index)
                {
                    m.Spawned = true;
                    // If no entry is found, the missile is still marked spawned but not alive, so
                    // that slot is spent without flying.
                    bool found = StrikeNavigation.Entry(Field, Click, Mask, out m.Position, out Vector2 d);
                    m.LaunchDirection = d;
                    // The search goal lies straight ahead along the entry direction, one field
                    // width (or height, for vertical entries) less 1.3; for example, d=(1,0) and
                    // width 30 put it 28.7 units ahead.
                    m.SearchGoal = m.Position + d * (Mathf.Abs(d.x) > .5f ? Field.width - 1.3f : Field.height - 1.3f);
                    m.Health = MaxRocketHealth; m.Velocity = d * StrikeRules.SearchSpeed; m.Alive = found;
                    if (found) StrikeAudio.Launch(m.Position);
                }
                // Trails are pruned even for dead missiles, so smoke fades out after detonation;
                // the destroy check waits for empty trails.
                m.Trail.RemoveAll(p => Elapsed - p.Born > ArsenalRules.MissileSmokeLife);
                if (!m.Spawned || !m.Alive) continue;
                Vector2 old = m.Position;
                if (Plugin.Authority)
                {
                    // Only the part of this frame after the missile's own launch time is
                    // simulated, in steps of at most 1/60 s. For example, before 1.98, Elapsed
                    // 2.03 and launch at 2.0 give a cursor of 0.03, run as steps of 0.0167 and
                    // 0.0133. The loop stops as soon as the missile dies.
                    float cursor = Mathf.Max(0f, Elapsed - Mathf.Max(before, LaunchAt + index)); while (cursor > .000001f && m.Alive) { float step = Mathf.Min(cursor, 1f / 60f); cursor -= step; Move(index, m, step); }
                }
                else
                {
                    // Non-authority dead reckoning: launcher rockets follow the RocketTravel
                    // curve, and salvo missiles keep a constant velocity until the next snapshot
                    // corrects them.
                    m.Position += m.Velocity.normalized * (Launcher ? ArsenalRules.RocketTravel(m.Flight, m.Flight + dt) : m.Velocity.magnitude * dt);
                    m.Flight += dt;
                    if (Launcher) m.Velocity = m.LaunchDirection * ArsenalRules.RocketSpeedAt(m.Flight);
                }
                // The seed differs per missile by index * 113, so the two trails do not match.
                SmokeStamp.Emit(m.Trail, old, m.Position, Elapsed - dt, Elapsed, .48f, .035f, Sequence + index * 113);
                PoseHull(index, m);
            }
            // Hulls of dead missiles are hidden rather than destroyed.
            for (int index = 0; index < 2; index++) if (!Missiles[index].Alive && Missiles[index].Hull != null) Missiles[index].Hull.gameObject.SetActive(false);
            // Counts missiles still to come as well as those in flight.
            int live = Missiles.Count(m => m.Alive || !m.Spawned);
            UpdateOwnerRemaining();
            // The loop sound follows the first live missile's x, or the click x when none is
            // flying.
            StrikeAudio.UpdateLoop(loop, live > 0 ? .1f : 0f, Missiles.FirstOrDefault(m => m.Alive) == null ? Click.x : Missiles.First(m => m.Alive).Position.x, dt);
            // Iterates backwards so RemoveAt does not skip entries.
            for (int index = Blasts.Count - 1; index >= 0; index--) { Blasts[index].Age += dt; if (Blasts[index].Age > 1.1f) Blasts.RemoveAt(index); }
            // Broadcasts at most every 0.05 s, sooner whenever sync has been zeroed.
            if (Plugin.Authority && (sync -= dt) <= 0f) { sync = .05f; Plugin.BroadcastStrikeSnapshot(this); }
            // There is a hard timeout at LaunchAt + 14.7; otherwise the strike ends once no
            // missile is pending or flying and every blast and trail has faded.
            if (Elapsed > LaunchAt + 14.7f || (live == 0 && Blasts.Count == 0 && Missiles.All(m => m.Trail.Count == 0))) Destroy(gameObject);
        }

        private void PoseHull(int index, Missile m)
        {
            // A hull is created lazily, and only for a live missile; after that it is posed every
            // time, with the alive flag passed along.
            if (m.Hull == null && m.Alive) m.Hull = RocketHull.Create(this, index);
            if (m.Hull != null) m.Hull.Pose(m.Position, m.Velocity, m.Alive);
        }

        internal void DamageRocket(int index, float amount)
        {
            // Only the authority applies rocket damage, and NaN, infinite or non-positive amounts
            // are ignored.
            if (!Plugin.Authority || index < 0 || index > 1 || !Missiles[index].Alive || amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount)) return;
            Missile m = Missiles[index];
            m.Health = Mathf.Max(0f, m.Health - amount);
            // Forces a snapshot next frame so clients see the new health.
            sync = 0f;
            if (m.Health <= 0f)
            {
                // The intercept seed omits the owner's playerID, unlike the seed in Detonate.
                int seed = Sequence * 7919 + index * 197;
                ReceiveBlast(index, m.Position, seed, 0f, true);
                Plugin.BroadcastStrikeBlast(this, index, m.Position, seed, true);
            }
        }

        private Player PlayerById(int id)
        {
            return PlayerManager.instance == null ? null : PlayerManager.instance.players.Find(p => p != null && p.playerID == id);
        }

        private Player VisibleEnemy(Vector2 from)
        {
            // Picks the nearest living, playing enemy on another team that has a clear line from
            // the given point, or null if none does; sorting first makes the nearest clear one
            // win.
            return PlayerManager.instance.players.Where(p => p != null && p != Owner.Data.player &&
                    p.teamID != Owner.Data.player.teamID && !p.data.dead && p.data.isPlaying)
                .OrderBy(p => ((Vector2)p.transform.position - from).sqrMagnitude)
                .FirstOrDefault(p => StrikeNavigation.Clear(from, p.transform.position, Mask, 0f));
        }

        private void Move(int index, Missile m, float dt)
        {
            // The flight value before this step is kept so RocketTravel can measure exactly this
            // step's distance.
            float flight = m.Flight;
            m.Flight += dt;
            // Reaching the life limit ends the missile silently, without a blast.
            if (m.Flight >= StrikeRules.MissileLife) { m.Alive = false; return; }
            if (Launcher)
            {
                // Launcher rockets ignore targets and fly along their launch direction with a
                // speed set by flight time.
                m.Velocity = m.LaunchDirection * ArsenalRules.RocketSpeedAt(m.Flight);
                CollideAndMove(index, m, dt, ArsenalRules.RocketTravel(flight, m.Flight)); return;
            }
            Player target = PlayerById(m.LockedId);
            // A lock on a dead, missing or non-playing player is dropped.
            if (target == null || target.data.dead || !target.data.isPlaying) { m.LockedId = -1; target = null; }
            // A new candidate is only searched for while unlocked.
            Player seen = target == null ? VisibleEnemy(m.Position) : null;
            if (seen != null)
            {
                Vector2 toSeen = (Vector2)seen.transform.position - m.Position;
                float current = Mathf.Atan2(m.Velocity.y, m.Velocity.x) * Mathf.Rad2Deg;
                float wanted = Mathf.Atan2(toSeen.y, toSeen.x) * Mathf.Rad2Deg;
                // Locks only when the enemy is within 12 degrees of the current heading and the
                // path is clear with a 0.28 margin; otherwise the missile still steers toward the
                // seen enemy without locking.
                if (Mathf.Abs(Mathf.DeltaAngle(current, wanted)) < 12f &&
                    StrikeNavigation.Clear(m.Position, seen.transform.position, Mask, .28f)) { target = seen; m.LockedId = target.playerID; StrikeAudio.Lock(m.Position); }
            }
            // Goal priority is the locked target, then a seen enemy, then the search goal.
            bool locked = m.LockedId >= 0; Vector2 goal = target != null ? target.transform.position : seen != null ? seen.transform.position : m.SearchGoal;
            Vector2 desired = goal - m.Position;
            if (!locked && seen == null)
            {
                // Once the goal is no longer more than 1 unit ahead along the launch direction,
                // the missile drops its route and keeps flying straight.
                if (Vector2.Dot(goal - m.Position, m.LaunchDirection) <= 1f) { m.Route.Clear(); desired = m.LaunchDirection; }
                else
                {
                    m.Repath -= dt;
                    if (m.Repath <= 0f) { m.Repath = .35f; m.Route = StrikeNavigation.Route(m.Position, goal, Field, Mask); }
                    while (m.Route.Count > 1 && Vector2.Distance(m.Position, m.Route[0]) < .9f) m.Route.RemoveAt(0);
                    if (m.Route.Count > 0) desired = m.Route[0] - m.Position;
                }
                // Desired vectors shorter than 1 unit give an unstable heading, so the launch
                // direction or the current heading is used instead.
                if (desired.sqrMagnitude < 1f)
                    desired = m.LaunchDirection.sqrMagnitude > .1f ? m.LaunchDirection : m.Velocity.normalized;
            }
            float before = Mathf.Atan2(m.Velocity.y, m.Velocity.x) * Mathf.Rad2Deg;
            float angle = Mathf.Atan2(desired.y, desired.x) * Mathf.Rad2Deg;
            // Probes 2.2 units ahead with a radius of 0.4 and keeps only hits that
            // StrikeNavigation.Solid accepts.
            RaycastHit2D blocked = Physics2D.CircleCastAll(m.Position, .4f, m.Velocity.normalized, 2.2f, Mask).FirstOrDefault(h => StrikeNavigation.Solid(h.collider));
            float speed = locked ? StrikeRules.LockedSpeed : StrikeRules.SearchSpeed;
            // Unlocked missiles slow toward 4 as an obstacle nears and bend away along its normal;
            // an obstacle 1.1 away gives t 0.5, a speed halfway between 4 and SearchSpeed.
            if (!locked && blocked.collider != null)
            {
                speed = Mathf.Lerp(4f, StrikeRules.SearchSpeed,
                    Mathf.Clamp01(blocked.distance / 2.2f));
                Vector2 escape = (desired.normalized + blocked.normal * 1.3f);
                angle = Mathf.Atan2(escape.y, escape.x) * Mathf.Rad2Deg;
            }
            // The heading turns at a limited rate toward the wanted angle, faster or slower
            // depending on lock state.
            angle = Mathf.MoveTowardsAngle(before, angle, (locked ? StrikeRules.LockedTurn : StrikeRules.SearchTurn) * dt);
            // The velocity is rebuilt from the angle, so its magnitude always equals the chosen
            // speed.
            m.Velocity = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad)) * speed;
            CollideAndMove(index, m, dt);
        }

        private void CollideAndMove(int index, Missile m, float dt, float distance = -1f)
        {
            // A non-negative distance moves exactly that far along the heading, as launcher
            // rockets do; otherwise the move is velocity times dt.
            Vector2 motion = distance >= 0f ? m.Velocity.normalized * distance : m.Velocity * dt;
            // Sweeps nearest-first; the first hit that is not a trigger, a rocket hull, the owner,
            // a projectile or an inactive character ends the missile there.
            foreach (RaycastHit2D hit in Physics2D.CircleCastAll(m.Position, .23f, motion.normalized, motion.magnitude, Mask).OrderBy(h => h.distance))
            {
                Collider2D c = hit.collider; if (c == null || c.isTrigger || c.GetComponentInParent<RocketHull>() != null || WorldFreeze.Character(c) == Owner.Data || c.GetComponentInParent<ProjectileHit>() != null) continue;
                CharacterData actor = c.GetComponentInParent<CharacterData>();
                if (actor != null && (actor.dead || !actor.isPlaying)) continue;
                m.Position = hit.centroid; m.Alive = false;
                // The blast point sits 0.05 off the hit surface along its normal.
                Vector2 surface = hit.point + hit.normal * .05f;
                Detonate(index, surface, actor);
                return;
            }
            m.Position += motion;
            // Drifting more than 2 units outside the field kills the missile without a blast.
            if (m.Position.x < Field.xMin - 2f || m.Position.x > Field.xMax + 2f || m.Position.y < Field.yMin - 2f || m.Position.y > Field.yMax + 2f) m.Alive = false;
        }

        private void Detonate(int index, Vector2 point, CharacterData primary)
        {
            // The seed includes the owner's playerID.
            int seed = Sequence * 7919 + index * 197 + Owner.Data.player.playerID;
            ReceiveBlast(index, point, seed, 0f, false);
            Plugin.BroadcastStrikeBlast(this, index, point, seed, false);
            // Deduplicates Damagables that have several colliders, so each is damaged only once.
            HashSet<int> seen = new HashSet<int>();
            foreach (Collider2D c in Physics2D.OverlapCircleAll(point, Radius, Mask))
            {
                if (c == null || c.isTrigger) continue;
                Damagable damagable = c.GetComponentInParent<Damagable>(); if (damagable == null || !seen.Add(damagable.GetInstanceID())) continue;
                CharacterData actor = damagable.GetComponent<CharacterData>();
                bool own = actor == Owner.Data;
                // Salvo missiles never hurt the owner; launcher rockets do, at half damage, with
                // the owner-specific knockback.
                if (own && !Launcher) continue;
                if (actor != null && (actor.dead || !actor.isPlaying)) continue;
                // The directly hit character takes damage at distance 0; others use the distance
                // to their centre, or to the nearest collider point when not a character.
                float d = actor != null && actor == primary ? 0f : Vector2.Distance(point, actor != null ? (Vector2)actor.transform.position : c.bounds.ClosestPoint(point));
                float amount = Launcher
                    ? ArsenalRules.RocketDamage(actor != null ? actor.maxHealth : 100f, d)
                    : StrikeRules.MissileDamage(Magazine, d, Radius);
                if (amount <= 0f) continue;
                if (actor != null)
                {
                    // Characters other than the one directly hit need line of sight from the blast
                    // point.
                    if (actor != primary && !PlayerManager.instance.CanSeePlayer(point, actor.player).canSee) continue;
                    UltimateDamage.Deliver(actor, Owner.Data.player, amount * (own ? .5f : 1f), 0f, false, false, false, false, own);
                    Vector2 direction = (Vector2)actor.transform.position - point;
                    // When a character sits exactly on the blast point, it is pushed against the
                    // missile's velocity, or straight up if the missile was still.
                    if (direction.sqrMagnitude < .0001f) direction = Missiles[index].Velocity.sqrMagnitude > .01f ? -Missiles[index].Velocity.normalized : Vector2.up;
                    actor.healthHandler.CallTakeForce(direction.normalized *
                        ArsenalRules.Knockback(d, Radius, own), ForceMode2D.Impulse);
                }
                else damagable.CallTakeDamage(Vector2.up * amount, point, UltimateDamage.Source(Owner.Data.player), Owner.Data.player, true);
            }
        }

        private void BeamDamage(float from, float to)
        {
            // The beam's half-width is 10% of the field width; a width of 40 gives a column from
            // Click.x - 4 to Click.x + 4.
            float width = Field.width * .1f;
            foreach (Player p in PlayerManager.instance.players)
            {
                if (p == null || p == Owner.Data.player || p.data.dead || !p.data.isPlaying) continue;
                Bounds b = p.data.mainCol.bounds;
                // Players whose collider bounds miss the column or the field's vertical span are
                // skipped.
                if (b.max.x < Click.x - width || b.min.x > Click.x + width || b.max.y < Field.yMin || b.min.y > Field.yMax) continue;
                // Damage for this interval is scaled by how exposed the player's height was
                // between from and to.
                float amount = Magazine * StrikeRules.OrbitalDps * StrikeRules.Exposure(from, to, p.transform.position.y, Field.yMin, Field.yMax);
                pending.TryGetValue(p, out float pendingDamage);
                pending[p] = pendingDamage + amount;
            }
            // Flushes batched damage every 0.1 s, and once more on the frame that reaches the 4.5
            // s beam end, so the remainder is not lost.
            damageClock += to - from;
            if (damageClock >= .1f || to >= 4.5f)
            {
                damageClock = 0f;
                // Iterates over a copy, then clears the table for the next batch.
                foreach (KeyValuePair<Player, float> pair in pending.ToArray())
                    if (pair.Key != null && pair.Value > 0f)
                        UltimateDamage.Deliver(pair.Key.data, Owner.Data.player, pair.Value);
                pending.Clear();
            }
        }
        internal void ReceiveBlast(int index, Vector2 point, int seed, float age, bool intercepted = false)
        {
            // Runs once per missile index.
            if (index < 0 || index > 1 || !explosions.Add(index)) return;
            // Setting Spawned stops a slot that has not launched yet from spawning later.
            Missiles[index].Alive = false; Missiles[index].Spawned = true;
            if (Missiles[index].Hull != null) Missiles[index].Hull.gameObject.SetActive(false);
            // Blasts received older than 1.1 s are not drawn, but their sound still plays.
            if (age < 1.1f) Blasts.Add(new Blast { Position = point, Seed = seed, Age = age, Intercepted = intercepted });
            if (intercepted) RainAudio.Impact(false, point, seed); else StrikeAudio.Blast(point);
        }

        internal float[] Snapshot()
        {
            // The layout is: 0 LaunchAt, 1-4 entry point and direction, then nine floats per
            // missile at offsets 5 and 14 (spawned, alive, position, velocity, lock id, flight,
            // health).
            float[] s = new float[23]; s[0] = LaunchAt; s[1] = EntryPoint.x; s[2] = EntryPoint.y; s[3] = EntryDirection.x; s[4] = EntryDirection.y;
            for (int i = 0; i < 2; i++)
            {
                var m = Missiles[i]; int b = 5 + i * 9;
                s[b] = m.Spawned ? 1 : 0; s[b + 1] = m.Alive ? 1 : 0;
                s[b + 2] = m.Position.x; s[b + 3] = m.Position.y; s[b + 4] = m.Velocity.x; s[b + 5] = m.Velocity.y;
                s[b + 6] = m.LockedId; s[b + 7] = m.Flight; s[b + 8] = m.Health;
            }
            return s;
        }

        internal void ReceiveSnapshot(int revision, float elapsed, float[] s, float age)
        {
            // Rejects stale revisions, wrong lengths and any non-finite value before touching
            // state.
            if (revision <= LastRevision || s == null || s.Length != 23 || s.Any(float.IsNaN) || s.Any(float.IsInfinity)) return;
            // age is the delay to catch up; Elapsed and flight are pushed forward by it.
            LastRevision = revision; Elapsed = elapsed + age; LaunchAt = s[0];
            EntryPoint = new Vector2(s[1], s[2]); EntryDirection = new Vector2(s[3], s[4]);
            for (int i = 0; i < 2; i++)
            {
                var m = Missiles[i]; int b = 5 + i * 9;
                bool spawned = s[b] > 0; bool alive = s[b + 1] > 0; bool wasSpawned = m.Spawned;
                // Launch and lock sounds play only on the transition seen locally, not on every
                // snapshot.
                if (!wasSpawned && spawned && alive) StrikeAudio.Launch(new Vector2(s[b + 2], s[b + 3]));
                int incomingLock = (int)s[b + 6];
                if (incomingLock >= 0 && m.LockedId < 0) StrikeAudio.Lock(new Vector2(s[b + 2], s[b + 3]));
                // A missile that already exploded here stays dead even if the snapshot says alive.
                m.Spawned = spawned; m.Alive = alive && !explosions.Contains(i); m.LockedId = incomingLock;
                m.Velocity = new Vector2(s[b + 4], s[b + 5]); m.Flight = s[b + 7] + age;
                if (Launcher && m.Velocity.sqrMagnitude > .01f) m.LaunchDirection = m.Velocity.normalized;
                // Position is extrapolated by age along the velocity, using the rocket curve for
                // launchers.
                m.Position = new Vector2(s[b + 2], s[b + 3]) + m.Velocity.normalized *
                    (Launcher ? ArsenalRules.RocketTravel(s[b + 7], m.Flight) : m.Velocity.magnitude * age);
                if (Launcher) m.Velocity = m.LaunchDirection * ArsenalRules.RocketSpeedAt(m.Flight);
                m.Health = s[b + 8]; PoseHull(i, m);
            }
        }

        internal static StrikeWorld Find(UltimateController c, int sequence) => Active.Find(e => e != null && e.Owner == c && e.Sequence == sequence);
        /// <summary>
        /// Each strike is disabled before Destroy so it gets no further Update; the list is then
        /// cleared outright.
        /// </summary>
        internal static void ClearAll() { foreach (StrikeWorld e in Active.ToArray()) if (e != null) { e.enabled = false; Destroy(e.gameObject); } Active.Clear(); }
        /// <summary>
        /// Removing itself and recomputing lets the owner's StrikeRemaining fall to 0 after the
        /// last strike ends.
        /// </summary>
        private void OnDestroy() { Active.Remove(this); UpdateOwnerRemaining(); }
    }
}
