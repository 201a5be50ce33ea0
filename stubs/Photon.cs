// Stand-in for Photon (ExitGames.Client.Photon, Photon.Realtime, Photon.Pun), the game's networking. No server
// runs here: the room, its players and views are plain state the host sets. What the local game sends (events,
// RPCs, kicks, closed connections, destroys, master-client changes) is reported through Sent for the host to
// show; an incoming RPC runs through ExecuteRpc and a spawned object through NetworkInstantiate, as in PUN.
using System;
using System.Collections;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's Hashtable: a missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
        public Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public enum EventCaching : byte { DoNotCache = 0, AddToRoomCacheGlobal = 5, RemoveFromRoomCache = 6 }

    public static class EventCode { public const byte PropertiesChanged = 253; }
    public static class ParameterCode { public const byte Properties = 251; public const byte TargetActorNr = 253; }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
        public EventCaching CachingOption;
    }

    public class Player
    {
        public Player(int actor, string nickName, string userId) { ActorNumber = actor; NickName = nickName; UserId = userId; }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsInactive { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsLocal => PhotonNetwork.LocalPlayer == this;
        public bool IsMasterClient => PhotonNetwork.MasterClient == this;
    }

    public class Room
    {
        public Room(string name) => Name = name;
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Player GetPlayer(int actor) => Players.TryGetValue(actor, out Player p) ? p : null;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>An event arriving from the server.</summary>
        public void Receive(EventData e) => EventReceived?.Invoke(e);
    }
}

namespace Photon.Pun
{
    using Player = Photon.Realtime.Player;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    public class ServerSettings
    {
        public List<string> RpcList = new List<string>();
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;
        public bool isRuntimeInstantiated;
        public int InstantiationId;
        public int CreatorActorNr;

        public Player Controller => Owner ?? PhotonNetwork.MasterClient;
        public bool IsMine => Controller != null && Controller.IsLocal;

        public static PhotonView Find(int viewId) => PhotonNetwork.GetPhotonView(viewId);

        public void RPC(string method, RpcTarget target, params object[] args)
        {
            PhotonNetwork.Report($"RPC {method} to {target} on {name} ({ViewID}){PhotonNetwork.Args(args)}");
            // Only All and AllBuffered run the method locally, while PUN also runs a MasterClient
            // RPC locally when this client is the master.
            if (target == RpcTarget.All || target == RpcTarget.AllBuffered) PhotonNetwork.Invoke(this, method, args);
        }
    }

    public static class PhotonNetwork
    {
        /// <summary>What the local game sends, one line each.</summary>
        public static event Action<string> Sent;
        /// <summary>An RPC that ran on this game: method and the view's object.</summary>
        public static event Action<string, string> Ran;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static Player LocalPlayer { get; set; }
        public static Room CurrentRoom { get; set; }
        public static Player MasterClient { get; set; }
        /// <summary>Objects NetworkInstantiate copies, by prefab name.</summary>
        public static Dictionary<string, GameObject> Prefabs { get; } = new Dictionary<string, GameObject>();

        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && MasterClient != null && MasterClient == LocalPlayer;
        /// <summary>
        /// Derived from local game time rather than from the server clock PUN keeps in sync.
        /// </summary>
        public static int ServerTimestamp => (int)(Time.timeAsDouble * 1000);

        public static Player[] PlayerListOthers
            => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.Where(p => !p.IsLocal).OrderBy(p => p.ActorNumber).ToArray();

        public static IEnumerable<PhotonView> PhotonViewCollection
            => UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        public static PhotonView GetPhotonView(int viewId) => PhotonViewCollection.FirstOrDefault(v => v.ViewID == viewId);

        internal static void Report(string line) => Sent?.Invoke(line);

        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions send)
            => RaiseEventInternal(code, content, options, send);

        /// <summary>
        /// Nothing is sent and the result is always true, while PUN returns false outside a room or
        /// for event codes of 200 and above.
        /// </summary>
        private static bool RaiseEventInternal(byte code, object content, RaiseEventOptions options, SendOptions send)
        {
            string to = options.TargetActors != null ? "actors " + string.Join(",", options.TargetActors) : options.Receivers.ToString();
            string cache = options.CachingOption != EventCaching.DoNotCache ? ", " + options.CachingOption : "";
            Report($"event {code} to {to}{cache}: {Describe(content)}");
            return true;
        }

        private static void RemoveInstantiatedGO(GameObject go, bool localOnly)
        {
            Report($"destroy {go.name} ({go.GetComponent<PhotonView>()?.ViewID})");
            UnityEngine.Object.Destroy(go);
        }

        public static void Destroy(PhotonView view)
        {
            // Any view is destroyed here, while PUN refuses, with an error, when the view is
            // neither this client's nor the local client is the master.
            Report($"destroy {view.name} ({view.ViewID})");
            UnityEngine.Object.Destroy(view.gameObject);
        }

        /// <summary>
        /// Always returns true, while PUN returns false unless the local client is the master
        /// client.
        /// </summary>
        public static bool CloseConnection(Player p)
        {
            Report($"close connection of {p.NickName} (actor {p.ActorNumber})");
            return true;
        }

        public static bool SetMasterClient(Player p)
        {
            Report($"master client -> {p.NickName} (actor {p.ActorNumber})");
            // MasterClient changes at once, while PUN sends a request and the change takes effect
            // only when the server confirms it.
            MasterClient = p;
            return true;
        }

        public static void RemoveRPCs(Player p) => Report($"remove saved RPCs of {p.NickName} (actor {p.ActorNumber})");

        /// <summary>Runs an incoming RPC: view id (0), timestamp (2), method name (3) or shortcut (5), parameters (4).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            PhotonView view = rpcData[(byte)0] is int id ? GetPhotonView(id) : null;
            string method = rpcData[(byte)5] is byte shortcut ? PhotonServerSettings.RpcList[shortcut] : rpcData[(byte)3] as string;
            if (view == null || method == null) return;
            Invoke(view, method, rpcData[(byte)4] as object[]);
        }

        internal static void Invoke(PhotonView view, string method, object[] args)
        {
            args = args ?? new object[0];
            Ran?.Invoke(method, view.name);
            // Children are searched too, only the first match runs, and no [PunRPC] attribute is
            // needed, unlike PUN, which calls every marked method on the view's object.
            foreach (MonoBehaviour b in view.gameObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                MethodInfo m = b.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
                if (m == null) continue;
                m.Invoke(b, args);
                return;
            }
        }

        /// <summary>Creates a networked object: prefab name (0), position (1), view id (7).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject NetworkInstantiate(Hashtable networkEvent, Player creator)
        {
            // Prefabs come from the Prefabs table by name rather than through PUN's prefab pool,
            // and only position and view id are applied.
            if (!(networkEvent[(byte)0] is string path) || !Prefabs.TryGetValue(path.Substring(path.LastIndexOf('/') + 1), out GameObject prefab))
                return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, null);
            go.SetActive(true);
            go.transform.position = networkEvent[(byte)1] is Vector3 at ? at : Vector3.zero;
            PhotonView view = go.GetComponent<PhotonView>() ?? go.AddComponent<PhotonView>();
            view.ViewID = view.InstantiationId = networkEvent[(byte)7] is int id ? id : 0;
            view.Owner = creator;
            view.CreatorActorNr = creator.ActorNumber;
            view.isRuntimeInstantiated = true;
            return go;
        }

        internal static string Args(object[] args) => args == null || args.Length == 0 ? "" : " " + Describe(args);

        private static string Describe(object o)
        {
            switch (o)
            {
                case null: return "null";
                case string s: return "\"" + s + "\"";
                case float f: return f.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                case IDictionary d: return "{" + string.Join(", ", d.Keys.Cast<object>().Select(k => Describe(k) + ": " + Describe(d[k]))) + "}";
                case IEnumerable e: return "[" + string.Join(", ", e.Cast<object>().Select(Describe)) + "]";
                default: return o.ToString();
            }
        }
    }
}
