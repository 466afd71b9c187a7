/*
 * Draws a violet pulse around a character while it is alive, has an UltimateController, and that
 * controller holds any damage packet marked Glow. The canvas is built on the first active frame as
 * a separate scene object, not a child of the character. Every LateUpdate moves it to the collider
 * centre. It is hidden while the aura is inactive or this component is disabled, and destroyed
 * together with this component.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace PeltaRio
{
    public sealed class DecayAura : MonoBehaviour
    {
        CharacterData data;
        GameObject root;
        UltimateGraphic graphic;

        void Awake()
        {
            data = GetComponent<CharacterData>();
        }

        void LateUpdate()
        {
            var controller = GetComponent<UltimateController>();
            // The controller is fetched again each frame, so the aura responds if one is added
            // later; with no controller it stays off.
            bool active = controller != null && !data.dead && controller.DamagePackets.Exists(p => p.Glow);
            if (root == null)
            {
                if (!active)
                {
                    return;
                }
                root = new GameObject("Supernova decay aura", typeof(RectTransform), typeof(Canvas));
                var canvas = root.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.sortingOrder = 140;
                // With no sprite renderer the canvas keeps order 140 on the default layer. With
                // one, it joins the sprite's layer at 140 above the sprite's order.
                var renderer = data.GetComponentInChildren<SpriteRenderer>();
                if (renderer != null)
                {
                    canvas.sortingLayerID = renderer.sortingLayerID;
                    canvas.sortingOrder = renderer.sortingOrder + 140;
                }
                root.GetComponent<RectTransform>().sizeDelta = new Vector2(20f, 20f);
                var pulse = new GameObject("Violet pulse", typeof(RectTransform), typeof(UltimateGraphic));
                pulse.transform.SetParent(root.transform, false);
                UltimateArtTemplate.Stretch(pulse.transform as RectTransform);
                graphic = pulse.GetComponent<UltimateGraphic>();
                graphic.Mode = UltimateGraphicMode.Decay;
            }
            root.SetActive(active);
            if (!active)
            {
                return;
            }
            Bounds bounds = data.mainCol.bounds;
            root.transform.position = bounds.center;
            // The radius is the larger half-size plus 10%; for example, extents of 0.5 by 0.8 give
            // 0.88.
            graphic.Radius = Mathf.Max(bounds.extents.x, bounds.extents.y) * 1.1f;
            // Unscaled time keeps the pulse animating even when the time scale is changed or set
            // to zero.
            graphic.Clock = Time.unscaledTime;
            graphic.SetVerticesDirty();
        }

        void OnDisable()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        void OnDestroy()
        {
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
        }
    }
}
