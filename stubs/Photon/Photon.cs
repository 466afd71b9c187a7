// Stand-in for Photon PUN 2: the network state the mod reads (offline until a room is joined),
// event raising and dispatch to callback targets, and PhotonView with its RPCs reaching the
// same-named methods on the view's GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Imitates the parts of Photon PUN the game uses. PhotonNetwork holds one room connection and
    /// raises events through it. Once a frame, PhotonHandler passes received events to the
    /// IOnEventCallback targets, except RPC events, which PhotonView.Deliver sends to the view with
    /// the matching ViewID. Without a room it acts as offline, with every view local.
    /// </summary>
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public int ActorNumber { get; }
        public override string ToString() { return "#" + ActorNumber; }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
        public int[] TargetActors { get; set; }
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    /// <summary>What a room connection does for PhotonNetwork; the relay client in Relay.cs is one.</summary>
    public interface IRoomConnection
    {
        int LocalActor { get; }
        int MasterActor { get; }
        int Timestamp { get; }
        void Raise(byte code, object content, RaiseEventOptions options);
        void Rpc(int viewId, string method, RpcTarget target, object[] parameters);
        /// <summary>Events received since the last call, in order.</summary>
        IEnumerable<EventData> Receive();
        void Leave();
    }

    public static class PhotonNetwork
    {
        private static readonly List<object> targets = new List<object>();
        private static IRoomConnection room;
        private static bool offlineMode;

        public static bool InRoom { get { return room != null; } }
        public static bool OfflineMode { get { return offlineMode; } set { offlineMode = value; } }
        /// <summary>
        /// Outside a room this gives true even with offline mode off, unlike PUN, which gives true
        /// there only in offline mode.
        /// </summary>
        public static bool IsMasterClient { get { return room == null || room.MasterActor == room.LocalActor; } }
        public static Player LocalPlayer { get { return room != null ? Actor(room.LocalActor) : null; } }
        public static Player MasterClient { get { return room != null && room.MasterActor > 0 ? Actor(room.MasterActor) : null; } }

        /// <summary>Milliseconds on the room's clock; offline, the game's unscaled time.</summary>
        public static int ServerTimestamp { get { return room != null ? room.Timestamp : (int)(Time.unscaledTime * 1000f); } }

        private static readonly Dictionary<int, Player> actors = new Dictionary<int, Player>();

        private static Player Actor(int number)
        {
            if (!actors.TryGetValue(number, out Player player)) actors[number] = player = new Player(number);
            return player;
        }

        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) { targets.Remove(target); }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (room == null) return false;
            room.Raise(eventCode, eventContent, raiseEventOptions ?? new RaiseEventOptions());
            return true;
        }

        /// <summary>Host side: joins a room through a connection; from then on events go through it.</summary>
        public static void JoinRoom(IRoomConnection connection)
        {
            room = connection;
            offlineMode = false;
            if (handler == null) UnityEngine.Object.DontDestroyOnLoad(handler = new GameObject("PhotonMono", typeof(PhotonHandler)));
        }

        private static GameObject handler;

        public static void LeaveRoom()
        {
            room?.Leave();
            room = null;
        }

        internal static void SendRpc(PhotonView view, string method, RpcTarget target, object[] parameters)
        {
            if (room != null && target != RpcTarget.MasterClient) room.Rpc(view.ViewID, method, target, parameters);
        }

        /// <summary>Once a frame on the game's thread: hands the events received since the last call to the callback targets.</summary>
        internal static void DispatchIncoming()
        {
            if (room == null) return;
            foreach (EventData e in room.Receive().ToArray())
            {
                if (e.Code == PhotonView.RpcEventCode) { PhotonView.Deliver(e); continue; }
                foreach (IOnEventCallback target in targets.OfType<IOnEventCallback>().ToArray()) target.OnEvent(e);
            }
        }
    }

    /// <summary>Hands received events to the game once a frame, on the game's thread.</summary>
    [DefaultExecutionOrder(-500)]
    public class PhotonHandler : MonoBehaviour
    {
        private void Update() { PhotonNetwork.DispatchIncoming(); }
    }

    public class PhotonView : MonoBehaviour
    {
        internal const byte RpcEventCode = 200;
        private static int nextViewId = 1000;
        private int ownerActor;

        public int ViewID { get; set; } = nextViewId++;

        /// <summary>The actor that owns the view; 0 means the local client, as offline.</summary>
        public int OwnerActorNr
        {
            get { return ownerActor != 0 ? ownerActor : PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0; }
            set { ownerActor = value; }
        }

        public bool IsMine
        {
            get { return !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber; }
        }

        public Photon.Realtime.Player Owner { get { return PhotonNetwork.InRoom ? new Photon.Realtime.Player(OwnerActorNr) : null; } }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // An RPC aimed at MasterClient is never sent over the connection, so it runs only if
            // this client is master, unlike PUN, which delivers it to the master client.
            bool local = target != RpcTarget.Others && target != RpcTarget.OthersBuffered && (target != RpcTarget.MasterClient || PhotonNetwork.IsMasterClient);
            PhotonNetwork.SendRpc(this, methodName, target, parameters);
            if (local) Invoke(methodName, parameters);
        }

        internal void Invoke(string methodName, object[] parameters)
        {
            foreach (MonoBehaviour component in gameObject.GetComponents<MonoBehaviour>())
            {
                // Any method with this name and parameter count is called, with or without
                // [PunRPC], unlike PUN, which calls only methods marked with that attribute.
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || method.GetParameters().Length != parameters.Length) continue;
                method.Invoke(component, parameters);
            }
        }

        internal static void Deliver(EventData e)
        {
            if (!(e.CustomData is object[] data) || data.Length < 2) return;
            int viewId = Convert.ToInt32(data[0]);
            PhotonView view = Resources.FindObjectsOfTypeAll<PhotonView>().FirstOrDefault(v => v.ViewID == viewId);
            if (view != null) view.Invoke((string)data[1], data.Skip(2).ToArray());
        }
    }
}
