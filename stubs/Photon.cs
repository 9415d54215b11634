// Stand-in for the Photon network service (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon):
// an offline room inside this process. A client is a set of object copies; each view copy lives
// on one client, and RPCs and events are delivered to the copies and clients they name, with
// IsMasterClient answering for the client the call runs on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions { public static readonly SendOptions SendReliable = new SendOptions(); }
}

namespace Photon.Realtime
{
    public class Player { public int ActorNumber; }

    public enum ReceiverGroup { Others, All }

    public class RaiseEventOptions { public ReceiverGroup Receivers; }

    // One client of the room, with the handlers of the events it receives.
    public class LoadBalancingClient
    {
        public Player LocalPlayer;
        public event Action<EventData> EventReceived;
        internal void Receive(EventData e) => EventReceived?.Invoke(e);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others }

    public class PhotonView : MonoBehaviour
    {
        static readonly List<PhotonView> all = new List<PhotonView>();
        static int lastViewID;
        public int ViewID;
        public Photon.Realtime.Player Owner;
        // The client this copy lives on.
        public LoadBalancingClient Client;

        void Awake()
        {
            ViewID = ++lastViewID;
            Client = PhotonNetwork.NetworkingClient;
            Owner = Client?.LocalPlayer;
            all.Add(this);
        }

        // Calls the method on every copy of this view that the target names, on that copy's client.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var caller = PhotonNetwork.NetworkingClient;
            foreach (var copy in all.Where(v => v != null && v.ViewID == ViewID).ToArray())
            {
                if (target == RpcTarget.Others && copy.Client == caller) continue;
                foreach (var c in copy.gameObject.components.OfType<MonoBehaviour>().ToArray())
                {
                    var m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (m != null) PhotonNetwork.RunAs(copy.Client, () => m.Invoke(c, parameters));
                }
            }
        }
    }

    public static class PhotonNetwork
    {
        static readonly List<LoadBalancingClient> clients = new List<LoadBalancingClient>();
        public static LoadBalancingClient NetworkingClient { get; private set; }
        // The first client to join is the master.
        public static bool IsMasterClient => NetworkingClient != null && NetworkingClient == clients[0];

        // The host joins a client to the room; the first one is also the client this process runs.
        public static LoadBalancingClient JoinOfflineRoom()
        {
            var c = new LoadBalancingClient { LocalPlayer = new Photon.Realtime.Player { ActorNumber = clients.Count + 1 } };
            clients.Add(c);
            NetworkingClient ??= c;
            return c;
        }

        // Runs a call on a client, as that client would.
        public static void RunAs(LoadBalancingClient client, Action call)
        {
            var was = NetworkingClient;
            NetworkingClient = client;
            try { call(); }
            finally { NetworkingClient = was; }
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            var sender = NetworkingClient;
            foreach (var c in clients.ToArray())
            {
                if (options.Receivers == ReceiverGroup.Others && c == sender) continue;
                var e = new EventData { Code = eventCode, CustomData = eventContent, Sender = sender.LocalPlayer.ActorNumber };
                RunAs(c, () => c.Receive(e));
            }
            return true;
        }

        // Makes the named item from the item database at that place, on the ground, with a view.
        public static GameObject InstantiateItemRoom(string itemName, Vector3 position, Quaternion rotation, bool roomObject)
        {
            if (!ItemDatabase.TryGetItem(itemName, out var prefab)) throw new ArgumentException("No item named " + itemName);
            var go = UnityEngine.Object.Instantiate(prefab.gameObject);
            go.SetActive(true);
            go.transform.position = position;
            go.GetComponent<Item>().itemState = ItemState.Ground;
            go.AddComponent<PhotonView>();
            return go;
        }
    }
}
