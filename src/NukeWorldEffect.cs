/*
 * Draws a caster's warning zone and detonation as world-space canvas effects and tracks them in
 * one static list. Warning and Explode first call Cancel for the caster, then Create builds a
 * world-space Canvas root with a stretched child UltimateGraphic and registers it. Each LateUpdate
 * adds Plugin.ActiveDelta to age, unless WorldFreeze.Active, and passes age to the graphic as its
 * Clock. The effect destroys itself when it expires or when its caster stops casting. OnDestroy
 * unregisters the effect and clears the caster's HasWarning only when no other warning for that
 * caster is still registered.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PeltaRio
{
    public sealed class NukeWorldEffect : MonoBehaviour
    {
        /// <summary>
        /// Registry shared by Cancel, ClearAll and OnDestroy; entries are added in Create and
        /// removed in OnDestroy.
        /// </summary>
        private static readonly List<NukeWorldEffect> Effects = new List<NukeWorldEffect>();
        private UltimateController caster;
        private UltimateGraphic graphic;
        private bool warning;
        private float age;

        internal static void Warning(UltimateController c, float elapsed)
        {
            // Clears any earlier warning first, so each call leaves this caster at most one live
            // warning; a late call (elapsed at or past CastDuration) then creates nothing and
            // HasWarning stays false.
            Cancel(c);
            if (elapsed >= c.CastDuration) return;
            NukeWorldEffect e = Create(c.Data, "Ground Zero — RED ZONE", 90);
            e.caster = c;
            e.warning = true;
            // Starting age at elapsed resumes the animation mid-way, e.g. elapsed 0.5 gives the
            // graphic a Clock of 0.5 on its first frame.
            e.age = elapsed;
            e.graphic.Mode = UltimateGraphicMode.Warning;
            e.graphic.Radius = c.BlastRadius;
            e.graphic.Supernova = c.IsSupernova;
            c.HasWarning = true;
        }

        internal static void Explode(UltimateController c, Vector2 centre, float radius, int seed, float elapsed)
        {
            Cancel(c);
            // 3.2 is the same lifetime LateUpdate uses for explosions, so a call already past it
            // would be destroyed at once.
            if (elapsed >= 3.2f) return;
            NukeWorldEffect e = Create(c.Data, "Ground Zero — DETONATION", 120);
            e.transform.position = new Vector3(centre.x, centre.y, 0f);
            e.graphic.Mode = UltimateGraphicMode.Explosion;
            e.graphic.Radius = radius;
            e.graphic.Seed = seed;
            e.age = elapsed;
            e.graphic.Supernova = c.IsSupernova;
            NukeAudio.Explosion(c.IsSupernova);
            // Shake only fires when the explosion is fresh (elapsed under 0.2), so a resumed
            // explosion does not shake again.
            if (GamefeelManager.instance != null && elapsed < 0.2f) GamefeelManager.GameFeel(Vector2.up * 2.6f);
        }

        private static NukeWorldEffect Create(CharacterData data, string name, int order)
        {
            GameObject root = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(NukeWorldEffect));
            root.GetComponent<RectTransform>().sizeDelta = new Vector2(150, 150);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.overrideSorting = true;
            canvas.sortingOrder = order;
            // With a character sprite, the canvas joins its sorting layer and sorts relative to
            // it, e.g. body order 5 plus order 120 gives 125; otherwise the raw order is kept.
            SpriteRenderer body = data == null ? null : data.GetComponentInChildren<SpriteRenderer>();
            if (body != null) { canvas.sortingLayerID = body.sortingLayerID; canvas.sortingOrder = body.sortingOrder + order; }
            GameObject g = new GameObject("Procedural pressure / fire / smoke", typeof(RectTransform), typeof(UltimateGraphic));
            g.transform.SetParent(root.transform, false);
            UltimateArtTemplate.Stretch(g.transform as RectTransform);
            NukeWorldEffect e = root.GetComponent<NukeWorldEffect>();
            e.graphic = g.GetComponent<UltimateGraphic>();
            Effects.Add(e);
            return e;
        }

        private void LateUpdate()
        {
            // A frozen world pauses aging, so the effect's lifetime stretches by the freeze.
            if (WorldFreeze.Active) return;
            age += Mathf.Max(0f, Plugin.ActiveDelta);
            if (warning)
            {
                // A warning ends when the caster is gone, dead, no longer casting, or 0.05 past
                // CastDuration.
                if (caster == null || !caster.AliveInBattle || !caster.State.Casting || age >= caster.CastDuration + 0.05f)
                { Destroy(gameObject); return; }
                // Warnings follow the caster; explosions keep the centre set in Explode.
                transform.position = caster.Data.transform.position;
            }
            else if (age >= 3.2f)
            {
                Destroy(gameObject);
                return;
            }
            // The clock is pushed and the mesh marked dirty each frame so the graphic redraws at
            // the current animation time.
            graphic.Clock = age;
            graphic.SetVerticesDirty();
        }

        internal static void Cancel(UltimateController c)
        {
            // Iterates a copy so the list can change underneath; only warnings match, so
            // explosions from the same caster keep playing.
            foreach (NukeWorldEffect e in Effects.ToArray())
                if (e != null && e.warning && e.caster == c) Destroy(e.gameObject);
            // Cleared right away because Destroy is deferred and OnDestroy runs later.
            if (c != null) c.HasWarning = false;
        }

        internal static void ClearAll()
        {
            foreach (NukeWorldEffect e in Effects.ToArray()) if (e != null) Destroy(e.gameObject);
            // Emptied immediately; the later OnDestroy calls then find nothing to remove.
            Effects.Clear();
        }

        private void OnDestroy()
        {
            Effects.Remove(this);
            // Another warning for the same caster still in the list keeps HasWarning true.
            if (warning && caster != null && !Effects.Any(e => e != null && e.warning && e.caster == caster))
                caster.HasWarning = false;
        }
    }
}
