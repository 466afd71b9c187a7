/*
 * Tests Heat-seeking Missiles and Orbital Cannon. Duel() gives player 0 the named cards at full
 * charge and player 1 1000 health. Last() returns the newest output line with a given prefix,
 * which is how the HUD text printed by "status" is read. Tests that move the mouse save
 * Input.mousePosition and set it back. StrikeRules.Exposure is also checked directly.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeltaRio.Tests
{
    public class StrikeTests
    {
        /// <summary>Player 0 (mouse) holds the card at full charge; player 1 stands at 5 0 with 1000 health.</summary>
        private static Game Duel(params string[] cards)
        {
            Game g = new Game();
            g.Do("player -5 0", "player 5 0", "box 0 -1 70 1");
            foreach (string card in cards) g.Do("pick 0 " + card);
            g.P(1).data.maxHealth = g.P(1).data.health = 1000f;
            g.Charge(0);
            return g;
        }

        private static string Last(Game g, string start)
        {
            // Last throws if no line starts with the prefix.
            return g.Output.ToString().Split('\n').Last(l => l.StartsWith(start));
        }

        [Fact]
        public void AClickedMissileSalvoHomesOnTheEnemyAndSparesTheOwner()
        {
            Game g = Duel("Heat-seeking Missiles");
            Vector3 mouse = Input.mousePosition;
            g.Do("key Z", "status");
            Assert.Equal("HUD: HEAT-SEEKING MISSILES | TARGET | CLICK / A · CANCEL: ESC / B", Last(g, "HUD:"));
            g.Do("mouse 5 1", "click left", "status");
            Assert.Equal("HUD: HEAT-SEEKING MISSILES | WARNING | 0.8s TO MISSILE LAUNCH", Last(g, "HUD:"));
            // The click only confirmed the target and did not fire the gun.
            Assert.Equal(0, g.P(0).data.weaponHandler.gun.shots);
            g.Do("wait 1.6");
            // The first missile, launched at 0.75 s, strikes player 1 directly: 165 x 0.75.
            Assert.Equal(1000f - 123.75f, g.P(1).data.health, 2);
            g.Do("wait 1");
            // One second later the second missile lands another 123.75.
            Assert.Equal(1000f - 2 * 123.75f, g.P(1).data.health, 2);
            Assert.Equal(100f, g.P(0).data.health);
            Input.mousePosition = mouse;
        }

        [Fact]
        public void TheOrbitalBeamBurnsEveryOtherPlayerInItsColumn()
        {
            Game g = Duel("Heat-seeking Missiles", "Orbital Cannon");
            g.Do("player 20 0");
            Vector3 mouse = Input.mousePosition;
            g.Do("key Z", "mouse 0 1", "click left", "status");
            Assert.Equal("HUD: ORBITAL CANNON | WARNING | 0.5s TO ORBITAL STRIKE", Last(g, "HUD:"));
            g.Do("wait 5");
            // 165 x 0.5 for each of the 3.5 s a point is inside the band; the owner and a player
            // outside the column (a fifth of the screen wide) are untouched.
            Assert.Equal(1000f - 288.75f, g.P(1).data.health, 2);
            Assert.Equal(100f, g.P(0).data.health);
            Assert.Equal(100f, g.P(2).data.health);
            Input.mousePosition = mouse;
        }

        [Fact]
        public void WithEveryEdgeBlockedTheMissilesAreRefusedButTheOrbitalNeedsNoEdge()
        {
            Game g = Duel("Heat-seeking Missiles");
            // Four boxes wall off the top, bottom, left and right edges of the field.
            g.Do("box 0 19.5 72 2", "box 0 -19.5 72 2", "box -35 0 2 40", "box 35 0 2 40",
                "pick 1 Heat-seeking Missiles", "pick 1 Orbital Cannon");
            g.Charge(1);
            // Player 0's click finds no clear edge, so no strike starts and the cursor stays open.
            g.Do("key Z", "click left", "status");
            Assert.True(g.C(0).Targeting);
            Assert.Empty(StrikeWorld.Active);
            Assert.Equal("HUD: HEAT-SEEKING MISSILES | TARGET | NO CLEAR EDGE · TRY AGAIN", Last(g, "HUD: HEAT"));
            // After 2.1 s the refusal message gives way to the normal prompt.
            g.Do("wait 2.1", "status");
            Assert.Equal("HUD: HEAT-SEEKING MISSILES | TARGET | CLICK / A · CANCEL: ESC / B", Last(g, "HUD: HEAT"));
            // Player 1's gamepad: Y opens the cursor, the right stick moves it, A confirms.
            g.Do("pad 1 Action4", "pad 1 RightStickX -1", "wait 0.5", "pad 1 RightStickX 0");
            Assert.InRange(g.C(1).TargetPoint.x, -4f, -2f);
            g.Do("pad 1 Action1");
            // Player 1's orbital strike starts even though every edge is blocked.
            Assert.True(StrikeWorld.Active.Single().Orbital);
            // Escape cancels player 0's targeting.
            g.Do("key Escape");
            Assert.False(g.C(0).Targeting);
        }

        [Fact]
        public void ABulletShootsAMissileDownAndItsBlastHarmsNobody()
        {
            Game g = Duel("Heat-seeking Missiles");
            Vector3 mouse = Input.mousePosition;
            // At 0.85 s the first missile, launched at 0.75 s, is in flight.
            g.Do("key Z", "mouse 5 1", "click left", "wait 0.85");
            StrikeWorld salvo = StrikeWorld.Active.Single();
            Assert.True(salvo.Missiles[0].Alive);
            // A shot from player 1 downs the missile; its blast is flagged Intercepted and does no
            // damage.
            g.Do("shoot 1 5 20", "wait 0.3");
            Assert.False(salvo.Missiles[0].Alive);
            Assert.True(salvo.Blasts.Single().Intercepted);
            Assert.Equal(1000f, g.P(1).data.health);
            Input.mousePosition = mouse;
        }

        [Fact]
        public void TheBeamReachesDeeperPointsLaterAndExposesEachFor3Point5Seconds()
        {
            // Field from y -20 to 20: the top is reached at 0.5 s, the middle at 0.75 s.
            Assert.Equal(0.25f, StrikeRules.Exposure(0f, 0.75f, 20f, -20f, 20f), 4);
            // The middle is reached exactly at 0.75 s, so it has 0 exposure then. By 5 s it would
            // have 4.25 s, but that is capped at 3.5.
            Assert.Equal(0f, StrikeRules.Exposure(0f, 0.75f, 0f, -20f, 20f));
            Assert.Equal(3.5f, StrikeRules.Exposure(0f, 5f, 0f, -20f, 20f), 4);
        }
    }
}
