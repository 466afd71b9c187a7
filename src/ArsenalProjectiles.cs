/*
 * Simulates and draws the arsenal's rifle rounds and the entry and exit bursts they leave on solid
 * material. Spawn adds a round to the shared static Shots list and lazily builds one world-space
 * canvas that holds the single drawing instance. Update moves every round each frame, by raycast
 * collision on the authority and by straight-line motion elsewhere, while ReceiveContact and
 * ReceiveImpact apply the authority's broadcasts. OnPopulateMesh turns trails, heads and bursts
 * into one mesh, and ClearAll drops all state and the canvas.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PeltaRio;

public sealed class ArsenalProjectiles : MaskableGraphic
{
    static ArsenalProjectiles instance;
    internal static readonly List<Shot> Shots = new();
    internal static readonly List<SurfaceBurst> Impacts = new();
    /// <summary>
    /// Keys of bursts already shown, built from player id, shot id and serial, so a burst shown
    /// locally and then received again is drawn once.
    /// </summary>
    static readonly HashSet<string> seenImpacts = new();
    readonly ArtMesh mesh = new();

    internal sealed class Shot
    {
        internal UltimateController Source;
        internal Player Owner;
        internal int Id;
        internal int Revision;
        internal int LastRevision;
        internal Vector2 Position;
        internal Vector2 Direction;
        internal float Speed;
        /// <summary>
        /// Length of solid material the round may still cross; ConsumeMaterial spends it.
        /// </summary>
        internal float Budget;
        /// <summary>
        /// DeadAt stays -1 while alive; SkipUntil pairs with SkipPlayer to ignore a blocker just
        /// after a reflection.
        /// </summary>
        internal float Age, DeadAt = -1f, SkipUntil;
        internal int SkipPlayer = -1;
        /// <summary>
        /// InMaterial records whether the last step ended inside material, so the next step knows
        /// to start with an exit.
        /// </summary>
        internal bool Alive = true, InMaterial;
        internal int SurfaceSerial;
        internal readonly List<SmokeStamp> Trail = new();
    }

    internal static Shot Spawn(UltimateController owner, int id, Vector2 from, Vector2 aim, float speed, float budget, float age)
    {
        Ensure(owner);
        // A repeated spawn for the same controller and id returns the existing round instead of
        // adding a second.
        if (Shots.Any(x => x.Source == owner && x.Id == id)) return Shots.First(x => x.Source == owner && x.Id == id);
        var shot = new Shot { Source = owner, Owner = owner.Data.player, Id = id, Position = from,
            Direction = aim.normalized, Speed = speed, Budget = budget };
        Shots.Add(shot);
        ArsenalPresentation.Flash(owner, false, id);
        // Late remote copies jump ahead by their age along the aim and back-fill smoke over that
        // stretch.
        if (!Plugin.Authority && age > 0f)
        {
            shot.Position += shot.Direction * shot.Speed * age; shot.Age = age;
            SmokeStamp.Emit(shot.Trail, from, shot.Position, 0f, age, 0.65f, 0.025f, id);
        }
        return shot;
    }

    static void Ensure(UltimateController owner)
    {
        if (instance != null) return;
        var canvasObject = new GameObject("Ultimate rifle tracers", typeof(RectTransform), typeof(Canvas));
        canvasObject.GetComponent<RectTransform>().sizeDelta = new Vector2(250, 200);
        var canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.sortingOrder = 190;
        var renderer = owner.Data.GetComponentInChildren<SpriteRenderer>();
        // Draws 190 orders above the owner's sprite on its layer; without a sprite it keeps order
        // 190.
        if (renderer != null) { canvas.sortingLayerID = renderer.sortingLayerID; canvas.sortingOrder = renderer.sortingOrder + 190; }
        var shotObject = new GameObject("Custom straight projectiles", typeof(RectTransform), typeof(ArsenalProjectiles));
        shotObject.transform.SetParent(canvasObject.transform, false);
        UltimateArtTemplate.Stretch(shotObject.transform as RectTransform);
        instance = shotObject.GetComponent<ArsenalProjectiles>();
    }

    protected override void Awake()
    {
        base.Awake();
        raycastTarget = false;
    }

    void Update()
    {
        // Rounds survive outside battle only while an active test scene exists; a card pick clears
        // everything, canvas included.
        if ((CardChoice.instance != null && CardChoice.instance.IsPicking) || (!Plugin.Battle && (GM_Test.instance == null || !GM_Test.instance.gameObject.activeInHierarchy)))
        { ClearAll(); return; }
        if (WorldFreeze.Active) return;
        float dt = Plugin.ActiveDelta;
        foreach (var burst in Impacts) burst.Age += dt;
        Impacts.RemoveAll(x => x.Age > .55f);
        // Iterates a copy because dead rounds are removed inside the loop.
        foreach (var s in Shots.ToArray())
        {
            Vector2 old = s.Position; float oldAge = s.Age; s.Age += dt;
            if (s.Source == null || s.Owner == null) { s.Alive = false; if (s.DeadAt < 0f) s.DeadAt = s.Age; }
            // Only the authority resolves collisions; peers move straight on and wait for contact
            // broadcasts.
            if (s.Alive) { if (Plugin.Authority) Advance(s, dt); else { s.Position += s.Direction * s.Speed * dt; } }
            SmokeStamp.Emit(s.Trail, old, s.Position, oldAge, s.Age, .65f, .025f, s.Id);
            s.Trail.RemoveAll(p => s.Age - p.Born > ArsenalRules.TracerLife);
            // Rounds flying three seconds without contact expire, and the authority tells peers.
            if (s.Alive && s.Age > 3f) { s.Alive = false; s.DeadAt = s.Age; if (Plugin.Authority) Plugin.BroadcastArsenalContact(s); }
            if (!s.Alive && s.DeadAt < 0f) s.DeadAt = s.Age;
            // Removal waits half a second after death so the trail, trimmed to TracerLife of .5,
            // can fade.
            if (!s.Alive && s.Age - s.DeadAt > .5f) Shots.Remove(s);
        }
        SetVerticesDirty();
    }

    internal static void Advance(Shot s, float dt)
    {
        if (!s.Alive || dt <= 0f) return;
        float remaining = s.Speed * dt;
        // Mask -5 has every bit set except bit 2, so layer 2 is left out of the cast over this
        // frame's step.
        var hits = Physics2D.RaycastAll(s.Position, s.Direction, remaining, -5)
            .Where(h => h.collider != null).OrderBy(h => h.distance).ToArray();
        RaycastHit2D target = default;
        foreach (var hit in hits)
        {
            var owner = hit.collider.GetComponentInParent<CharacterData>();
            var hull = hit.collider.GetComponentInParent<RocketHull>();
            // Skips the shooter, dead or non-playing characters, and a recent blocker until
            // SkipUntil; other colliders only count as material.
            if (owner != null && (owner.player == s.Owner || owner.dead || !owner.isPlaying ||
                (owner.player.playerID == s.SkipPlayer && s.Age < s.SkipUntil))) continue;
            if (owner != null || hull != null) { target = hit; break; }
        }
        float limit = target.collider != null ? target.distance : remaining;
        // Also takes colliders overlapping the start and end points, so a round beginning or
        // ending inside one still sees it.
        var material = hits.Select(h => h.collider).Concat(Physics2D.OverlapPointAll(s.Position))
            .Concat(Physics2D.OverlapPointAll(s.Position + s.Direction * limit)).Distinct().Where(StaticMaterial.Surface).ToArray();
        bool next = ArsenalRules.ConsumeMaterial(material.Where(StaticMaterial.Solid)
            .SelectMany(c => StaticMaterial.Spans(c, s.Position, s.Direction, limit)), limit, ref s.Budget, out float travel);
        // Bursts are placed before moving because the spans are measured from the old position.
        SurfaceTransitions(s, material, travel);
        s.Position += s.Direction * travel;
        if (!next)
        {
            s.Alive = false; s.DeadAt = s.Age; RainAudio.Impact(false, s.Position, s.Id);
            Plugin.BroadcastArsenalContact(s); return;
        }
        if (target.collider != null)
        {
            var player = target.collider.GetComponentInParent<CharacterData>();
            var hull = target.collider.GetComponentInParent<RocketHull>();
            // A blocker reflects the round and takes ownership, so it can hit its first shooter;
            // the .06 nudge and .12-second skip stop it hitting the same collider again at once.
            if (player != null && player.block.IsBlocking())
            {
                s.Direction = Vector2.Reflect(s.Direction, target.normal).normalized;
                s.Owner = player.player;
                s.SkipPlayer = player.player.playerID; s.SkipUntil = s.Age + .12f;
                s.Position += target.normal * .06f;
                player.block.ShowStatusEffectBlock(); Plugin.BroadcastArsenalContact(s); return;
            }
            // Hits take 7.5% of the victim's maximum health, or of the salvo's rocket health for
            // hulls.
            if (player != null) UltimateDamage.Deliver(player, s.Owner, ArsenalRules.RifleDamage(player.maxHealth), 0f, false, false, false, false, false);
            else if (hull != null && hull.Salvo != null)
                hull.CallTakeDamage(Vector2.up * ArsenalRules.RifleDamage(hull.Salvo.MaxRocketHealth), s.Position, UltimateDamage.Source(s.Owner, false, false), s.Owner, true);
            s.Alive = false; s.DeadAt = s.Age; RainAudio.Impact(false, s.Position, s.Id); Plugin.BroadcastArsenalContact(s);
        }
        var bounds = RainBarrage.ScreenBounds();
        // Rounds more than 4 units outside the screen bounds die.
        if (s.Position.x < bounds.xMin - 4f || s.Position.x > bounds.xMax + 4f ||
            s.Position.y < bounds.yMin - 4f || s.Position.y > bounds.yMax + 4f)
        { s.Alive = false; s.DeadAt = s.Age; Plugin.BroadcastArsenalContact(s); }
    }

    internal static void ReceiveContact(UltimateController source, int id, int revision, Vector2 point,
        Vector2 direction, int owner, bool alive, float budget)
    {
        // Stale or repeated revisions are dropped so out-of-order packets cannot rewind a round.
        var shot = Shots.Find(x => x.Source == source && x.Id == id); if (shot == null || revision <= shot.LastRevision) return;
        shot.LastRevision = revision;
        // An unknown player id keeps the current owner.
        shot.Owner = PlayerManager.instance.players.Find(p => p != null && p.playerID == owner) ?? shot.Owner;
        shot.Direction = direction; shot.Position = point; shot.Budget = budget;
        // On death, smoke drawn past the contact point along the final direction is cut away.
        if (!alive) { shot.Alive = false; shot.DeadAt = shot.Age; shot.Trail.RemoveAll(p => Vector2.Dot(p.Position - point, direction) > 0f); }
    }

    static void SurfaceTransitions(Shot shot, Collider2D[] material, float travel)
    {
        var spans = ArsenalRules.MergeMaterial(material.SelectMany(c => StaticMaterial.Spans(c, shot.Position, shot.Direction, travel)), travel);
        bool inside = shot.InMaterial;
        foreach (var span in spans)
        {
            // Already inside but the first span starts later: the round left material at the step
            // start.
            if (inside && span.A > .003f) { Surface(shot, shot.Position, true); inside = false; }
            if (!inside) { Surface(shot, shot.Position + shot.Direction * span.A, false); inside = true; }
            var mid = shot.Position + shot.Direction * span.B;
            // Exits at span end unless the span reaches the step end with material just beyond,
            // leaving InMaterial true for the next step.
            if (span.B < travel - .003f || !StaticMaterial.Inside(mid + shot.Direction * .004f))
            { Surface(shot, mid, true); inside = false; }
        }
        if (spans.Count == 0 && inside) { Surface(shot, shot.Position, true); inside = false; }
        shot.InMaterial = inside;
    }

    static void Surface(Shot s, Vector2 p, bool exit)
    {
        // Entry bursts face back along the flight and exit bursts face forward; the same serial is
        // broadcast so peers dedupe.
        int serial = ++s.SurfaceSerial;
        var outward = exit ? s.Direction : -s.Direction;
        ReceiveImpact(s.Source, s.Id, serial, p, outward, exit, 0f);
        Plugin.BroadcastRifleSurface(s, serial, p, outward, exit);
    }

    internal static void ReceiveImpact(UltimateController source, int shot, int serial, Vector2 p, Vector2 direction, bool exit, float age)
    {
        // Bursts older than the .55-second lifetime are not added.
        if (source == null || age > .55f || !seenImpacts.Add(source.Data.player.playerID + ":" + shot + ":" + serial)) return;
        Ensure(source);
        // Keeps at most 256 bursts, dropping the oldest.
        if (Impacts.Count >= 256) Impacts.RemoveAt(0);
        // Example: shot 703, serial 2 gives seed 21795.
        Impacts.Add(new SurfaceBurst { Position = p, Direction = direction, Exit = exit, Age = age, Seed = shot * 31 + serial });
        if (age < .15f) RainAudio.Impact(false, p, shot + serial);
    }

    internal static void ClearAll()
    {
        Shots.Clear(); Impacts.Clear(); seenImpacts.Clear();
        if (instance != null) Destroy(instance.transform.parent.gameObject);
        instance = null;
    }

    internal sealed class SurfaceBurst
    {
        internal Vector2 Position, Direction;
        internal int Seed;
        internal bool Exit;
        internal float Age;
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear(); mesh.Clear();
        foreach (var shot in Shots)
        {
            foreach (var stamp in shot.Trail)
            {
                // This cap ends only the current round's trail, so later heads are still drawn.
                if (mesh.Vertices.Count > 52000) break;
                UltimatePainter.FlightSmoke(mesh, stamp.Position.x, stamp.Position.y, stamp.Direction.x, stamp.Direction.y,
                    shot.Age - stamp.Born, ArsenalRules.TracerLife, stamp.Seed, false);
            }
            if (!shot.Alive) continue;
            // The head is a .25-unit line, .04 wide, drawn back from the position.
            mesh.Line(shot.Position.x, shot.Position.y, shot.Position.x - shot.Direction.x * .25f, shot.Position.y - shot.Direction.y * .25f, .04f, UltimatePainter.Cream);
        }
        foreach (var burst in Impacts)
        {
            if (mesh.Vertices.Count > 56000) break;
            UltimatePainter.RifleSurface(mesh, burst.Position.x, burst.Position.y, burst.Direction.x, burst.Direction.y,
                burst.Age, burst.Seed, burst.Exit);
        }
        foreach (var v in mesh.Vertices) vh.AddVert(new Vector3(v.X, v.Y), new Color(v.Color.R, v.Color.G, v.Color.B, v.Color.A), Vector2.zero);
        for (int i = 0; i < mesh.Indices.Count; i += 3) vh.AddTriangle(mesh.Indices[i], mesh.Indices[i + 1], mesh.Indices[i + 2]);
    }

    /// <summary>
    /// Only the current instance clears the reference, so destroying an old graphic leaves a newer
    /// one in place.
    /// </summary>
    protected override void OnDestroy() { if (instance == this) instance = null; base.OnDestroy(); }
}
