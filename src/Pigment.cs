/*
 * Builds a 2D triangle mesh of coloured vertices from primitive shapes. Pigment is an RGBA colour
 * whose alpha is clamped to 0..1, and UMath wraps Unity math with clamped easing helpers and an
 * integer noise. ArtMesh collects vertices and triangle indices; each shape call opens a new group
 * id, maps its points through the offset and scale set by Space, and emits triangles whose winding
 * T normalizes. Append copies another mesh through a 2x2 linear transform plus offset, keeping its
 * groups separate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeltaRio;

internal struct Pigment {
    internal float R, G, B, A;
    /// <summary>
    /// Only alpha is clamped; R, G and B pass through unchanged, so values outside 0..1 survive.
    /// </summary>
    internal Pigment(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = UMath.Sat(a); }
    internal Pigment Alpha(float a) { return new Pigment(R, G, B, A * a); }
    /// <summary>
    /// Linear interpolation with t clamped first, so t = 1.5 acts as 1; blending R from 0 to 1 at t
    /// = 0.25 gives 0.25.
    /// </summary>
    internal static Pigment Blend(Pigment a, Pigment b, float t) { t = UMath.Sat(t); return new Pigment(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t); }
}

internal struct ArtVertex {
    internal float X, Y;
    internal Pigment Color;
    internal int Group;
    internal ArtVertex(float x, float y, Pigment color) { X = x; Y = y; Color = color; Group = 0; }
}

internal static class UMath {
    internal const float Tau = Mathf.PI * 2f;
    internal static float Sat(float n) { return Mathf.Clamp01(n); }
    internal static float Sin(float a) { return Mathf.Sin(a); }
    internal static float Cos(float a) { return Mathf.Cos(a); }
    internal static float Sqrt(float a) { return Mathf.Sqrt(Mathf.Max(0f, a)); }
    /// <summary>
    /// Cubic ease with zero slope at both ends: n = 0.25 gives 0.0625 × 2.5 = 0.15625.
    /// </summary>
    internal static float Smooth(float n) { n = Sat(n); return n * n * (3f - 2f * n); }
    /// <summary>
    /// Ease-out cubic: n = 0.5 gives 1 − 0.125 = 0.875.
    /// </summary>
    internal static float Out(float n) { n = 1f - Sat(n); return 1f - n * n * n; }
    internal static float Frac(float n) { return n - Mathf.Floor(n); }
    /// <summary>
    /// Maps any int to a float in 0..1 by integer mixing; the same n always yields the same value,
    /// and unchecked lets the first product wrap instead of throwing.
    /// </summary>
    internal static float Noise(int n) {
        uint v = unchecked((uint)(n * 747796405 + 2891336453));
        v = ((v >> ((int)(v >> 28) + 4)) ^ v) * 277803737u;
        return ((v >> 22) ^ v) / 4294967295f;
    }
}

internal sealed class ArtMesh {
    internal readonly List<ArtVertex> Vertices = new List<ArtVertex>(16000);
    internal readonly List<int> Indices = new List<int>(24000);
    /// <summary>
    /// Offset and scale that V applies to every emitted vertex until Space or Clear changes them.
    /// </summary>
    private float ox, oy, sx = 1f, sy = 1f;
    private int group;

    internal void Clear() { Vertices.Clear(); Indices.Clear(); group = 0; Space(0f, 0f, 1f, 1f); }
    internal void Space(float x, float y, float scaleX, float scaleY) { ox = x; oy = y; sx = scaleX; sy = scaleY; }
    internal void Append(ArtMesh other, float x, float y, float xx, float xy, float yx, float yy) {
        int first = Vertices.Count;
        int lastGroup = -1;
        foreach (ArtVertex v in other.Vertices) {
            // A new local group starts whenever the source group changes, so merged shapes stay
            // distinct; copied points still pass through this mesh's current Space.
            if (v.Group != lastGroup) { group++; lastGroup = v.Group; }
            V(x + v.X * xx + v.Y * yx, y + v.X * xy + v.Y * yy, v.Color);
        }
        // Source indices are shifted by the vertex count taken before copying, since the copied
        // vertices start there.
        for (int i = 0; i < other.Indices.Count; i += 3) T(first + other.Indices[i], first + other.Indices[i + 1], first + other.Indices[i + 2]);
    }
    private int V(float x, float y, Pigment c) {
        Vertices.Add(new ArtVertex(ox + x * sx, oy + y * sy, c) { Group = group });
        return Vertices.Count - 1;
    }
    private void T(int a, int b, int c) {
        ArtVertex A = Vertices[a], B = Vertices[b], C = Vertices[c];
        // A positive cross product swaps b and c, so every stored triangle ends up with
        // non-positive signed area, whatever order callers pass.
        if ((B.X - A.X) * (C.Y - A.Y) - (B.Y - A.Y) * (C.X - A.X) > 0f) { int tmp = b; b = c; c = tmp; }
        Indices.Add(a); Indices.Add(b); Indices.Add(c);
    }
    internal void Polygon(Pigment c, params float[] xy) {
        // Nearly invisible colours and fewer than three points emit nothing, and no group is used
        // up.
        if (c.A < 0.002f || xy.Length < 6) return;
        group++;
        int first = Vertices.Count;
        for (int i = 0; i < xy.Length; i += 2) V(xy[i], xy[i + 1], c);
        // Fan triangulation from the first point, which suits convex outlines: a quad yields
        // (0,1,2) and (0,2,3).
        for (int i = 1; i < xy.Length / 2 - 1; i++) T(first, first + i, first + i + 1);
    }
    internal void Rect(float x, float y, float w, float h, Pigment c) { Polygon(c, x, y, x + w, y, x + w, y + h, x, y + h); }
    internal void Disc(float x, float y, float rx, float ry, Pigment c, int steps = 40) {
        if (c.A < 0.002f || rx <= 0f || ry <= 0f) return;
        group++;
        int center = V(x, y, c);
        int first = Vertices.Count;
        // Emits steps+1 rim points, the last repeating the first angle, so the fan closes without
        // wrapping an index.
        for (int i = 0; i <= steps; i++) { float a = i * UMath.Tau / steps; V(x + UMath.Cos(a) * rx, y + UMath.Sin(a) * ry, c); }
        for (int i = 0; i < steps; i++) T(center, first + i, first + i + 1);
    }
    internal void Ring(float x, float y, float r, float width, Pigment c, float start = 0f, float span = UMath.Tau, int steps = 80) {
        if (c.A < 0.002f || r <= 0f || width <= 0f || Mathf.Abs(span) < 0.00001f) return;
        group++;
        // Segment count follows arc length with a floor of 2: a span of π with 80 steps gives 40.
        int count = Mathf.Max(2, (int)(steps * Mathf.Abs(span) / UMath.Tau));
        int first = Vertices.Count;
        float inner = Mathf.Max(0f, r - width);
        for (int i = 0; i <= count; i++) {
            float a = start + span * i / count;
            float cos = UMath.Cos(a), sin = UMath.Sin(a);
            V(x + cos * r, y + sin * r, c); V(x + cos * inner, y + sin * inner, c);
        }
        // Each step joins the outer/inner pairs q,q+1 and q+2,q+3 with two triangles forming one
        // band quad.
        for (int i = 0; i < count; i++) { int q = first + i * 2; T(q, q + 1, q + 2); T(q + 1, q + 3, q + 2); }
    }
    internal void Line(float x, float y, float xx, float yy, float width, Pigment c) {
        float dx = xx - x, dy = yy - y, len = UMath.Sqrt(dx * dx + dy * dy);
        if (len < 0.00001f) return;
        // Normal to the segment scaled to half the width, so the quad is width wide and centred on
        // the line.
        float nx = -dy / len * width * .5f, ny = dx / len * width * .5f;
        Polygon(c, x + nx, y + ny, xx + nx, yy + ny, xx - nx, yy - ny, x - nx, y - ny);
    }
}
