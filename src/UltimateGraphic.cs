/*
 * Renders procedural illustrations as a UI graphic: the Mode and variant fields choose an
 * UltimatePainter routine, which fills an ArtMesh that is copied into Unity's VertexHelper. Clock
 * drives the animation; Card mode advances it itself, while other owners such as NukeWorldEffect
 * set it. UltimateArtTemplate lazily builds one persistent template hierarchy, a masked root with
 * a stretched Card-mode graphic child. It clones that template once per variant and caches each
 * clone. UltimateArtLayout keeps the root stretched over its parent once the parent has a real
 * size.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PeltaRio
{
    /// <summary>
    /// Displays one of the procedural illustrations as an ordinary UI graphic.
    /// </summary>
    public sealed class UltimateGraphic : MaskableGraphic
    {
        internal UltimateGraphicMode Mode;
        /// <summary>
        /// Used by the Warning, Explosion and Decay painters; Card and Hud use the rect size
        /// instead.
        /// </summary>
        internal float Radius = UltimateRules.Radius;
        /// <summary>
        /// Animation time in seconds; wraps in Card mode, otherwise set by the owner.
        /// </summary>
        internal float Clock;
        internal float Charge;
        internal float Casting;
        internal bool Ready;
        /// <summary>
        /// Serialized so Instantiate copies of a template keep the variant choices set on them.
        /// </summary>
        [SerializeField] internal bool Supernova;
        /// <summary>
        /// For each variant field, 0 means unused, while 1 or 2 picks the plain or alternate form.
        /// </summary>
        [SerializeField] internal int RainVariant;
        [SerializeField] internal int StrikeVariant;
        [SerializeField] internal int PeekVariant;
        [SerializeField] internal int GuardVeilVariant;
        [SerializeField] internal int ArsenalVariant;
        internal int Seed;
        /// <summary>
        /// One ArtMesh is reused for every rebuild; the painter writes into it and its contents are
        /// copied out below.
        /// </summary>
        private readonly ArtMesh mesh = new ArtMesh();
        private float frame;

        protected override void Awake()
        {
            base.Awake();
            // The art never intercepts pointer clicks meant for controls beneath it.
            raycastTarget = false;
        }

        private void Update()
        {
            // Card animation loops on unscaled time, so it runs while the game is paused; the
            // period is 4 s for Supernova, else 3, e.g. 2.99 plus 0.02 wraps to 0.01.
            if (Mode == UltimateGraphicMode.Card) Clock = (Clock + Time.unscaledDeltaTime) % (Supernova ? 4f : 3f);
            // Rebuilds are throttled to about 45 per second; resetting to zero drops the leftover
            // fraction rather than carrying it.
            if ((frame += Time.unscaledDeltaTime) >= 1f / 45f)
            {
                frame = 0f;
                SetVerticesDirty();
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Rect rect = rectTransform.rect;
            switch (Mode)
            {
                case UltimateGraphicMode.Card:
                    // Precedence is Arsenal, GuardVeil, Peek, Strike, Rain, Supernova, then the
                    // base card, so only the first set variant is drawn.
                    if (ArsenalVariant > 0) UltimatePainter.ArsenalCard(mesh, rect.width, rect.height, Clock, ArsenalVariant == 2);
                    else if (GuardVeilVariant > 0) UltimatePainter.GuardVeilCard(mesh, rect.width, rect.height, Clock, GuardVeilVariant);
                    else if (PeekVariant > 0) UltimatePainter.PeekCard(mesh, rect.width, rect.height, Clock, PeekVariant == 2);
                    else if (StrikeVariant > 0)
                    { if (StrikeVariant == 2) UltimatePainter.OrbitalCard(mesh, rect.width, rect.height, Clock); else UltimatePainter.HeatCard(mesh, rect.width, rect.height, Clock); }
                    else if (RainVariant > 0) UltimatePainter.RainCard(mesh, rect.width, rect.height, Clock, RainVariant == 2);
                    else if (Supernova) UltimatePainter.SupernovaCard(mesh, rect.width, rect.height, Clock);
                    else UltimatePainter.Card(mesh, rect.width, rect.height, Clock);
                    break;
                case UltimateGraphicMode.Warning:
                    // The Supernova warning plays at half the clock rate.
                    if (Supernova) UltimatePainter.SupernovaWarning(mesh, Radius, Clock / 2f);
                    else UltimatePainter.Warning(mesh, Radius, Clock);
                    break;
                case UltimateGraphicMode.Explosion:
                    if (Supernova) UltimatePainter.SupernovaBlast(mesh, Radius, Clock, Seed);
                    else UltimatePainter.Explosion(mesh, Radius, Clock, Seed);
                    break;
                case UltimateGraphicMode.Hud:
                    // The HUD frame is drawn first and one variant icon or the Supernova tint is
                    // layered on top.
                    UltimatePainter.Hud(mesh, rect.width, rect.height, Charge, Ready, Casting, Clock);
                    if (ArsenalVariant > 0) UltimatePainter.ArsenalIcon(mesh, rect.width, ArsenalVariant == 2);
                    else if (GuardVeilVariant > 0) UltimatePainter.GuardVeilIcon(mesh, rect.width, GuardVeilVariant);
                    else if (PeekVariant > 0) UltimatePainter.PeekIcon(mesh, rect.width, PeekVariant == 2);
                    else if (StrikeVariant > 0) UltimatePainter.StrikeIcon(mesh, rect.width, StrikeVariant == 2);
                    else if (RainVariant > 0) UltimatePainter.RainIcon(mesh, rect.width, RainVariant == 2);
                    else if (Supernova) UltimatePainter.TintSupernova(mesh);
                    break;
                case UltimateGraphicMode.Decay:
                    UltimatePainter.DecayGlow(mesh, Radius, Clock);
                    break;
                case UltimateGraphicMode.RainCast:
                    UltimatePainter.RainCast(mesh, Clock, RainVariant == 2);
                    break;
                default:
                    // Any other mode falls through to the health-ready art.
                    UltimatePainter.HealthReady(mesh, rect.width, rect.height, Clock);
                    break;
            }
            vh.Clear();
            foreach (ArtVertex vertex in mesh.Vertices)
            {
                // Painter coordinates are centred on the origin and shifted by rect.center to sit
                // in the rect; UVs are unused.
                vh.AddVert(new Vector3(vertex.X + rect.center.x, vertex.Y + rect.center.y), new Color(vertex.Color.R, vertex.Color.G, vertex.Color.B, vertex.Color.A), Vector2.zero);
            }
            // Indices are consumed as consecutive triples, one triangle each.
            for (int i = 0; i < mesh.Indices.Count; i += 3) vh.AddTriangle(mesh.Indices[i], mesh.Indices[i + 1], mesh.Indices[i + 2]);
        }
    }

    internal static class UltimateArtTemplate
    {
        /// <summary>
        /// Each dictionary maps a variant number to its own persistent clone.
        /// </summary>
        private static readonly Dictionary<int, GameObject> rainTemplates = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, GameObject> strikeTemplates = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, GameObject> peekTemplates = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, GameObject> guardVeilTemplates = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, GameObject> arsenalTemplates = new Dictionary<int, GameObject>();
        private static GameObject template, superTemplate;

        internal static GameObject Arsenal(bool rocket)
        {
            int variant = rocket ? 2 : 1;
            GameObject cached;
            // The null check catches a destroyed Unity object and rebuilds it.
            if (arsenalTemplates.TryGetValue(variant, out cached) && cached != null) return cached;
            // Cloning the base template copies its masked root, layout and Card-mode child.
            cached = Object.Instantiate(Get());
            cached.name = "Arsenal weapon art " + variant;
            cached.GetComponentInChildren<UltimateGraphic>().ArsenalVariant = variant;
            Object.DontDestroyOnLoad(cached);
            arsenalTemplates[variant] = cached;
            return cached;
        }

        internal static GameObject GuardVeil(int variant)
        {
            GameObject cached;
            // GuardVeil takes the variant number directly, so every distinct value gets its own
            // cached clone.
            if (guardVeilTemplates.TryGetValue(variant, out cached) && cached != null) return cached;
            cached = Object.Instantiate(Get());
            cached.name = "Guard / veil art " + variant;
            cached.GetComponentInChildren<UltimateGraphic>().GuardVeilVariant = variant;
            Object.DontDestroyOnLoad(cached);
            guardVeilTemplates[variant] = cached;
            return cached;
        }

        internal static GameObject Peek(bool boom)
        {
            int variant = boom ? 2 : 1;
            GameObject cached;
            if (peekTemplates.TryGetValue(variant, out cached) && cached != null) return cached;
            cached = Object.Instantiate(Get());
            cached.name = boom ? "Peek-a-boom art" : "Peek-a-boo art";
            cached.GetComponentInChildren<UltimateGraphic>().PeekVariant = variant;
            Object.DontDestroyOnLoad(cached);
            peekTemplates[variant] = cached;
            return cached;
        }

        internal static GameObject Strike(bool orbital)
        {
            int variant = orbital ? 2 : 1;
            GameObject cached;
            if (strikeTemplates.TryGetValue(variant, out cached) && cached != null) return cached;
            cached = Object.Instantiate(Get());
            cached.name = orbital ? "Orbital Cannon art" : "Heat-seeking Missiles art";
            cached.GetComponentInChildren<UltimateGraphic>().StrikeVariant = variant;
            Object.DontDestroyOnLoad(cached);
            strikeTemplates[variant] = cached;
            return cached;
        }

        internal static GameObject Rain(bool upgraded)
        {
            int variant = upgraded ? 2 : 1;
            GameObject cached;
            if (rainTemplates.TryGetValue(variant, out cached) && cached != null) return cached;
            cached = Object.Instantiate(Get());
            cached.name = upgraded ? "Raining Death art" : "Raining Bullets art";
            cached.GetComponentInChildren<UltimateGraphic>().RainVariant = variant;
            Object.DontDestroyOnLoad(cached);
            rainTemplates[variant] = cached;
            return cached;
        }

        internal static GameObject Get(bool supernova = false)
        {
            if (supernova && superTemplate != null) return superTemplate;
            if (supernova)
            {
                // The Supernova template is a clone of the base template with only the Supernova
                // flag set.
                superTemplate = Object.Instantiate(Get());
                superTemplate.name = "Supernova collapse illustration";
                superTemplate.GetComponentInChildren<UltimateGraphic>().Supernova = true;
                Object.DontDestroyOnLoad(superTemplate);
                return superTemplate;
            }
            if (template != null) return template;
            template = new GameObject("Ground Zero reactor illustration",
                typeof(RectTransform), typeof(RectMask2D), typeof(UltimateArtLayout));
            // Placed far from the scene so the template itself is not seen when it is rendered.
            template.transform.position = new Vector3(100000f, 100000f, 0f);
            (template.transform as RectTransform).sizeDelta = new Vector2(500, 400);
            GameObject child = new GameObject("Animated reactor seal", typeof(RectTransform), typeof(UltimateGraphic));
            child.transform.SetParent(template.transform, false);
            Stretch(child.transform as RectTransform);
            child.GetComponent<UltimateGraphic>().Mode = UltimateGraphicMode.Card;
            // Templates survive scene loads, so the caches stay valid between rounds.
            Object.DontDestroyOnLoad(template);
            return template;
        }

        internal static void Stretch(RectTransform r)
        {
            // Full anchors, zero offsets, a centred pivot and unit scale make the rect fill its
            // parent exactly.
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            r.pivot = Vector2.one * 0.5f;
            r.localScale = Vector3.one;
        }
    }

    public sealed class UltimateArtLayout : MonoBehaviour
    {
        private void LateUpdate()
        {
            RectTransform mine = transform as RectTransform;
            RectTransform parent = transform.parent as RectTransform;
            // Stretching waits until the parent is over 1 unit in both dimensions, keeping the
            // template's size under an unsized parent; it is reapplied every frame.
            if (parent != null && parent.rect.height > 1f && parent.rect.width > 1f)
            {
                UltimateArtTemplate.Stretch(mine);
            }
        }
    }
}
