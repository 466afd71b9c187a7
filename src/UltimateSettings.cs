/*
 * Binds the BepInEx config entries for ultimate charge and the ultimate key, and builds the
 * options menu. The getters read local config when Plugin.Authority holds and values pushed
 * through Receive otherwise, so other clients follow the host. Changes to the three gameplay
 * entries notify Plugin.SettingsChanged. The menu's rebind button sets a listening flag that
 * PollRebind, called repeatedly, resolves on the next key press.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using UnboundLib;
using UnboundLib.Utils.UI;
using TMPro;

namespace PeltaRio;

internal static class UltimateSettings {
    internal static ConfigEntry<float> Multiplier;
    internal static ConfigEntry<KeyCode> Key;
    internal static ConfigEntry<bool> UseMultiplier;
    internal static ConfigEntry<bool> Unlimited;
    private static bool hostEnabled = true, hostUnlimited;
    private static float hostMultiplier = 1f;
    private static bool listening;
    private static TextMeshProUGUI rebindLabel;
    private static Slider multiplierSlider;

    internal static float EffectiveMultiplier {
        // On the authority a disabled multiplier means 1x; elsewhere the host's value applies only
        // while the host marks it enabled.
        get { return Plugin.Authority ? (UseMultiplier.Value ? Multiplier.Value : 1f) : hostEnabled ? hostMultiplier : 1f; }
    }
    internal static bool UnlimitedEnabled { get { return Plugin.Authority ? Unlimited.Value : hostUnlimited; } }

    internal static void Bind(ConfigFile config) {
        // Reads the raw file before binding so stored values can be inspected before Bind fills in
        // defaults.
        string text = File.Exists(config.ConfigFilePath) ? File.ReadAllText(config.ConfigFilePath) : "";
        float oldMultiplier = 1f;
        Match m = Regex.Match(text, @"(?m)^Charge multiplier\s*=\s*([^\r\n]+)");
        // If parsing fails, TryParse writes 0, so oldMultiplier becomes 0 rather than staying 1.
        if (m.Success) float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out oldMultiplier);
        // A file without the Unlimited charge key counts as a first install; in that case, a
        // stored multiplier above 10 that was not explicitly disabled turns unlimited on by
        // default.
        bool firstInstall = !text.Contains("Unlimited charge =");
        bool oldUnlimited = firstInstall && oldMultiplier > 10f && !Regex.IsMatch(text,
            @"(?m)^Enable charge multiplier\s*=\s*false", RegexOptions.IgnoreCase);
        Multiplier = config.Bind("Gameplay", "Charge multiplier", 1f,
            new ConfigDescription("Host setting. Multiplies ultimate charge gain.", new AcceptableValueRange<float>(.1f, 10f)));
        Key = config.Bind("Controls", "Ultimate key", KeyCode.Z, "Local keyboard binding. Controller: Y / Triangle.");
        UseMultiplier = config.Bind("Gameplay", "Enable charge multiplier", true,
            "Use the common charge multiplier. Off uses the normal 1x rates.");
        Unlimited = config.Bind("Gameplay", "Unlimited charge", oldUnlimited,
            "Host setting. Fill charge now and refill instantly after each ultimate finishes.");
        // On first install the multiplier resets to 1 when unlimited was inferred or the
        // multiplier was off, and the enable switch is then forced on.
        if (firstInstall) {
            if (oldUnlimited || !UseMultiplier.Value) Multiplier.Value = 1f;
            UseMultiplier.Value = true;
        }
        Multiplier.SettingChanged += (_, __) => Plugin.SettingsChanged();
        UseMultiplier.SettingChanged += (_, __) => Plugin.SettingsChanged();
        Unlimited.SettingChanged += (_, __) => Plugin.SettingsChanged();
    }
    internal static void Receive(float multiplier, bool enabled = true, bool unlimited = false) {
        // Host values are clamped to the same 0.1..10 range as the local entry.
        hostMultiplier = UltimateRules.Clamp(multiplier, .1f, 10f);
        hostEnabled = enabled;
        hostUnlimited = unlimited;
    }

    internal static void RegisterMenu() { Unbound.RegisterMenu("Kestrel's Ultimate Abilities", null, Build, null, true); }

    private static void Build(GameObject menu) {
        MenuHandler.CreateText("Ultimate abilities", menu, out _, 42);
        MenuHandler.CreateText("The lobby host controls charge gain. Charge survives rounds and deaths.", menu, out _, 23);
        // Slider changes apply only on the authority, rounded to one decimal (2.37 stores 2.4),
        // and moving the slider also re-enables the multiplier.
        MenuHandler.CreateSlider("Charge gain multiplier (x)", menu, 25, .1f, 10f, EffectiveMultiplier, value => {
            if (Plugin.Authority) { UseMultiplier.Value = true; Multiplier.Value = Mathf.Round(value * 10f) / 10f; }
        }, ref multiplierSlider);
        multiplierSlider.interactable = Plugin.Authority;
        MenuHandler.CreateToggle(UnlimitedEnabled, "Unlimited ultimate charge", menu, enabled => {
            if (Plugin.Authority) Unlimited.Value = enabled;
        }, 25);
        // Locks every toggle in the menu for non-authority clients, not only the one created
        // above.
        foreach (Toggle toggle in menu.GetComponentsInChildren<Toggle>(true)) toggle.interactable = Plugin.Authority;
        var rebindButton = MenuHandler.CreateButton("Ultimate key: " + Key.Value + " — click to rebind", menu, () => {
            listening = true;
            if (rebindLabel != null) rebindLabel.text = "Press a key (Escape cancels)";
        }, 25);
        // Keeps the button's label so PollRebind can update it after the click callback has
        // returned.
        rebindLabel = rebindButton.GetComponentInChildren<TextMeshProUGUI>();
        MenuHandler.CreateText("Default Z · Controller Y / Triangle\nNuke: 1s personal time slow. Supernova: 2s. One ultimate per player.",
            menu, out _, 23);
    }
    private static void SetMultiplier(float value) {
        if (!Plugin.Authority) return;
        Multiplier.Value = value;
        UseMultiplier.Value = true;
        if (multiplierSlider != null) multiplierSlider.value = value;
    }
    internal static void PollRebind() {
        if (!listening) return;
        // Stops listening once the menu is closed or the label is gone, so a later key press is
        // not taken as a binding.
        if (rebindLabel == null || !rebindLabel.gameObject.activeInHierarchy) { listening = false; return; }
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode))) {
            // Only key codes from 8 up to below 323 are considered; the first pressed key in enum
            // order wins, and Escape keeps the old binding.
            if ((int)key < 8 || (int)key >= 323 || !Input.GetKeyDown(key)) continue;
            listening = false;
            if (key != KeyCode.Escape) Key.Value = key;
            rebindLabel.text = "Ultimate key: " + Key.Value + " — click to rebind";
            break;
        }
    }
}
