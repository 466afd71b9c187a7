/*
 * Runs the plugin's example session in-process for one test: Game feeds script commands to
 * Session.Execute, collects what it prints in Output, and finds players and their
 * UltimateController by ID. Settings, singletons and the mouse are shared statics. So each
 * constructor resets the settings and replays GameStart and BattleStart, and the assembly
 * attribute runs tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using PeltaRio.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeltaRio.Tests
{
    /// <summary>The game running in this process, with the plugin loaded: one per test, on an empty map.</summary>
    internal sealed class Game
    {
        /// <summary>
        /// The process ID in the folder name keeps config files from separate test runs apart.
        /// </summary>
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "peltario-tests-" + Environment.ProcessId);
        internal readonly StringWriter Output = new StringWriter();
        internal readonly Session Session;

        internal Game()
        {
            Session = new Session(Output, Folder);
            UltimateSettings.Unlimited.Value = false;
            UltimateSettings.UseMultiplier.Value = true;
            UltimateSettings.Multiplier.Value = 1f;
            UltimateSettings.Key.Value = KeyCode.Z;
            Do("hook GameStart", "hook BattleStart");
        }

        /// <summary>A player's charge goes straight to full.</summary>
        internal void Charge(int id) { C(id).State.Add(100f, 1f); }

        internal void Do(params string[] commands) { foreach (string c in commands) Session.Execute(c); }

        internal Player P(int id) { return PlayerManager.instance.players.First(p => p.playerID == id); }

        internal UltimateController C(int id) { return UltimateController.Get(P(id)); }
    }
}
