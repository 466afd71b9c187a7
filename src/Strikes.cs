/*
 * Drives a guided-strike ultimate. Two cards offer missiles and an orbital-beam upgrade.
 * StrikeAudio lazily builds clips from StrikeSoundDesign's synthesised samples and plays them
 * through a shared pool of stereo voices. StrikeNavigation finds a wall entry point and a
 * collision-avoiding route for missiles across the arena, and StrikeRules holds the speeds, beam
 * timing and damage falloff. While its owner is targeting, StrikeTargetCursor redraws a
 * world-space reticle each frame using the same entry test. A Harmony prefix stops ordinary gun
 * attacks during targeting and until a suppression time passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using InControl;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.UI;
using Photon.Pun;
namespace PeltaRio;

/// <summary>
/// One-shot strike sounds share a round-robin pool of 12 non-spatial voices, so a new sound steals
/// the voice used 12 plays earlier.
/// </summary>
internal static class StrikeAudio
{
    static readonly Dictionary<StrikeSoundKind, AudioClip> clips = new Dictionary<StrikeSoundKind, AudioClip>();
    /// <summary>
    /// Prepare tests voices[0] against null as well as the array, so if the host object has been
    /// destroyed, Unity's overloaded null check fails and the pool and clips are rebuilt.
    /// </summary>
    static AudioSource[] voices;
    static AudioClip blast;
    /// <summary>
    /// Ever-increasing counter; taken modulo the pool size, it picks the next voice to reuse.
    /// </summary>
    static int next;
    /// <summary>
    /// Idempotent and called at the start of nearly every play method, so sounds work without any
    /// explicit setup step.
    /// </summary>
    internal static void Prepare()
    {if (voices != null && voices[0] != null) return;var host = new GameObject("Kestrel's guided strike sounds");
        UnityEngine.Object.DontDestroyOnLoad(host);voices = new AudioSource[12];
        for (int i = 0; i < voices.Length; i++)
        {voices[i] = host.AddComponent<AudioSource>();voices[i].playOnAwake = false;voices[i].spatialBlend = 0f;}
        foreach (StrikeSoundKind k in Enum.GetValues(typeof(StrikeSoundKind)))
        {var d = StrikeSoundDesign.Make(k);var c = AudioClip.Create("Strike / " + k, d.Length / 2, 2, RainSoundDesign.Rate, false);
            c.SetData(d, 0);clips[k] = c;}
        blast = RecordedAudio.Clip("missile-blast");}
    /// <summary>
    /// Projects the world x onto the camera viewport and maps its offset from centre to a stereo
    /// pan. For example, viewport x 1.0 gives (1.0-0.5)*1.2 = 0.6, and anything beyond about 1.04
    /// clamps to 0.65. With no camera the pan is centred.
    /// </summary>
    private static float Pan(float x)
    {Camera cam = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
        return cam == null ? 0f : Mathf.Clamp((cam.WorldToViewportPoint(new Vector3(x, cam.transform.position.y, 0f)).x - 0.5f) * 1.2f, -0.65f, 0.65f);}
    /// <summary>
    /// Stopping the chosen voice first makes stealing explicit. Age seeks into the clip so a sound
    /// started late stays in sync, and it is clamped just below the clip length so the seek is
    /// always valid.
    /// </summary>
    private static void Play(AudioClip clip, float volume, float x, float pitch = 1f, float age = 0f)
    {var s = voices[next++ % voices.Length];s.Stop();s.clip = clip;s.loop = false;s.volume = volume;s.pitch = pitch;
        s.panStereo = Pan(x);s.time = Mathf.Clamp(age, 0f, clip.length - 0.001f);s.Play();}
    internal static void Launch(Vector2 p){Prepare();Play(clips[StrikeSoundKind.Launch], 0.62f, p.x);}
    internal static void Lock(Vector2 p){Prepare();Play(clips[StrikeSoundKind.Lock], 0.5f, p.x);}
    /// <summary>
    /// Unlike the others, the blast goes through RecordedAudio with a world position rather than
    /// the synthesised voice pool.
    /// </summary>
    internal static void Blast(Vector2 p){RecordedAudio.Play("missile-blast", 0.82f, p, 1f);}
    internal static void Target(){Prepare();Play(clips[StrikeSoundKind.Target], 0.3f, 0f);}
    /// <summary>
    /// Only plays during the first half second, starting at the elapsed age, so a late call joins
    /// the warning mid-sound instead of restarting it.
    /// </summary>
    internal static void Warning(float age){Prepare();if (age < 0.5f)Play(clips[StrikeSoundKind.Warning], 0.75f, 0f, 1f, age);}
    /// <summary>
    /// Reuses the launch clip at 0.7 pitch, so it sounds lower and longer than a launch.
    /// </summary>
    internal static void Open(Vector2 p){Prepare();Play(clips[StrikeSoundKind.Launch], 0.7f, p.x, 0.7f);}
    internal static void Release(Vector2 p){Prepare();Play(clips[StrikeSoundKind.Release], 0.65f, p.x);}
    /// <summary>
    /// Gives each strike object its own looping engine or beam source. It starts silent and
    /// UpdateLoop fades it in.
    /// </summary>
    internal static AudioSource LoopSource(GameObject root, bool orbital)
    {Prepare();var s = root.AddComponent<AudioSource>();s.playOnAwake = false;s.clip = clips[orbital ? StrikeSoundKind.Beam : StrikeSoundKind.Engine];
        s.loop = true;s.spatialBlend = 0f;s.volume = 0f;return s;}
    /// <summary>
    /// Volume moves toward target at 2 units per second. Going from 0 to 0.5 with dt 0.1 steps 0.2,
    /// 0.4, 0.5. A non-positive dt stops the loop at once, and playback starts or stops as the
    /// volume crosses 0.001.
    /// </summary>
    internal static void UpdateLoop(AudioSource s, float target, float x, float dt)
    {if (s == null)return;if (dt <= 0f){s.Stop();return;}
        s.volume = Mathf.MoveTowards(s.volume, target, dt * 2f);s.panStereo = Pan(x);
        if (s.volume > 0.001f && !s.isPlaying)s.Play();else if (s.volume <= 0.001f && s.isPlaying)s.Stop();}
}

/// <summary>
/// The stat texts mirror StrikeRules: a centre blast of 3/4 magazine matches MissileDamage's 0.75
/// factor, and +200% matches LockedSpeed being three times SearchSpeed.
/// </summary>
public sealed class HeatSeekingMissiles : UltimateCard
{
    public override string AbilityId => "heat-seeking-missiles";
    protected override string GetTitle() => "Heat-seeking Missiles";
    protected override string GetDescription() => "Ultimate ability. The sky has your scent.";
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
    protected override GameObject GetCardArt() => UltimateArtTemplate.Strike(false);
    protected override CardInfoStat[] GetStats() => new[]
    { new CardInfoStat{positive=true,amount="2",stat="Seeking missiles"},
      new CardInfoStat{positive=true,amount="1s",stat="Launch interval"},
      new CardInfoStat{positive=true,amount="3/4 mag",stat="Centre blast damage"},
      new CardInfoStat{positive=true,amount="+200%",stat="Speed after lock"},
      new CardInfoStat{positive=false,amount="80%",stat="Charge gain"}};
}
/// <summary>
/// Its stats mirror StrikeRules' OrbitalDps 0.5, OrbitalLife 4 and OrbitalWarning 0.5. It only
/// becomes relevant alongside the missile ability named by RequiredAbilityId.
/// </summary>
public sealed class OrbitalCannon : UltimateUpgradeCard
{
    public override string RequiredAbilityId => "heat-seeking-missiles";
    protected override string GetTitle() => "Orbital Cannon";
    protected override string GetDescription() => "Ultimate ability upgrade. An answer from above.";
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
    protected override GameObject GetCardArt() => UltimateArtTemplate.Strike(true);
    public override string GetModName() => "Kestrel's Ultimate Abilities";
    protected override CardInfoStat[] GetStats() => new[]
    { new CardInfoStat{positive=true,amount="1/2 mag",stat="Damage per second"},
      new CardInfoStat{positive=true,amount="20%",stat="Arena width"},
      new CardInfoStat{positive=true,amount="4s",stat="Beam duration"},
      new CardInfoStat{positive=false,amount="0.5s",stat="Warning"},
      new CardInfoStat{positive=true,amount="100%",stat="Charge gain"}};
    /// <summary>
    /// Prevents the upgrade from being stacked by taking it twice.
    /// </summary>
    public override void SetupCard(CardInfo i, Gun g, ApplyCardStats a, CharacterStatModifiers s, Block b) => i.allowMultiple = false;
    /// <summary>
    /// Called for its effect on the player; the returned controller is discarded.
    /// </summary>
    public override void OnAddCard(Player p, Gun g, GunAmmo a, CharacterData d, HealthHandler h, Gravity gr, Block b, CharacterStatModifiers s) => UltimateController.Get(p);
}

internal static class StrikeNavigation
{
    /// <summary>
    /// Default sweep and overlap radius used for missile clearance in Free, Clear and Entry.
    /// </summary>
    internal const float Clearance = 0.48f;

    /// <summary>
    /// Triggers, disabled colliders and anything under a character do not count, so players never
    /// block a missile route.
    /// </summary>
    internal static bool Solid(Collider2D c) =>
        c != null && c.enabled && !c.isTrigger &&
        c.GetComponentInParent<CharacterData>() == null;

    internal static bool Free(Vector2 p, int mask, float radius = Clearance) =>
        !Physics2D.OverlapCircleAll(p, radius, mask).Any(Solid);

    /// <summary>
    /// A zero-length segment counts as clear. A radius under 0.001 falls back to a thin raycast;
    /// otherwise a circle of that radius is swept along the segment.
    /// </summary>
    internal static bool Clear(Vector2 a, Vector2 b, int mask, float radius = Clearance)
    {
        Vector2 d = b - a; float l = d.magnitude;
        if (l < .001f) return true;
        return radius < .001f
            ? !Physics2D.RaycastAll(a, d / l, l, mask).Any(h => Solid(h.collider))
            : !Physics2D.CircleCastAll(a, radius, d / l, l, mask).Any(h => Solid(h.collider));
    }

    /// <summary>
    /// Looks for a launch point on a rectangle inset 0.65 inside the field. Candidates lie every
    /// 1.2 units along each wall, starting from the click's projection onto that wall. The nearest
    /// point to the click wins if it is free and has 1.6 units of clear travel inward. Walls 0 and
    /// 1 are bottom and top; 2 and 3 are left and right.
    /// </summary>
    internal static bool Entry(Rect field, Vector2 click, int mask, out Vector2 position, out Vector2 inward)
    {
        Rect safe = Rect.MinMaxRect(field.xMin + .65f, field.yMin + .65f, field.xMax - .65f, field.yMax - .65f);
        var points = new List<Vector2>();
        for (int wall = 0; wall < 4; wall++)
        {
            bool horizontal = wall < 2;
            float length = horizontal ? safe.width : safe.height;
            float centre = horizontal
                ? Mathf.Clamp(click.x, safe.xMin, safe.xMax)
                : Mathf.Clamp(click.y, safe.yMin, safe.yMax);
            // Steps fan outward in both directions from the projection. With a safe x range of
            // -10..10 and a click at x 3, candidates are 3, 1.8, 4.2, 0.6, 5.4 and so on. Step 0
            // adds the centre twice, and Distinct below removes the copy.
            for (int step = 0; step <= Mathf.CeilToInt(length / 1.2f); step++)
                for (int direction = -1; direction <= 1; direction += 2)
                {
                    float at = centre + step * 1.2f * direction;
                    if (horizontal && at >= safe.xMin && at <= safe.xMax)
                        points.Add(new Vector2(at, wall == 0 ? safe.yMin : safe.yMax));
                    if (!horizontal && at >= safe.yMin && at <= safe.yMax)
                        points.Add(new Vector2(wall == 2 ? safe.xMin : safe.xMax, at));
                }
        }
        foreach (var p in points.Distinct().OrderBy(p => (p - click).sqrMagnitude))
        {
            // Works out the inward direction from the edge the point sits on. A corner point
            // matches the xMin, xMax, yMin checks in that order, so corners get a horizontal
            // normal.
            Vector2 normal = Mathf.Abs(p.x - safe.xMin) < .01f ? Vector2.right :
                Mathf.Abs(p.x - safe.xMax) < .01f ? Vector2.left :
                Mathf.Abs(p.y - safe.yMin) < .01f ? Vector2.up : Vector2.down;
            if (Free(p, mask) && Clear(p, p + normal * 1.6f, mask))
            { position = p; inward = normal; return true; }
        }
        // When every candidate is blocked, both outputs are zero and the caller treats the target
        // as unsafe.
        position = inward = Vector2.zero; return false;
    }

    /// <summary>
    /// A* over a grid of 1.25-unit cells covering the field, with 8 neighbours. If the goal cell
    /// cannot be reached, the path ends at the explored cell closest to the goal. The cell chain is
    /// then simplified into straight visible segments.
    /// </summary>
    internal static List<Vector2> Route(Vector2 start, Vector2 goal, Rect field, int mask)
    {
        // A direct clear sweep skips the search and returns just the goal.
        if (Clear(start, goal, mask)) return new List<Vector2> { goal };
        const float spacing = 1.25f;
        // A 20 by 12 field, for example, gives 16 by 10 = 160 cells.
        int width = Mathf.CeilToInt(field.width / spacing), height = Mathf.CeilToInt(field.height / spacing);
        int count = width * height, nearest;
        Vector2 Point(int i) => new Vector2(field.xMin + (i % width + .5f) * spacing,
                                           field.yMin + (i / width + .5f) * spacing);
        // Points outside the field clamp to the nearest border cell, so start and goal always map
        // to a valid index.
        int CellOf(Vector2 p) => Mathf.Clamp((int)((p.y - field.yMin) / spacing), 0, height - 1) * width +
                                  Mathf.Clamp((int)((p.x - field.xMin) / spacing), 0, width - 1);
        int startIndex = CellOf(start), goalIndex = CellOf(goal);
        nearest = startIndex;
        int order = 0; float nearestDistance = float.PositiveInfinity;
        var distance = new float[count]; var previous = new int[count]; var closed = new bool[count];
        // Lazy occupancy cache: 0 is untested, 1 free, 2 blocked, so each overlap test runs at
        // most once per cell.
        var free = new byte[count];
        bool isFree(int i) { if (free[i] == 0) free[i] = (byte)(Free(Point(i), mask) ? 1 : 2); return free[i] == 1; }
        for (int i = 0; i < count; i++) { distance[i] = float.PositiveInfinity; previous[i] = -1; }
        // The start cell is forced free so a start that overlaps geometry can still expand
        // outward.
        free[startIndex] = 1;
        distance[startIndex] = 0;
        // The insertion order breaks ties because SortedSet treats comparer-equal items as
        // duplicates and would drop a second visit with the same F.
        var queue = new SortedSet<Visit>(Comparer<Visit>.Create((a, b) =>
        {
            int compare = a.F.CompareTo(b.F);
            return compare == 0 ? a.Order.CompareTo(b.Order) : compare;
        }));
        // The priority is the cost so far plus the straight-line distance to the goal.
        queue.Add(new Visit { Index = startIndex, F = Vector2.Distance(start, goal), Order = order++ });
        while (queue.Count > 0)
        {
            Visit visit = queue.Min; queue.Remove(visit); int current = visit.Index;
            // A cell can be queued several times with falling costs; only its first, cheapest pop
            // is expanded.
            if (closed[current]) continue;
            closed[current] = true;
            float rank = (Point(current) - goal).sqrMagnitude;
            // Tracks the closed cell nearest the goal by squared distance, which is the fallback
            // end when the goal is never reached.
            if (rank < nearestDistance) { nearestDistance = rank; nearest = current; }
            if (current == goalIndex) { nearest = current; break; }
            int cx = current % width, cy = current / width;
            for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
            {
                if (dy == 0 && dx == 0) continue;
                int nx = cx + dx, ny = cy + dy, i = ny * width + nx;
                if (nx < 0 || nx >= width || ny < 0 || ny >= height || closed[i] || !isFree(i))
                    continue;
                // Do not pass between side-by-side occupied cells as if a ship could fit.
                if (dx != 0 && dy != 0 && (!isFree(ny * width + cx) || !isFree(cy * width + nx))) continue;
                // Diagonal moves cost about the square root of two times the spacing.
                float cost = distance[current] + (dx != 0 && dy != 0 ? 1.414214f : 1f) * spacing;
                if (cost >= distance[i]) continue;
                // The first hop starts from the exact start position rather than its cell centre,
                // so the sweep matches the real path.
                Vector2 from = current == startIndex ? start : Point(current), to = Point(i);
                // Free cell centres are not enough on their own; the swept circle between them
                // must also be clear.
                if (!Clear(from, to, mask)) continue;
                distance[i] = cost; previous[i] = current;
                queue.Add(new Visit { Index = i, F = cost + Vector2.Distance(to, goal), Order = order++ });
            }
        }
        // Walks the predecessor links back to the start, excluding the start cell. If nearest is
        // the start, the list stays empty.
        var waypoints = new List<Vector2>(); int n = nearest;
        while (n != startIndex && n >= 0) { waypoints.Add(Point(n)); n = previous[n]; }
        waypoints.Reverse();
        // The exact goal is appended only when its cell was reached and the last leg to it is
        // clear.
        if (nearest == goalIndex && Clear(waypoints.Count > 0 ? waypoints[waypoints.Count - 1] : start,
                                         goal, mask))
            waypoints.Add(goal);
        // Sampling creates nodes; local visibility turns them back into clean line segments.
        var result = new List<Vector2>(); Vector2 anchor = start;
        // Greedy visibility pass: from each anchor it jumps to the furthest consecutive waypoint
        // still clearly reachable. Reach starts at i, so it always advances even if the next
        // waypoint is not visible.
        for (int i = 0; i < waypoints.Count;) { int reach = i; for (int j = i;
            j < waypoints.Count && Clear(anchor, waypoints[j], mask); j++) reach = j;
        result.Add(waypoints[reach]); anchor = waypoints[reach]; i = reach + 1;}
        return result;
    }
    private struct Visit { internal int Index, Order; internal float F; }
}

internal static class StrikeRules
{
    /// <summary>
    /// Locking on triples speed, from 9 to 27, and sharply cuts the turn rate, from 420 to 28.
    /// </summary>
    internal const float SearchSpeed = 9f, LockedSpeed = 27f;
    internal const float SearchTurn = 420f, LockedTurn = 28f;
    internal const float MissileRadius = 6f, MissileLife = 12f, MissileWarning = .75f;
    internal const float OrbitalWarning = .5f, OrbitalLife = 4f, OrbitalDps = .5f;
    /// <summary>
    /// Returns how much of the interval from..to overlaps the beam's active window. Depth is 0 at
    /// the top and 1 at the bottom, and it delays both ends by up to half a second. A y halfway
    /// down gives the window 0.75..4.25, so an interval of 0..1 yields 0.25.
    /// </summary>
    internal static float Exposure(float from, float to, float y, float bottom, float top)
    {
        float depth = UltimateRules.Clamp((top - y) / Math.Max(.001f, top - bottom), 0f, 1f);
        float low = .5f + .5f * depth, high = 4f + .5f * depth;
        return Math.Max(0, Math.Min(to, high) - Math.Max(from, low));
    }
    /// <summary>
    /// Gives the beam's vertical extent after the 0.5 s warning. Over the first 0.5 s the lower
    /// edge sweeps from top to bottom. It stays full until 3.5 s, then the upper edge sweeps down
    /// over 0.5 s. Outside 0..4 s it collapses to the top. At age 0.75, t is 0.25 and low sits
    /// halfway.
    /// </summary>
    internal static void Band(float age, float bottom, float top, out float low, out float high)
    {
        float t = age - .5f;
        low = t < .5f ? top + (bottom - top) * UltimateRules.Clamp(t / .5f, 0f, 1f) : bottom;
        high = t > 3.5f ? top + (bottom - top) * UltimateRules.Clamp((t - 3.5f) / .5f, 0f, 1f) : top;
        if (t < 0 || t > 4) low = high = top;
    }
    /// <summary>
    /// Linear falloff from 75% of the magazine at the centre to 7.5% at the radius, and zero beyond
    /// it. A magazine of 10 at distance 3 with radius 6 gives 7.5 * (1 - 0.45) = 4.125.
    /// </summary>
    internal static float MissileDamage(float magazine, float distance, float radius) =>
        distance <= radius ? magazine * .75f * (1 - .9f * UltimateRules.Clamp(distance / radius, 0f, 1f)) : 0f;
}

internal static class StrikeSoundDesign
{
    /// <summary>
    /// Returns interleaved stereo samples at RainSoundDesign.Rate. The seed depends only on the
    /// kind, so each clip is identical on every build.
    /// </summary>
    internal static float[] Make(StrikeSoundKind kind)
    {
        if (kind == StrikeSoundKind.Warning) return RainSoundDesign.Make(RainSoundKind.Cast, 3, true);
        bool looping = kind == StrikeSoundKind.Engine || kind == StrikeSoundKind.Beam;
        // Loops last 0.5 s, launch 0.55 s, release 0.4 s, and lock and target chirps 0.18 s.
        double seconds = looping ? .5 : kind == StrikeSoundKind.Launch ? .55 : kind == StrikeSoundKind.Release ? .4 : .18;
        int n = (int)(RainSoundDesign.Rate * seconds); var data = new float[n * 2];
        var rng = new System.Random(731 + (int)kind * 199);
        double white = 0, brown = 0, peak = 0;
        var phase = new double[24]; var freq = new int[24];
        for (int i = 0; i < 24; i++) { phase[i] = rng.NextDouble() * Math.PI * 2; freq[i] = 40 + rng.Next(kind == StrikeSoundKind.Beam ? 1600 : 650); }
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)RainSoundDesign.Rate, raw = rng.NextDouble() * 2 - 1;
            // Two one-pole low-pass filters with different smoothing give a band-limited hiss
            // (their difference) and a high residual body (raw minus the faster filter).
            white += (raw - white) * .16; brown += (raw - brown) * .018; double hiss = white - brown, body = raw - white;
            double c = 0, whoosh = 0, sway = 0;
            if (looping)
            {
                // Every loop component's cycles per loop are integers (freq, 3 swells, 30 or 45
                // whoosh cycles, 2 sway cycles), so the clip ends in phase and loops without a
                // seam.
                for (int p = 0; p < 24; p++) c += Math.Sin(Math.PI * 2 * freq[p] * t / seconds + phase[p]) * .009;
                double swell = .8 + .2 * Math.Cos(Math.PI * 6 * t / seconds);
                c *= swell;
                whoosh = Math.Sin(Math.PI * 2 * (kind == StrikeSoundKind.Beam ? 30 : 45) * t / seconds) * .065;
                sway = c * .15 * Math.Sin(Math.PI * 4 * t / seconds);
            }
            else if (kind == StrikeSoundKind.Launch)
            {
                // Launch is a decaying hiss with a short transient, plus a low sweep whose phase
                // bends briefly at the start.
                c = hiss * 1.2 * Math.Exp(-t * 8) + body * .16 * Math.Exp(-t * 45);
                whoosh = .25 * Math.Sin(Math.PI * 2 * (54 * t + .98 * (1 - Math.Exp(-t / .035)))) * Math.Exp(-t * 14);
                sway = body * .1 * Math.Exp(-t * 9);
            }
            else if (kind == StrikeSoundKind.Release)
            {
                c = hiss * .85 * Math.Exp(-t * 12);
                sway = body * .07 * Math.Exp(-t * 10);
            }
            else
            {
                // Handles Lock and Target: a rising chirp from 1350 or 760 Hz, followed after 65
                // ms by a decaying 2100 Hz ping.
                double high = kind == StrikeSoundKind.Lock ? 1350 : 760;
                c = .2 * Math.Sin(Math.PI * 2 * (high * t + 900 * t * t)) * Math.Exp(-t * 24) + body * .08 * Math.Exp(-t * 70);
                if (t > .065) c += .1 * Math.Sin(Math.PI * 2 * 2100 * (t - .065)) * Math.Exp(-(t - .065) * 36);
            }
            // One-shots get a 2 ms fade-in and a 15 ms fade-out to avoid clicks; loops stay
            // unfaded so their ends join.
            double fade = looping ? 1 : Math.Min(1, t / .002) * Math.Min(1, (seconds - t) / .015);
            // Tanh soft-clips the core. Sway is added on the left and subtracted on the right to
            // widen the stereo image.
            double left = (Math.Tanh(c * 1.5) * .55 + whoosh + sway) * fade;
            double right = (Math.Tanh(c * 1.5) * .55 + whoosh - sway) * fade;
            data[i * 2] = (float)left; data[i * 2 + 1] = (float)right;
            peak = Math.Max(peak, Math.Max(Math.Abs(left), Math.Abs(right)));
        }
        // Only clips louder than 0.72 are scaled down to that peak; quieter ones keep their level.
        if (peak > .72) for (int i = 0; i < data.Length; i++) data[i] *= (float)(.72 / peak);
        return data;
    }
}

public sealed class StrikeTargetCursor : MaskableGraphic
{
    private readonly ArtMesh mesh = new ArtMesh();
    internal UltimateController Owner;
    /// <summary>
    /// Builds a world-space canvas sorted 250 above the player's first sprite renderer, with a
    /// stretched child graphic that draws the reticle.
    /// </summary>
    internal static void Create(UltimateController c)
    {
        GameObject root = new GameObject("Local ultimate target", typeof(RectTransform), typeof(Canvas));
        root.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace; root.GetComponent<Canvas>().sortingOrder = 250;
        var renderer = c.Data.GetComponentInChildren<SpriteRenderer>();
        if (renderer != null)
        {
            root.GetComponent<Canvas>().sortingLayerID = renderer.sortingLayerID;
            root.GetComponent<Canvas>().sortingOrder = renderer.sortingOrder + 250;
        }
        root.GetComponent<RectTransform>().sizeDelta = new Vector2(250f, 200f);
        GameObject line = new GameObject("Target / launch edge", typeof(RectTransform), typeof(StrikeTargetCursor));
        line.transform.SetParent(root.transform, false);UltimateArtTemplate.Stretch(line.transform as RectTransform);
        line.GetComponent<StrikeTargetCursor>().Owner = c;
    }
    protected override void Awake() {base.Awake();raycastTarget = false;}
    /// <summary>
    /// Destroys the whole canvas root once targeting ends or the owner is gone; otherwise it forces
    /// a mesh rebuild every frame so the animated reticle follows the target.
    /// </summary>
    private void LateUpdate() {if (Owner == null || !Owner.Targeting) UnityEngine.Object.Destroy(transform.parent.gameObject); else SetVerticesDirty();}
    /// <summary>
    /// The safety test depends on the mode. Peek uses PeekCombat's destination check, missiles use
    /// the same wall-entry search as launches, and orbital targeting is always shown as safe.
    /// Without a PlayerCollision a fixed fallback mask is used.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper vh)
    {vh.Clear();if (Owner == null)return;mesh.Clear();bool safe = true;
        Vector2 entry = Vector2.zero;
        if (Owner.IsPeek)
        {Vector2 unused;
            safe = PeekCombat.SafeDestination(Owner.Data, RainBarrage.ScreenBounds(),
                                              Owner.TargetPoint, out unused);}
        else if (!Owner.IsOrbital)
        {var pc = Owner.Data.GetComponent<PlayerCollision>();Vector2 inward;
        safe = StrikeNavigation.Entry(RainBarrage.ScreenBounds(), Owner.TargetPoint,
                                      pc != null ? pc.mask.value : -5, out entry, out inward);}
        UltimatePainter.TargetReticle(mesh, Owner.TargetPoint.x, Owner.TargetPoint.y,
                                      Time.unscaledTime, safe, Owner.IsOrbital);
        // The faint guide line from the chosen entry point to the target appears only for a safe
        // missile strike.
        if (safe && !Owner.IsOrbital && !Owner.IsPeek)
            mesh.Line(entry.x, entry.y, Owner.TargetPoint.x, Owner.TargetPoint.y, .035f,
                      UltimatePainter.Gold.Alpha(.25f));
        // Copies the painter's vertices and index triples into the UI vertex helper, three indices
        // per triangle.
        foreach (var v in mesh.Vertices)
            vh.AddVert(new Vector3(v.X, v.Y), new Color(v.Color.R, v.Color.G, v.Color.B, v.Color.A), Vector2.zero);
        for (int i = 0; i < mesh.Indices.Count; i += 3)
            vh.AddTriangle(mesh.Indices[i], mesh.Indices[i + 1], mesh.Indices[i + 2]);
    }
}
[HarmonyPatch(typeof(Gun), "Attack")]
internal static class TargetClickDoesNotShoot
{
    /// <summary>
    /// Runs first and, while the owner is targeting or before SuppressPrimaryUntil, makes Attack
    /// report false and skips the original. A forced attack is always allowed through.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Gun __instance, bool forceAttack, ref bool __result)
    {var c = __instance.player == null ? null : __instance.player.GetComponent<UltimateController>();
        if (!forceAttack && c != null && (c.Targeting || Time.unscaledTime < c.SuppressPrimaryUntil))
        {__result = false;return false;}
        return true;}
}
