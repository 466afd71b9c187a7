/*
 * Tests Ground Zero: Nuke and Ground Zero: Supernova through the Game script harness. Nuke()
 * places the given players on a wide floor, gives player 0 the Nuke (with Supernova on top when
 * asked) and fills the charge, so each test only presses Z and waits. The damage checks follow the
 * blast formula 165 × (2/3 − 0.5667 × d/R) at distance d inside radius R; the Nuke uses R = 18 and
 * the Supernova R = 23.4 with damage × 1.5. Other checks cover the windup's damage cut and slowed
 * clock, the Supernova overheal and decay, and cancelling the cast.
 */
using UnityEngine;
using Xunit;

namespace PeltaRio.Tests
{
    /// <summary>Ground Zero: Nuke and Ground Zero: Supernova (issue 5).</summary>
    public class NukeTests
    {
        private static Game Nuke(bool supernova, params string[] players)
        {
            Game g = new Game();
            g.Do(players);
            g.Do("box 0 -1 90 1", "pick 0 Ground Zero: Nuke");
            if (supernova) g.Do("pick 0 Ground Zero: Supernova");
            g.Charge(0);
            return g;
        }

        private static float Health(Game g, int id) { return g.P(id).data.health; }

        [Fact]
        public void NukeArmsForASecondThenHurtsAPlayerNineUnitsAwayByTheFormula()
        {
            Game g = Nuke(false, "player 0 0", "player 9 0");
            // After 0.9 s the Nuke is still arming: nobody is hurt yet, but the red zone object
            // exists.
            g.Do("key Z", "wait 0.9");
            Assert.Equal(100f, Health(g, 1));
            Assert.NotNull(GameObject.Find("Ground Zero — RED ZONE"));
            // Another 0.2 s takes the cast past the 1 s detonation.
            g.Do("wait 0.2");
            // 165 × (2/3 − 0.5667 × 9/18)
            Assert.Equal(100f - 63.25f, Health(g, 1), 2);
            // The victim stands to the right of the caster, so the knockback pushes it toward +x.
            // The caster's own blast does not hurt it.
            Assert.True(g.P(1).data.playerVel.velocity.x > 0f);
            Assert.Equal(100f, Health(g, 0));
            Assert.NotNull(GameObject.Find("Ground Zero — DETONATION"));
        }

        [Fact]
        public void SupernovaVictimIsDebuffedAndKeepsLosingThirtyPercentOfTheHitEachSecondForEightSeconds()
        {
            Game g = Nuke(true, "player 0 0", "player 9 0");
            CharacterData victim = g.P(1).data;
            // With 1000 health the victim survives both the hit and the whole decay.
            victim.maxHealth = victim.health = 1000f;
            g.Do("key Z", "wait 2.05");
            // 165 × 1.5 × (2/3 − 0.5667 × 9/23.4)
            float hit = 111.06f;
            // Here d/R = 9/23.4 ≈ 0.385, so the hit is 247.5 × (0.6667 − 0.218) ≈ 111.06.
            Assert.Equal(1000f - hit, victim.health, 1);
            Assert.Equal(0.5f, victim.stats.GetSlow());
            Assert.NotNull(GameObject.Find("Supernova decay aura"));
            g.Do("wait 1");
            // One second later the first decay tick has taken 30% of the hit, for 1.3 hits lost in
            // total.
            Assert.Equal(1000f - hit * 1.3f, victim.health, 1);
            int blinks = victim.GetComponentInChildren<PlayerSkinHandler>().blinks;
            g.Do("wait 7.5");
            // By 8.5 s all eight ticks have run: 1 + 8 × 0.3 = 3.4 hits. No packets are left, and
            // the debuff has ended.
            Assert.Equal(1000f - hit * 3.4f, victim.health, 1);
            Assert.Empty(g.C(1).DamagePackets);
            // The decay blinks every 0.14 s.
            Assert.True(victim.GetComponentInChildren<PlayerSkinHandler>().blinks > blinks + 40);
            Assert.Equal(0f, g.C(1).DebuffRemaining);
        }

        [Fact]
        public void TheDebuffDoublesGravityThroughThePatchedFrameMethods()
        {
            // Player 1 at x = 20 is inside the 23.4 radius and gets debuffed; player 2 at x = −30
            // is outside and serves as the control.
            Game g = Nuke(true, "player 0 0", "player 20 0", "player -30 0");
            CharacterData victim = g.P(1).data;
            victim.maxHealth = victim.health = 1000f;
            // Both players press Action1 for one frame, then the test measures their vertical
            // speed a quarter second later.
            g.Do("key Z", "wait 2.05", "pad 1 Action1 1", "pad 2 Action1 1", "wait 0.017", "pad 1 Action1 0", "pad 2 Action1 0", "wait 0.25");
            Assert.True(g.C(1).DebuffRemaining > 0f);
            // Both jump at 12: a quarter second of gravity 20 leaves 7, of gravity 40 leaves 2.
            Assert.Equal(7f, g.P(2).data.playerVel.velocity.y, 0);
            Assert.Equal(2f, victim.playerVel.velocity.y, 0);
        }

        [Fact]
        public void BlastDamageFallsOffToATenthAtTheEdgeAndAPlayerPastItIsSpared()
        {
            // The edge takes a tenth of the base: at d = 0, 165 × 2/3 = 110; at d = 18, 165 × 0.1
            // = 16.5; and just past 18 the damage is 0.
            Assert.Equal(110f, UltimateRules.BlastDamage(165f, 0f, 18f), 2);
            Assert.Equal(16.5f, UltimateRules.BlastDamage(165f, 18f, 18f), 2);
            Assert.Equal(0f, UltimateRules.BlastDamage(165f, 18.01f, 18f));

            // Its body reaches into the circle, but its centre is past the edge.
            Game g = Nuke(false, "player 0 0", "player 18.3 0");
            g.Do("key Z", "wait 1.1");
            Assert.Equal(100f, Health(g, 1));
            Assert.Equal(0f, g.P(1).data.playerVel.velocity.x, 2);
        }

        [Fact]
        public void TheWindupCutsDamageBy80PercentAndRunsTheCastersClockAtAFifth()
        {
            // Both players start at y = 20, high above the floor, so both are falling throughout
            // the half second that is measured.
            Game g = Nuke(false, "player 0 20", "player 30 20");
            g.Do("key Z");
            Vector2 caster = g.P(0).data.playerVel.velocity, other = g.P(1).data.playerVel.velocity;
            g.Do("wait 0.5");
            float fall = g.P(0).data.playerVel.velocity.y - caster.y, otherFall = g.P(1).data.playerVel.velocity.y - other.y;
            // The caster's velocity changes at a fifth of the bystander's rate, which shows its
            // clock running at a fifth.
            Assert.Equal(0.2f, fall / otherFall, 2);
            Assert.Equal(0.2f, g.P(0).GetComponent<Animator>().speed, 3);
            // During the windup a 50 hit is cut by 80% to 10: 100 → 90.
            g.Do("hit 1 0 50");
            Assert.Equal(90f, Health(g, 0), 2);
            // By 1.1 s the cast is over, so a full 50 lands: 90 → 40. The animator speed is back
            // to 1.
            g.Do("wait 0.6", "hit 1 0 50");
            Assert.False(g.C(0).State.Casting);
            Assert.Equal(40f, Health(g, 0), 2);
            Assert.Equal(1f, g.P(0).GetComponent<Animator>().speed, 3);
        }

        [Fact]
        public void SupernovaOverhealOfMaxHealthAbsorbsDamageBeforeHealth()
        {
            // Player 1 at x = 40 is out of range, so only the caster's overheal is in play.
            Game g = Nuke(true, "player 0 0", "player 40 0");
            g.Do("key Z", "wait 2.05");
            Assert.Equal(100f, g.C(0).Overheal);
            Assert.Equal(8f, g.C(0).OverhealRemaining, 0);
            // The 60 comes out of the 100 overheal, leaving 40, and health is untouched.
            g.Do("hit 1 0 60");
            Assert.Equal(100f, Health(g, 0));
            Assert.Equal(40f, g.C(0).Overheal, 2);
            // Of the 50 hit, 40 empties the overheal and the remaining 10 reaches health: 100 →
            // 90.
            g.Do("hit 1 0 50");
            Assert.Equal(90f, Health(g, 0), 2);
            Assert.Equal(0f, g.C(0).Overheal);
        }

        [Fact]
        public void DyingOrTheBattleEndingDuringTheWindupCancelsTheCast()
        {
            Game g = Nuke(false, "player 0 0", "player 9 0", "player -9 0");
            // Player 0 dies 0.5 s into the windup. A further second passes the detonation time,
            // yet nobody is hit and neither zone object is left behind.
            g.Do("key Z", "wait 0.5", "hit 1 0 600", "wait 1");
            Assert.True(g.P(0).data.dead);
            Assert.False(g.C(0).State.Casting);
            Assert.Equal(100f, Health(g, 1));
            Assert.Null(GameObject.Find("Ground Zero — RED ZONE"));
            Assert.Null(GameObject.Find("Ground Zero — DETONATION"));

            g.Do("pick 2 Ground Zero: Nuke");
            g.Charge(2);
            // Player 2 casts with the gamepad's Action4 button. Ending the point halfway through
            // the windup must cancel the cast as well.
            g.Do("pad 2 Action4", "wait 0.5");
            Assert.True(g.C(2).State.Casting);
            g.Do("hook PointEnd", "wait 1");
            Assert.False(g.C(2).State.Casting);
            Assert.Equal(100f, Health(g, 1));
            Assert.Null(GameObject.Find("Ground Zero — DETONATION"));
        }
    }
}
