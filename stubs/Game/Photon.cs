// Stand-in for Photon PUN and Realtime (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one local client whose room
// state the host sets; raised events are printed, and events from other players are handed in by the host.
using System;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup
    {
        Others
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        // The host delivers an event from another player here, as the server would.
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new();
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }

        // Outside a room nothing is sent; inside one the event is printed with its content's items.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                return false;
            }
            var content = eventContent is object[] items ? string.Join(", ", items) : eventContent?.ToString();
            Console.WriteLine($"[Photon] RaiseEvent {eventCode} to {raiseEventOptions?.Receivers ?? ReceiverGroup.Others}: {content}");
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr { get; set; }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        // The view sits on the networked object's root, as on a player.
        public PhotonView photonView => GetComponentInParent<PhotonView>();
    }
}
