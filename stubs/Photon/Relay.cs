// Stand-in for Photon's server: a small relay on this machine's loopback (its port is a
// setting), and the client side of a room joined through it. The relay numbers clients in join
// order, makes the lowest actor the master client and passes each raised event to its receivers
// with the sender's actor number, keeping the content's types.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    /// <summary>Frames are [length][kind][body]; values carry a type tag so both ends agree on types.</summary>
    internal static class Wire
    {
        /// <summary>
        /// Carries events between clients over TCP on the loopback interface, in length-prefixed
        /// frames whose values Write tags with their type and ReadValue reads back. RelayServer
        /// gives each new client the next actor number and a Welcome frame with that number, the
        /// current master (the lowest connected actor) and its tick count. It serves each client on
        /// its own thread, forwarding every Raise frame as an Event frame to the actors the options
        /// select. RelayConnection reads the Welcome in its constructor and keeps the clock offset
        /// for Timestamp. A background thread queues incoming events until Receive drains them on
        /// the game's frame.
        /// </summary>
        internal const byte Raise = 1, Welcome = 2, Event = 3;

        internal static void Send(Stream stream, byte kind, Action<BinaryWriter> body)
        {
            MemoryStream buffer = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(buffer)) { w.Write(kind); body(w); }
            byte[] bytes = buffer.ToArray();
            lock (stream)
            {
                stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        internal static BinaryReader Read(Stream stream)
        {
            byte[] length = ReadExactly(stream, 4);
            return length == null ? null : new BinaryReader(new MemoryStream(ReadExactly(stream, BitConverter.ToInt32(length, 0)) ?? throw new EndOfStreamException()));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(data, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return data;
        }

        internal static void Write(BinaryWriter w, object value)
        {
            switch (value)
            {
                case null: w.Write((byte)0); break;
                case string s: w.Write((byte)1); w.Write(s); break;
                case int i: w.Write((byte)2); w.Write(i); break;
                case float f: w.Write((byte)3); w.Write(f); break;
                case bool b: w.Write((byte)4); w.Write(b); break;
                case int[] ints: w.Write((byte)5); w.Write(ints.Length); foreach (int i in ints) w.Write(i); break;
                case float[] floats: w.Write((byte)6); w.Write(floats.Length); foreach (float f in floats) w.Write(f); break;
                case object[] items: w.Write((byte)7); w.Write(items.Length); foreach (object o in items) Write(w, o); break;
                case byte b: w.Write((byte)8); w.Write(b); break;
                default: throw new ArgumentException("Can't send a " + value.GetType().Name);
            }
        }

        internal static object ReadValue(BinaryReader r)
        {
            switch (r.ReadByte())
            {
                case 0: return null;
                case 1: return r.ReadString();
                case 2: return r.ReadInt32();
                case 3: return r.ReadSingle();
                case 4: return r.ReadBoolean();
                case 5: return Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToArray();
                case 6: return Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadSingle()).ToArray();
                case 7: return Enumerable.Range(0, r.ReadInt32()).Select(_ => ReadValue(r)).ToArray();
                case 8: return r.ReadByte();
                default: throw new InvalidDataException("Unknown value tag");
            }
        }
    }

    /// <summary>The relay: accepts clients on the loopback port and forwards their events.</summary>
    public sealed class RelayServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Dictionary<int, NetworkStream> clients = new Dictionary<int, NetworkStream>();
        private int nextActor = 1;

        public RelayServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true, Name = "Relay accept" }.Start();
        }

        public int Port { get; }

        private int MasterActor { get { lock (clients) return clients.Count == 0 ? 0 : clients.Keys.Min(); } }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                int actor;
                lock (clients) { actor = nextActor++; clients[actor] = stream; }
                Wire.Send(stream, Wire.Welcome, w => { w.Write(actor); w.Write(MasterActor); w.Write(Environment.TickCount64); });
                new Thread(() => Serve(actor, stream)) { IsBackground = true, Name = "Relay actor " + actor }.Start();
            }
        }

        private void Serve(int actor, NetworkStream stream)
        {
            try
            {
                for (BinaryReader r = Wire.Read(stream); r != null; r = Wire.Read(stream))
                {
                    if (r.ReadByte() != Wire.Raise) continue;
                    byte code = r.ReadByte();
                    ReceiverGroup group = (ReceiverGroup)r.ReadByte();
                    int[] targets = (int[])Wire.ReadValue(r);
                    object content = Wire.ReadValue(r);
                    KeyValuePair<int, NetworkStream>[] all;
                    lock (clients) all = clients.ToArray();
                    int master = MasterActor;
                    foreach (KeyValuePair<int, NetworkStream> to in all)
                    {
                        bool receives = targets != null ? targets.Contains(to.Key)
                            : group == ReceiverGroup.All || (group == ReceiverGroup.Others && to.Key != actor) || (group == ReceiverGroup.MasterClient && to.Key == master);
                        if (receives) Wire.Send(to.Value, Wire.Event, w => { w.Write(code); w.Write(actor); Wire.Write(w, content); });
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            lock (clients) clients.Remove(actor);
        }

        public void Dispose() { listener.Stop(); }
    }

    /// <summary>A client in a room through the relay: raised events go out at once, received ones wait for the game's frame.</summary>
    public sealed class RelayConnection : IRoomConnection
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly ConcurrentQueue<EventData> inbox = new ConcurrentQueue<EventData>();
        private readonly long clockOffset;

        public RelayConnection(string host, int port)
        {
            client = new TcpClient(host, port) { NoDelay = true };
            stream = client.GetStream();
            BinaryReader welcome = Wire.Read(stream) ?? throw new IOException("The relay closed the connection.");
            welcome.ReadByte();
            LocalActor = welcome.ReadInt32();
            MasterActor = welcome.ReadInt32();
            clockOffset = welcome.ReadInt64() - Environment.TickCount64;
            new Thread(Listen) { IsBackground = true, Name = "Relay client" }.Start();
        }

        public int LocalActor { get; }
        public int MasterActor { get; }
        public int Timestamp { get { return unchecked((int)(Environment.TickCount64 + clockOffset)); } }

        private void Listen()
        {
            try
            {
                for (BinaryReader r = Wire.Read(stream); r != null; r = Wire.Read(stream))
                {
                    if (r.ReadByte() == Wire.Event) inbox.Enqueue(new EventData { Code = r.ReadByte(), Sender = r.ReadInt32(), CustomData = Wire.ReadValue(r) });
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        public void Raise(byte code, object content, RaiseEventOptions options)
        {
            Wire.Send(stream, Wire.Raise, w =>
            {
                w.Write(code);
                w.Write((byte)options.Receivers);
                Wire.Write(w, options.TargetActors);
                Wire.Write(w, content);
            });
        }

        public void Rpc(int viewId, string method, RpcTarget target, object[] parameters)
        {
            // The RPC target is not passed on: every RPC goes to all other actors, unlike PUN,
            // which routes it by target and keeps buffered RPCs for clients that join later.
            Raise(PhotonView.RpcEventCode, new object[] { viewId, method }.Concat(parameters).ToArray(), new RaiseEventOptions { Receivers = ReceiverGroup.Others });
        }

        public IEnumerable<EventData> Receive()
        {
            while (inbox.TryDequeue(out EventData item)) yield return item;
        }

        public void Leave() { client.Close(); }
    }
}
