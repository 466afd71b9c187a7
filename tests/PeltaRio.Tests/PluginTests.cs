/*
 * Checks that creating a Game loads the plugin completely. All cards register in the order given
 * and each one is in the card choice pool. The config file under BepInEx/config has its four keys.
 * Every class in the plugin assembly that carries a HarmonyPatch attribute owns at least one
 * applied patch.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnboundLib.Cards;
using Xunit;

namespace PeltaRio.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadingThePluginBuildsTheCardsWritesTheConfigAndAppliesEveryPatch()
        {
            new Game();
            string[] titles = CustomCard.cards.Select(c => c.cardName).ToArray();
            Assert.Equal(new[] { "Ground Zero: Nuke", "Ground Zero: Supernova", "Raining Bullets", "Raining Death", "Heat-seeking Missiles", "Orbital Cannon",
                "Peek-a-boo", "Peek-a-boom", "Spiky defense", "Don't miss now", "Invisibility", "Stop right there", "Real fucking gun", "Kaboom bitch" }, titles);
            Assert.All(CustomCard.cards, c => Assert.Contains(c, CardChoice.instance.cards));

            string config = File.ReadAllText(Path.Combine(Game.Folder, "BepInEx", "config", Plugin.Id + ".cfg"));
            foreach (string key in new[] { "Charge multiplier =", "Ultimate key =", "Enable charge multiplier =", "Unlimited charge =" }) Assert.Contains(key, config);

            // Collects the declaring types of all applied patches, of every kind, whose owner is
            // Plugin.Id.
            var owners = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Where(p => p.owner == Plugin.Id).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToArray();
            // The count floor matters because with no classes found, the Assert.All that follows
            // would pass on an empty set.
            Assert.True(patchClasses.Length >= 38);
            Assert.All(patchClasses, t => Assert.Contains(t, owners));
        }
    }
}
