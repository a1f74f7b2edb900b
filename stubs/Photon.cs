// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): a plain replacement for the
// network and its server. Only the members the plug-in calls, plus the inbound side that the example and tests
// drive: enter a room of given players with a given master, hand an event to the registered callbacks, and
// read the events that were sent.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>A missing key reads as null, as in Photon.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out object value) ? value : null; set => base[key] = value; }
    }
    public class EventData { public byte Code; public int Sender; public object CustomData; }
    public struct SendOptions { public bool Reliability; public static readonly SendOptions SendReliable = new() { Reliability = true }; }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }
    public enum EventCaching { DoNotCache }
    public class RaiseEventOptions { public int[] TargetActors; public EventCaching CachingOption; }

    public class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public int ActorNumber { get; }
        public bool IsLocal => Photon.Pun.PhotonNetwork.LocalPlayer == this;
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.MasterClient == this;
        public Hashtable CustomProperties { get; } = new();
        /// <summary>Merges the changes into CustomProperties; a null value removes the key.</summary>
        public bool SetCustomProperties(Hashtable changes)
        {
            foreach (KeyValuePair<object, object> change in changes) if (change.Value == null) CustomProperties.Remove(change.Key); else CustomProperties[change.Key] = change.Value;
            return true;
        }
    }

    public class Room { public Dictionary<int, Player> Players { get; } = new(); public int MasterClientId { get; set; } }
}

namespace Photon.Pun
{
    public struct PhotonMessageInfo { public PhotonMessageInfo(Player sender) { Sender = sender; } public Player Sender { get; } }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new();
        private int id;
        public int ViewID { get => id; set { id = value; views[value] = this; } }
        public static PhotonView Find(int viewId) => views.TryGetValue(viewId, out PhotonView view) && view ? view : null;
    }

    /// <summary>One event that RaiseEvent sent, with the actors it was sent to.</summary>
    public readonly record struct SentEvent(byte Code, object Content, int[] Targets);

    public static class PhotonNetwork
    {
        private static readonly List<object> targets = new();
        public static Player LocalPlayer { get; private set; } = new(-1);
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => CurrentRoom?.Players.GetValueOrDefault(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => CurrentRoom?.Players.Values.OrderBy(player => player.ActorNumber).ToArray() ?? Array.Empty<Player>();
        /// <summary>Every event sent since it was last cleared, in order.</summary>
        public static readonly List<SentEvent> Sent = new();
        public static void AddCallbackTarget(object target) => targets.Add(target);
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Sent.Add(new(eventCode, eventContent, raiseEventOptions.TargetActors ?? CurrentRoom.Players.Keys.ToArray()));
            return true;
        }

        /// <summary>The server's part: this player enters a new room with the given players and master.</summary>
        public static Room EnterRoom(int local, int master, params int[] others)
        {
            Room room = new() { MasterClientId = master };
            foreach (int actor in others.Append(local).Append(master)) room.Players.TryAdd(actor, new Player(actor));
            CurrentRoom = room; LocalPlayer = room.Players[local];
            return room;
        }
        public static void LeaveRoom() { CurrentRoom = null; LocalPlayer = new(-1); }
        /// <summary>The server's part: hands an event to every registered callback target.</summary>
        public static void Receive(EventData photonEvent) { foreach (IOnEventCallback target in targets.OfType<IOnEventCallback>().ToArray()) target.OnEvent(photonEvent); }
    }
}
