/*
 * Tests the Peek-a-boo teleport ultimates. Cast() builds a floor, gives player 0 Peek-a-boo (with
 * another card on top when one is named), fills the charge and presses Z, which leaves player 0
 * waiting for a target click. Each test then moves the mouse to world coordinates and clicks. The
 * checks cover the landing spot, the shockwaves and their damage attribution, Peek-a-boom's
 * silence, refusal when no clear spot is near, and blocking.
 */
using UnityEngine;
using Xunit;

namespace PeltaRio.Tests
{
    public class PeekTests
    {
        private static Game Cast(string card, params string[] map)
        {
            var g = new Game();
            g.Do(map);
            g.Do("box 0 -1 70 1", "pick 0 Peek-a-boo");
            if (card != "Peek-a-boo") g.Do("pick 0 " + card);
            g.Charge(0);
            g.Do("key Z");
            return g;
        }

        [Fact]
        public void PeekABooTeleportsToTheClickAndItsShockwavesDealUltimateDamage()
        {
            var g = Cast("Peek-a-boo", "player -5 0", "player 5 0 team 1");
            int spawned = PeekCombat.ShockwavesSpawned;
            g.Do("mouse 3 1", "click left");
            Assert.True(Vector3.Distance(new Vector3(3, 1, 0), g.P(0).transform.position) < 1e-3f);
            g.Do("wait 0.1");
            // ShockwavesSpawned is a static counter, so it is compared with its value from before
            // this cast rather than with zero.
            Assert.Equal(spawned + 2, PeekCombat.ShockwavesSpawned);
            Assert.True(g.P(1).data.health < 100f);
            Assert.NotNull(g.C(0).UltDamageSource);
            Assert.Equal(0f, g.C(0).State.Charge);
        }

        [Fact]
        public void PeekABoomSilencesAndDamagesANearEnemyAndSparesATeammate()
        {
            var g = Cast("Peek-a-boom", "player -5 0", "player 5 0 team 1", "player 3 0 team 0");
            g.Do("mouse 4 1", "click left");
            // The click is √2 ≈ 1.414 from the enemy, so the damage is 165 × (0.25 − 0.125 ×
            // 1.414/3) ≈ 31.53.
            float d = Vector2.Distance(new Vector2(4, 1), new Vector2(5, 0));
            Assert.True(g.P(1).data.isSilenced);
            Assert.Equal(100f - 165f * (0.25f - 0.125f * d / 3f), g.P(1).data.health, 3);
            // Player 2 is on the caster's team 0, so it is neither silenced nor hurt.
            Assert.False(g.P(2).data.isSilenced);
            Assert.Equal(100f, g.P(2).data.health);
        }

        [Fact]
        public void TheClickLandsOnTheNearestClearSpotOrIsRefusedWithTheCursorOpen()
        {
            var g = Cast("Peek-a-boo", "player -5 0", "box 3 3 2 2", "box 15 10 14 14");
            // The click lands deep inside the 14 × 14 box, with no clear spot near it. The
            // teleport is refused, the message is printed, and the cursor stays open.
            g.Do("mouse 15 10", "click left", "status");
            Assert.True(g.C(0).Targeting);
            Assert.Equal(new Vector3(-5, 0, 0), g.P(0).transform.position);
            Assert.Contains("NO SAFE SPACE · TRY AGAIN", g.Output.ToString());
            g.Do("mouse 3 3", "click left");
            Assert.False(g.C(0).Targeting);
            // The small box spans x 2 to 4, so the click at (3, 3) is moved out to x = 4.75, to
            // the right of its edge.
            Assert.True(Vector3.Distance(new Vector3(4.75f, 3, 0), g.P(0).transform.position) < 1e-3f);
        }

        [Fact]
        public void TheFreeArrivalBlockLeavesTheBlockCooldownAsItWas()
        {
            var g = Cast("Peek-a-boo", "player -5 0");
            // The block is used and a second passes, so its cooldown counter has moved before the
            // arrival.
            g.Do("block 0", "wait 1");
            Block block = g.P(0).data.block;
            float counter = block.counter;
            int blocks = block.blocks;
            g.Do("mouse 3 1", "click left");
            // The arrival adds one block and is blocking, but it does not pull the cooldown
            // counter back.
            Assert.Equal(blocks + 1, block.blocks);
            Assert.True(block.IsBlocking());
            Assert.True(block.counter >= counter);
        }

        [Fact]
        public void ABlockingPeekABoomVictimIsNotSilenced()
        {
            var g = Cast("Peek-a-boom", "player -5 0", "player 5 0 team 1");
            // The victim is blocking at the moment of arrival.
            g.Do("mouse 4 1", "block 1", "click left");
            Assert.False(g.P(1).data.isSilenced);
        }
    }
}
