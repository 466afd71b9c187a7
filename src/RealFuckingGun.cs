/*
 * Defines a base ultimate card and an upgrade card for it, linked by the same ability id string.
 * Each card supplies its title, description, rarity, theme, art and stat rows through overrides.
 * Both cards use the same Arsenal art, with a flag picking the variant.
 */
using UnityEngine;

namespace PeltaRio
{
    public sealed class RealFuckingGun : UltimateCard
    {
        /// <summary>
        /// This string must exactly match RequiredAbilityId on KaboomBitch. If either is renamed
        /// alone, the upgrade no longer refers to this ability.
        /// </summary>
        public override string AbilityId => "real-fucking-gun";
        protected override string GetTitle() => "Real fucking gun";
        protected override string GetDescription() => "Ultimate ability. Physics props offer no cover.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
        /// <summary>
        /// Passes false here and true for the upgrade, so the two cards use different variants of
        /// the same art.
        /// </summary>
        protected override GameObject GetCardArt() => UltimateArtTemplate.Arsenal(false);
        /// <summary>
        /// Amounts and labels are plain text. Editing them changes only what the card shows, not
        /// any value in this code.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[] { new CardInfoStat { positive = true, amount = "30", stat = "Rifle rounds" }, new CardInfoStat { positive = true, amount = "10/s", stat = "Automatic fire" }, new CardInfoStat { positive = true, amount = "500%", stat = "Basic bullet speed / straight" }, new CardInfoStat { positive = true, amount = "7.5%", stat = "Target max HP per bullet" }, new CardInfoStat { positive = true, amount = "1 body width", stat = "Static material penetration" }, new CardInfoStat { positive = true, amount = "120%", stat = "Charge gain" } };
    }

    public sealed class KaboomBitch : UltimateUpgradeCard
    {
        /// <summary>
        /// Ties the upgrade to the base card through its AbilityId.
        /// </summary>
        public override string RequiredAbilityId => "real-fucking-gun";
        protected override string GetTitle() => "Kaboom bitch";
        protected override string GetDescription() => "Ultimate ability upgrade. Three loud arguments.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
        protected override GameObject GetCardArt() => UltimateArtTemplate.Arsenal(true);
        protected override CardInfoStat[] GetStats() => new[] { new CardInfoStat { positive = true, amount = "3", stat = "Unguided rockets" }, new CardInfoStat { positive = true, amount = "1/s", stat = "Fire rate" }, new CardInfoStat { positive = true, amount = "300%", stat = "Searching missile speed" }, new CardInfoStat { positive = true, amount = "+50%", stat = "Missile blast radius" }, new CardInfoStat { positive = true, amount = "20–70%", stat = "Target max HP blast damage" }, new CardInfoStat { positive = true, amount = "Yes", stat = "Laser sight" }, new CardInfoStat { positive = true, amount = "125%", stat = "Charge gain" } };
        /// <summary>
        /// The upgrade sets allowMultiple to false. The base card does not change this setting
        /// here.
        /// </summary>
        public override void SetupCard(CardInfo c, Gun g, ApplyCardStats a, CharacterStatModifiers s, Block b) => c.allowMultiple = false;
    }
}
