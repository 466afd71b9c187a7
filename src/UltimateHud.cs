/*
 * Draws an overlay meter for each locally controlled character's ultimate, and tints that
 * character's health bar while the ultimate is ready or overheal is active. UltimateHud is one
 * persistent component made by Create. Each LateUpdate it hides every row and walks
 * UltimateController.All. It updates a ReadyHealthFrame for every controller that has an ultimate,
 * but shows and fills a row only for controllers whose view is local and not controlled elsewhere.
 * Rows and frames are cached per controller and dropped once the controller is destroyed or loses
 * its ultimate, which restores the bar's saved color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PeltaRio
{
    public sealed class UltimateHud : MonoBehaviour
    {
        /// <summary>
        /// Create returns early while this is set, and OnDestroy clears it only when it still
        /// points at the destroyed component.
        /// </summary>
        static UltimateHud instance;

        Canvas canvas;

        /// <summary>
        /// UI objects for one meter, plus a charge value that is smoothed from frame to frame.
        /// </summary>
        sealed class HudRow {
            internal GameObject Root;
            internal UltimateGraphic Graphic;
            internal Text Name;
            internal Text Percent;
            internal Text Status;
            /// <summary>
            /// The shown charge, which moves toward the real charge at up to 150 per second instead
            /// of jumping.
            /// </summary>
            internal float DisplayCharge;
        }

        readonly Dictionary<UltimateController, HudRow> rows = new Dictionary<UltimateController, HudRow>();
        /// <summary>
        /// Holds an entry for every controller with an ultimate, remote ones included, so every
        /// character's health bar can glow and not just the local one.
        /// </summary>
        readonly Dictionary<UltimateController, ReadyHealthFrame> healthFrames = new Dictionary<UltimateController, ReadyHealthFrame>();
        /// <summary>
        /// Calling this again does nothing while an instance exists. The canvas survives scene
        /// loads and scales from a 1920x1080 reference, weighing width and height equally.
        /// </summary>
        internal static void Create()
        {
            if (instance != null) return;
            GameObject o = new GameObject("Kestrel's ultimate HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(UltimateHud));
            UnityEngine.Object.DontDestroyOnLoad(o);
            instance = o.GetComponent<UltimateHud>();
            instance.canvas = o.GetComponent<Canvas>();
            instance.canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            instance.canvas.sortingOrder = 95;
            CanvasScaler scaler = o.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
        }

        void LateUpdate()
        {
            // Every row is hidden first. A row whose controller is skipped below this frame stays
            // hidden but is not destroyed.
            foreach (HudRow row in rows.Values) if (row.Root != null) row.Root.SetActive(false);
            int slot = 0;
            // The loop walks a snapshot copy of All rather than the live collection.
            foreach (UltimateController ctrl in UltimateController.All.ToArray())
            {
                if (ctrl == null || ctrl.Data == null || !ctrl.HasUltimate) continue;
                ReadyHealthFrame frame;
                if (!healthFrames.TryGetValue(ctrl, out frame)) healthFrames[ctrl] = frame = new ReadyHealthFrame(ctrl.Data);
                // The health frame is updated before the ownership filter below, so remote
                // characters' bars are still tinted.
                frame.Update(ctrl.State.Ready && !ctrl.AbilityBusy && ctrl.AliveInBattle);
                if (ctrl.Data.view == null || !ctrl.Data.view.IsMine || ctrl.Data.input == null || ctrl.Data.input.controlledElseWhere) continue;
                HudRow row;
                if (!rows.TryGetValue(ctrl, out row)) rows[ctrl] = row = BuildRow();
                row.Root.SetActive(true);
                ((RectTransform)row.Root.transform).anchoredPosition = new Vector2(30f, 30f + slot++ * 118f);
                // At 60 fps the step is about 2.5 per frame, so a jump from 40 to 70 takes about
                // 0.2 s to show. Ready snaps straight to 100.
                row.DisplayCharge = ctrl.State.Ready ? 100f : Mathf.MoveTowards(row.DisplayCharge, ctrl.State.Charge, Time.unscaledDeltaTime * 150f);
                // Capping at 99.9 keeps the floored percent at 99 until the state is really Ready.
                if (!ctrl.State.Ready) row.DisplayCharge = Mathf.Min(row.DisplayCharge, 99.9f);
                // While casting, or after charge drops to zero, smoothing is bypassed so the meter
                // empties at once.
                if (ctrl.State.Casting || ctrl.State.Charge == 0f) row.DisplayCharge = ctrl.State.Charge;
                row.Graphic.Charge = row.DisplayCharge;
                row.Graphic.Ready = ctrl.State.Ready && !ctrl.AbilityBusy;
                // Each variant field uses 0 for not this ability, 1 for the base form and 2 for
                // the upgraded form.
                row.Graphic.ArsenalVariant = ctrl.IsArsenal ? (ctrl.IsLauncher ? 2 : 1) : 0;
                row.Graphic.GuardVeilVariant = ctrl.TimedVariant;
                row.Graphic.Supernova = ctrl.IsSupernova;
                row.Graphic.RainVariant = ctrl.IsRain ? (ctrl.IsRainingDeath ? 2 : 1) : 0;
                row.Graphic.StrikeVariant = ctrl.IsStrike ? (ctrl.IsOrbital ? 2 : 1) : 0;
                row.Graphic.PeekVariant = ctrl.IsPeek ? (ctrl.IsPeekBoom ? 2 : 1) : 0;
                // This is the elapsed fraction of the windup. For example, 0.5 s remaining of a 2
                // s cast gives 0.75.
                row.Graphic.Casting = ctrl.State.Casting ? 1f - ctrl.State.WindupRemaining / ctrl.CastDuration : 0f;
                row.Graphic.Clock = Time.unscaledTime;
                row.Name.text = ctrl.IsArsenal ? (ctrl.IsLauncher ? "KABOOM BITCH" : "REAL FUCKING GUN") : ctrl.IsTimed ? (ctrl.IsGuard ? (ctrl.IsFortress ? "DON'T MISS NOW" : "SPIKY DEFENSE") : ctrl.IsTimeStop ? "STOP RIGHT THERE" : "INVISIBILITY") : ctrl.IsPeek ? (ctrl.IsPeekBoom ? "PEEK-A-BOOM" : "PEEK-A-BOO") : ctrl.IsStrike ? (ctrl.IsOrbital ? "ORBITAL CANNON" : "HEAT-SEEKING MISSILES") : ctrl.IsRain ? (ctrl.IsRainingDeath ? "RAINING DEATH" : "RAINING BULLETS") : ctrl.IsSupernova ? "GROUND ZERO: SUPERNOVA" : "GROUND ZERO: NUKE";
                row.Percent.text = ctrl.State.Casting ? (ctrl.IsRain ? "CASTING" : "ARMING") : ctrl.State.Ready ? "100%" : Mathf.FloorToInt(row.DisplayCharge).ToString() + "%";
                // The prompt shows "Y" when playerActions has a device attached; otherwise it
                // shows the configured key.
                string key = ctrl.Data.playerActions != null && ctrl.Data.playerActions.Device != null ? "Y" : UltimateSettings.Key.Value.ToString();
                row.Status.text = ctrl.State.Casting ? ctrl.State.WindupRemaining.ToString("0.0") + (ctrl.IsRain ? "s TO BARRAGE" : "s TO DETONATION") : ctrl.State.Ready ? "[" + key + (ctrl.IsRain ? "]  UNLEASH" : "]  DETONATE") : "ULTIMATE CHARGING";
                // The assignments from here on overwrite Status, and sometimes Percent, in order,
                // so each later condition wins over earlier ones. The aim-error message is last
                // and overrides all. Overheal shows only while the ultimate is still charging.
                if (ctrl.Overheal > 0f && !ctrl.State.Casting && !ctrl.State.Ready) row.Status.text = "OVERHEAL " + Mathf.CeilToInt(ctrl.Overheal).ToString() + " · " + ctrl.OverhealRemaining.ToString("0.0") + "s";
                if (ctrl.RainRemaining > 0f) row.Status.text = "BARRAGE IN PROGRESS";
                if (ctrl.IsTargeted && ctrl.State.Ready && ctrl.StrikeRemaining <= 0f) row.Status.text = "[" + key + "]  CHOOSE TARGET";
                if (ctrl.StrikeRemaining > 0f) row.Status.text = ctrl.IsOrbital ? "ORBITAL STRIKE ACTIVE" : "MISSILES IN FLIGHT";
                // Strike time beyond OrbitalLife is the warning phase. For example, OrbitalLife +
                // 2.5 remaining reads "2.5s TO ORBITAL STRIKE". Missiles use a fixed 13 s the same
                // way.
                if (ctrl.IsOrbital && ctrl.StrikeRemaining > StrikeRules.OrbitalLife) { row.Percent.text = "WARNING"; row.Status.text = (ctrl.StrikeRemaining - StrikeRules.OrbitalLife).ToString("0.0") + "s TO ORBITAL STRIKE"; }
                if (ctrl.IsStrike && !ctrl.IsOrbital && ctrl.StrikeRemaining > 13f) { row.Percent.text = "WARNING"; row.Status.text = (ctrl.StrikeRemaining - 13f).ToString("0.0") + "s TO MISSILE LAUNCH"; }
                if (ctrl.Targeting) { row.Percent.text = "TARGET"; row.Status.text = "CLICK / A · CANCEL: ESC / B"; }
                if (ctrl.IsTimed && ctrl.State.Ready && !ctrl.Timed.Active) row.Status.text = "[" + key + "]  ACTIVATE";
                // Casting is reused as the elapsed fraction of the active duration. Timed variants
                // 1–2 use the guard duration, 3 uses the veil duration, and any other uses the
                // stop duration.
                if (ctrl.Timed.Active) { row.Percent.text = ctrl.Timed.Remaining.ToString("0.0") + "s"; row.Status.text = "ABILITY ACTIVE"; row.Graphic.Casting = 1f - ctrl.Timed.Remaining / (ctrl.Timed.Variant <= 2 ? TimedRules.GuardDuration : ctrl.Timed.Variant == 3 ? TimedRules.VeilDuration : TimedRules.StopDuration); }
                if (ctrl.IsArsenal && ctrl.State.Ready && !ctrl.Arsenal.Active) row.Status.text = "[" + key + "]  EQUIP";
                // The ring shows the remaining ammo as a percentage of the magazine, so half the
                // rounds left shows 50.
                if (ctrl.Arsenal.Active) { row.Percent.text = ctrl.Arsenal.Ammo.ToString() + " / " + (ctrl.Arsenal.Rocket ? ArsenalRules.RocketRounds : ArsenalRules.RifleRounds).ToString(); row.Status.text = "FIRE · [" + key + "] HOLSTER"; row.Graphic.Charge = 100f * ctrl.Arsenal.Ammo / (ctrl.Arsenal.Rocket ? ArsenalRules.RocketRounds : ArsenalRules.RifleRounds); }
                if (Time.unscaledTime < ctrl.AimErrorUntil) row.Status.text = ctrl.IsPeek ? "NO SAFE SPACE · TRY AGAIN" : "NO CLEAR EDGE · TRY AGAIN";
                row.Percent.color = ctrl.State.Ready ? new Color(1f, 0.83f, 0.42f) : new Color(1f, 0.55f, 0.25f);
            }
            // Cleanup iterates snapshots so that removing entries doesn't break enumeration.
            // Disposing a frame puts the health bar's color back.
            foreach (var pair in rows.ToArray()) if (pair.Key == null || !pair.Key.HasUltimate) { if (pair.Value.Root != null) Destroy(pair.Value.Root); rows.Remove(pair.Key); }
            foreach (var pair in healthFrames.ToArray()) if (pair.Key == null || !pair.Key.HasUltimate) { pair.Value.Dispose(); healthFrames.Remove(pair.Key); }
        }

        /// <summary>
        /// The row is 355x106 and anchored at the canvas's bottom-left. Its three labels are placed
        /// from the row's bottom-left corner: name on top, percent in the middle, status at the
        /// bottom.
        /// </summary>
        HudRow BuildRow()
        {
            GameObject row = new GameObject("Ultimate meter", typeof(RectTransform), typeof(UltimateGraphic));
            row.transform.SetParent(transform, false);
            RectTransform rt = row.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.sizeDelta = new Vector2(355f, 106f);
            UltimateGraphic graphic = row.GetComponent<UltimateGraphic>();
            graphic.Mode = UltimateGraphicMode.Hud;
            return new HudRow
            {
                Root = row,
                Graphic = graphic,
                Name = Label(row.transform, new Vector2(122f, 70f), new Vector2(230f, 26f), 14, FontStyle.Bold),
                Percent = Label(row.transform, new Vector2(122f, 33f), new Vector2(210f, 40f), 29, FontStyle.Bold),
                Status = Label(row.transform, new Vector2(150f, 8f), new Vector2(198f, 25f), 13, FontStyle.Normal)
            };
        }

        /// <summary>
        /// Anchor and pivot are both at the bottom-left, so pos is a plain offset from the parent's
        /// corner. Overflow lets long text run past the box instead of wrapping or clipping, and
        /// with raycastTarget off, clicks pass through.
        /// </summary>
        static Text Label(Transform parent, Vector2 pos, Vector2 size, int fontSize, FontStyle style)
        {
            GameObject o = new GameObject("Meter label", typeof(RectTransform), typeof(Text));
            o.transform.SetParent(parent, false);
            RectTransform rt = o.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            Text text = o.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = fontSize; text.fontStyle = style;
            text.color = new Color(.94f, .89f, .81f);
            text.alignment = TextAnchor.MiddleLeft;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        /// <summary>
        /// Restores every tinted health bar before the HUD goes away.
        /// </summary>
        void OnDestroy()
        {
            foreach (ReadyHealthFrame frame in healthFrames.Values) frame.Dispose();
            if (instance == this) instance = null;
        }
    }

    /// <summary>
    /// Decorates one character's health-bar image. The applied flag records whether the original
    /// color has been saved and the outline added.
    /// </summary>
    internal sealed class ReadyHealthFrame
    {
        readonly CharacterData data;
        Image image;
        Outline outline;
        UltimateGraphic readyGraphic;
        Color original;
        bool applied;

        internal ReadyHealthFrame(CharacterData d) { data = d; }

        /// <summary>
        /// Looks first among the character's children, inactive ones included. If none is found, it
        /// scans every loaded HealthBar for one whose private data field, read by reflection, is
        /// this character. It returns null when neither search finds one.
        /// </summary>
        internal static HealthBar FindBar(CharacterData data)
        {
            HealthBar bar = data.GetComponentInChildren<HealthBar>(true);
            if (bar != null) return bar;
            return Resources.FindObjectsOfTypeAll<HealthBar>().FirstOrDefault((HealthBar candidate) => HarmonyLib.AccessTools.Field(
                typeof(HealthBar), "data").GetValue(candidate) == data);
        }

        internal void Update(bool ready)
        {
            if (data == null) { Dispose(); return; }
            // The bar is searched for only until it is found; after that the image is cached.
            if (image == null) { var bar = FindBar(data); image = bar != null ? bar.hp : null; }
            if (image == null) return;
            var controller = data.GetComponent<UltimateController>();
            bool overheal = controller != null && controller.Overheal > 0f;
            // When the character is neither ready nor overhealed, the decoration is removed and
            // nothing else runs.
            if (!ready && !overheal) { Restore(); return; }
            // The original color is captured once per tinted period, so Restore returns to the
            // untinted color and not to a blended one.
            if (!applied) {
                original = image.color;
                if (image != null)
                {
                    outline = image.gameObject.AddComponent<Outline>();
                    outline.effectDistance = new Vector2(1f, -1f);
                    outline.useGraphicAlpha = true;
                }
                applied = true;
            }
            var color = overheal ? new Color(.73f, .35f, 1f) : new Color(1f, .76f, .2f);
            // The pulse swings between 0.15 and 0.45, repeating about every 1.57 s. The image
            // blends that fraction toward the tint, and the outline alpha swings between 0.55 and
            // 0.95 in step.
            float pulse = .3f + .15f * Mathf.Sin(Time.unscaledTime * 4f);
            if (image != null) image.color = Color.Lerp(original, color, pulse);
            if (outline != null) outline.effectColor = new Color(color.r, color.g, color.b, .75f + .2f * Mathf.Sin(Time.unscaledTime * 4f));
            // The lightning frame appears only when the ultimate is ready, not for overheal alone.
            // It is made once and stretched over the image.
            if (ready && readyGraphic == null)
            {
                GameObject o = new GameObject("Ultimate READY / public lightning frame", typeof(RectTransform), typeof(UltimateGraphic));
                o.transform.SetParent(image.transform, false);
                UltimateArtTemplate.Stretch(o.transform as RectTransform);
                readyGraphic = o.GetComponent<UltimateGraphic>();
                readyGraphic.Mode = UltimateGraphicMode.Health;
            }
            // The frame is hidden while the bar image itself is disabled.
            if (readyGraphic != null) { readyGraphic.enabled = ready && image.enabled; readyGraphic.Clock = Time.unscaledTime; }
        }

        /// <summary>
        /// Restore does nothing unless tinted. It resets all state, so the next tinted Update saves
        /// the color again and adds a fresh outline.
        /// </summary>
        void Restore()
        {
            if (!applied) return;
            if (image != null) image.color = original;
            if (outline != null) UnityEngine.Object.Destroy(outline);
            if (readyGraphic != null) UnityEngine.Object.Destroy(readyGraphic.gameObject);
            readyGraphic = null; outline = null; applied = false;
        }
        internal void Dispose() { Restore(); }
    }
}
