/*
 * Checks which cards a Ground Zero: Nuke holder can be offered or given, how the one-ultimate rule
 * decides, who picks in a team pick and how mod cards fit their text. Tests read the output
 * written by the Game's commands and the shared CardChoice.instance and CardBarHandler.instance.
 * Any test that changes that shared state puts it back in a finally block.
 */
using System.Linq;
using TMPro;
using UnboundLib.Cards;
using UnityEngine;
using Xunit;

namespace PeltaRio.Tests
{
    public class CardTests
    {
        /// <summary>Player 0 holds Ground Zero: Nuke while CardChoice holds only the mod's cards, so only Supernova is left to offer.</summary>
        private static void WithOnlyModCards(System.Action<Game> run)
        {
            // The full card array is kept so the finally block can restore it, because
            // CardChoice.instance outlives this test.
            CardInfo[] cards = CardChoice.instance.cards;
            var g = new Game();
            g.Do("player -5 0", "pick 0 Ground Zero: Nuke");
            // Only cards with a CustomCard component stay in the pool.
            CardChoice.instance.cards = cards.Where(c => c.GetComponent<CustomCard>() != null).ToArray();
            try { run(g); }
            finally { CardChoice.instance.cards = cards; }
        }

        [Fact]
        public void ANukeHolderIsOnlyOfferedOrdinaryCardsAndSupernova()
        {
            var g = new Game();
            g.Do("player -5 0", "pick 0 Ground Zero: Nuke", "draw 0 40");
            // Keeps the text between the 15-character prefix "player 0 draws " and " (": "player 0
            // draws GROUND ZERO: SUPERNOVA (Uncommon), art 12 vertices" gives "GROUND ZERO:
            // SUPERNOVA".
            string[] drawn = g.Output.ToString().Split('\n').Where(l => l.StartsWith("player 0 draws ")).Select(l => l.Substring(15, l.IndexOf(" (") - 15)).ToArray();
            // Drawn names are printed in upper case, so the allowed list is every non-mod card's
            // name upper-cased, plus Supernova.
            string[] allowed = CardChoice.instance.cards.Where(c => c.GetComponent<CustomCard>() == null).Select(c => c.cardName.ToUpperInvariant())
                .Append("GROUND ZERO: SUPERNOVA").ToArray();
            Assert.Equal(40, drawn.Length);
            Assert.All(drawn, t => Assert.Contains(t, allowed));
            // Across 40 draws, Supernova and the ordinary Shockwave must each come up at least
            // once.
            Assert.Contains("GROUND ZERO: SUPERNOVA", drawn);
            Assert.Contains("SHOCKWAVE", drawn);
        }

        [Fact]
        public void AForcedSecondUltimateOrForeignUpgradeIsRefusedAndNotShown()
        {
            var g = new Game();
            g.Do("player -5 0", "pick 0 Ground Zero: Nuke");
            // The bar count is read after the Nuke pick, so the refused picks must add nothing to
            // it.
            int shown = CardBarHandler.instance.Shown(0).Count;
            g.Do("pick 0 Raining Bullets", "pick 0 Raining Death");
            Assert.Contains("player 0 can't take Raining Bullets", g.Output.ToString());
            Assert.Contains("player 0 can't take Raining Death", g.Output.ToString());
            // Neither refused card reaches currentCards, and UltimateGrantGuard.Rejected ends
            // empty.
            Assert.Equal(new[] { "Ground Zero: Nuke" }, g.P(0).data.currentCards.Select(c => c.cardName));
            Assert.Equal(shown, CardBarHandler.instance.Shown(0).Count);
            Assert.Equal("Ground Zero: Nuke", CardBarHandler.instance.Shown(0).Last());
            Assert.Empty(UltimateGrantGuard.Rejected);
        }

        [Fact]
        public void AShownModCardFitsItsSevenStatsAndDrawsItsArt()
        {
            WithOnlyModCards(g =>
            {
                g.Do("draw 0 1");
                string text = g.Output.ToString();
                // The vertex count must be a positive number without a leading zero, so art with
                // no vertices fails the match.
                Assert.Matches("player 0 draws GROUND ZERO: SUPERNOVA \\(Uncommon\\), art [1-9][0-9]* vertices", text);
                // Seven stat lines carry the auto-size range 18 to 50 with wrapping off.
                Assert.Equal(7, text.Split('\n').Count(l => l.EndsWith("(auto-size 18.00-50.00, no wrap)")));
            });
        }

        [Fact]
        public void WithNothingEligibleTheDrawFindsAnEmptyPool()
        {
            WithOnlyModCards(g =>
            {
                // Once Supernova is held as well, the cut pool has no card left to offer.
                g.Do("pick 0 Ground Zero: Supernova", "draw 0 1");
                Assert.Contains("player 0 draws nothing", g.Output.ToString());
            });
        }

        [Theory]
        [InlineData(true, null, null, false, true)]
        [InlineData(true, null, "ground-zero-nuke", false, false)]
        [InlineData(false, "ground-zero-nuke", "ground-zero-nuke", false, true)]
        [InlineData(false, "raining-bullets", "ground-zero-nuke", false, false)]
        [InlineData(true, null, null, true, false)]
        public void CanOfferFollowsTheOneUltimateRule(bool ultimate, string candidateBase, string owned, bool held, bool offered)
        {
            // Columns are ultimate, candidateBase, owned, held, offered: an ultimate is offered
            // only with nothing owned and held false, and a non-ultimate only when its base equals
            // the owned ultimate.
            Assert.Equal(offered, UltimateRules.CanOffer(ultimate, candidateBase, owned, held));
        }

        [Fact]
        public void InATeamPickTheTeamsFirstPlayerStandsIn()
        {
            var g = new Game();
            // Player 0 is alone on team 1 and players 1 and 2 share team 0, so a team pick for 0
            // resolves to player 1 and a player pick for 0 to player 0.
            g.Do("player -5 0 team 1", "player 0 0 team 0", "player 5 0 team 0");
            CardChoice choice = CardChoice.instance;
            try
            {
                // EndPick in finally closes the pick even if an assert fails, so later tests never
                // start inside a pick.
                choice.StartPick(0, PickerType.Team);
                Assert.Same(g.P(1), UltimateEligibility.Picker(choice));
                choice.StartPick(0, PickerType.Player);
                Assert.Same(g.P(0), UltimateEligibility.Picker(choice));
            }
            finally { choice.EndPick(); }
        }

        [Fact]
        public void TheTextFitLeavesOrdinaryCardsAndCapsTheEffectText()
        {
            // Constructed only so the game runs with the plugin loaded; the instance itself is not
            // used.
            new Game();
            CardChoice choice = CardChoice.instance;
            // Copies are drawn so the prefabs in the card list stay untouched; both copies are
            // destroyed in finally.
            GameObject ordinary = Object.Instantiate(choice.cards.First(c => c.cardName == "Shockwave").gameObject);
            GameObject mod = Object.Instantiate(choice.cards.First(c => c.cardName == "Ground Zero: Supernova").gameObject);
            try
            {
                CardInfoDisplayer plain = Displayer(ordinary), fitted = Displayer(mod);
                // Ordinary card: no text in the grid auto-sizes. Mod card: the effect text
                // auto-sizes up to 45 and wraps, while the name keeps a fixed size.
                Assert.All(plain.grid.GetComponentsInChildren<TextMeshProUGUI>(), t => Assert.False(t.enableAutoSizing));
                Assert.True(fitted.effectText.enableAutoSizing);
                Assert.Equal(45f, fitted.effectText.fontSizeMax);
                Assert.True(fitted.effectText.enableWordWrapping);
                Assert.False(fitted.nameText.enableAutoSizing);
            }
            finally { Object.Destroy(ordinary); Object.Destroy(mod); }
        }

        private static CardInfoDisplayer Displayer(GameObject card)
        {
            CardInfo info = card.GetComponent<CardInfo>();
            // Builds a fresh Card base object with a RectTransform and a displayer, parents it
            // under the card copy with its local values kept, then draws the card's stats, name
            // and description into it.
            var display = new GameObject("Card base", typeof(RectTransform), typeof(CardInfoDisplayer)).GetComponent<CardInfoDisplayer>();
            display.transform.SetParent(card.transform, false);
            display.DrawCard(info.cardStats, info.cardName, info.cardDestription);
            return display;
        }
    }
}
