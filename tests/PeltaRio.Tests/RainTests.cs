/*
 * Tests Raining Bullets and Raining Death. Rain() shrinks the main camera's pixel width, places
 * the caster at x = 20 and the target at x = 0, and fills the charge; Dispose puts the width back
 * after each test. The plan test calls RainRules.Plan directly: the plan is the same for the same
 * seed, spread evenly over 25 columns of 0.8 across −10 to 10, and every shot falls through its
 * column's target. The other tests check 55-point damage steps, terrain drilling, line of sight
 * for blasts and poison spreading.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeltaRio.Tests
{
    /// <summary>
    /// Raining Bullets and Raining Death (issue 6). The camera is narrowed to x = ±1 for each test,
    /// so the whole barrage falls on the player standing at x = 0.
    /// </summary>
    public class RainTests : IDisposable
    {
        /// <summary>
        /// The camera and its original width are kept so that Dispose can restore them. The camera
        /// is null if Rain was never called.
        /// </summary>
        private Camera camera;
        private int width;

        public void Dispose() { if (camera != null) camera.pixelWidth = width; }

        /// <summary>Player 0 casts from x = 20; player 1 stands at x = 0 on a floor whose top is at y = −4.5.</summary>
        private Game Rain(bool death, params string[] map)
        {
            Game g = new Game();
            camera = Camera.main;
            width = camera.pixelWidth;
            camera.pixelWidth = 54;
            g.Do("player 20 -4", "player 0 -4", "box 0 -5 90 1", "pick 0 Raining Bullets");
            if (death) g.Do("pick 0 Raining Death");
            g.Do(map);
            g.Charge(0);
            return g;
        }

        private static CharacterData Sturdy(Game g, int id)
        {
            CharacterData data = g.P(id).data;
            // With 10000 health the whole barrage can land without killing the player, so every
            // hit is counted.
            data.maxHealth = data.health = 10000f;
            return data;
        }

        [Fact]
        public void RainingBulletsHitsAPlayerUnderTheRainInStepsOfTheShotDamage()
        {
            Game g = Rain(false);
            CharacterData victim = Sturdy(g, 1);
            g.Do("key Z");
            Assert.NotNull(GameObject.Find("Rain casting seal"));
            g.Do("wait 0.5");
            // Half a second in, the first rain is still running.
            Assert.True(g.C(0).RainRemaining > 0f);
            // A second cast while the rain is still falling moves CastSequence on to 1.
            g.Charge(0);
            g.Do("key Z");
            Assert.Equal(1, g.C(0).State.CastSequence);
            g.Do("wait 2.5");
            float lost = 10000f - victim.health;
            Assert.True(lost >= 2 * 55f);
            // The loss must be a whole number of 55-point shots; for example, 330 rounds to 6 ×
            // 55.
            Assert.Equal(MathF.Round(lost / 55f) * 55f, lost, 2);
            Assert.Equal(100f, g.P(0).data.health);
        }

        [Fact]
        public void RainingDeathHitsAPlayerBehindAThinWall()
        {
            // Only a 0.3-thick wall, at y = −2, covers the player.
            Game g = Rain(true, "box 0 -2 8 0.3");
            g.Do("key Z", "wait 4");
            Assert.True(g.P(1).data.health < 100f);
        }

        [Fact]
        public void TheRainPlanPutsTheShotsInTwentyFiveColumnsFromTheSeedAimedDown()
        {
            RainPlan[] plan = RainRules.Plan(50, -10f, 10f, -5f, 5f, 1234);
            Assert.Equal(plan, RainRules.Plan(50, -10f, 10f, -5f, 5f, 1234));
            Assert.NotEqual(plan.Select(p => p.TargetX), RainRules.Plan(50, -10f, 10f, -5f, 5f, 1235).Select(p => p.TargetX));
            foreach (int count in new[] { 50, 70 })
            {
                int[] columns = new int[25];
                foreach (RainPlan p in RainRules.Plan(count, -10f, 10f, -5f, 5f, 99))
                {
                    // The column index is (x + 10) / 0.8, which gives 0 to 24 for x in [−10, 10).
                    columns[(int)((p.TargetX + 10f) / 0.8f)]++;
                    Assert.True(p.VY < 0f && p.Spawn >= 0f);
                    // Each shot passes its column's point 40% up the area.
                    Assert.Equal(p.TargetX, p.XAt(p.TargetTime), 2);
                    // 40% of the way up from −5 to 5 is −5 + 0.4 × 10 = −1.
                    Assert.Equal(-1f, p.YAt(p.TargetTime), 2);
                }
                // 50 shots give exactly 2 per column; 70 give 2 or 3.
                Assert.All(columns, n => Assert.InRange(n, count / 25, count / 25 + 1));
                Assert.Equal(count, columns.Sum());
            }
        }

        [Fact]
        public void RainingDeathShotsDrillAtMostSevenUnitsOfTerrain()
        {
            // A wall 8 thick, from y = −3 to 5, over the player.
            Game g = Rain(true, "box 0 1 8 8");
            g.Do("key Z", "wait 0.55");
            // The barrage object is fetched while it still exists, so its shots can be inspected
            // after they have finished.
            RainBarrage rain = Resources.FindObjectsOfTypeAll<RainBarrage>().Single();
            g.Do("wait 4");
            Assert.Equal(100f, g.P(1).data.health);
            Assert.All(rain.Shots, s =>
            {
                Assert.False(s.Active);
                Assert.Equal(0f, s.Drill);
                // Shots fall steeper than 1 in 2, so 7 units drilled from the top end between y = −2 and −1.
                Assert.InRange(s.Position.y, -2.05f, -1f);
            });
        }

        [Fact]
        public void RainingDeathBlastsSpareABystanderOutOfSight()
        {
            // The box at x = −1.6 covers y −4.5 to −3, which shields player 3 at x = −2.5 from a
            // blast near x = 0. Player 2 at x = 2.5 has a clear line.
            Game g = Rain(true, "player 2.5 -4", "player -2.5 -4", "box -1.6 -3.75 0.2 1.5");
            g.Do("key Z", "wait 4");
            Assert.True(g.P(2).data.health < 100f);
            Assert.Equal(100f, g.P(3).data.health);
        }

        [Fact]
        public void APoisonedGunSpreadsEachRainHitOverThePoisonTime()
        {
            Game g = Rain(false);
            g.Do("pick 0 Poison");
            CharacterData victim = Sturdy(g, 1);
            g.Do("key Z");
            UltimateController c = g.C(1);
            // Runs at most 120 frames, stopping at the first frame on which a damage packet
            // exists.
            for (int i = 0; i < 120 && c.DamagePackets.Count == 0; i++) PlayerLoop.RunFrame();
            Assert.Equal(10000f, victim.health);
            Assert.All(c.DamagePackets, p =>
            {
                Assert.Equal(12, p.Ticks);
                // Each 55-point hit becomes 12 ticks of about 4.583, one every 0.25 s, for 3 s in
                // all.
                Assert.Equal(55f / 12f, p.TickDamage, 3);
                Assert.Equal(0.25f, p.Interval, 3);
            });
            g.Do("wait 5");
            Assert.Empty(c.DamagePackets);
            float lost = 10000f - victim.health;
            Assert.True(lost >= 55f);
            // Twelve ticks of 55/12 each add up to 55, give or take the float sums.
            Assert.Equal(MathF.Round(lost / 55f) * 55f, lost, 0.5);
        }
    }
}
