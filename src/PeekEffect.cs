/*
 * Draws a brief aperture at both ends of a teleport and plays the lock sound, plus a blast sound
 * on boom. Each end gets a world-space canvas with a child graphic that rebuilds its mesh from
 * UltimatePainter.PeekArrival every frame. After 0.7 seconds of Plugin.ActiveDelta time the
 * graphic destroys its canvas.
 */
using System;
using UnityEngine;
using System.Linq;
using UnityEngine.UI;

namespace PeltaRio
{
    public sealed class PeekEffect : MaskableGraphic
    {
        private readonly ArtMesh mesh = new ArtMesh(); private bool boom, departure; private float age;
        internal static void Create(CharacterData owner, Vector2 from, Vector2 to, bool boom)
        {
            Make(owner, from, boom, true); Make(owner, to, boom, false); StrikeAudio.Lock(to); if (boom) StrikeAudio.Blast(to);
        }
        private static void Make(CharacterData owner, Vector2 point, bool boom, bool departure)
        {
            var root = new GameObject("Instant teleport aperture", typeof(RectTransform), typeof(Canvas));
            root.transform.position = point; root.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            root.GetComponent<Canvas>().sortingOrder = 180; root.GetComponent<RectTransform>().sizeDelta = Vector2.one * 20;
            var renderer = owner.GetComponentInChildren<SpriteRenderer>();
            // When the owner has a sprite, the canvas takes its sorting layer and sits 180 orders
            // above it, drawing over the player.
            if (renderer != null) { root.GetComponent<Canvas>().sortingLayerID = renderer.sortingLayerID; root.GetComponent<Canvas>().sortingOrder = renderer.sortingOrder + 180; }
            var child = new GameObject("Arrival crescent", typeof(RectTransform), typeof(PeekEffect));
            child.transform.SetParent(root.transform, false); UltimateArtTemplate.Stretch(child.transform as RectTransform);
            var effect = child.GetComponent<PeekEffect>(); effect.boom = boom; effect.departure = departure;
        }
        protected override void Awake() { base.Awake(); raycastTarget = false; }
        /// <summary>
        /// The parent is destroyed rather than this object, so the whole canvas goes away.
        /// </summary>
        private void Update() { age += Plugin.ActiveDelta; if (age > .7f) { UnityEngine.Object.Destroy(transform.parent.gameObject); return; } SetVerticesDirty(); }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear(); UltimatePainter.PeekArrival(mesh, age, boom, departure);
            // Vertices carry colour only, with UVs left at zero.
            foreach (var v in mesh.Vertices) vh.AddVert(new Vector3(v.X, v.Y), new Color(v.Color.R, v.Color.G, v.Color.B, v.Color.A), Vector2.zero);
            for (var i = 0; i < mesh.Indices.Count; i += 3) vh.AddTriangle(mesh.Indices[i], mesh.Indices[i + 1], mesh.Indices[i + 2]);
        }
    }
}
