// Plain stand-in for Photon PUN: one in-memory room with no server. The host joins it by name as a
// local actor with other players, changes its master client, delivers events and reads what was sent.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
    public class EventData { public byte Code; public object CustomData; public int Sender; }
    public struct SendOptions { public static readonly SendOptions SendReliable = new SendOptions(); }
}

namespace Photon.Realtime
{
    public class Player { public int ActorNumber; }
    public enum ReceiverGroup { Others, All, MasterClient }
    public class RaiseEventOptions { public ReceiverGroup Receivers; }

    public class Room
    {
        public string Name;
        public int MasterClientId;
        public readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable properties)
        {
            foreach (KeyValuePair<object, object> p in properties) CustomProperties[p.Key] = p.Value;
            return true;
        }

        public Player GetPlayer(int actorNumber, bool findMaster = false) { return Players.GetValueOrDefault(actorNumber); }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        public void Deliver(EventData e) { EventReceived?.Invoke(e); }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static bool InRoom { get { return CurrentRoom != null; } }
        public static Player MasterClient { get { return CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId); } }
        public static bool IsMasterClient { get { return InRoom && MasterClient == LocalPlayer; } }
        /// <summary>Events raised for a master client that is not the local player.</summary>
        public static readonly List<EventData> Sent = new List<EventData>();

        /// <summary>Joins room name as actor local with the others; the lowest actor number is master.</summary>
        public static void JoinRoom(string name, int local, params int[] others)
        {
            CurrentRoom = new Room { Name = name, MasterClientId = others.Append(local).Min() };
            foreach (int actor in others.Append(local)) CurrentRoom.Players[actor] = new Player { ActorNumber = actor };
            LocalPlayer = CurrentRoom.Players[local];
        }

        public static void LeaveRoom() { CurrentRoom = null; LocalPlayer = null; Sent.Clear(); }

        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            EventData e = new EventData { Code = code, CustomData = content, Sender = LocalPlayer?.ActorNumber ?? 0 };
            if (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient) NetworkingClient.Deliver(e);
            else Sent.Add(e);
            return true;
        }
    }
}
