// Stand-in for the Photon PUN network layer, which can't be had here. One process stands for
// every client: an RPC or an event is delivered here once. A solo game is an offline room; the
// host can add remote players, each with a character of its own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        /// <summary>
        /// Holds no reliability flag in this stub, whereas in Photon SendReliable has Reliability
        /// set to true.
        /// </summary>
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsLocal => this == Photon.Pun.PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.PlayerList.Length > 0 && Photon.Pun.PhotonNetwork.PlayerList[0] == this;

        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }

        // Merged at once.
        public bool SetCustomProperties(Hashtable properties)
        {
            // A null value is stored here as a key with null, whereas Photon removes the key when
            // its value is set to null.
            foreach (KeyValuePair<object, object> kv in properties) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Deliver(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    using Player = Photon.Realtime.Player;

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered }

    public static class PhotonNetwork
    {
        internal static readonly List<Player> players = new List<Player>();
        /// <summary>
        /// One counter serves every owner here, whereas Photon gives each actor its own block of
        /// 1000 view IDs. For example, actor 1 starts from 1001 and actor 2 from 2001.
        /// </summary>
        private static int nextViewId = 1001;
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static bool InRoom => players.Count > 0;
        public static Player LocalPlayer { get; internal set; }
        public static Player[] PlayerList => players.ToArray();
        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer.IsMasterClient;

        // An offline room holding the local player alone.
        internal static void JoinOfflineRoom(string nickName)
        {
            players.Clear();
            LocalPlayer = new Player(1, nickName);
            players.Add(LocalPlayer);
        }

        internal static Player AddRemotePlayer(string nickName)
        {
            Player p = new Player(players.Max(x => x.ActorNumber) + 1, nickName);
            players.Add(p);
            return p;
        }

        internal static int AllocateViewID() => nextViewId++;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            ReceiverGroup to = options != null ? options.Receivers : ReceiverGroup.Others;
            if (to == ReceiverGroup.All || (to == ReceiverGroup.MasterClient && IsMasterClient))
                NetworkingClient.Deliver(new EventData { Code = eventCode, CustomData = eventContent });
            // Always gives true here, even outside a room, where Photon's RaiseEvent gives false.
            return true;
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = Resources.Load(prefabName);
            if (prefab == null) throw new ArgumentException("No prefab at " + prefabName);
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            go.SetActive(true);
            PhotonView view = go.GetComponent<PhotonView>();
            if (view != null) view.Register(LocalPlayer);
            return go;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        public int ViewID { get; private set; }
        public Player Owner { get; private set; }
        public int OwnerActorNr => Owner != null ? Owner.ActorNumber : 0;
        public bool IsMine => Owner != null && Owner.IsLocal;

        internal void Register(Player owner)
        {
            Owner = owner;
            ViewID = PhotonNetwork.AllocateViewID();
            views[ViewID] = this;
        }

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;

        // Runs the [PunRPC] method of that name on this view's object, once, whatever the target.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (MonoBehaviour b in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (b.gameObject != gameObject) continue;
                MethodInfo m = b.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null || m.GetCustomAttribute<PunRPC>() == null) continue;
                m.Invoke(b, parameters);
                return;
            }
            throw new MissingMethodException("No RPC " + methodName + " on " + name);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
