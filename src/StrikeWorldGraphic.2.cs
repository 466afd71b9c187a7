using UnityEngine;
using UnityEngine.UI;

namespace PeltaRio
{
    /// <summary>
    /// Immediate-mode UI graphic that rebuilds its whole mesh from the strike effect state every
    /// frame.
    /// </summary>
    public sealed class StrikeWorldGraphic : MaskableGraphic
    {
        internal StrikeWorld Effect;
        private readonly ArtMesh mesh = new ArtMesh();

        protected override void Awake()
        {
            base.Awake();
            // Purely visual overlay; turning off raycasts keeps it from swallowing clicks meant
            // for the UI below.
            raycastTarget = false;
        }

        private void LateUpdate()
        {
            // Marks the mesh dirty every frame so animation driven by Elapsed keeps redrawing even
            // when no layout changes.
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (Effect == null)
            {
                return;
            }
            mesh.Clear();
            if (Effect.Orbital)
            {
                UltimatePainter.OrbitalBeam(mesh, Effect.Field.xMin, Effect.Field.xMax, Effect.Field.yMin,
                    Effect.Field.yMax, Effect.Click.x, Effect.Click.y, Effect.Elapsed);
            }
            else
            {
                // The warning is drawn until the first missile has spawned.
                if (!Effect.Missiles[0].Spawned)
                {
                    UltimatePainter.MissileWarning(mesh, Effect.EntryPoint.x, Effect.EntryPoint.y, Effect.EntryDirection.x,
                        Effect.EntryDirection.y, Effect.Elapsed, Effect.LaunchAt);
                }
                foreach (StrikeWorld.Missile missile in Effect.Missiles)
                {
                    foreach (SmokeStamp stamp in missile.Trail)
                    {
                        // Caps smoke vertices near 54000, staying under the 65535-vertex limit of
                        // a UI mesh with headroom for missiles and blasts drawn after.
                        if (mesh.Vertices.Count > 54000)
                        {
                            break;
                        }
                        UltimatePainter.FlightSmoke(mesh, stamp.Position.x, stamp.Position.y, stamp.Direction.x,
                            stamp.Direction.y, Effect.Elapsed - stamp.Born, 1.6f, stamp.Seed, true);
                    }
                    if (missile.Alive && missile.Spawned)
                    {
                        UltimatePainter.Missile(mesh, missile.Position.x, missile.Position.y, 0.85f,
                            Mathf.Atan2(missile.Velocity.y, missile.Velocity.x), missile.LockedId >= 0, Effect.Elapsed);
                        // Max(1, ...) avoids dividing by zero; for example 30 health of 120 max
                        // gives a bar 0.25 units wide.
                        float fraction = Mathf.Clamp01(missile.Health / Mathf.Max(1f, Effect.MaxRocketHealth));
                        mesh.Rect(missile.Position.x - 0.5f, missile.Position.y + 0.8f, 1f, 0.08f, UltimatePainter.Smoke);
                        mesh.Rect(missile.Position.x - 0.5f, missile.Position.y + 0.8f,
                            fraction, 0.08f, UltimatePainter.Gold);
                    }
                }
                foreach (StrikeWorld.Blast blast in Effect.Blasts)
                {
                    // Intercepted missiles use a fixed small blast of 1.2 instead of the strike
                    // radius.
                    UltimatePainter.MissileBlast(mesh, blast.Position.x, blast.Position.y,
                        blast.Intercepted ? 1.2f : Effect.Radius, blast.Age, blast.Seed);
                }
            }
            foreach (ArtVertex vertex in mesh.Vertices)
            {
                ArtVertex v = vertex;
                vh.AddVert(new Vector3(v.X, v.Y), new Color(v.Color.R, v.Color.G, v.Color.B, v.Color.A),
                    Vector2.zero);
            }
            // Indices are stored as flat triples, so the count is assumed to be a multiple of
            // three.
            for (int i = 0; i < mesh.Indices.Count; i += 3)
            {
                vh.AddTriangle(mesh.Indices[i], mesh.Indices[i + 1], mesh.Indices[i + 2]);
            }
        }
    }
}
