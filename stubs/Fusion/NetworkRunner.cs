// Replacement for Photon Fusion (not Fusion's code): a session between copies of the game on this machine. The host
// listens on a free loopback port and writes it to a session file named by the session (Photon's cloud stand-in: the
// folder FUSION_SESSION_DIR, by default fusion-sessions in the temp folder). Each frame the host sends every client
// the frame's spawns, despawns, joins, leaves and RPCs, then the [Networked] state of every object.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Fusion
{
    public class NetworkRunner : MonoBehaviour
    {
        /// <summary>The prefabs that can be spawned; every copy lists the same ones in the same order.</summary>
        public static readonly List<GameObject> Prefabs = new List<GameObject>();
        public static string SessionFolder => Environment.GetEnvironmentVariable("FUSION_SESSION_DIR") ?? Path.Combine(Path.GetTempPath(), "fusion-sessions");
        static readonly PlayerRef hostPlayer = new PlayerRef(1);
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// ProvideInput is only stored in this stub: this runner never calls OnInput or
        /// OnInputMissing, while Fusion polls input through OnInput on a runner that provides it.
        /// </summary>
        public bool ProvideInput { get; set; }
        public bool IsServer { get; private set; }
        public bool IsRunning { get; private set; }
        public PlayerRef LocalPlayer { get; private set; }

        readonly List<INetworkRunnerCallbacks> callbacks = new List<INetworkRunnerCallbacks>();
        readonly List<NetworkObject> objects = new List<NetworkObject>();
        readonly List<Peer> peers = new List<Peer>();
        static readonly Dictionary<Type, PropertyInfo[]> networked = new Dictionary<Type, PropertyInfo[]>();
        TcpListener listener;
        string sessionFile;
        bool closed;
        int nextId = 1, nextPlayer = 2;

        /// <summary>The other end of a connection: the host for a client, each client for the host.</summary>
        class Peer
        {
            public readonly TcpClient tcp;
            public readonly ConcurrentQueue<byte[]> inbox = new ConcurrentQueue<byte[]>();
            public readonly MemoryStream events = new MemoryStream();
            public readonly BinaryWriter eventWriter;
            public PlayerRef player;

            public Peer(TcpClient tcp)
            {
                this.tcp = tcp;
                eventWriter = new BinaryWriter(events);
                new Thread(() =>
                {
                    try
                    {
                        BinaryReader reader = new BinaryReader(tcp.GetStream());
                        while (true)
                            inbox.Enqueue(reader.ReadBytes(reader.ReadInt32()));
                    }
                    catch (Exception)
                    {
                    }
                    inbox.Enqueue(null);
                }) { IsBackground = true }.Start();
            }

            public void Send(byte[] message)
            {
                try
                {
                    tcp.GetStream().Write(BitConverter.GetBytes(message.Length).Concat(message).ToArray());
                }
                catch (Exception)
                {
                }
            }
        }

        public void AddCallbacks(INetworkRunnerCallbacks callback) => callbacks.Add(callback);

        /// <summary>Host: opens the session. Client: joins it; Ok is false, and the runner shut down, when it can't.</summary>
        public async Task<StartGameResult> StartGame(StartGameArgs args)
        {
            ShutdownReason reason = ShutdownReason.GameNotFound;
            try
            {
                // args.Scene and args.SceneManager are ignored in this stub; Fusion's StartGame
                // loads the given scene through the given scene manager.
                string file = Path.Combine(SessionFolder, args.SessionName);
                if (args.GameMode == GameMode.Host)
                {
                    listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    Directory.CreateDirectory(SessionFolder);
                    File.WriteAllText(sessionFile = file, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
                    (IsServer, IsRunning, LocalPlayer) = (true, true, hostPlayer);
                    PlayerEvent(LocalPlayer, true);
                    return new StartGameResult();
                }
                int port = int.Parse(File.ReadAllText(file));
                TcpClient tcp = new TcpClient();
                await tcp.ConnectAsync(IPAddress.Loopback, port);
                Peer host = new Peer(tcp) { player = hostPlayer };
                host.Send(new[] { (byte)'J' });
                byte[] reply;
                while (!host.inbox.TryDequeue(out reply))
                    await Task.Delay(10);
                peers.Add(host);
                if (reply?[0] == 'A')
                {
                    LocalPlayer = new PlayerRef(BitConverter.ToInt32(reply, 1));
                    // A client that joins gets no OnConnectedToServer call in this stub, unlike
                    // Fusion, which raises it once the client is connected.
                    IsRunning = true;
                    return new StartGameResult();
                }
                reason = ShutdownReason.ConnectionRefused;
            }
            catch (Exception e)
            {
                Debug.Log($"StartGame failed: {e.Message}");
            }
            await Shutdown();
            return new StartGameResult { ShutdownReason = reason };
        }

        /// <summary>Closes the session and destroys its objects and this runner's GameObject.</summary>
        public Task Shutdown()
        {
            if (closed)
                return Task.CompletedTask;
            closed = true;
            IsRunning = false;
            listener?.Stop();
            if (sessionFile != null)
                File.Delete(sessionFile);
            peers.ForEach(p => p.tcp.Close());
            peers.Clear();
            objects.ForEach(o => Destroy(o.gameObject));
            objects.Clear();
            // OnShutdown always receives ShutdownReason.Ok in this stub, even after a refused or
            // failed join; Fusion passes the reason the runner stopped.
            callbacks.ForEach(c => c.OnShutdown(this, ShutdownReason.Ok));
            Destroy(gameObject);
            return Task.CompletedTask;
        }

        private void OnApplicationQuit()
        {
            Shutdown();
        }

        /// <summary>Host only: creates the object on every copy, then calls its Spawned().</summary>
        public NetworkObject Spawn(NetworkPrefabRef prefabRef, Vector3 position, Quaternion rotation, PlayerRef inputAuthority = default)
        {
            if (!IsServer)
                return null;
            NetworkObject obj = Create(Prefabs.IndexOf(prefabRef.prefab), nextId++, inputAuthority, position, rotation);
            foreach (Peer p in Joined())
                WriteSpawn(p.eventWriter, obj);
            Spawned(obj);
            return obj;
        }

        /// <summary>Host only: destroys the object on every copy.</summary>
        public void Despawn(NetworkObject obj)
        {
            if (!IsServer)
                return;
            foreach (Peer p in Joined())
            {
                p.eventWriter.Write('D');
                p.eventWriter.Write(obj.Id);
            }
            // No Despawned call reaches the object's behaviours in this stub, on the host or on a
            // client; Fusion calls Despawned on each NetworkBehaviour of a despawned object.
            objects.Remove(obj);
            Destroy(obj.gameObject);
        }

        NetworkObject Create(int prefab, int id, PlayerRef inputAuthority, Vector3 position, Quaternion rotation)
        {
            GameObject go = Instantiate(Prefabs[prefab]);
            go.transform.position = position;
            go.transform.rotation = rotation;
            NetworkObject obj = go.GetComponent<NetworkObject>();
            (obj.Runner, obj.Id, obj.InputAuthority, obj.prefab) = (this, id, inputAuthority, prefab);
            obj.behaviours = go.GetComponentsInChildren<NetworkBehaviour>();
            objects.Add(obj);
            return obj;
        }

        static void Spawned(NetworkObject obj) => Array.ForEach(obj.behaviours, b => b.Spawned());

        void WriteSpawn(BinaryWriter w, NetworkObject obj)
        {
            w.Write('S');
            w.Write(obj.prefab);
            w.Write(obj.Id);
            w.Write(obj.InputAuthority.PlayerId);
            Write(w, obj.transform.position, typeof(Vector3));
            Write(w, obj.transform.rotation, typeof(Quaternion));
        }

        IEnumerable<Peer> Joined() => peers.Where(p => p.player != default);

        NetworkObject Find(int id) => objects.Find(o => o.Id == id);

        /// <summary>Flags of RpcSources/RpcTargets that a player holds towards an object.</summary>
        internal int Roles(NetworkObject obj, PlayerRef player)
        {
            int roles = (player == hostPlayer ? 1 : 0) | (player == obj.InputAuthority ? 2 : 0);
            return roles == 0 ? 4 : roles;
        }

        internal void SendRpc(NetworkBehaviour b, MethodInfo method, object[] args, int targets)
        {
            foreach (Peer p in Joined().Where(p => (targets & Roles(b.Object, p.player)) != 0).ToList())
            {
                MemoryStream message = new MemoryStream();
                BinaryWriter w = IsServer ? p.eventWriter : new BinaryWriter(message);
                w.Write('R');
                w.Write(b.Object.Id);
                w.Write(Array.IndexOf(b.Object.behaviours, b));
                w.Write(method.Name);
                ParameterInfo[] parameters = method.GetParameters();
                for (int i = 0; i < args.Length; i++)
                    Write(w, args[i], parameters[i].ParameterType);
                if (!IsServer)
                    p.Send(message.ToArray());
            }
        }

        System.Action ReadRpc(BinaryReader r)
        {
            NetworkBehaviour b = Find(r.ReadInt32()).behaviours[r.ReadInt32()];
            MethodInfo method = b.GetType().GetMethod(r.ReadString(), Members);
            object[] args = method.GetParameters().Select(p => Read(r, p.ParameterType)).ToArray();
            return () =>
            {
                b.invoking = true;
                method.Invoke(b, args);
            };
        }

        void PlayerEvent(PlayerRef player, bool joined)
        {
            foreach (INetworkRunnerCallbacks c in callbacks.ToList())
            {
                if (joined)
                    c.OnPlayerJoined(this, player);
                else
                    c.OnPlayerLeft(this, player);
            }
            foreach (NetworkBehaviour b in objects.ToList().SelectMany(o => o.behaviours))
            {
                if (joined && b is IPlayerJoined j)
                    j.PlayerJoined(player);
                if (!joined && b is IPlayerLeft l)
                    l.PlayerLeft(player);
            }
        }

        static void Guard(System.Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.WriteLine((e as TargetInvocationException)?.InnerException ?? e);
            }
        }

        private void Update()
        {
            if (IsServer && IsRunning)
            {
                while (listener.Pending())
                    peers.Add(new Peer(listener.AcceptTcpClient()));
            }
            foreach (Peer peer in peers.ToList())
            {
                while (IsRunning && peer.inbox.TryDequeue(out byte[] message))
                {
                    if (message == null)
                    {
                        Drop(peer);
                        break;
                    }
                    BinaryReader r = new BinaryReader(new MemoryStream(message));
                    char kind = r.ReadChar();
                    if (kind == 'J')
                        Guard(() => Connect(peer));
                    else if (kind == 'R')
                        Guard(ReadRpc(r));
                    else if (kind == 'F')
                        ApplyFrame(r);
                }
            }
        }

        /// <summary>Host: a client asks to join; the callbacks may refuse it.</summary>
        void Connect(Peer peer)
        {
            NetworkRunnerCallbackArgs.ConnectRequest request = new NetworkRunnerCallbackArgs.ConnectRequest();
            // The token passed to OnConnectRequest is always null in this stub, whereas Fusion
            // hands over the connection token the client gave in its StartGameArgs.
            callbacks.ForEach(c => c.OnConnectRequest(this, request, null));
            if (request.refused)
            {
                peer.Send(new[] { (byte)'X' });
                peers.Remove(peer);
                peer.tcp.Close();
                return;
            }
            peer.player = new PlayerRef(nextPlayer++);
            peer.Send(new[] { (byte)'A' }.Concat(BitConverter.GetBytes(peer.player.PlayerId)).ToArray());
            objects.ForEach(o => WriteSpawn(peer.eventWriter, o));
            foreach (Peer p in Joined())
            {
                p.eventWriter.Write('J');
                p.eventWriter.Write(peer.player.PlayerId);
            }
            PlayerEvent(peer.player, true);
        }

        /// <summary>A connection closed: on a client the session is over; on the host that player left.</summary>
        void Drop(Peer peer)
        {
            peers.Remove(peer);
            peer.tcp.Close();
            if (!IsServer)
            {
                // The client shuts down without calling OnDisconnectedFromServer, which Fusion
                // raises when a client loses its host.
                Shutdown();
                return;
            }
            if (peer.player == default)
                return;
            foreach (Peer p in Joined())
            {
                p.eventWriter.Write('L');
                p.eventWriter.Write(peer.player.PlayerId);
            }
            PlayerEvent(peer.player, false);
        }

        private void LateUpdate()
        {
            if (!IsServer || !IsRunning)
                return;
            // State goes out once per LateUpdate, that is once per rendered frame, with every
            // networked value in full. Fusion instead runs its simulation at a fixed tick rate and
            // sends state as compressed deltas.
            MemoryStream state = new MemoryStream();
            BinaryWriter w = new BinaryWriter(state);
            w.Write(objects.Count);
            foreach (NetworkObject obj in objects)
            {
                w.Write(obj.Id);
                foreach (NetworkBehaviour b in obj.behaviours)
                {
                    foreach (PropertyInfo prop in Networked(b.GetType()))
                        Write(w, prop.GetValue(b), prop.PropertyType);
                }
            }
            foreach (Peer p in Joined())
            {
                p.eventWriter.Write('E');
                p.Send(new[] { (byte)'F' }.Concat(p.events.ToArray()).Concat(state.ToArray()).ToArray());
                p.events.SetLength(0);
            }
        }

        /// <summary>Client: objects spawned this frame are created, the host's state is applied, then the frame's events run in order.</summary>
        void ApplyFrame(BinaryReader r)
        {
            List<System.Action> events = new List<System.Action>();
            for (char kind = r.ReadChar(); kind != 'E'; kind = r.ReadChar())
            {
                if (kind == 'S')
                {
                    NetworkObject obj = Create(r.ReadInt32(), r.ReadInt32(), new PlayerRef(r.ReadInt32()), (Vector3)Read(r, typeof(Vector3)), (Quaternion)Read(r, typeof(Quaternion)));
                    events.Add(() => Spawned(obj));
                }
                else if (kind == 'D')
                {
                    NetworkObject obj = Find(r.ReadInt32());
                    events.Add(() =>
                    {
                        objects.Remove(obj);
                        Destroy(obj.gameObject);
                    });
                }
                else if (kind == 'R')
                    events.Add(ReadRpc(r));
                else
                {
                    PlayerRef player = new PlayerRef(r.ReadInt32());
                    bool joined = kind == 'J';
                    events.Add(() => PlayerEvent(player, joined));
                }
            }
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                NetworkObject obj = Find(r.ReadInt32());
                foreach (NetworkBehaviour b in obj.behaviours)
                {
                    foreach (PropertyInfo prop in Networked(b.GetType()))
                        b.SetState(prop.Name, Read(r, prop.PropertyType));
                }
            }
            foreach (System.Action e in events)
            {
                if (IsRunning)
                    Guard(e);
            }
        }

        static PropertyInfo[] Networked(Type type)
        {
            if (!networked.TryGetValue(type, out PropertyInfo[] props))
                networked[type] = props = type.GetProperties(Members).Where(p => p.IsDefined(typeof(NetworkedAttribute))).OrderBy(p => p.MetadataToken).ToArray();
            return props;
        }

        internal void Write(BinaryWriter w, object value, Type type)
        {
            if (type == typeof(int) || type.IsEnum)
                w.Write(Convert.ToInt32(value));
            else if (type == typeof(float))
                w.Write((float)value);
            else if (type == typeof(bool))
                w.Write((bool)value);
            else if (type == typeof(byte))
                w.Write((byte)value);
            else if (typeof(NetworkBehaviour).IsAssignableFrom(type))
                w.Write(value is NetworkBehaviour b && b != null ? b.Object.Id : 0);
            else if (value is IWireDictionary d)
                d.Write(w, this);
            else
            {
                foreach (FieldInfo f in type.GetFields(Members))
                    Write(w, f.GetValue(value), f.FieldType);
            }
        }

        internal object Read(BinaryReader r, Type type)
        {
            if (type == typeof(int))
                return r.ReadInt32();
            if (type.IsEnum)
                return Enum.ToObject(type, r.ReadInt32());
            if (type == typeof(float))
                return r.ReadSingle();
            if (type == typeof(bool))
                return r.ReadBoolean();
            if (type == typeof(byte))
                return r.ReadByte();
            if (typeof(NetworkBehaviour).IsAssignableFrom(type))
                return Find(r.ReadInt32())?.gameObject.GetComponent(type);
            object value = Activator.CreateInstance(type);
            if (value is IWireDictionary d)
                return d.Read(r, this);
            foreach (FieldInfo f in type.GetFields(Members))
                f.SetValue(value, Read(r, f.FieldType));
            return value;
        }
    }
}
