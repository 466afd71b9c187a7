/*
 * Checks how ultimate charge is earned, kept, reset and spent, how the HUD shows it, and how the
 * settings page and config file control it. Duel gives a two-player floor with player 0 holding
 * the chosen ultimate, and hits and waits then raise charge, read back through C(id).State. The
 * counts here imply 0.1 charge per point of damage dealt or taken, scaled by the card's gain and
 * the multiplier: 50 taken gives a Nuke holder 5. Settings are static, so Game resets them and the
 * migration test rebinds the plugin's own config in finally.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace PeltaRio.Tests
{
    public class ChargeTests
    {
        private static Game Duel(string card = "Ground Zero: Nuke")
        {
            Game g = new Game();
            g.Do("player -5 0", "player 5 0", "box 0 -1 70 1", "pick 0 " + card);
            return g;
        }

        [Fact]
        public void ChargeComesFromHitsDeathsAndTimeAndLastsUntilTheNextGame()
        {
            Game g = Duel();
            g.Do("pick 1 Raining Bullets", "hit 1 0 50", "hit 0 1 100", "wait 10.1");
            // Nuke (gain 1): 5 taken + 10 dealt + 5 final blow + 1 for 10 s alive.
            Assert.Equal(21f, g.C(0).State.Charge, 3);
            // Rain (gain 2): (5 dealt + 10 taken + 10 death) x 2.
            Assert.Equal(50f, g.C(1).State.Charge, 3);
            // Point and round ends keep the 21; only a new game clears it.
            g.Do("hook PointEnd", "hook RoundEnd");
            Assert.Equal(21f, g.C(0).State.Charge, 3);
            g.Do("hook GameStart");
            Assert.Equal(0f, g.C(0).State.Charge);
        }

        [Fact]
        public void ChargeFromDamageCountsOnlyEnemiesAndIsCutByLifeSteal()
        {
            Game g = Duel();
            // Player 2 joins at (0, 5) on team 0, player 0's team, so its hits on player 0 are
            // team damage.
            g.Do("player 0 5 team 0", "pick 1 Raining Bullets");
            g.P(0).data.stats.lifeSteal = 0.5f;
            // Dealing 50 would give 5; with lifeSteal at 0.5, player 0 gets 4.
            g.Do("hit 0 1 50");
            Assert.Equal(4f, g.C(0).State.Charge, 3);
            // A teammate's hit and a self-hit give player 0 no charge.
            g.Do("hit 2 0 30", "hit 0 0 30");
            Assert.Equal(4f, g.C(0).State.Charge, 3);
            // An ultimate's own hit gives its owner nothing; the victim still gains.
            UltimateDamage.Deliver(g.P(1).data, g.P(0), 20f);
            Assert.Equal(4f, g.C(0).State.Charge, 3);
            // Player 1's 14 is 5 for the 50 taken earlier plus 2 for these 20, times Rain's gain
            // of 2.
            Assert.Equal((5f + 2f) * 2f, g.C(1).State.Charge, 3);
            // Losing the ultimate card drops the charge.
            g.P(0).data.currentCards.Clear();
            // The charge drops within one 0.1 s wait after the card list is emptied.
            g.Do("wait 0.1");
            Assert.Equal(0f, g.C(0).State.Charge);
        }

        [Fact]
        public void TheHudShowsEachHoldersMeterAndTheReadyFrame()
        {
            Game g = Duel();
            // 50 taken gives 5 charge, shown as 5% while charging.
            g.Do("pick 1 Raining Bullets", "hit 1 0 50", "wait 0.1", "status");
            Assert.Contains("HUD: GROUND ZERO: NUKE | 5% | ULTIMATE CHARGING", g.Output.ToString());
            g.Charge(0);
            g.Charge(1);
            g.Do("wait 0.1", "status");
            string text = g.Output.ToString();
            Assert.Contains("HUD: GROUND ZERO: NUKE | 100% | [Z]  DETONATE", text);
            Assert.Contains("HUD: RAINING BULLETS | 100% | [Y]  UNLEASH", text);
            Assert.Contains("alive, gold frame", Line(text, "player 0 team"));
            g.Do("key Z", "status");
            text = g.Output.ToString();
            // Only the last status block, from its final "t=" onward, is searched, since earlier
            // blocks still show the ready state.
            Assert.Contains("HUD: GROUND ZERO: NUKE | ARMING | 1.0s TO DETONATION", text.Substring(text.LastIndexOf("t=")));
            // Casting removes the gold ready frame from player 0's status line.
            Assert.DoesNotContain("gold frame", Line(text, "player 0 team"));
        }

        private static string Line(string text, string start)
        {
            // Takes the last matching line, so a test reads the newest status output.
            return text.Split('\n').Last(l => l.StartsWith(start));
        }

        [Fact]
        public void TheSettingsPageSetsTheMultiplierUnlimitedChargeAndTheKey()
        {
            Game g = Duel();
            string file = Chainloader.PluginInfos[Plugin.Id].Config.ConfigFilePath;
            // The slider value 2.47 is stored as 2.5, and 20 taken then gives 2 × 2.5 = 5 charge.
            g.Do("menu slider 2.47");
            Assert.Contains("Charge multiplier = 2.5", File.ReadAllText(file));
            g.Do("hit 1 0 20");
            Assert.Equal(5f, g.C(0).State.Charge, 3);
            // After the second button press, Escape leaves the key at the X chosen by the first.
            g.Do("menu button", "key X", "menu button", "key Escape", "menu close");
            Assert.Equal(KeyCode.X, UltimateSettings.Key.Value);
            Assert.Contains("Ultimate key = X", File.ReadAllText(file));
            // Turning unlimited charge on fills the meter to 100 within a 0.1 s wait.
            g.Do("menu toggle on", "wait 0.1");
            Assert.Equal(100f, g.C(0).State.Charge);
            // Z no longer casts once the key is X.
            g.Do("key Z");
            Assert.False(g.C(0).State.Casting);
            g.Do("key X");
            Assert.True(g.C(0).State.Casting);
        }

        [Fact]
        public void AnOldConfigFileIsMigrated()
        {
            string folder = Path.Combine(Game.Folder, "old");
            Directory.CreateDirectory(folder);
            // The finally block rebinds the settings to the plugin's own config, so later tests
            // don't use this scratch file.
            try
            {
                // A multiplier of 50 alone becomes unlimited charge with the multiplier reset to
                // 1; 50 with the multiplier disabled becomes 1 without unlimited charge; 3 is kept
                // as 3.
                foreach ((string old, bool unlimited) in new[] { ("Charge multiplier = 50\n", true), ("Charge multiplier = 50\nEnable charge multiplier = false\n", false), ("Charge multiplier = 3\n", false) })
                {
                    string path = Path.Combine(folder, "x.cfg");
                    File.WriteAllText(path, "[Gameplay]\n" + old);
                    // ConfigFile's second argument true saves the file when it is opened, which
                    // the Unlimited charge line check then reads.
                    UltimateSettings.Bind(new ConfigFile(path, true));
                    Assert.Equal(unlimited, UltimateSettings.Unlimited.Value);
                    Assert.Equal(old.Contains("= 3") ? 3f : 1f, UltimateSettings.Multiplier.Value);
                    Assert.True(UltimateSettings.UseMultiplier.Value);
                    Assert.Contains("Unlimited charge = " + (unlimited ? "true" : "false"), File.ReadAllText(path));
                }
            }
            finally { UltimateSettings.Bind(Chainloader.PluginInfos[Plugin.Id].Config); }
        }

        [Fact]
        public void UnlimitedChargeRefillsOnlyWhenNoUltimateIsBusy()
        {
            Game g = Duel();
            UltimateSettings.Unlimited.Value = true;
            // Casting spends the charge; 0.5 s later the cast is still busy and the meter stays at
            // 0.
            g.Do("wait 0.1", "key Z", "wait 0.5");
            Assert.True(g.C(0).State.Casting);
            Assert.Equal(0f, g.C(0).State.Charge);
            // By 1.1 s after the key press the cast is over and the meter refills to 100.
            g.Do("wait 0.6");
            Assert.Equal(100f, g.C(0).State.Charge);
        }

        [Fact]
        public void TheUltimateKeyDoesNothingWhileAGateIsClosed()
        {
            Game g = Duel();
            g.Charge(0);
            // Closes one gate, checks that Z starts no cast, then reopens the gate before the next
            // one.
            void Closed(System.Action close, System.Action open)
            {
                close();
                g.Do("key Z");
                Assert.False(g.C(0).State.Casting);
                open();
            }
            Closed(() => GameManager.lockInput = true, () => GameManager.lockInput = false);
            Closed(() => g.P(0).data.isStunned = true, () => g.P(0).data.isStunned = false);
            Closed(() => g.P(0).data.isSilenced = true, () => g.P(0).data.isSilenced = false);
            Closed(() => TimeHandler.instance.baseTimeScale = 0f, () => TimeHandler.instance.baseTimeScale = 1f);
            Closed(() => CardChoice.instance.StartPick(0, PickerType.Player), () => CardChoice.instance.EndPick());
            // PointEnd closes the last gate and BattleStart reopens it.
            Closed(() => g.Do("hook PointEnd"), () => g.Do("hook BattleStart"));
            // With every gate open again, Z casts.
            g.Do("wait 0.4", "key Z");
            Assert.True(g.C(0).State.Casting);
            // A point end during the cast stops it and leaves no enabled NukeWorldEffect named RED
            // ZONE.
            g.Do("hook PointEnd", "wait 0.05");
            Assert.False(g.C(0).State.Casting);
            Assert.Empty(Resources.FindObjectsOfTypeAll<NukeWorldEffect>().Where(e => e.isActiveAndEnabled && e.name.Contains("RED ZONE")).ToArray());
        }
    }
}
