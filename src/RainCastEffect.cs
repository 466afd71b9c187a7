/*
 * Shows a sigil that follows a caster while the Rain cast runs. Show builds one world-space canvas
 * per caster, adds it to the shared Active list and sets the caster's HasWarning; LateUpdate then
 * advances the animation clock until the caster stops casting or leaves the battle. Cancel,
 * ClearAll and OnDestroy remove effects, and HasWarning is cleared once no effect for that caster
 * remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeltaRio
{
    public sealed class RainCastEffect : MonoBehaviour
    {
        private static readonly List<RainCastEffect> Active = new List<RainCastEffect>();
        private UltimateController caster;
        private UltimateGraphic graphic;
        private float age;

        internal static void Show(UltimateController owner, float elapsed)
        {
            // A call after CastTime, or for a caster that already has a sigil, does nothing;
            // otherwise age starts at elapsed, so a late Show resumes the animation and the sound
            // at that point.
            if (elapsed >= RainRules.CastTime || Active.Any(e => e != null && e.caster == owner)) return;
            GameObject host = new GameObject("Rain casting seal", typeof(RectTransform), typeof(Canvas), typeof(RainCastEffect));
            Canvas canvas = host.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace; canvas.sortingOrder = 145;
            // Draws 145 orders above the caster's sprite on its sorting layer, or at order 145
            // when there is no sprite.
            SpriteRenderer body = owner.Data.GetComponentInChildren<SpriteRenderer>(); if (body != null) { canvas.sortingLayerID = body.sortingLayerID; canvas.sortingOrder = body.sortingOrder + 145; }
            host.GetComponent<RectTransform>().sizeDelta = new Vector2(15f, 15f);
            GameObject image = new GameObject("Descending rain sigil", typeof(RectTransform), typeof(UltimateGraphic));
            image.transform.SetParent(host.transform, false);
            UltimateArtTemplate.Stretch(image.transform as RectTransform);
            RainCastEffect effect = host.GetComponent<RainCastEffect>();
            effect.caster = owner; effect.age = elapsed;
            effect.graphic = image.GetComponent<UltimateGraphic>(); effect.graphic.Mode = UltimateGraphicMode.RainCast;
            effect.graphic.RainVariant = owner.IsRainingDeath ? 2 : 1;
            host.transform.position = owner.Data.transform.position;
            Active.Add(effect);
            owner.HasWarning = true;
            RainAudio.Cast(owner.IsRainingDeath, elapsed);
        }

        private void LateUpdate()
        {
            if (caster == null || !caster.AliveInBattle || !caster.State.Casting) { UnityEngine.Object.Destroy(gameObject); return; }
            age += Plugin.ActiveDelta;
            transform.position = caster.Data.transform.position;
            graphic.Clock = age;
            // Marks the mesh dirty so the graphic rebuilds with the new clock each frame.
            graphic.SetVerticesDirty();
        }

        internal static void Cancel(UltimateController c)
        {
            // Loops over a copy because OnDestroy removes entries from Active; disabling stops
            // LateUpdate from running before the deferred destroy.
            foreach (RainCastEffect e in Active.ToArray()) if (e != null && e.caster == c) { e.enabled = false; UnityEngine.Object.Destroy(e.gameObject); }
            if (c != null) c.HasWarning = false;
        }
        internal static void ClearAll()
        {
            foreach (RainCastEffect e in Active.ToArray()) if (e != null) { e.enabled = false; UnityEngine.Object.Destroy(e.gameObject); }
            Active.Clear();
        }
        private void OnDestroy()
        {
            Active.Remove(this);
            // Another sigil still showing for the same caster keeps its warning on.
            if (caster != null && !Active.Any(e => e != null && e.caster == caster)) caster.HasWarning = false;
        }
    }
}
