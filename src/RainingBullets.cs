/*
 * Runs a screen-wide barrage of falling bullets for an ultimate card. StartRain builds a
 * world-space canvas holding a RainBarrage, seeds its shots from a seeded plan and registers it in
 * a static list. Each frame Update moves the shots: on the authority client Advance raycasts short
 * sub-steps, drills through solids when upgraded, deals damage or explosions and broadcasts each
 * contact, while other clients extrapolate and apply those contacts through ReceiveContact.
 * RainAudio pools the cast, impact and drill sounds, RainDotProfile works out damage-over-time
 * duration and status checks, and RainWorldGraphic redraws trails and impacts every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace PeltaRio
{
    /// <summary>
    /// Built lazily and kept across scene loads; every entry point that plays sound calls Ensure
    /// first, so callers need no setup order.
    /// </summary>
    internal static class RainAudio
    {
        /// <summary>
        /// A ring of 48 sources reused in turn by Play, so at most 48 one-shot sounds overlap and
        /// the next one cuts off the oldest.
        /// </summary>
        static AudioSource[] voices;
        static AudioClip[] impacts, explosions;
        static AudioClip cast, deathCast, drill;
        static int next;
        /// <summary>
        /// load is a decaying count of recent impacts used to duck their volume, and lastImpact is
        /// the unscaled time it was last updated.
        /// </summary>
        static float load, lastImpact;
        /// <summary>
        /// Counters that only ever increase here.
        /// </summary>
        internal static int ImpactEvents, CastEvents;
        internal static void Prepare() { Ensure(); }
        /// <summary>
        /// Samples are interleaved stereo, so the frame count passed to AudioClip.Create is half
        /// the sample count.
        /// </summary>
        static AudioClip Clip(string name, RainSoundKind kind, int variation = 0, bool upgraded = false)
        {
            var samples = RainSoundDesign.Make(kind, variation, upgraded);
            var clip = AudioClip.Create(name, samples.Length / 2, 2, RainSoundDesign.Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
        static void Ensure()
        {
            // Also rebuilds when the first pooled source has been destroyed, since Unity's null
            // test treats a destroyed component as false.
            if (voices != null && voices[0]) return;
            var holder = new GameObject("Kestrel's layered rain audio"); UnityEngine.Object.DontDestroyOnLoad(holder);
            voices = new AudioSource[48];
            for (int i = 0; i < voices.Length; i++)
            { voices[i] = holder.AddComponent<AudioSource>(); voices[i].playOnAwake = false; voices[i].spatialBlend = 0f; voices[i].dopplerLevel = 0f; }
            cast = Clip("Rain / filtered warning", RainSoundKind.Cast);
            deathCast = Clip("Death / filtered warning", RainSoundKind.Cast, 0, true);
            drill = Clip("Drill / periodic abrasive motor", RainSoundKind.Drill);
            impacts = new AudioClip[4]; explosions = new AudioClip[4];
            for (int i = 0; i < 4; i++)
            {
                impacts[i] = Clip("Rain / contact " + i, RainSoundKind.Impact, i);
                // Each explosion slot loads the recorded clip named "rain-blast", while the impact
                // slots get four synthesized variations.
                explosions[i] = RecordedAudio.Clip("rain-blast");
            }
        }
        /// <summary>
        /// Maps world x to stereo pan around the viewport centre, scaled by 1.2 and clamped to
        /// ±0.7; x at the right edge gives (1 − .5) × 1.2 = .6. With no camera the pan is centred.
        /// </summary>
        static float Pan(float x)
        {
            var cam = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
            return cam == null ? 0f : Mathf.Clamp((cam.WorldToViewportPoint(new Vector3(x, cam.transform.position.y, 0f)).x - .5f) * 1.2f, -.7f, .7f);
        }
        static void Play(AudioClip clip, float volume, float pan, float pitch = 1f, float age = 0f)
        {
            var source = voices[next++ % voices.Length]; source.Stop();
            source.clip = clip; source.loop = false; source.pitch = pitch; source.volume = volume; source.panStereo = pan;
            // Seeking by age lets a sound that started earlier resume partway; the clamp keeps the
            // start time inside the clip.
            source.time = Mathf.Clamp(age, 0f, clip.length - .001f);
            source.Play();
        }
        internal static void Cast(bool upgraded, float age = 0f)
        {
            Ensure();
            // A cast is replayed only if it began less than half a second ago, so late syncing
            // does not play a stale warning.
            if (age >= .5f) return;
            CastEvents++;
            Play(upgraded ? deathCast : cast, .7f, 0f, 1f, age);
        }
        internal static void Impact(bool explosive, Vector2 point, int variation)
        {
            Ensure();
            ImpactEvents++;
            float now = Time.unscaledTime;
            // load decays at rate 12 per second, e.g. after 0.1 s it keeps e^−1.2 ≈ 0.30 of its
            // value. Two plain hits in one frame give load 1 then 2, volumes .44/√1.22 ≈ .40 and
            // .44/√1.44 ≈ .37.
            load *= Mathf.Exp(-(now - lastImpact) * 12f); lastImpact = now; load += 1f;
            // Clearing the sign bit keeps the slot index in 0..3 even for a negative variation.
            int i = (variation & int.MaxValue) % 4;
            float volume = (explosive ? .56f : .44f) / Mathf.Sqrt(1f + load * .22f);
            Play(explosive ? explosions[i] : impacts[i], volume, Pan(point.x), .96f + UMath.Noise(variation) * .08f);
        }
        /// <summary>
        /// Each barrage gets its own looping source on its root object; it starts silent and Drill
        /// fades it in and out.
        /// </summary>
        internal static AudioSource DrillSource(GameObject root)
        {
            Ensure();
            var source = root.AddComponent<AudioSource>(); source.clip = drill; source.loop = true;
            source.spatialBlend = 0f; source.playOnAwake = false; source.volume = 0f;
            return source;
        }
        internal static void Drill(AudioSource source, int count, float x, bool active)
        {
            if (source == null) return;
            // Inactive frames (no time passing) stop the loop at once instead of fading.
            if (!active) { if (source.isPlaying) source.Stop(); return; }
            // Target volume grows with the square root of shots inside material, capped at .22:
            // one shot .07, four shots .14, ten shots about .221, which is capped to .22. Volume
            // moves at 1.8 per unscaled second toward it.
            float target = count > 0 ? Mathf.Min(.22f, .07f * Mathf.Sqrt(count)) : 0f;
            source.volume = Mathf.MoveTowards(source.volume, target, Time.unscaledDeltaTime * 1.8f);
            source.panStereo = Pan(x);
            // Playback follows the volume threshold so a silent loop does not keep running.
            if (source.volume > .0001f && !source.isPlaying) source.Play(); else if (source.volume <= .0001f && source.isPlaying) source.Stop();
        }
    }
    /// <summary>
    /// Hook list: any code can add a function returning a damage-over-time duration for a gun and
    /// owner, and Read keeps the largest.
    /// </summary>
    public static class RainDamageOverTimeAdapters { public static readonly List<Func<Gun, Player, float>> Providers = new List<Func<Gun, Player, float>>(); }
    internal static class RainDotProfile
    {
        /// <summary>
        /// Matches the exact full type name of any component on any card the player holds; a null
        /// player gives false.
        /// </summary>
        internal static bool Has(Player p, string type)
        {
            return p != null && p.data.currentCards.Any(c => c != null && c.GetComponents<Component>().Any(x => x != null && x.GetType().FullName == type));
        }
        /// <summary>
        /// Takes the longest poison time found on the first projectile's spawned object and on
        /// every add-to-projectile spawn, inactive children included, then raises it to at least 2
        /// s when the owner holds the named card, then applies the providers, and finally passes it
        /// through UltimateRules.Clamp with 0 and 300.
        /// </summary>
        internal static float Read(Gun gun, Player owner)
        {
            float duration = 0f;
            if (gun.projectiles != null && gun.projectiles.Length > 0 && gun.projectiles[0].objectToSpawn != null)
                foreach (var hit in gun.projectiles[0].objectToSpawn.GetComponentsInChildren<RayHitPoison>(true)) duration = Mathf.Max(duration, hit.time);
            if (gun.objectsToSpawn != null)
                foreach (var spawn in gun.objectsToSpawn)
                    if (spawn.AddToProjectile != null)
                        foreach (var hit in spawn.AddToProjectile.GetComponentsInChildren<RayHitPoison>(true)) duration = Mathf.Max(duration, hit.time);
            if (Has(owner, "TelvaTro.WeakenedVoidBullets")) duration = Mathf.Max(duration, 2f);
            // Iterates a snapshot so a provider that changes the list cannot break the loop; a
            // throwing provider is logged by exception type and skipped.
            foreach (var provider in RainDamageOverTimeAdapters.Providers.ToArray())
            {
                try { duration = Mathf.Max(duration, provider(gun, owner)); }
                catch (Exception error) { Debug.LogWarning("Rain DoT adapter failed: " + error.GetType().Name); }
            }
            return UltimateRules.Clamp(duration, 0f, 300f);
        }
        /// <summary>
        /// Resolved once by reflection when the class initializes; if that assembly or type is
        /// absent, the member lookups stay null and both status checks return false.
        /// </summary>
        static readonly Type StatusType = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetName().Name == "TelvaTro").Select(a => a.GetType("TelvaTro.VoidWorldStatus", false)).FirstOrDefault(t => t != null);
        static readonly MethodInfo MarkedMethod = StatusType == null ? null : AccessTools.Method(StatusType, "MarkedBy");
        static readonly PropertyInfo ImmuneProperty = StatusType == null ? null : AccessTools.Property(StatusType, "Immune");
        /// <summary>
        /// True only when the owner holds the named card and the target's status component answers
        /// MarkedBy(owner) with true.
        /// </summary>
        internal static bool HunterMarked(CharacterData target, Player owner)
        {
            if (!Has(owner, "TelvaTro.VoidHunter")) return false;
            var status = StatusType == null ? null : target.GetComponent(StatusType);
            return status != null && MarkedMethod != null && (bool)MarkedMethod.Invoke(status, new object[] { owner });
        }
        internal static bool VoidImmune(CharacterData target) { var status = StatusType == null ? null : target.GetComponent(StatusType); return status != null && ImmuneProperty != null && (bool)ImmuneProperty.GetValue(status, null); }
    }
    public sealed class RainBarrage : MonoBehaviour
    {
        /// <summary>
        /// Kinematic state of one falling bullet; Spawn is measured on the barrage's elapsed clock.
        /// EventSequence numbers contacts raised locally and LastEvent is the highest number
        /// applied from the network.
        /// </summary>
        internal sealed class Shot
        {
            internal Vector2 Position, Velocity, Acceleration;
            internal float Spawn;
            internal bool Spawned;
            internal bool InMaterial;
            internal int EventSequence, LastEvent;
            /// <summary>
            /// Inside material a shot moves at the constant DrillSpeed along its current heading
            /// and acceleration is ignored.
            /// </summary>
            internal Vector2 Motion { get { return InMaterial ? Velocity.normalized * RainRules.DrillSpeed : Velocity; } }
            /// <summary>
            /// Distance the shot may still travel inside material before it stops.
            /// </summary>
            internal float Drill = RainRules.DrillBudget;
            internal bool Active = true;
            /// <summary>
            /// Colliders the shot is currently inside; raycasts skip these so the shot does not hit
            /// the wall it is drilling through.
            /// </summary>
            internal readonly HashSet<Collider2D> Materials = new HashSet<Collider2D>();
            /// <summary>
            /// Up to five earlier positions, newest first, used to draw the streak.
            /// </summary>
            internal readonly List<Vector2> Trail = new List<Vector2>();
        }
        internal sealed class Impact { internal Vector2 Position; internal float Age; internal bool Explosive; }
        /// <summary>
        /// Every live barrage, searched by ReceiveContact by owner and cast sequence; entries are
        /// removed in OnDestroy.
        /// </summary>
        static readonly List<RainBarrage> Active = new List<RainBarrage>();
        internal UltimateController Owner;
        internal int Sequence;
        internal int SurfaceExplosions;
        internal readonly List<Shot> Shots = new List<Shot>();
        internal readonly List<Impact> Impacts = new List<Impact>();
        internal bool Upgraded;
        internal Rect Bounds;
        /// <summary>
        /// elapsed runs from the cast and includes any starting age, and emissionEnd is the latest
        /// spawn time in the plan.
        /// </summary>
        float elapsed, damage, dot, emissionEnd;
        int mask;
        AudioSource drillSource;

        /// <summary>
        /// depth is the negated camera z, so the viewport corners are projected onto the z = 0
        /// plane; a fixed rectangle is used when there is no camera.
        /// </summary>
        internal static Rect ScreenBounds()
        {
            Camera camera = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
            if (camera == null) return Rect.MinMaxRect(-35.56f, -20f, 35.56f, 20f);
            float depth = -camera.transform.position.z;
            Vector3 a = camera.ViewportToWorldPoint(new Vector3(0f, 0f, depth)), b = camera.ViewportToWorldPoint(new Vector3(1f, 1f, depth));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }
        /// <summary>
        /// age lets a barrage start late, e.g. when joining mid-cast: shots whose spawn time has
        /// passed are placed where the plan puts them at that moment.
        /// </summary>
        internal static RainBarrage StartRain(UltimateController owner, Rect bounds, int seed, float damage, float dot, float age, bool? upgraded = null)
        {
            RainCastEffect.Cancel(owner);
            GameObject root = new GameObject("Ultimate rain — " + owner.Data.player.playerID, typeof(RectTransform), typeof(Canvas), typeof(RainBarrage));
            Canvas canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.WorldSpace; canvas.sortingOrder = 180;
            SpriteRenderer player = owner.Data.GetComponentInChildren<SpriteRenderer>();
            // Sorting follows the player's sprite layer, 180 above it, so the rain draws over the
            // character.
            if (player != null) { canvas.sortingLayerID = player.sortingLayerID; canvas.sortingOrder = player.sortingOrder + 180; }
            root.GetComponent<RectTransform>().sizeDelta = new Vector2(250f, 200f);
            RainBarrage rain = root.GetComponent<RainBarrage>();
            rain.Owner = owner; rain.Sequence = owner.State.CastSequence; rain.Bounds = bounds; rain.Upgraded = upgraded ?? owner.IsRainingDeath;
            rain.damage = damage; rain.dot = dot; rain.elapsed = age; PlayerCollision collision = owner.Data.GetComponent<PlayerCollision>();
            rain.mask = collision != null ? collision.mask.value : -5;
            // 70 shots when upgraded, 50 otherwise, spread over the bounds inset by .12
            // horizontally; the seed makes every client build the same plan.
            foreach (var plan in RainRules.Plan(rain.Upgraded ? 70 : 50, bounds.xMin + .12f, bounds.xMax - .12f, bounds.yMin, bounds.yMax, seed))
            {
                // Example: age 1.0 and spawn .4 give passed .6, so position comes from the plan at
                // .6 and velocity is V + A × .6; spawn 1.5 gives passed 0, and the shot waits
                // unspawned.
                float passed = Mathf.Max(0f, age - plan.Spawn);
                rain.Shots.Add(new Shot { Position = new Vector2(plan.XAt(passed), plan.YAt(passed)), Velocity = new Vector2(plan.VX + plan.AX * passed, plan.VY + plan.AY * passed), Acceleration = new Vector2(plan.AX, plan.AY), Spawn = plan.Spawn, Spawned = passed > 0f });
                rain.emissionEnd = Mathf.Max(rain.emissionEnd, plan.Spawn);
            }
            // Time left until the last shot spawns.
            owner.RainRemaining = Mathf.Max(0f, rain.emissionEnd - age);
            var graphic = new GameObject("Rain streaks / impacts", typeof(RectTransform), typeof(RainWorldGraphic)).GetComponent<RainWorldGraphic>();
            graphic.transform.SetParent(root.transform, false); UltimateArtTemplate.Stretch(graphic.transform as RectTransform); graphic.Rain = rain;
            rain.drillSource = RainAudio.DrillSource(root);
            Active.Add(rain);
            return rain;
        }
        void Update()
        {
            // While frozen the whole frame is skipped, so elapsed does not advance either.
            if (WorldFreeze.Active) return;
            // A match scene or duel may destroy the character while cosmetic
            // fall time is still pending; never dereference that destroyed character.
            if (Owner == null || Owner.Data == null || (!Plugin.Battle && (!GM_Test.instance || !GM_Test.instance.gameObject.activeInHierarchy)) || (CardChoice.instance != null && CardChoice.instance.IsPicking)) { UnityEngine.Object.Destroy(gameObject); return; }
            float delta = Plugin.ActiveDelta;
            float oldElapsed = elapsed;
            elapsed += delta;
            Owner.RainRemaining = Mathf.Max(0f, emissionEnd - elapsed);
            int materialCount = 0; float materialX = 0f;
            for (int index = 0; index < Shots.Count; index++)
            {
                Shot shot = Shots[index];
                if (!shot.Active || elapsed < shot.Spawn) continue;
                // Only time after the shot's own spawn counts: spawn 2.0, previous elapsed 1.99,
                // elapsed 2.01 gives an interval of .01.
                float interval = elapsed - Mathf.Max(oldElapsed, shot.Spawn);
                shot.Spawned = true;
                if (interval > 0f)
                {
                    shot.Trail.Insert(0, shot.Position);
                    if (shot.Trail.Count > 5) shot.Trail.RemoveAt(5);
                    // Only the authority runs collision physics; other clients extrapolate on the
                    // same motion rules and are corrected by ReceiveContact.
                    if (Plugin.Authority) Advance(index, shot, interval);
                    else
                    {
                        Vector2 startVelocity = shot.Motion;
                        Vector2 startAcceleration = shot.InMaterial ? Vector2.zero : shot.Acceleration;
                        shot.Position += startVelocity * interval + startAcceleration * interval * interval * .5f;
                        if (!shot.InMaterial) shot.Velocity += startAcceleration * interval;
                    }
                }
                if (shot.InMaterial && shot.Active)
                {
                    materialCount++;
                    materialX += shot.Position.x;
                }
                // Shots more than 4 units below the bounds are dropped silently, with no contact
                // or impact.
                if (shot.Position.y < Bounds.yMin - 4f) shot.Active = false;
            }
            // Drill sound follows the shots inside material, panned to their mean x; a frame with
            // no time passing stops it.
            RainAudio.Drill(drillSource, materialCount, materialCount > 0 ? materialX / materialCount : Bounds.center.x, delta > 0f);
            for (int index = Impacts.Count - 1; index >= 0; index--)
            { Impacts[index].Age += delta; if (Impacts[index].Age > .6f) Impacts.RemoveAt(index); }
            // The barrage is destroyed once everything has finished, or at most 12 s after the
            // last spawn regardless.
            if (elapsed > emissionEnd + 12f || (elapsed > emissionEnd && Shots.All(s => !s.Active) && Impacts.Count == 0)) UnityEngine.Object.Destroy(gameObject);
        }
        /// <summary>
        /// Keeps only colliders that still contain a point .002 ahead along the velocity; leaving
        /// the last one raises a phase 0 contact, which signals the exit without an impact.
        /// </summary>
        void RefreshMaterial(int index, Shot shot)
        {
            bool wasInMaterial = shot.InMaterial;
            shot.Materials.RemoveWhere(item => item == null || !item.enabled || !item.gameObject.activeInHierarchy || !item.OverlapPoint(shot.Position + shot.Velocity.normalized * .002f));
            shot.InMaterial = shot.Materials.Count > 0;
            if (wasInMaterial && !shot.InMaterial) Contact(index, shot, shot.Position, 0);
        }
        /// <summary>
        /// Splits the time into steps of at most 1/120 s, and each step takes up to 8 raycast
        /// passes so one step can cross several surfaces.
        /// </summary>
        internal void Advance(int index, Shot shot, float duration)
        {
            while (duration > .000001f && shot.Active)
            {
                float step = Mathf.Min(duration, 1f / 120f);
                duration -= step;
                RefreshMaterial(index, shot);
                float remaining = step;
                for (int pass = 0; pass < 8 && remaining > .000001f && shot.Active; pass++)
                {
                Vector2 velocity = shot.Motion, acceleration = shot.InMaterial ? Vector2.zero : shot.Acceleration;
                Vector2 displacement = velocity * remaining + acceleration * remaining * remaining * .5f;
                float distance = displacement.magnitude;
                if (distance < .000001f) break;
                Vector2 direction = displacement / distance;
                // The drill budget runs out within this pass, so the move is cut to the remaining
                // budget.
                bool stops = shot.InMaterial && distance >= shot.Drill;
                if (stops) { distance = Mathf.Max(0f, shot.Drill); displacement = direction * distance; }
                RaycastHit2D hit = default(RaycastHit2D);
                // Nearest hit first; non-trigger colliders count, as do triggers that belong to a
                // rocket hull, and colliders being drilled are skipped. The owner and dead or
                // non-playing characters are passed through.
                foreach (RaycastHit2D candidate in Physics2D.RaycastAll(shot.Position, direction, distance, mask).OrderBy(h => h.distance))
                {
                    Collider2D collider = candidate.collider;
                    if (collider == null || (collider.isTrigger && collider.GetComponentInParent<RocketHull>() == null) || shot.Materials.Contains(collider)) continue;
                    CharacterData targetCandidate = collider.GetComponentInParent<CharacterData>();
                    if (targetCandidate != Owner.Data && (targetCandidate == null || (!targetCandidate.dead && targetCandidate.isPlaying))) { hit = candidate; break; }
                }
                if (hit.collider == null)
                {
                    shot.Position += displacement;
                    if (shot.InMaterial) shot.Drill -= distance; else shot.Velocity += acceleration * remaining;
                    if (!stops) break;
                    // Budget exhausted inside material: the shot stops and raises phase 3, which
                    // draws a non-explosive impact.
                    shot.Drill = 0f; shot.Active = false; Contact(index, shot, shot.Position, 3); break;
                }
                // Time used is taken as the fraction of distance reached: a hit at 30% of the
                // distance consumes 30% of the remaining time. The shot is then placed .004 past
                // the hit point.
                float traveled = remaining * Mathf.Clamp01(hit.distance / distance);
                if (shot.InMaterial) shot.Drill -= hit.distance; else shot.Velocity += acceleration * traveled; shot.Position = hit.point + direction * .004f; remaining -= Mathf.Max(.00001f, traveled);
                CharacterData target = hit.collider.GetComponentInParent<CharacterData>();
                RocketHull rocket = hit.collider.GetComponentInParent<RocketHull>();
                // Only an upgraded shot with budget left enters a plain solid and keeps moving;
                // characters and rockets always stop it.
                bool enters = Upgraded && target == null && rocket == null && shot.Drill > 0f;
                if (enters) { shot.Materials.Add(hit.collider); shot.InMaterial = true; }
                else shot.Active = false;
                if (rocket != null)
                    rocket.CallTakeDamage(Vector2.up * damage, hit.point, UltimateDamage.Source(Owner.Data.player), Owner.Data.player);
                // Upgraded shots explode at every surface contact, .025 off the surface along its
                // normal; plain shots deal full damage to one character, or push a Damagable along
                // the travel direction.
                if (Upgraded)
                {
                    Explode(hit.point + hit.normal * .025f, target);
                    SurfaceExplosions++;
                }
                else if (target != null) Hit(target, 1f);
                else if (rocket == null) { Damagable damagable = hit.collider.GetComponentInParent<Damagable>(); if (damagable != null) damagable.CallTakeDamage(direction * damage, hit.point, UltimateDamage.Source(Owner.Data.player), Owner.Data.player); }
                    // Phase 1 means the shot entered material, phase 2 means it stopped on this
                    // hit.
                    Contact(index, shot, hit.point, enters ? 1 : 2);
                }
            }
        }
        /// <summary>
        /// Numbers each contact per shot so receivers can discard repeats; phase 0 adds no impact,
        /// and phase 3 adds a non-explosive one even when upgraded.
        /// </summary>
        void Contact(int index, Shot shot, Vector2 point, int phase)
        {
            int number = ++shot.EventSequence;
            if (phase != 0) AddImpact(point, Upgraded && phase != 3, index + number * 71);
            Plugin.BroadcastRainContact(this, index, shot, point, phase, number);
        }
        void AddImpact(Vector2 point, bool explosive, int variation)
        {
            Impacts.Add(new Impact { Position = point, Explosive = explosive });
            RainAudio.Impact(explosive, point, variation);
        }
        /// <summary>
        /// A marked target takes double damage and at least 2 s of damage over time; the extra flag
        /// is set when the target is marked or the owner holds the weakening card.
        /// </summary>
        void Hit(CharacterData target, float multiplier = 1f)
        {
            if (target == Owner.Data) return;
            bool hunterMarked = RainDotProfile.HunterMarked(target, Owner.Data.player); bool weakened = RainDotProfile.Has(Owner.Data.player, "TelvaTro.WeakenedVoidBullets");
            UltimateDamage.Deliver(target, Owner.Data.player, damage * multiplier * (hunterMarked ? 2f : 1f), hunterMarked ? Mathf.Max(2f, dot) : dot, false, false, hunterMarked || weakened, false);
        }
        /// <summary>
        /// Radius 3.5 with linear falloff from 1 at the centre to .2 at the edge, e.g. 1.75 away
        /// gives .6. Each Damagable is hit once by instance id, and characters other than the
        /// direct target need line of sight.
        /// </summary>
        void Explode(Vector2 point, CharacterData primary)
        {
            HashSet<int> hit = new HashSet<int>();
            foreach (Collider2D collider in Physics2D.OverlapCircleAll(point, 3.5f, mask))
            {
                if (collider == null || collider.isTrigger) continue;
                CharacterData target = collider.GetComponentInParent<CharacterData>(); Damagable damagable = collider.GetComponentInParent<Damagable>();
                if (damagable == null || !hit.Add(damagable.GetInstanceID()) || target == Owner.Data) continue;
                float distance = Vector2.Distance(point, collider.bounds.ClosestPoint(point));
                float multiplier = Mathf.Lerp(1f, 0.2f, Mathf.Clamp01(distance / 3.5f));
                if (target != null) { if (!target.dead && target.isPlaying && (target == primary || PlayerManager.instance.CanSeePlayer(point, target.player).canSee)) Hit(target, multiplier); }
                else damagable.CallTakeDamage(Vector2.down * damage * multiplier, point, UltimateDamage.Source(Owner.Data.player), Owner.Data.player);
            }
        }
        /// <summary>
        /// Ignores contacts for an unknown barrage, a bad index or phase, or a number not newer
        /// than the last applied. Phases 0 and 1 leave the shot moving, and it is then extrapolated
        /// by age since the contact.
        /// </summary>
        internal static void ReceiveContact(UltimateController owner, int sequence, int index, Vector2 point, Vector2 velocity, float drill, int phase, int number, float age)
        {
            RainBarrage rain = Active.Find(r => r != null && r.Owner == owner && r.Sequence == sequence);
            if (rain == null || index < 0 || index >= rain.Shots.Count || phase < 0 || phase > 3) return;
            Shot shot = rain.Shots[index];
            if (number <= shot.LastEvent) return;
            shot.LastEvent = number; shot.Position = point; shot.Velocity = velocity; shot.Drill = drill;
            shot.InMaterial = phase == 1; shot.Active = phase < 2; shot.Trail.Clear();
            if (shot.Active) { Vector2 startVelocity = shot.Motion, startAcceleration = shot.InMaterial ? Vector2.zero : shot.Acceleration; shot.Position += startVelocity * age + startAcceleration * age * age * .5f; if (!shot.InMaterial) shot.Velocity += startAcceleration * age; }
            if (phase != 0) rain.AddImpact(point, rain.Upgraded && phase != 3, index + number * 71);
        }
        /// <summary>
        /// Disables each barrage before destroying it so no further Update runs this frame.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (RainBarrage rain in Active.ToArray())
                if (rain != null) { rain.enabled = false; UnityEngine.Object.Destroy(rain.gameObject); }
            Active.Clear();
        }
        /// <summary>
        /// Clears the owner's remaining-time display and unregisters, whichever way the barrage
        /// ends.
        /// </summary>
        void OnDestroy() { if (Owner != null) Owner.RainRemaining = 0f; Active.Remove(this); }
    }

    /// <summary>
    /// Rebuilt every frame: LateUpdate dirties the vertices so OnPopulateMesh redraws from the
    /// barrage's current state.
    /// </summary>
    public sealed class RainWorldGraphic : MaskableGraphic
    {
        internal RainBarrage Rain;
        protected override void Awake() { base.Awake(); raycastTarget = false; }
        void LateUpdate() { SetVerticesDirty(); }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear(); if (Rain == null) return;
            mesh.Clear();
            // Only active, spawned shots are drawn. With five trail points, segment i has width
            // .055 × (1 − i/5), so .055, .044, .033 and so on, with alpha fading the same way.
            foreach (RainBarrage.Shot shot in Rain.Shots) if (shot.Active && shot.Spawned)
            {
                Vector2 ahead = shot.Position;
                for (int i = 0; i < shot.Trail.Count; i++) { Vector2 behind = shot.Trail[i]; mesh.Line(ahead.x, ahead.y, behind.x, behind.y, .055f * (1f - i / (float)shot.Trail.Count), (Rain.Upgraded ? UltimatePainter.Orange : UltimatePainter.Gold).Alpha(.5f * (1f - i / (float)shot.Trail.Count))); ahead = behind; }
                UltimatePainter.RainFlyingBullet(mesh, shot.Position.x, shot.Position.y, 0.45f, Rain.Upgraded, shot.Motion.x, shot.Motion.y);
            }
            foreach (RainBarrage.Impact impact in Rain.Impacts) UltimatePainter.RainImpact(mesh, impact.Position.x, impact.Position.y, impact.Age, impact.Explosive, 1f);
            // Copies the ArtMesh into the VertexHelper; its indices come in triples, one per
            // triangle.
            foreach (ArtVertex v in mesh.Vertices) vh.AddVert(new Vector3(v.X, v.Y), new Color(v.Color.R, v.Color.G, v.Color.B, v.Color.A), Vector2.zero);
            for (int i = 0; i < mesh.Indices.Count; i += 3) vh.AddTriangle(mesh.Indices[i], mesh.Indices[i + 1], mesh.Indices[i + 2]);
        }
        /// <summary>
        /// Reused across rebuilds and cleared at the start of each one.
        /// </summary>
        readonly ArtMesh mesh = new ArtMesh();
    }

    /// <summary>
    /// Card metadata only; the "50" shown matches the non-upgraded shot count in StartRain.
    /// </summary>
    public sealed class RainingBullets : UltimateCard
    {
        public override string AbilityId { get { return "raining-bullets"; } }
        protected override string GetTitle() { return "Raining Bullets"; } protected override string GetDescription() { return "Ultimate ability. There is nowhere beneath the sky."; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Common; } protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.FirepowerYellow; } protected override GameObject GetCardArt() { return UltimateArtTemplate.Rain(false); }
        protected override CardInfoStat[] GetStats() { return new CardInfoStat[] { new CardInfoStat { positive = true, amount = "50", stat = "Descending bullets" }, new CardInfoStat { positive = true, amount = "1/3", stat = "Magazine damage per bullet" }, new CardInfoStat { positive = true, amount = "Yes", stat = "Damage-over-time effects" }, new CardInfoStat { positive = true, amount = "200%", stat = "Charge gain" } }; }
    }
}
