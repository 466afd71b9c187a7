/*
 * Plays the rifle and its rocket upgrade through the example's script commands and checks health,
 * ammo, shot counts and output. Each test builds a fresh Game, places players and boxes with Do
 * and fills a charge with Charge. It then aims with the mouse or a gamepad stick, equips with the
 * ultimate key or the pad's Action4, and holds fire for a measured wait. The wait sets how many
 * rounds leave: at ten a second, a 0.35 s hold fires at 0, 0.1, 0.2 and 0.3 s. Input.mousePosition
 * is static, so the class restores it after each test.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeltaRio.Tests
{
    /// <summary>Real fucking gun and Kaboom bitch, played through the example.</summary>
    public class ArsenalTests : IDisposable
    {
        /// <summary>
        /// Read when xUnit creates the instance for a test, so Dispose can put the shared static
        /// mouse position back for the next test.
        /// </summary>
        private readonly Vector3 mouse = Input.mousePosition;

        public void Dispose() { Input.mousePosition = mouse; }

        /// <summary>Two players 10 apart on a floor; player P holds the rifle at full charge.</summary>
        private static Game Armed(int p, params string[] map)
        {
            // The extra map strings run after the base floor and players, so ThroughWall's wall
            // stands on the same floor; the rifle is picked before Charge fills player p's meter,
            // which lets a single Z press equip it.
            Game g = new Game();
            g.Do("player -5 0", "player 5 0", "box 0 -1 70 1");
            g.Do(map);
            g.Do("pick " + p + " Real fucking gun");
            g.Charge(p);
            return g;
        }

        [Fact]
        public void TheRifleFiresTenRoundsASecondAtTheMouseEachTaking7Point5Percent()
        {
            Game g = Armed(0);
            // Z equips the rifle, and status shows the full 30-round magazine before any round is
            // fired.
            g.Do("mouse 5 0", "key Z", "status");
            Assert.Contains("HUD: REAL FUCKING GUN | 30 / 30 | FIRE · [Z] HOLSTER", g.Output.ToString());
            // Four rounds in 0.35 s take the magazine from 30 to 26 and, at 7.5 each, player 1
            // from 100 to 70; the 0.2 s wait after release lets rounds in flight land before
            // health is read.
            g.Do("fire 0 on", "wait 0.35", "fire 0 off", "wait 0.2");
            Assert.Equal(26, g.C(0).Arsenal.Ammo);
            Assert.Equal(70f, g.P(1).data.health, 3);
        }

        [Fact]
        public void AGamepadEquipsWithYAndFiresAtTheStickAim()
        {
            Game g = Armed(1);
            // Stick X at -1 aims from player 1 at 5 toward player 0 at -5, and Action4 equips;
            // 0.15 s of fire gives rounds at 0 and 0.1 s, 2 × 7.5 = 15, so 85 is left.
            g.Do("pad 1 RightStickX -1", "pad 1 Action4", "fire 1 on", "wait 0.15", "fire 1 off", "wait 0.2");
            Assert.Equal(85f, g.P(0).data.health, 3);
        }

        [Fact]
        public void KaboomRocketsBlowUpOnTheTargetAndHurtTheOwnerAtHalfDamageWithTripleKnockback()
        {
            Game g = new Game();
            g.Do("player -2 0", "player 2 0", "box 0 -1 70 1", "pick 0 Real fucking gun", "pick 0 Kaboom bitch");
            g.Charge(0);
            g.Do("mouse 2 0", "key Z", "fire 0 on", "wait 0.1", "fire 0 off", "wait 0.2");
            Assert.Equal(2, g.C(0).Arsenal.Ammo);
            // Player 1 loses 70 to the rocket; the owner, 4 away, is only checked within 65 to 99,
            // the low end being 100 minus half of 70.
            Assert.Equal(30f, g.P(1).data.health, 3);
            Assert.InRange(g.P(0).data.health, 65f, 99f);
            // The owner must move left faster than the target moves right by more than 10, which
            // is how the tripled knockback on the owner shows here.
            Assert.True(-g.P(0).data.playerVel.velocity.x > g.P(1).data.playerVel.velocity.x + 10f);
        }

        /// <summary>A damagable object that is no player, as the game's breakable props are.</summary>
        private sealed class Crate : Damagable
        {
            /// <summary>
            /// Sums the length of each damage vector passed to CallTakeDamage; both TakeDamage
            /// overloads do nothing, so only the CallTakeDamage path is measured.
            /// </summary>
            internal float Taken;
            public override void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true) { Taken += damage.magnitude; }
            public override void TakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false) { }
            public override void TakeDamage(Vector2 damage, Vector2 position, Color dmgColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false) { }
        }

        [Fact]
        public void ARocketOnAWallHurtsANearbyObjectByItsDistance()
        {
            Game g = new Game();
            g.Do("player -2 0", "player 20 0", "box 0 -1 70 1", "box 3 2 1 6", "pick 0 Real fucking gun", "pick 0 Kaboom bitch");
            // The crate gets a BoxCollider2D and is set at (0, 3), off the line of fire from
            // player 0 at -2 to the wall at x 3.
            Crate crate = new GameObject("Crate", typeof(BoxCollider2D)).AddComponent<Crate>();
            crate.transform.position = new Vector3(0f, 3f, 0f);
            g.Charge(0);
            g.Do("mouse 3 0", "key Z", "fire 0 on", "wait 0.1", "fire 0 off", "wait 0.2");
            // The blast at the wall is about 3.2 from the crate's nearest corner, not a direct hit.
            Assert.InRange(crate.Taken, 45f, 60f);
        }

        /// <summary>One round from player 1 toward player 0 through the given wall.</summary>
        private static float ThroughWall(string wall)
        {
            // A 0.05 s press fires exactly one round, as the Shots assert checks, so the returned
            // health is 100 or 92.5 after one 7.5 hit.
            Game g = Armed(1, wall);
            g.Do("pad 1 RightStickX -1", "pad 1 Action4", "fire 1 on", "wait 0.05", "fire 1 off", "wait 0.2");
            Assert.Equal(1, g.C(1).Arsenal.Shots);
            return g.P(0).data.health;
        }

        [Fact]
        public void RoundsPierceUpToABodyWidthOfTerrainAndAnyPhysicsProp()
        {
            // A 0.8 wall lets the round through and a 1.5 wall stops it, bracketing the body
            // width; the wall marked prop lets it through even at 3.
            Assert.Equal(92.5f, ThroughWall("box 0 2 0.8 8"), 3);
            Assert.Equal(100f, ThroughWall("box 0 2 1.5 8"), 3);
            Assert.Equal(92.5f, ThroughWall("box 0 2 3 8 prop"), 3);
        }

        [Fact]
        public void ABlockingPlayerReflectsTheRoundWhichBecomesTheirs()
        {
            Game g = Armed(1);
            // Player 0 blocks before the round arrives; the one live shot then belongs to player 0
            // and moves toward +x, back at player 1 at 5, and player 0 takes nothing.
            g.Do("pad 1 RightStickX -1", "pad 1 Action4", "block 0", "fire 1 on", "wait 0.05", "fire 1 off", "wait 0.05");
            ArsenalProjectiles.Shot shot = ArsenalProjectiles.Shots.Single();
            Assert.Equal(100f, g.P(0).data.health, 3);
            Assert.Same(g.P(0), shot.Owner);
            Assert.True(shot.Direction.x > 0f);
        }

        [Fact]
        public void PressingTheKeyAgainHolstersTheRifleAndTheRestIsLost()
        {
            Game g = Armed(0);
            UltimateController c = g.C(0);
            // A second Z after four rounds holsters the rifle, and the rest of the magazine drops
            // to 0 instead of being kept.
            g.Do("mouse 5 0", "key Z", "fire 0 on", "wait 0.35", "key Z");
            Assert.False(c.Arsenal.Active);
            Assert.Equal(0, c.Arsenal.Ammo);
            int shots = c.Arsenal.Shots;
            // A later Z must not equip again: the charge was spent on the first equip and stays 0,
            // so the shot count does not change.
            g.Do("wait 0.4", "key Z", "wait 0.3");
            Assert.False(c.Arsenal.Active);
            Assert.Equal(shots, c.Arsenal.Shots);
            Assert.Equal(0f, c.State.Charge);
        }

        [Fact]
        public void TheOwnGunIsLockedWhileTheRifleIsOutAndUntilFireIsReleasedAfterTheLastRound()
        {
            Game g = Armed(0);
            // The first shoot comes while the rifle is out and is refused; setting Ammo to 1 makes
            // the next held fire use the last round and put the rifle away.
            g.Do("mouse 5 0", "key Z", "shoot 0 5 0");
            g.C(0).Arsenal.Ammo = 1;
            g.Do("fire 0 on", "wait 0.1");
            Assert.False(g.C(0).Arsenal.Active);
            Assert.Equal(1, g.C(0).Arsenal.Shots);
            // Fire is still held, so the second shoot is refused too; only after release does the
            // player's own gun fire, giving the three output lines in this order.
            g.Do("shoot 0 5 0", "fire 0 off", "wait 0.2", "shoot 0 5 0");
            Assert.Equal(new[] { "player 0's gun doesn't fire", "player 0's gun doesn't fire", "player 0 shoots" },
                g.Output.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.EndsWith(" shoots") || l.EndsWith("doesn't fire")).ToArray());
        }
    }
}
