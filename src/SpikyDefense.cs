/*
 * Defines two base ultimate cards, each followed by an upgrade naming its AbilityId, plus the
 * overlay and hiding logic driven by their timed abilities. GuardVeilEffect.Ensure builds a canvas
 * for the owner's current activation. Each LateUpdate, the overlay checks that this activation is
 * still current, hides or restores the owner through InvisiblePresentation according to Veiled,
 * and moves itself. OnPopulateMesh paints at most one of four shapes. InvisiblePresentation
 * stores, per controller, the original enabled state of every renderer and graphic it turns off,
 * so Restore can put each one back as it was.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PeltaRio
{
    public sealed class SpikyDefense : UltimateCard
    {
        /// <summary>
        /// Upgrade cards refer to this ability by this exact string; DontMissNow below uses it.
        /// </summary>
        public override string AbilityId => "spiky-defense";

        protected override string GetTitle()
        {
            return "Spiky defense";
        }

        protected override string GetDescription()
        {
            return "Ultimate ability. A hostile embrace.";
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Common;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.PoisonGreen;
        }

        protected override GameObject GetCardArt()
        {
            // The four cards in this file each pass a different index, 1 to 4, to the same art
            // builder.
            return UltimateArtTemplate.GuardVeil(1);
        }

        protected override CardInfoStat[] GetStats()
        {
            // The stat lines are plain strings; none of these values is read as a number here.
            return new[]
            {
                new CardInfoStat { positive = true, amount = "8s", stat = "Duration" },
                new CardInfoStat { positive = true, amount = "-30%", stat = "Damage received" },
                new CardInfoStat { positive = true, amount = "30%", stat = "Thorns damage" },
                new CardInfoStat { positive = true, amount = "25% HP", stat = "Contact damage (once / second)" },
                new CardInfoStat { positive = true, amount = "125%", stat = "Charge gain" },
            };
        }
    }

    public sealed class DontMissNow : UltimateUpgradeCard
    {
        /// <summary>
        /// Must equal SpikyDefense.AbilityId character for character.
        /// </summary>
        public override string RequiredAbilityId => "spiky-defense";

        protected override string GetTitle()
        {
            return "Don't miss now";
        }

        protected override string GetDescription()
        {
            return "Ultimate ability upgrade. Become untouchable.";
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Uncommon;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.PoisonGreen;
        }

        protected override GameObject GetCardArt()
        {
            return UltimateArtTemplate.GuardVeil(2);
        }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                new CardInfoStat { positive = true, amount = "8s", stat = "Duration" },
                new CardInfoStat { positive = true, amount = "100%", stat = "Thorns damage" },
                new CardInfoStat { positive = true, amount = "Yes", stat = "Invulnerable / knockback immune" },
                new CardInfoStat { positive = true, amount = "150%", stat = "Player size" },
                new CardInfoStat { positive = false, amount = "Disabled", stat = "Weapon and block" },
                new CardInfoStat { positive = true, amount = "120%", stat = "Charge gain" },
            };
        }

        /// <summary>
        /// Marks this upgrade as a single-copy card; the base cards here leave allowMultiple
        /// untouched.
        /// </summary>
        public override void SetupCard(CardInfo i, Gun g, ApplyCardStats a, CharacterStatModifiers s, Block b)
        {
            i.allowMultiple = false;
        }
    }

    public sealed class Invisibility : UltimateCard
    {
        /// <summary>
        /// The same string appears as StopRightThere.RequiredAbilityId.
        /// </summary>
        public override string AbilityId => "invisibility";

        protected override string GetTitle()
        {
            return "Invisibility";
        }

        protected override string GetDescription()
        {
            return "Ultimate ability. Leave no witness.";
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Common;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.ColdBlue;
        }

        protected override GameObject GetCardArt()
        {
            return UltimateArtTemplate.GuardVeil(3);
        }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                new CardInfoStat { positive = true, amount = "5s", stat = "Invisible to others" },
                new CardInfoStat { positive = true, amount = "Outline", stat = "Visible only to you" },
                new CardInfoStat { positive = false, amount = "Visible", stat = "Your bullets" },
                new CardInfoStat { positive = true, amount = "100%", stat = "Charge gain" },
            };
        }
    }

    public sealed class StopRightThere : UltimateUpgradeCard
    {
        /// <summary>
        /// Must equal Invisibility.AbilityId character for character.
        /// </summary>
        public override string RequiredAbilityId => "invisibility";

        protected override string GetTitle()
        {
            return "Stop right there";
        }

        protected override string GetDescription()
        {
            return "Ultimate ability upgrade. The world can wait.";
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Uncommon;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.MagicPink;
        }

        protected override GameObject GetCardArt()
        {
            return UltimateArtTemplate.GuardVeil(4);
        }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                new CardInfoStat { positive = true, amount = "7s", stat = "Time stopped" },
                new CardInfoStat { positive = true, amount = "Only you", stat = "Can move and act" },
                new CardInfoStat { positive = false, amount = "Frozen", stat = "Bullets until time resumes" },
                new CardInfoStat { positive = false, amount = "75%", stat = "Charge gain" },
            };
        }

        /// <summary>
        /// Like the other upgrade, this card is set to allow only one copy.
        /// </summary>
        public override void SetupCard(CardInfo i, Gun g, ApplyCardStats a, CharacterStatModifiers s, Block b)
        {
            i.allowMultiple = false;
        }
    }

    /// <summary>
    /// An execution order of 31000 runs this LateUpdate after scripts with lower order values, so
    /// it reads collider positions after those scripts have moved them.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    public sealed class GuardVeilEffect : MaskableGraphic
    {
        /// <summary>
        /// The controller whose timed ability this overlay shows.
        /// </summary>
        UltimateController owner;
        /// <summary>
        /// The LastStarted value captured at creation; a different value later means a newer
        /// activation has begun.
        /// </summary>
        int sequence;
        /// <summary>
        /// A scratch mesh cleared and refilled on every rebuild.
        /// </summary>
        readonly ArtMesh mesh = new ArtMesh();

        /// <summary>
        /// Each call creates a new 250 by 200 canvas and one overlay child. The canvas sorts 300
        /// above the character sprite on the sprite's layer, or at 300 on the default layer when
        /// there is no sprite. Recording LastStarted ties the overlay to the activation current at
        /// that moment.
        /// </summary>
        internal static void Ensure(UltimateController c)
        {
            GameObject root = new GameObject("Ultimate guard / veil / stopped world", typeof(RectTransform), typeof(Canvas));
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 300;
            SpriteRenderer renderer = c.Data.GetComponentInChildren<SpriteRenderer>();
            if (renderer != null)
            {
                canvas.sortingLayerID = renderer.sortingLayerID;
                canvas.sortingOrder = renderer.sortingOrder + 300;
            }
            root.GetComponent<RectTransform>().sizeDelta = new Vector2(250f, 200f);
            GameObject overlay = new GameObject("Live ultimate silhouette", typeof(RectTransform), typeof(GuardVeilEffect));
            overlay.transform.SetParent(root.transform, false);
            UltimateArtTemplate.Stretch(overlay.transform as RectTransform);
            overlay.GetComponent<GuardVeilEffect>().owner = c;
            overlay.GetComponent<GuardVeilEffect>().sequence = c.Timed.LastStarted;
        }

        protected override void Awake()
        {
            base.Awake();
            // Turning off raycastTarget keeps the overlay from catching pointer raycasts.
            raycastTarget = false;
        }

        void LateUpdate()
        {
            // The overlay retires when the owner is gone, the ability has ended, or a newer
            // activation has started. Destroying the parent removes the whole canvas. Restore is
            // skipped while Veiled is still set, so a newer veiled activation keeps the player
            // hidden.
            if (owner == null || !owner.Timed.Active || owner.Timed.LastStarted != sequence)
            {
                if (owner != null && !owner.Timed.Veiled)
                {
                    InvisiblePresentation.Restore(owner);
                }
                UnityEngine.Object.Destroy(transform.parent.gameObject);
                return;
            }
            // Apply runs every frame while veiled. Because Hide records only the first state it
            // sees, repeat calls hide newly added parts without overwriting the saved originals.
            // Restore does nothing when no record exists.
            if (owner.Timed.Veiled)
            {
                InvisiblePresentation.Apply(owner);
            }
            else
            {
                InvisiblePresentation.Restore(owner);
            }
            // The Stop shape is painted in world coordinates from the screen rectangle, so its
            // canvas sits at the origin; every other shape is centred on the collider.
            transform.parent.position = owner.Timed.Stop ? Vector3.zero : owner.Data.mainCol.bounds.center;
            // The mesh is rebuilt every frame because each shape is driven by elapsed or remaining
            // time.
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            mesh.Clear();
            if (owner == null || !owner.Timed.Active)
            {
                return;
            }
            // Checked in order: Fortress, Guard, Veiled, then Stop, and only the first match is
            // painted. The veil outline is drawn only on the client whose view IsMine, so other
            // players see nothing. If no case matches, the mesh stays empty.
            Bounds bounds = owner.Data.mainCol.bounds;
            if (owner.Timed.Fortress)
            {
                UltimatePainter.FortressShell(mesh, Mathf.Max(bounds.extents.x, bounds.extents.y), owner.Timed.Elapsed);
            }
            else if (owner.Timed.Guard)
            {
                UltimatePainter.SpikeCorona(mesh, Mathf.Max(bounds.extents.x, bounds.extents.y), owner.Timed.Elapsed, false);
            }
            else if (owner.Timed.Veiled && owner.Data.view != null && owner.Data.view.IsMine)
            {
                UltimatePainter.VeilOutline(mesh, bounds.extents.x, bounds.extents.y);
            }
            else if (owner.Timed.Stop)
            {
                Rect r = RainBarrage.ScreenBounds();
                UltimatePainter.FrozenField(mesh, r.xMin, r.xMax, r.yMin, r.yMax, owner.Timed.Remaining);
            }
            // Copies the painter's vertices with zero UVs, then reads the indices three at a time,
            // one triangle per triple.
            foreach (ArtVertex v in mesh.Vertices)
            {
                vh.AddVert(new Vector3(v.X, v.Y), new Color(v.Color.R, v.Color.G, v.Color.B, v.Color.A), Vector2.zero);
            }
            for (int i = 0; i < mesh.Indices.Count; i += 3)
            {
                vh.AddTriangle(mesh.Indices[i], mesh.Indices[i + 1], mesh.Indices[i + 2]);
            }
        }

        protected override void OnDestroy()
        {
            // Follows the same rule as the retire case in LateUpdate: nothing is restored while
            // the owner is still Veiled.
            if (owner != null && !owner.Timed.Veiled)
            {
                InvisiblePresentation.Restore(owner);
            }
            base.OnDestroy();
        }
    }

    internal sealed class InvisiblePresentation
    {
        /// <summary>
        /// Maps each controller to its record; a controller counts as hidden exactly while it has
        /// an entry here.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<UltimateController, InvisiblePresentation> hidden =
            new System.Collections.Generic.Dictionary<UltimateController, InvisiblePresentation>();
        readonly System.Collections.Generic.Dictionary<Renderer, bool> renderers =
            new System.Collections.Generic.Dictionary<Renderer, bool>();
        readonly System.Collections.Generic.Dictionary<Graphic, bool> graphics =
            new System.Collections.Generic.Dictionary<Graphic, bool>();

        /// <summary>
        /// Reuses an existing record, so repeated calls add to it. Hides the character body, the
        /// gun, the health bar and the four block particle objects, skipping any that are null.
        /// </summary>
        internal static void Apply(UltimateController c)
        {
            InvisiblePresentation record;
            if (!hidden.TryGetValue(c, out record))
            {
                record = new InvisiblePresentation();
                hidden[c] = record;
            }
            record.Hide(c.Data.gameObject);
            Gun gun = c.Data.weaponHandler.gun;
            if (gun != null)
            {
                record.Hide(gun.gameObject);
            }
            HealthBar bar = ReadyHealthFrame.FindBar(c.Data);
            if (bar != null)
            {
                record.Hide(bar.gameObject);
            }
            foreach (ParticleSystem particle in new[]
            {
                c.Data.block.particle,
                c.Data.block.blockedPart,
                c.Data.block.reloadParticle,
                c.Data.block.statusBlockPart
            })
            {
                if (particle != null)
                {
                    record.Hide(particle.gameObject);
                }
            }
        }

        /// <summary>
        /// Inactive children are included. Anything under a ProjectileHit is skipped, so bullets
        /// stay visible. ContainsKey keeps the first saved state; otherwise a second call would
        /// store the already-disabled false, and Restore would leave that part hidden.
        /// </summary>
        void Hide(GameObject root)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.GetComponentInParent<ProjectileHit>() != null)
                {
                    continue;
                }
                if (!renderers.ContainsKey(renderer))
                {
                    renderers[renderer] = renderer.enabled;
                }
                renderer.enabled = false;
            }
            foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic.GetComponentInParent<ProjectileHit>() != null)
                {
                    continue;
                }
                if (!graphics.ContainsKey(graphic))
                {
                    graphics[graphic] = graphic.enabled;
                }
                graphic.enabled = false;
            }
        }

        /// <summary>
        /// Puts each recorded component back to its saved state, skipping any destroyed since then
        /// through Unity's null check. It then drops the record, so the next Apply starts fresh.
        /// </summary>
        internal static void Restore(UltimateController c)
        {
            InvisiblePresentation record;
            if (!hidden.TryGetValue(c, out record))
            {
                return;
            }
            foreach (var pair in record.renderers)
            {
                if (pair.Key != null)
                {
                    pair.Key.enabled = pair.Value;
                }
            }
            foreach (var pair in record.graphics)
            {
                if (pair.Key != null)
                {
                    pair.Key.enabled = pair.Value;
                }
            }
            hidden.Remove(c);
        }

        internal static bool IsHidden(UltimateController c)
        {
            return hidden.ContainsKey(c);
        }
    }
}
