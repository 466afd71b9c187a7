/*
 * Defines the Raining Death card, an upgrade that requires the ability with id raining-bullets,
 * can be held only once and shows the upgraded Rain art.
 */
using UnityEngine;
using HarmonyLib;
using TMPro;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine.UI;

namespace PeltaRio
{
    public sealed class RainingDeath : UltimateUpgradeCard
    {
        public override string RequiredAbilityId => "raining-bullets";
        protected override string GetTitle() => "Raining Death";
        protected override string GetDescription() => "Ultimate ability upgrade. Even shelter has an ending.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
        protected override GameObject GetCardArt() => UltimateArtTemplate.Rain(true);
        public override string GetModName() => "Quill's Ultimate Abilities";
        /// <summary>
        /// Card text only; nothing in this class applies these numbers.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            new CardInfoStat { positive = true, amount = "70", stat = "Descending bullets" },
            new CardInfoStat { positive = true, amount = "+", stat = "Drill and explosions" },
            new CardInfoStat { positive = true, amount = "1/4", stat = "Magazine damage per bullet" },
            new CardInfoStat { positive = false, amount = "80%", stat = "Charge gain" }
        };
        public override void SetupCard(CardInfo info, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers stats, Block block) => info.allowMultiple = false;
        /// <summary>
        /// Adding the card does nothing beyond calling UltimateController.Get for the player.
        /// </summary>
        public override void OnAddCard(Player p, Gun g, GunAmmo a, CharacterData d, HealthHandler h, Gravity gr, Block b, CharacterStatModifiers s)
        {
            UltimateController.Get(p);
        }
    }
}
