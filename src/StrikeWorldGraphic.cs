/*
 * Draws a StrikeWorld effect as a UI mesh that is rebuilt every frame and never catches pointer
 * raycasts. LateUpdate marks the vertices dirty, so Unity calls OnPopulateMesh, which refills one
 * reused ArtMesh through UltimatePainter and copies it into the VertexHelper. In orbital mode it
 * draws a single beam. Otherwise it draws the launch warning, smoke trails, missiles with health
 * bars, and blasts. Effect is set from outside, and until it is set the graphic stays empty.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PeltaRio;

public sealed class StrikeWorldGraphic : MaskableGraphic
{
    readonly ArtMesh mesh = new ArtMesh();

    internal StrikeWorld Effect;

    protected override void Awake()
    {
        base.Awake();
        raycastTarget = false;
    }

    private void LateUpdate()
    {
        // Forcing a rebuild every frame keeps the drawing in step with Effect's moving state,
        // since nothing else marks this graphic dirty.
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        if (Effect == null) return;

        mesh.Clear();
        if (Effect.Orbital)
        {
            UltimatePainter.OrbitalBeam(mesh, Effect.Field.xMin, Effect.Field.xMax, Effect.Field.yMin,
                Effect.Field.yMax, Effect.Click.x, Effect.Click.y, Effect.Elapsed);
        }
        else
        {
            // The warning shows only until the first missile spawns. Missile mode needs at least
            // one entry in Missiles.
            if (!Effect.Missiles[0].Spawned)
                UltimatePainter.MissileWarning(mesh, Effect.EntryPoint.x, Effect.EntryPoint.y,
                    Effect.EntryDirection.x, Effect.EntryDirection.y, Effect.Elapsed, Effect.LaunchAt);

            foreach (StrikeWorld.Missile missile in Effect.Missiles)
            {
                foreach (SmokeStamp smoke in missile.Trail)
                {
                    // This check only ends the current missile's smoke loop once the vertex count
                    // passes 54000. Missile bodies, health bars and blasts are still added after
                    // it.
                    if (mesh.Vertices.Count > 54000) break;
                    UltimatePainter.FlightSmoke(mesh, smoke.Position.x, smoke.Position.y, smoke.Direction.x,
                        smoke.Direction.y, Effect.Elapsed - smoke.Born, ArsenalRules.MissileSmokeLife, smoke.Seed, true);
                }

                if (!missile.Alive || !missile.Spawned) continue;
                UltimatePainter.Missile(mesh, missile.Position.x, missile.Position.y, .85f,
                    Mathf.Atan2(missile.Velocity.y, missile.Velocity.x), missile.LockedId >= 0, Effect.Elapsed);
                // Health bar fill, clamped to 0–1. Max(1, …) keeps the divisor from reaching zero.
                // For example, Health 30 with MaxRocketHealth 60 gives a gold bar 0.5 wide over
                // the 1-wide grey one.
                float visibleLife = Mathf.Clamp01(missile.Health / Mathf.Max(1f, Effect.MaxRocketHealth));
                mesh.Rect(missile.Position.x - .5f, missile.Position.y + .8f, 1f, .08f, UltimatePainter.Smoke);
                mesh.Rect(missile.Position.x - .5f, missile.Position.y + .8f, visibleLife, .08f, UltimatePainter.Gold);
            }

            foreach (StrikeWorld.Blast blast in Effect.Blasts)
                UltimatePainter.MissileBlast(mesh, blast.Position.x, blast.Position.y,
                    blast.Intercepted ? 1.2f : Effect.Radius, blast.Age, blast.Seed);
        }

        foreach (ArtVertex vertex in mesh.Vertices)
        {
            vh.AddVert(new Vector3(vertex.X, vertex.Y),
                new Color(vertex.Color.R, vertex.Color.G, vertex.Color.B, vertex.Color.A),
                Vector2.zero);
        }

        // The index list is read as consecutive triples, so each three entries form one triangle.
        for (int i = 0; i < mesh.Indices.Count; i += 3)
            vh.AddTriangle(mesh.Indices[i], mesh.Indices[i + 1], mesh.Indices[i + 2]);
    }
}
