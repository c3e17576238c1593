// Stand-in for Photon PUN: views, RPCs and instantiation. Offline by default; Host and Join link
// two processes over loopback TCP, the host being the master client (actor 1).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public int ActorNumber { get; }
        /// <summary>
        /// The master is always actor 1 in this stub, whereas in PUN the server names the master
        /// client and passes the role on when that player leaves.
        /// </summary>
        public bool IsMasterClient => ActorNumber == 1;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    /// <summary>
    /// Only the sender is carried in this stub; PUN's PhotonMessageInfo also gives the view and the
    /// server time the message was sent.
    /// </summary>
    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static int sceneViews;
        private int id;
        private MonoBehaviour[] rpcMonoBehaviours;
        public int OwnerActorNr;

        public int ViewID
        {
            get => id;
            set { views.Remove(id); id = value; views[value] = this; }
        }

        public bool IsMine => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        // Views of the level are numbered in the order they wake, the same on each peer.
        private void Awake()
        {
            if (id == 0) ViewID = ++sceneViews;
        }

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var v) && v ? v : null;

        public void RefreshRpcMonoBehaviourCache() => rpcMonoBehaviours = GetComponents<MonoBehaviour>();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool here = target == RpcTarget.All || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (PhotonNetwork.InRoom && (target != RpcTarget.MasterClient || !PhotonNetwork.IsMasterClient))
                PhotonNetwork.Send(w => { w.Write('R'); w.Write(ViewID); w.Write(methodName); PhotonNetwork.WriteArgs(w, parameters); });
            if (here) Receive(methodName, parameters, PhotonNetwork.LocalPlayer);
        }

        internal void Receive(string methodName, object[] parameters, Player sender)
        {
            if (rpcMonoBehaviours == null) RefreshRpcMonoBehaviourCache();
            foreach (var mb in rpcMonoBehaviours)
            {
                var m = mb.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null || m.GetCustomAttribute<PunRPC>() == null) continue;
                var args = parameters.ToList();
                if (m.GetParameters().Length > args.Count) args.Add(new PhotonMessageInfo { Sender = sender });
                m.Invoke(mb, args.ToArray());
                // The call stops at the first component with a matching method, whereas PUN calls
                // the method on every component of the view that has it.
                return;
            }
            Debug.Log("[photon] no RPC " + methodName + " on view " + ViewID);
        }
    }

    public static class PhotonNetwork
    {
        private static readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        private static BinaryWriter writer;
        private static int instantiated;
        internal static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public static bool InRoom => writer != null;
        public static Player LocalPlayer { get; private set; } = new Player(1);
        public static bool IsMasterClient => LocalPlayer.IsMasterClient;

        // Stand-in only: the host listens on 127.0.0.1 and waits for the one peer that joins.
        public static void Host(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Link(listener.AcceptTcpClient(), 1);
            listener.Stop();
        }

        public static void Join(int port)
        {
            for (int tries = 0; ; tries++)
                try { Link(new TcpClient("127.0.0.1", port), 2); return; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }

        private static void Link(TcpClient client, int actor)
        {
            LocalPlayer = new Player(actor);
            var stream = client.GetStream();
            writer = new BinaryWriter(stream);
            var other = new Player(3 - actor);
            new Thread(() => Read(new BinaryReader(stream), other)) { IsBackground = true }.Start();
            Engine.BeforeFrame += Dispatch;
            Debug.Log("[photon] connected as actor " + actor);
        }

        // A peer that left takes the room with it: this one plays on alone.
        internal static void Send(Action<BinaryWriter> message)
        {
            if (writer == null) return;
            try { message(writer); writer.Flush(); }
            catch (IOException) { writer = null; }
        }

        // Incoming messages run on the main thread at the start of a frame; then this peer's own
        // views send where they are.
        private static void Dispatch()
        {
            while (inbox.TryDequeue(out var message)) message();
            // Every view this peer owns sends its position and rotation each frame, whereas PUN
            // syncs only views with observed components, at its send rate.
            if (InRoom)
                foreach (var v in UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None).Where(v => v.IsMine))
                    Send(w => { w.Write('P'); w.Write(v.ViewID); WriteArgs(w, new object[] { v.transform.position, v.transform.rotation.eulerAngles }); });
        }

        private static void Read(BinaryReader r, Player sender)
        {
            try
            {
                while (true)
                {
                    char kind = r.ReadChar();
                    int id = r.ReadInt32();
                    if (kind == 'R')
                    {
                        string method = r.ReadString();
                        var args = ReadArgs(r);
                        inbox.Enqueue(() => PhotonView.Find(id)?.Receive(method, args, sender));
                    }
                    else if (kind == 'P')
                    {
                        var args = ReadArgs(r);
                        inbox.Enqueue(() => { var v = PhotonView.Find(id); if (v) { v.transform.position = (Vector3)args[0]; v.transform.rotation = Quaternion.Euler((Vector3)args[1]); } });
                    }
                    else
                    {
                        string prefab = r.ReadString();
                        var args = ReadArgs(r);
                        inbox.Enqueue(() => Spawn(prefab, (Vector3)args[0], (int[])args[1], sender.ActorNumber)?.SetActive(true));
                    }
                }
            }
            // EndOfStreamException, when the other peer closes the link, is an IOException too.
            catch (IOException) { inbox.Enqueue(() => Debug.Log("[photon] the other peer left")); }
        }

        // The same registered prefab on every peer, its views numbered alike.
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
        {
            int count = prefabs.TryGetValue(prefabName, out var p) ? p.GetComponentsInChildren<PhotonView>(true).Length : 0;
            var ids = Enumerable.Range(0, count).Select(i => LocalPlayer.ActorNumber * 1000 + ++instantiated).ToArray();
            // The rotation argument goes unused here: the copy always spawns with
            // Quaternion.identity, unlike PUN, which applies the given rotation.
            var go = Spawn(prefabName, position, ids, LocalPlayer.ActorNumber);
            if (go && InRoom) Send(w => { w.Write('I'); w.Write(0); w.Write(prefabName); WriteArgs(w, new object[] { position, ids }); });
            return go;
        }

        private static GameObject Spawn(string prefabName, Vector3 position, int[] ids, int owner)
        {
            if (!prefabs.TryGetValue(prefabName, out var prefab)) { Debug.Log("[photon] no prefab " + prefabName); return null; }
            var go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            var views = go.GetComponentsInChildren<PhotonView>(true);
            for (int i = 0; i < views.Length; i++) { views[i].ViewID = ids[i]; views[i].OwnerActorNr = owner; }
            return go;
        }

        internal static void WriteArgs(BinaryWriter w, object[] args)
        {
            w.Write(args.Length);
            foreach (var a in args)
                switch (a)
                {
                    case int i: w.Write('i'); w.Write(i); break;
                    case float f: w.Write('f'); w.Write(f); break;
                    case bool b: w.Write('b'); w.Write(b); break;
                    case string s: w.Write('s'); w.Write(s); break;
                    case Vector3 v: w.Write('v'); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                    case int[] n: w.Write('a'); w.Write(n.Length); foreach (var x in n) w.Write(x); break;
                    // Only these six types can be sent, and a null argument throws. PUN can also
                    // send null and types such as Quaternion and byte arrays.
                    default: throw new ArgumentException("cannot send " + a);
                }
        }

        private static object[] ReadArgs(BinaryReader r)
        {
            var args = new object[r.ReadInt32()];
            for (int i = 0; i < args.Length; i++)
                switch (r.ReadChar())
                {
                    case 'i': args[i] = r.ReadInt32(); break;
                    case 'f': args[i] = r.ReadSingle(); break;
                    case 'b': args[i] = r.ReadBoolean(); break;
                    case 's': args[i] = r.ReadString(); break;
                    case 'v': args[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); break;
                    default: args[i] = Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToArray(); break;
                }
            return args;
        }
    }
}
