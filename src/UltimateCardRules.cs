/*
 * Defines the ultimate and upgrade card types and limits which of them a player can be offered or
 * granted. UltimateEligibility decides eligibility through UltimateRules.CanOffer. The draw filter
 * narrows the card pool during random draws, the grant guard blocks stat application and records
 * the rejected player, and the card bar guard then drops that card from the bar.
 * UltimateCardTextFit resizes stat text on these cards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnboundLib.Cards;
using UnityEngine;

namespace PeltaRio
{
    /// <summary>
    /// Base for ability cards. Owned identifies a player's ultimate through AbilityId, and upgrades
    /// point to it through RequiredAbilityId.
    /// </summary>
    public abstract class UltimateCard : CustomCard
    {
        public abstract string AbilityId { get; }
        public override string GetModName() { return "Wren's Ultimate Abilities"; }
        public override void SetupCard(CardInfo info, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers stats, Block block)
        {
            info.allowMultiple = false;
        }
        public override void OnAddCard(Player player, Gun gun, GunAmmo ammo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers stats)
        {
            UltimateController.Get(player);
        }
    }

    /// <summary>
    /// Does not override SetupCard, so each upgrade sets allowMultiple itself, as
    /// GroundZeroSupernova does.
    /// </summary>
    public abstract class UltimateUpgradeCard : CustomCard
    {
        public abstract string RequiredAbilityId { get; }
        public override string GetModName() { return "Wren's Ultimate Abilities"; }
        public override void OnAddCard(Player p, Gun g, GunAmmo a, CharacterData d, HealthHandler h, Gravity gr, Block b, CharacterStatModifiers s) { UltimateController.Get(p); }
    }

    public sealed class GroundZeroNuke : UltimateCard
    {
        public override string AbilityId { get { return "ground-zero-nuke"; } }
        protected override string GetTitle() { return "Ground Zero: Nuke"; }
        protected override string GetDescription() { return "Ultimate ability. Become the epicentre."; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Common; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
        protected override GameObject GetCardArt() { return UltimateArtTemplate.Get(false); }
        /// <summary>
        /// These stats are display text only; nothing here reads them back.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                new CardInfoStat { positive = true, amount = "10–66.7%", stat = "Magazine damage" },
                new CardInfoStat { positive = true, amount = "18m", stat = "Blast radius" },
                new CardInfoStat { positive = false, amount = "1s", stat = "Time & incoming damage -80%" },
                new CardInfoStat { positive = true, amount = "No", stat = "Self-blast damage" },
                new CardInfoStat { positive = true, amount = "100%", stat = "Charge gain" },
            };
        }
    }

    public sealed class GroundZeroSupernova : UltimateUpgradeCard
    {
        public override string RequiredAbilityId { get { return "ground-zero-nuke"; } }
        protected override string GetTitle() { return "Ground Zero: Supernova"; }
        protected override string GetDescription() { return "Ultimate ability upgrade. Collapse. Then become a star."; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
        protected override GameObject GetCardArt() { return UltimateArtTemplate.Get(true); }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                new CardInfoStat { positive = false, amount = "2s", stat = "Time & incoming damage -80%" },
                new CardInfoStat { positive = true, amount = "+30%", stat = "Blast radius" },
                new CardInfoStat { positive = true, amount = "+50%", stat = "Blast damage" },
                new CardInfoStat { positive = true, amount = "+100%", stat = "Overheal (8s)" },
                new CardInfoStat { positive = true, amount = "8s", stat = "2x gravity, 50% slow" },
                new CardInfoStat { positive = true, amount = "30%/s", stat = "Blast damage decay (8s)" },
                new CardInfoStat { positive = true, amount = "100%", stat = "Charge gain" },
            };
        }
        public override void SetupCard(CardInfo info, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers stats, Block block)
        {
            info.allowMultiple = false;
        }
        public override void OnAddCard(Player player, Gun gun, GunAmmo ammo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers stats)
        {
            UltimateController.Get(player);
        }
    }

    internal static class UltimateEligibility
    {
        /// <summary>
        /// Returns the AbilityId of the first UltimateCard among the player's cards. Upgrade cards
        /// do not count, and missing data or no ultimate gives null.
        /// </summary>
        internal static string Owned(Player p)
        {
            if (p == null || p.data == null || p.data.currentCards == null)
            {
                return null;
            }
            foreach (CardInfo card in p.data.currentCards)
            {
                UltimateCard ultimate = card != null ? card.GetComponent<UltimateCard>() : null;
                if (ultimate != null)
                {
                    return ultimate.AbilityId;
                }
            }
            return null;
        }
        /// <summary>
        /// Cards that are neither ultimates nor upgrades always pass. For the others, a copy
        /// already held under the same cardName counts as a duplicate, and a null player counts as
        /// owning nothing and holding no duplicate.
        /// </summary>
        internal static bool Allowed(CardInfo candidate, Player p)
        {
            if (candidate == null)
            {
                return false;
            }
            UltimateCard ability = candidate.GetComponent<UltimateCard>();
            UltimateUpgradeCard upgrade = candidate.GetComponent<UltimateUpgradeCard>();
            if (ability == null && upgrade == null)
            {
                return true;
            }
            bool duplicate = p != null && p.data.currentCards.Any(c => c != null && c.cardName == candidate.cardName);
            return UltimateRules.CanOffer(ability != null, upgrade != null ? upgrade.RequiredAbilityId : null,
                Owned(p), duplicate);
        }
        /// <summary>
        /// Team pickers resolve to the first player on that team, and others to the exact playerID.
        /// The result is null with no PlayerManager or a negative pickrID. pickerType is private,
        /// so it is read by reflection.
        /// </summary>
        internal static Player Picker(CardChoice choice)
        {
            if (PlayerManager.instance == null || choice.pickrID < 0)
            {
                return null;
            }
            PickerType type = (PickerType)AccessTools.Field(typeof(CardChoice), "pickerType").GetValue(choice);
            return type == PickerType.Team
                ? PlayerManager.instance.players.Find(p => p != null && p.teamID == choice.pickrID)
                : PlayerManager.instance.players.FirstOrDefault(p => p != null && p.playerID == choice.pickrID);
        }
    }

    [HarmonyPatch(typeof(CardChoice), "GetRanomCard")]
    internal static class UltimateDrawFilter
    {
        // CardChoice.SpawnUniqueCard is reentrant: generation may draw nested random cards. A
        // single "eligible" flag would therefore let an inner draw steal the outer transpile.
        // Exactly one filtered list is pushed per call and popped by the finalizer; native card
        // reads always consume the innermost active draw.
        [System.ThreadStatic]
        private static Stack<CardInfo[]> draws;

        /// <summary>
        /// Last priority runs this after other prefixes. __state becomes true only after the push,
        /// so the finalizer pops exactly one list for each push.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(CardChoice __instance, out bool __state)
        {
            __state = false;
            Player p = UltimateEligibility.Picker(__instance);
            // The ThreadStatic field starts null on each thread, so the stack is created on first
            // use.
            if (draws == null)
            {
                draws = new Stack<CardInfo[]>();
            }
            draws.Push(__instance.cards.Where(c => UltimateEligibility.Allowed(c, p)).ToArray());
            __state = true;
        }

        private static CardInfo[] CardsForDraw(CardChoice choice)
        {
            // Outside any draw, the unfiltered native array is returned.
            return draws != null && draws.Count > 0 ? draws.Peek() : choice.cards;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var field = AccessTools.Field(typeof(CardChoice), "cards");
            var replacement = AccessTools.Method(typeof(UltimateDrawFilter), "CardsForDraw");
            int found = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Each ldfld of cards becomes a call. The CardChoice already on the stack becomes
                // CardsForDraw's argument, so stack shape is unchanged.
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    found++;
                }
                yield return instruction;
            }
            // Throwing makes patching fail outright rather than leave draws unfiltered.
            if (found == 0)
            {
                throw new System.InvalidOperationException("Ultimate draw hook: native card array reads not found.");
            }
        }

        /// <summary>
        /// Finalizers run even when the draw throws, which keeps the stack balanced.
        /// </summary>
        private static void Finalizer(bool __state)
        {
            if (__state && draws != null && draws.Count > 0)
            {
                draws.Pop();
            }
        }
    }

    [HarmonyPatch(typeof(ApplyCardStats), "ApplyStats")]
    internal static class UltimateGrantGuard
    {
        /// <summary>
        /// Player IDs whose last ultimate grant was refused. An allowed grant or the card bar guard
        /// removes them.
        /// </summary>
        internal static readonly HashSet<int> Rejected = new HashSet<int>();

        /// <summary>
        /// Returning false skips ApplyStats for an ineligible card. First priority decides this
        /// before other prefixes run.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ApplyCardStats __instance, Player ___playerToUpgrade)
        {
            if (___playerToUpgrade == null)
            {
                return true;
            }
            bool allowed = UltimateEligibility.Allowed(__instance.GetComponent<CardInfo>(), ___playerToUpgrade);
            if (!allowed)
            {
                Rejected.Add(___playerToUpgrade.playerID);
                return allowed;
            }
            Rejected.Remove(___playerToUpgrade.playerID);
            return allowed;
        }
    }

    [HarmonyPatch(typeof(CardBarHandler), "AddCard")]
    internal static class UltimateCardBarGuard
    {
        /// <summary>
        /// __0 is the first argument of AddCard. Remove returns true only for a pending rejection
        /// and consumes it, so one bar entry is skipped per refused grant. Short-circuiting limits
        /// this to ultimate cards.
        /// </summary>
        private static bool Prefix(int __0, CardInfo card)
        {
            return !(card != null && (card.GetComponent<UltimateCard>() != null ||
                card.GetComponent<UltimateUpgradeCard>() != null) && UltimateGrantGuard.Rejected.Remove(__0));
        }
    }

    [HarmonyPatch(typeof(CardInfoDisplayer), "DrawCard")]
    internal static class UltimateCardTextFit
    {
        private static void Postfix(CardInfoDisplayer __instance, CardInfoStat[] stats)
        {
            CardInfo card = __instance.GetComponentInParent<CardInfo>();
            if (card == null || (card.GetComponent<UltimateCard>() == null && card.GetComponent<UltimateUpgradeCard>() == null))
            {
                return;
            }
            // Five or fewer stats keep 70 as the largest size. Seven stats give 5/7, so about 50.
            float density = Mathf.Min(1, 5f / Mathf.Max(1, stats.Length));
            foreach (TextMeshProUGUI text in __instance.grid.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                text.enableAutoSizing = true;
                // The effect text is capped at 45; stat text shrinks with stat count, and all text
                // can go down to 18.
                text.fontSizeMax = text == __instance.effectText ? 45 : 70 * density;
                text.fontSizeMin = 18;
                if (text != __instance.effectText)
                {
                    text.enableWordWrapping = false;
                }
            }
        }
    }
}
