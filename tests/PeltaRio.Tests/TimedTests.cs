/*
 * Tests the timed abilities Spiky defense, Don't miss now, Invisibility and Stop right there.
 * Armed() places two players at the given x on a floor and gives player 0 the cards at full
 * charge. Hidden() counts a player as hidden only if every renderer and UI graphic under it is
 * disabled, inactive ones included. The tests read the game's reactions from printed lines such as
 * "can't block" and from health, scale, velocity and both time scales. The freeze tests show that
 * it lasts between 6.9 and 7.1 s and that damage and late blocks are held until the thaw.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PeltaRio.Tests
{
    /// <summary>Spiky defense, Don't miss now, Invisibility and Stop right there (issue 9).</summary>
    public class TimedTests
    {
        /// <summary>Two players on a floor, player 0 holding the given cards at full charge.</summary>
        private static Game Armed(string x0, string x1, params string[] cards)
        {
            Game g = new Game();
            g.Do("player " + x0 + " 0", "player " + x1 + " 0", "box 0 -1 70 1");
            foreach (string card in cards) g.Do("pick 0 " + card);
            g.Charge(0);
            return g;
        }

        private static bool Hidden(Player p) =>
            p.GetComponentsInChildren<Renderer>(true).All(r => !r.enabled) && p.GetComponentsInChildren<Graphic>(true).All(x => !x.enabled);

        [Fact]
        public void SpikyDefenseCutsHitsReflectsAPartAndCountsDown()
        {
            Game g = Armed("-1", "5", "Spiky defense");
            // The 50 hit is cut by 30% to 35 (health 65), and 30% of that, 10.5, goes back to the
            // attacker (health 89.5).
            g.Do("key Z", "hit 1 0 50", "status");
            Assert.Equal(65f, g.P(0).data.health, 3);
            Assert.Equal(89.5f, g.P(1).data.health, 3);
            Assert.Contains("HUD: SPIKY DEFENSE | 8.0s | ABILITY ACTIVE", g.Output.ToString());
            g.Do("wait 8");
            Assert.False(g.C(0).Timed.Active);
        }

        [Fact]
        public void DontMissNowGrowsThePlayerAndSendsEveryHitBack()
        {
            Game g = Armed("-1", "5", "Spiky defense", "Don't miss now");
            g.Do("key Z", "hit 1 0 50");
            // Don't miss now scales the player to 1.5 and sends the whole 50 back. The player
            // takes nothing and is not knocked back.
            Assert.Equal(1.5f, g.P(0).transform.localScale.x, 3);
            Assert.Equal(100f, g.P(0).data.health);
            Assert.Equal(50f, g.P(1).data.health, 3);
            Assert.True(g.P(0).data.playerVel.velocity.magnitude < 0.5f);
            g.Do("wait 8");
            Assert.Equal(1f, g.P(0).transform.localScale.x, 3);
        }

        [Fact]
        public void InvisibilityHidesThePlayerButNotItsBullets()
        {
            Game g = Armed("-1", "5", "Invisibility");
            g.Do("key Z", "wait 0.1", "shoot 0 5 0");
            Assert.True(Hidden(g.P(0)));
            // The bullet owned by player 0 still renders while its owner is hidden.
            Assert.True(Resources.FindObjectsOfTypeAll<ProjectileHit>().Single(b => b.ownPlayer == g.P(0)).GetComponent<Renderer>().enabled);
            g.Do("wait 5");
            Assert.All(g.P(0).GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        }

        [Fact]
        public void StopRightThereFreezesTheWorldButNotTheCaster()
        {
            Game g = Armed("-1", "5", "Invisibility", "Stop right there");
            // During the freeze, player 0 still moves left from x = −1, while player 1's shot and
            // block are refused.
            g.Do("key Z", "key A", "shoot 1 -1 0", "block 1", "wait 1");
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(0f, TimeHandler.timeScale);
            Assert.True(g.P(0).transform.position.x < -1.1f);
            Assert.Contains("player 1's gun doesn't fire", g.Output.ToString());
            Assert.Contains("player 1 can't block", g.Output.ToString());
            // The total of 7.1 s outlasts the freeze, so both time scales are back.
            g.Do("wait 6.1");
            Assert.Equal(1f, Time.timeScale);
            Assert.False(WorldFreeze.Active);
        }

        [Fact]
        public void AReflectionIsNeverReflectedAgain()
        {
            Game g = Armed("-1", "5", "Spiky defense");
            g.Do("pick 1 Spiky defense");
            g.Charge(1);
            // Both players have Spiky defense; player 1 switches it on with the gamepad's Action4
            // button.
            g.Do("key Z", "pad 1 Action4", "hit 1 0 50");
            Assert.Equal(65f, g.P(0).data.health, 3);
            // The 10.5 reflection reaches player 1 cut by its own 30% to 7.35, and is not
            // reflected back again.
            Assert.Equal(100f - 10.5f * .7f, g.P(1).data.health, 3);
            // Reflected damage over time stays a reflection in each of its ticks.
            UltimateDamage.Deliver(g.P(0).data, g.P(1), 10f, 1f, reflection: true);
            g.Do("wait 1.1");
            // The 10-point reflection, spread over 1 s, is cut to 7: 65 → 58. Player 1 is
            // unchanged, so no tick bounced back.
            Assert.Equal(58f, g.P(0).data.health, 3);
            Assert.Equal(100f - 10.5f * .7f, g.P(1).data.health, 3);
        }

        [Fact]
        public void ContactHurtsEachTouchingEnemyOnceASecondAndNoTeammate()
        {
            // At ±0.53 the two players touch. Player 2, a teammate at −1.59, touches player 0 from
            // the other side.
            Game g = Armed("-0.53", "0.53", "Spiky defense");
            g.Do("player -1.59 0 team 0", "key Z");
            // Contact on activation costs the enemy 25. The next contact damage comes only after a
            // full second.
            Assert.Equal(75f, g.P(1).data.health, 3);
            g.Do("wait 0.9");
            Assert.Equal(75f, g.P(1).data.health, 3);
            g.Do("wait 0.2");
            Assert.Equal(50f, g.P(1).data.health, 3);
            Assert.Equal(100f, g.P(2).data.health);
        }

        [Fact]
        public void TheFortressRefusesShotsBlocksAndForcesUntilItEnds()
        {
            Game g = Armed("-1", "5", "Spiky defense", "Don't miss now");
            g.Do("key Z", "shoot 0 5 0", "block 0");
            Block block = g.P(0).data.block;
            // Even a direct block RPC and a 1000 upward impulse are refused: no block is counted
            // and the player barely moves.
            block.RPCA_DoBlock(true);
            g.P(0).data.healthHandler.CallTakeForce(Vector2.up * 1000f, ForceMode2D.Impulse);
            Assert.Equal(0, block.blocks);
            Assert.True(g.P(0).data.playerVel.velocity.magnitude < 0.5f);
            Assert.Contains("player 0's gun doesn't fire", g.Output.ToString());
            Assert.Contains("player 0 can't block", g.Output.ToString());
            // After 8 s the fortress is over, and shooting and blocking work again.
            g.Do("wait 8", "shoot 0 5 0", "block 0", "wait 0.2");
            Assert.Contains("player 0 shoots", g.Output.ToString());
            Assert.Contains("player 0 blocks", g.Output.ToString());
        }

        [Fact]
        public void VisibilityComesBackExactlyAsItWas()
        {
            Game g = Armed("-1", "5", "Invisibility");
            Renderer skin = g.P(0).transform.Find("Skin").GetComponent<Renderer>();
            Image hp = g.P(0).GetComponentInChildren<HealthBar>().hp;
            // The skin is already hidden before the cast, so afterwards it must stay hidden while
            // everything else comes back.
            skin.enabled = false;
            g.Do("key Z", "wait 0.1");
            Assert.True(Hidden(g.P(0)));
            g.Do("wait 5");
            Assert.False(skin.enabled);
            Assert.True(hp.enabled);
            Assert.True(g.P(0).GetComponent<SpriteRenderer>().enabled);
        }

        [Fact]
        public void DamageDuringTheFreezeIsHeldAndLandsOnThaw()
        {
            Game g = Armed("-1", "5", "Invisibility", "Stop right there");
            g.Do("key Z");
            // Damage passed to DoDamage during the freeze is held, and it lands only once the
            // freeze ends, between 6.9 and 7.1 s.
            g.P(1).data.healthHandler.DoDamage(Vector2.up * 20f, Vector2.zero, Color.white, null, g.P(0));
            g.P(0).data.healthHandler.DoDamage(Vector2.up * 10f, Vector2.zero, Color.white, null, g.P(1));
            g.Do("wait 6.9");
            Assert.Equal(100f, g.P(1).data.health);
            Assert.Equal(100f, g.P(0).data.health);
            g.Do("wait 0.2");
            Assert.Equal(80f, g.P(1).data.health, 3);
            Assert.Equal(90f, g.P(0).data.health, 3);
        }

        [Fact]
        public void OnlyABlockPressedInTheLastMomentsOfTheFreezeIsReplayed()
        {
            Game g = Armed("-1", "5", "Invisibility", "Stop right there");
            // Player 1 blocks right at the start of the freeze and player 2 at 6.7 s. After the
            // thaw at about 7.1 s, only player 2's block has been replayed.
            g.Do("player 9 0", "key Z", "pad 1 LeftTrigger", "wait 6.7", "pad 2 LeftTrigger", "wait 0.4");
            Assert.False(WorldFreeze.Active);
            Assert.Equal(0, g.P(1).data.block.blocks);
            Assert.Equal(1, g.P(2).data.block.blocks);
        }
    }
}
