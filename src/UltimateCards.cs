/*
 * Defines ultimate ability cards and their upgrade cards, plus Harmony patches that control which
 * of them a player can draw, receive and see on the card bar. Each card carries an ability id.
 * UltimateEligibility caches a per-name identity and passes it, the ability the player's
 * UltimateController reports, and whether the player already holds the card to
 * UltimateRules.CanOffer. The draw filter replaces the weighted random pick with one that skips
 * ineligible cards. The grant guard blocks stat application and records the refused player id, and
 * the card-bar guard later consumes that id so the refused card is not added to the bar. The
 * text-fit postfix shrinks stat labels on these cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

namespace PeltaRio
{
    public abstract class UltimateCard : CustomCard
    {
        public abstract string AbilityId { get; }
        public override string GetModName() { return "Rook's Ultimate Abilities"; }

        public override void SetupCard(CardInfo info, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers stats, Block block)
        {
            info.allowMultiple = false;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo ammo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers stats)
        {
            // Get is called only for its side effect on the player's controller, and its result is
            // discarded.
            UltimateController.Get(player);
        }
    }

    public abstract class UltimateUpgradeCard : CustomCard
    {
        public abstract string RequiredAbilityId { get; }
        public override string GetModName() { return "Rook's Ultimate Abilities"; }

        public override void OnAddCard(Player p, Gun g, GunAmmo a, CharacterData d,
            HealthHandler h, Gravity gr, Block b, CharacterStatModifiers s)
        {
            UltimateController.Get(p);
        }
    }

    public sealed class GroundZeroNuke : UltimateCard
    {
        /// <summary>
        /// Upgrades link to this ability by matching this exact string in RequiredAbilityId.
        /// </summary>
        public override string AbilityId { get { return "ground-zero-nuke"; } }
        protected override string GetTitle() { return "Ground Zero: Nuke"; }
        protected override string GetDescription() { return "Ultimate ability. Become the epicentre."; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Common; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
        protected override GameObject GetCardArt() { return UltimateArtTemplate.Get(false); }

        protected override CardInfoStat[] GetStats()
        {
            // The card face shows these entries as display text only.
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

        public override void SetupCard(CardInfo info, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers stats, Block block)
        {
            info.allowMultiple = false;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo ammo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers stats)
        {
            UltimateController.Get(player);
        }
    }

    internal static class UltimateEligibility
    {
        /// <summary>
        /// Base is the ability id a card belongs to: its own id for an ability, or the required id
        /// for an upgrade.
        /// </summary>
        internal sealed class Identity { internal string Base; internal bool Upgrade; internal Type UpgradeType; }
        /// <summary>
        /// Keyed by card name with ordinal comparison, so cards that share a name share one entry.
        /// </summary>
        static readonly Dictionary<string, Identity> Identities = new Dictionary<string, Identity>(StringComparer.Ordinal);

        /// <summary>
        /// Cards with neither component are not stored, so describing them repeats this lookup each
        /// time and yields null.
        /// </summary>
        internal static void Register(CardInfo card)
        {
            if (!card) return;
            UltimateCard ability = card.GetComponent<UltimateCard>();
            UltimateUpgradeCard upgrade = card.GetComponent<UltimateUpgradeCard>();
            if (ability != null || upgrade != null)
                Identities[card.cardName] = new Identity
                {
                    Base = ability != null ? ability.AbilityId : upgrade.RequiredAbilityId,
                    Upgrade = upgrade != null,
                    UpgradeType = upgrade != null ? upgrade.GetType() : null
                };
        }

        internal static Identity Describe(CardInfo card)
        {
            if (!card) return null;
            Identity identity;
            if (Identities.TryGetValue(card.cardName, out identity)) return identity;
            Register(card);
            Identities.TryGetValue(card.cardName, out identity);
            return identity;
        }

        internal static string Owned(Player p)
        {
            return p != null && p.data != null ? UltimateController.Get(p).BaseAbility : null;
        }

        /// <summary>
        /// Cards that are not ultimates are always allowed. contained is true when the player
        /// already holds a card with the same name.
        /// </summary>
        internal static bool Allowed(CardInfo candidate, Player p)
        {
            if (!candidate) return false;
            Identity candidateIdentity = Describe(candidate);
            if (candidateIdentity == null) return true;
            bool contained = p != null && p.data != null && p.data.currentCards.Exists(c => c && c.cardName == candidate.cardName);
            return UltimateRules.CanOffer(!candidateIdentity.Upgrade,
                candidateIdentity.Upgrade ? candidateIdentity.Base : null, Owned(p), contained);
        }

        internal static bool AllowedForChoice(CardInfo card, CardChoice choice)
        {
            // pickerType is private, so it is read by reflection. Any non-team choice checks only
            // the single picker.
            if ((PickerType)AccessTools.Field(typeof(CardChoice), "pickerType").GetValue(choice) != PickerType.Team)
                return Allowed(card, Picker(choice));
            bool anyPickerPresent = false;
            if (PlayerManager.instance != null)
                foreach (Player candidate in PlayerManager.instance.players)
                    if (candidate != null && candidate.teamID == choice.pickrID)
                    {
                        anyPickerPresent = true;
                        // For a team pick, the card must pass for every team member, and one
                        // refusal rejects it.
                        if (!Allowed(card, candidate)) return false;
                    }
            // If no team member is found, the check falls back to a player-less call.
            return anyPickerPresent || Allowed(card, null);
        }

        internal static Player Picker(CardChoice choice)
        {
            if (PlayerManager.instance == null || choice.pickrID < 0) return null;
            // For teams this returns the first member found, matched by teamID. Otherwise it
            // matches playerID.
            return (PickerType)AccessTools.Field(typeof(CardChoice), "pickerType").GetValue(choice) == PickerType.Team
                ? PlayerManager.instance.players.Find(p => p != null && p.teamID == choice.pickrID)
                : PlayerManager.instance.players.FirstOrDefault(p => p != null && p.playerID == choice.pickrID);
        }
    }

    [HarmonyPatch(typeof(CardChoice), "GetRanomCard")]
    internal static class UltimateDrawFilter
    {
        /// <summary>
        /// Running last among prefixes and always returning false makes this draw replace the
        /// original method.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(CardChoice __instance, ref GameObject __result)
        {
            // First pass: sum the weights of eligible cards only. A total of zero means there is
            // nothing to offer, and the result is null.
            float total = 0f;
            foreach (CardInfo card in __instance.cards)
                if (UltimateEligibility.AllowedForChoice(card, __instance)) total += Weight(card);
            if (total <= 0f) { __result = null; return false; }

            // Roulette pick. With an eligible Common (10) then Uncommon (4), the total is 14. A
            // roll of 9 goes to −1 on the Common and picks it. A roll of 12 leaves 2, then −2, and
            // picks the Uncommon.
            float random = UnityEngine.Random.Range(0f, total);
            CardInfo fallback = null;
            foreach (CardInfo card in __instance.cards)
            {
                if (!UltimateEligibility.AllowedForChoice(card, __instance)) continue;
                fallback = card;
                random -= Weight(card);
                if (random <= 0f) { __result = card.gameObject; return false; }
            }
            // If rounding leaves the roll just above zero, the last eligible card is used.
            __result = fallback != null ? fallback.gameObject : null;
            return false;
        }

        static float Weight(CardInfo card)
        {
            // Common weighs 10, Uncommon 4, and every other rarity 1.
            return card.rarity == CardInfo.Rarity.Common ? 10f :
                   card.rarity == CardInfo.Rarity.Uncommon ? 4f : 1f;
        }
    }

    [HarmonyPatch(typeof(ApplyCardStats), "ApplyStats")]
    internal static class UltimateGrantGuard
    {
        /// <summary>
        /// Holds ids of players whose most recent ApplyStats call was refused.
        /// </summary>
        internal static readonly HashSet<int> Rejected = new HashSet<int>();
        [HarmonyPriority(Priority.First)]
        static bool Prefix(ApplyCardStats __instance, Player ___playerToUpgrade)
        {
            // With no target player, the original runs unchecked.
            if (___playerToUpgrade == null) return true;
            bool allowed = UltimateEligibility.Allowed(__instance.GetComponent<CardInfo>(), ___playerToUpgrade);
            // Acceptance clears the id again, so the set reflects only each player's latest
            // outcome.
            if (!allowed) Rejected.Add(___playerToUpgrade.playerID); else Rejected.Remove(___playerToUpgrade.playerID);
            return allowed;
        }
    }

    [HarmonyPatch(typeof(CardBarHandler), "AddCard")]
    internal static class UltimateCardBarGuard
    {
        static bool Prefix(int __0, CardInfo card)
        {
            // Cards that are not ultimates always pass. For ultimates, a recorded refusal for this
            // id skips the add, and Remove consumes it so it blocks only once.
            return !(card != null && (card.GetComponent<UltimateCard>() != null ||
                card.GetComponent<UltimateUpgradeCard>() != null)) || !UltimateGrantGuard.Rejected.Remove(__0);
        }
    }

    [HarmonyPatch(typeof(CardInfoDisplayer), "DrawCard")]
    internal static class UltimateCardTextFit
    {
        static void Postfix(CardInfoDisplayer __instance, CardInfoStat[] stats)
        {
            CardInfo card = __instance.GetComponentInParent<CardInfo>();
            if (card == null || (card.GetComponent<UltimateCard>() == null &&
                card.GetComponent<UltimateUpgradeCard>() == null)) return;
            // Up to five stats keep scale 1. Seven stats give 5/7 ≈ 0.71, so the labels cap near
            // 50 instead of 70. Max(1, …) avoids dividing by zero when there are no stats.
            float scale = Mathf.Min(1f, 5f / Mathf.Max(1, stats.Length));
            foreach (TextMeshProUGUI label in __instance.grid.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                label.enableAutoSizing = true;
                // The effect text keeps a fixed cap of 45, and only stat labels scale.
                label.fontSizeMax = label == __instance.effectText ? 45f : 70f * scale;
                label.fontSizeMin = 18f;
                if (label != __instance.effectText) label.enableWordWrapping = false;
            }
        }
    }
}
