// Stand-in for UnboundLib: its plugin (which hands a picked card to the card's OnAddCard),
// CustomCard and BuildCard (the card object with CardInfo, put where CardChoice draws from),
// GameModeManager's hooks, and the mod menus built from MenuHandler items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnboundLib.Cards;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnboundLib
{
    [BepInPlugin("com.willis.rounds.unbound", "Unbound Lib", "3.2.0")]
    public class Unbound : BaseUnityPlugin
    {
        private static readonly Dictionary<string, Action<GameObject>> menus = new Dictionary<string, Action<GameObject>>();
        private static readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();

        private void Awake() { new Harmony("com.willis.rounds.unbound").PatchAll(typeof(Unbound).Assembly); }

        /// <summary>
        /// Only guiAction is kept here; buttonAction, parent and showInPauseMenu are ignored.
        /// UnboundLib instead adds a button for the menu to its mod options and calls buttonAction
        /// when that button is clicked.
        /// </summary>
        public static void RegisterMenu(string name, UnityAction buttonAction, Action<GameObject> guiAction, GameObject parent = null, bool showInPauseMenu = false)
        {
            menus[name] = guiAction;
        }

        public static IEnumerable<string> Menus { get { return menus.Keys; } }

        /// <summary>Opens a mod's options page, building it the first time.</summary>
        public static GameObject OpenMenu(string name)
        {
            if (!built.TryGetValue(name, out GameObject menu) || menu == null)
            {
                menu = new GameObject(name, typeof(RectTransform), typeof(Canvas));
                built[name] = menu;
                menus[name](menu);
            }
            menu.SetActive(true);
            return menu;
        }

        public static void CloseMenu(string name)
        {
            if (built.TryGetValue(name, out GameObject menu) && menu != null) menu.SetActive(false);
        }
    }

    /// <summary>The picked card reaches its CustomCard before the game applies its stats.</summary>
    [HarmonyPatch(typeof(ApplyCardStats), "ApplyStats")]
    internal static class ApplyCardStatsPatch
    {
        private static bool Prefix(ApplyCardStats __instance, Player ___playerToUpgrade)
        {
            CustomCard card = __instance.GetComponent<CustomCard>();
            if (card == null || ___playerToUpgrade == null) return true;
            CharacterData data = ___playerToUpgrade.data;
            Gun gun = data.weaponHandler.gun;
            card.OnAddCard(___playerToUpgrade, gun, gun.GetComponentInChildren<GunAmmo>(), data, data.healthHandler, data.GetComponent<Gravity>(), data.block, data.stats);
            return true;
        }
    }
}

namespace UnboundLib.Cards
{
    public abstract class CustomCard : MonoBehaviour
    {
        /// <summary>Every card built, in order.</summary>
        public static readonly List<CardInfo> cards = new List<CardInfo>();

        protected abstract string GetTitle();
        protected abstract string GetDescription();
        protected abstract CardInfo.Rarity GetRarity();
        protected abstract CardInfoStat[] GetStats();
        protected abstract CardThemeColor.CardThemeColorType GetTheme();
        protected abstract GameObject GetCardArt();

        public virtual string GetModName() { return "Modded"; }

        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block) { }

        public abstract void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats);

        public static void BuildCard<T>() where T : CustomCard { BuildCard<T>(null); }

        public static void BuildCard<T>(Action<CardInfo> callback) where T : CustomCard
        {
            GameObject go = new GameObject("__" + typeof(T).Name + "__");
            UnityEngine.Object.DontDestroyOnLoad(go);
            CardInfo info = go.AddComponent<CardInfo>();
            ApplyCardStats stats = go.AddComponent<ApplyCardStats>();
            Gun gun = go.AddComponent<Gun>();
            CharacterStatModifiers modifiers = go.AddComponent<CharacterStatModifiers>();
            Block block = go.AddComponent<Block>();
            CustomCard card = go.AddComponent<T>();
            info.cardName = card.GetTitle();
            info.cardDestription = card.GetDescription();
            info.rarity = card.GetRarity();
            info.cardStats = card.GetStats() ?? new CardInfoStat[0];
            info.cardArt = card.GetCardArt();
            info.sourceCard = info;
            card.SetupCard(info, gun, stats, modifiers, block);
            cards.Add(info);
            if (CardChoice.instance != null) CardChoice.instance.cards = CardChoice.instance.cards.Concat(new[] { info }).ToArray();
            callback?.Invoke(info);
        }
    }
}

namespace UnboundLib.GameModes
{
    public interface IGameModeHandler { }

    public static class GameModeManager
    {
        private sealed class LocalHandler : IGameModeHandler { }

        private static readonly Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>> hooks =
            new Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>>(StringComparer.OrdinalIgnoreCase);

        public static IGameModeHandler CurrentHandler { get; } = new LocalHandler();

        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action)
        {
            if (!hooks.TryGetValue(key, out List<Func<IGameModeHandler, IEnumerator>> list)) hooks[key] = list = new List<Func<IGameModeHandler, IEnumerator>>();
            list.Add(action);
        }

        public static void RemoveHook(string key, Func<IGameModeHandler, IEnumerator> action)
        {
            if (hooks.TryGetValue(key, out List<Func<IGameModeHandler, IEnumerator>> list)) list.Remove(action);
        }

        /// <summary>The game mode reaches a point of the match: every hook for it runs to its end.</summary>
        public static int TriggerHook(string key)
        {
            if (!hooks.TryGetValue(key, out List<Func<IGameModeHandler, IEnumerator>> list)) return 0;
            foreach (Func<IGameModeHandler, IEnumerator> hook in list.ToArray())
            {
                IEnumerator routine = hook(CurrentHandler);
                while (routine != null && routine.MoveNext()) { }
            }
            return list.Count;
        }
    }
}

namespace UnboundLib.Utils.UI
{
    public static class MenuHandler
    {
        private static GameObject Item(string name, GameObject parent)
        {
            GameObject item = new GameObject(name, typeof(RectTransform));
            item.transform.SetParent(parent.transform, false);
            return item;
        }

        private static TextMeshProUGUI Label(GameObject parent, string text, int fontSize)
        {
            GameObject label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(parent.transform, false);
            TextMeshProUGUI t = label.GetComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = fontSize;
            return t;
        }

        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uGUI, int fontSize = 60)
        {
            GameObject item = Item("Text", parent);
            uGUI = Label(item, text, fontSize);
            return item;
        }

        public static GameObject CreateSlider(string text, GameObject parent, int fontSize, float minValue, float maxValue, float defaultValue,
            UnityAction<float> onValueChangedAction, ref Slider slider, bool wholeNumbers = false)
        {
            GameObject item = Item("Slider", parent);
            Label(item, text, fontSize);
            slider = item.AddComponent<Slider>();
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.wholeNumbers = wholeNumbers;
            slider.SetValueWithoutNotify(defaultValue);
            if (onValueChangedAction != null) slider.onValueChanged.AddListener(onValueChangedAction);
            return item;
        }

        public static GameObject CreateToggle(bool value, string text, GameObject parent, UnityAction<bool> onValueChangedAction = null, int fontSize = 60)
        {
            GameObject item = Item("Toggle", parent);
            Label(item, text, fontSize);
            Toggle toggle = item.AddComponent<Toggle>();
            toggle.SetIsOnWithoutNotify(value);
            if (onValueChangedAction != null) toggle.onValueChanged.AddListener(onValueChangedAction);
            return item;
        }

        public static GameObject CreateButton(string text, GameObject parent, UnityAction onClickAction = null, int fontSize = 60)
        {
            GameObject item = Item("Button", parent);
            Label(item, text, fontSize);
            Button button = item.AddComponent<Button>();
            if (onClickAction != null) button.onClick.AddListener(onClickAction);
            return item;
        }
    }
}
