/*
 * Tests how the plugin behaves over the network, in two ways. The first test starts two real
 * processes of the example game, one creating a room on a free loopback port and one joining it,
 * and compares the status text each one prints. The other two tests stay in-process: they join
 * PhotonNetwork to the fake Room and feed events straight to the plugin through Receive, then
 * check which events take effect. Receive puts a marker string in slot 0 and the test's values
 * after it, so each call below must match the value layout that Plugin.OnEvent expects. Each
 * in-process test leaves the room in a finally block, so the next test does not start already
 * joined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

namespace PeltaRio.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void AClientsNukeIsHonouredByTheMasterAndItsDamageLandsOnBoth()
        {
            // Binding to port 0 makes the OS pick a free loopback port; the port number is read
            // and the listener released so the master's room can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Both processes build the same scene, a floor with Raining Bullets for player 0 and
            // the Nuke for player 1, so their player indices line up.
            string setup = "box 0 -1 70 1\npick 0 Raining Bullets\npick 1 Ground Zero: Nuke\n";
            // In the master's copy, player 1 belongs to actor 2, the client. The 10 s wait keeps
            // the master in the room until the client has cast and the blast has landed, and only
            // then does it print its status.
            Process master = Start("room create " + port + "\nplayer -5 0\nplayer 5 0 actor 2\n" + setup + "menu toggle on\nwait 10\nstatus\n");
            // In the client's copy, player 0 is actor 1 (the master) and player 1 is its own. It
            // waits 2 s for the join, presses Z to cast the Nuke, prints status while arming and
            // prints it again after the blast.
            Process client = Start("room join " + port + "\nplayer -5 0 actor 1\nplayer 5 0\n" + setup + "wait 2\nkey Z\nwait 0.2\nstatus\nwait 2\nstatus\n");
            // ReadToEnd returns only once a process closes its output, so both scripts have run to
            // the end before the exit checks.
            string clientText = client.StandardOutput.ReadToEnd(), masterText = master.StandardOutput.ReadToEnd();
            Assert.True(client.WaitForExit(30000) && master.WaitForExit(30000));
            Assert.Contains("HUD: GROUND ZERO: NUKE | ARMING", clientText);
            // Player 0 is 10 units from the caster: 165 × (2/3 − 0.5667 × 10/18) ≈ 58.06, which
            // leaves 41.94.
            Assert.Contains("player 0 team 0: health 41.94/100.00", clientText);
            Assert.Contains("player 0 team 0: health 41.94/100.00", masterText);
        }

        /// <summary>
        /// Each process gets a fresh folder under Game.Folder that holds its own script.txt. The
        /// folder is also the working directory, so the relative "script.txt" argument finds that
        /// copy. Only stdout is redirected, and the caller must drain it.
        /// </summary>
        private static Process Start(string script)
        {
            string folder = Path.Combine(Game.Folder, "client-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "script.txt"), script);
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = folder };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PeltaRio.Example.dll"));
            start.ArgumentList.Add("script.txt");
            return Process.Start(start);
        }

        /// <summary>A room seen from one client: events are handed to the plugin by hand.</summary>
        private sealed class Room : IRoomConnection
        {
            /// <summary>
            /// The tests set LocalActor equal to MasterActor to make this client the master, and
            /// set them different to make it a client.
            /// </summary>
            public int LocalActor { get; set; }
            public int MasterActor { get; set; }
            public int Timestamp { get { return 0; } }
            public readonly List<object[]> Sent = new List<object[]>();
            /// <summary>
            /// Every outgoing event's content is recorded in Sent as object[]; content of any other
            /// type would throw on the cast.
            /// </summary>
            public void Raise(byte code, object content, RaiseEventOptions options) { Sent.Add((object[])content); }
            public void Rpc(int viewId, string method, RpcTarget target, object[] parameters) { }
            /// <summary>
            /// Nothing ever arrives through the connection itself, so events reach the plugin only
            /// through the Receive helper below.
            /// </summary>
            public IEnumerable<EventData> Receive() { return new EventData[0]; }
            public void Leave() { }
        }

        /// <summary>
        /// Sends the plugin one event from actor "sender". For example, Receive(2, 1, Plugin.Epoch,
        /// 1) delivers { marker, 1, epoch, 1 } from actor 2.
        /// </summary>
        private static void Receive(int sender, params object[] values)
        {
            object[] data = new object[values.Length + 1];
            data[0] = "zip.ultimates.v9";
            Array.Copy(values, 0, data, 1, values.Length);
            Plugin.Instance.OnEvent(new EventData { Code = 173, Sender = sender, CustomData = data });
        }

        [Fact]
        public void TheMasterTakesRequestsOnlyFromTheOwnerAndEachSerialOnce()
        {
            Game g = new Game();
            g.Do("player -5 0", "player 5 0 actor 2", "player 9 0 actor 2", "pick 0 Raining Bullets", "pick 1 Ground Zero: Nuke", "pick 2 Peek-a-boo");
            PhotonNetwork.JoinRoom(new Room { LocalActor = 1, MasterActor = 1 });
            try
            {
                g.Do("wait 0.05");
                // Player 1's charge is filled so that a valid cast request from its owner can be
                // honoured.
                g.Charge(1);
                // Each of the next three requests is refused: actor 3 does not own player 1, Epoch
                // − 1 is stale, and the extra trailing value gives the wrong length.
                Receive(3, 1, Plugin.Epoch, 1);
                Receive(2, 1, Plugin.Epoch - 1, 1);
                Receive(2, 1, Plugin.Epoch, 1, 0);
                Assert.False(g.C(1).State.Casting);
                // The same request from owner actor 2, with the current epoch and the exact
                // length, does start the cast.
                Receive(2, 1, Plugin.Epoch, 1);
                Assert.True(g.C(1).State.Casting);
                // A proc damage request of the Peek holder: the same serial lands once.
                object[] hit = { 19, Plugin.Epoch, 0, 2, 10f, 0, 7 };
                // Sending the same array twice repeats serial 7, so only one 10-point hit lands:
                // 100 → 90.
                Receive(2, hit);
                Receive(2, hit);
                Assert.Equal(90f, g.P(0).data.health);
                // Changing only the last value gives a new serial, so a second hit lands: 90 → 80.
                hit[6] = 8;
                Receive(2, hit);
                Assert.Equal(80f, g.P(0).data.health);
            }
            finally { PhotonNetwork.LeaveRoom(); }
        }

        [Fact]
        public void AClientFollowsOnlyTheMastersCurrentEpochAndResetsOnANewOne()
        {
            Game g = new Game();
            g.Do("player -5 0 actor 1", "player 5 0", "pick 0 Ground Zero: Nuke");
            PhotonNetwork.JoinRoom(new Room { LocalActor = 2, MasterActor = 1 });
            try
            {
                int epoch = Plugin.Epoch;
                // A state message from the master (actor 1) at the current epoch sets player 0's
                // charge to 40.
                Receive(1, 6, epoch, 0, 1, 40f, 0f, 0, 0);
                Assert.Equal(40f, g.C(0).State.Charge);
                // None of these four apply, and the charge stays 40. They fail because the sender
                // is not the master, the epoch is old, one value is missing, or a string stands
                // where the charge float goes.
                Receive(2, 6, epoch, 0, 2, 60f, 0f, 0, 0);
                Receive(1, 6, epoch - 1, 0, 3, 60f, 0f, 0, 0);
                Receive(1, 6, epoch, 0, 4, 60f, 0f, 0);
                Receive(1, 6, epoch, 0, 5, "x", 0f, 0, 0);
                Assert.Equal(40f, g.C(0).State.Charge);
                // A new epoch resets the match before the packet applies.
                g.C(0).DamagePackets.Add(new UltimateDamagePacket { Ticks = 3 });
                // A message carrying only a 0 and epoch + 1 from the master is enough to advance
                // Plugin.Epoch and reset charge and packets.
                Receive(1, 0, epoch + 1);
                Assert.Equal(epoch + 1, Plugin.Epoch);
                Assert.Equal(0f, g.C(0).State.Charge);
                Assert.Empty(g.C(0).DamagePackets);
            }
            finally { PhotonNetwork.LeaveRoom(); }
        }
    }
}
