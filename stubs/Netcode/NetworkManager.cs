// Stand-in for Unity Netcode for GameObjects: a NetworkManager whose transport is TCP on this
// machine's loopback (host and clients in separate processes, or in one), named messages handed to
// their handlers on the main thread in the next frame, spawned objects and ownership.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        readonly List<ulong> _connected = new List<ulong>();
        public IReadOnlyList<ulong> ConnectedClientsIds => _connected;
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; }
        public event Action<ulong> OnClientConnectedCallback;

        TcpListener _listener;
        Peer _server;
        readonly Dictionary<ulong, Peer> _peers = new Dictionary<ulong, Peer>();
        long _nextClientId;
        readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();

        public NetworkManager() { CustomMessagingManager = new CustomMessagingManager(this); }
        void Awake() { if (Singleton == null) Singleton = this; }
        void OnDestroy() => Shutdown();
        public void SetSingleton() => Singleton = this;

        /// <summary>A host with no transport: this process alone.</summary>
        public bool StartHost()
        {
            IsListening = IsServer = IsClient = true;
            LocalClientId = ServerClientId;
            _connected.Clear(); _connected.Add(ServerClientId);
            return true;
        }

        /// <summary>A host that clients on this machine reach at 127.0.0.1:port; they get the ids
        /// 1, 2, 3, ... in connection order.</summary>
        public bool StartHost(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _nextClientId = 0;
            var accept = new Thread(AcceptLoop) { IsBackground = true, Name = "Netcode accept" };
            accept.Start();
            return StartHost();
        }

        /// <summary>Connects to the host at 127.0.0.1:port and waits for the id it assigns.</summary>
        public bool StartClient(int port)
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            tcp.ReceiveTimeout = 10000;
            var peer = new Peer(tcp);
            (string name, byte[] data) = peer.Read();
            if (name != Peer.Welcome) throw new IOException("Expected the host's welcome");
            tcp.ReceiveTimeout = 0;
            _server = peer;
            LocalClientId = BitConverter.ToUInt64(data, 0);
            IsListening = IsClient = true; IsServer = false;
            _connected.Clear(); _connected.Add(ServerClientId); _connected.Add(LocalClientId);
            StartReader(peer, ServerClientId);
            return true;
        }

        public void Shutdown()
        {
            try { _listener?.Stop(); } catch (SocketException) { }
            _listener = null;
            lock (_peers) { foreach (Peer p in _peers.Values) p.Close(); _peers.Clear(); }
            _server?.Close(); _server = null;
            IsListening = IsServer = IsClient = false;
            _connected.Clear();
            SpawnManager.Clear();
        }

        void AcceptLoop()
        {
            TcpListener listener = _listener;
            while (true)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); } catch (Exception) { return; }
                ulong id = (ulong)Interlocked.Increment(ref _nextClientId);
                var peer = new Peer(tcp);
                peer.Send(Peer.Welcome, BitConverter.GetBytes(id));
                lock (_peers) _peers[id] = peer;
                _inbox.Enqueue(() =>
                {
                    // Only the host raises this callback, once for each remote client and a frame
                    // after that client connects. Netcode also raises it on the host for the
                    // host's own id, and on a client for its own id once it is connected.
                    if (!IsServer) return;
                    _connected.Add(id);
                    OnClientConnectedCallback?.Invoke(id);
                });
                StartReader(peer, id);
            }
        }

        void StartReader(Peer peer, ulong sender)
        {
            var reader = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        (string name, byte[] data) = peer.Read();
                        _inbox.Enqueue(() => { if (IsListening) CustomMessagingManager.Receive(name, sender, data); });
                    }
                }
                catch (Exception) { _inbox.Enqueue(() => Disconnected(peer, sender)); }
            }) { IsBackground = true, Name = "Netcode reader " + sender };
            reader.Start();
        }

        void Disconnected(Peer peer, ulong id)
        {
            if (peer == _server) { Shutdown(); return; }
            lock (_peers) if (_peers.TryGetValue(id, out Peer p) && p == peer) _peers.Remove(id);
            _connected.Remove(id);
            peer.Close();
        }

        /// <summary>Hands arrived messages and connections to the main thread.</summary>
        void Update()
        {
            while (_inbox.TryDequeue(out Action action)) action();
        }

        internal void Send(string name, ulong clientId, byte[] payload)
        {
            if (!IsListening) return;
            if (clientId == LocalClientId) { _inbox.Enqueue(() => CustomMessagingManager.Receive(name, LocalClientId, payload)); return; }
            if (!IsServer) { if (clientId == ServerClientId) _server?.Send(name, payload); return; }
            Peer peer;
            lock (_peers) _peers.TryGetValue(clientId, out peer);
            peer?.Send(name, payload);
        }

        internal void SendToAll(string name, byte[] payload)
        {
            if (!IsServer) return;
            foreach (ulong id in _connected.ToArray()) if (id != LocalClientId) Send(name, id, payload);
        }

        /// <summary>One connection: each frame is a message name and its payload.</summary>
        sealed class Peer
        {
            internal const string Welcome = "\u0001welcome";
            readonly TcpClient _tcp;
            readonly BinaryReader _reader;
            readonly BinaryWriter _writer;
            public Peer(TcpClient tcp)
            {
                _tcp = tcp; tcp.NoDelay = true;
                _reader = new BinaryReader(tcp.GetStream());
                _writer = new BinaryWriter(tcp.GetStream());
            }
            public void Send(string name, byte[] payload)
            {
                try { lock (_writer) { _writer.Write(name); _writer.Write(payload.Length); _writer.Write(payload); _writer.Flush(); } }
                catch (Exception) { Close(); }
            }
            public (string, byte[]) Read()
            {
                string name = _reader.ReadString();
                int length = _reader.ReadInt32();
                byte[] data = _reader.ReadBytes(length);
                if (data.Length != length) throw new EndOfStreamException();
                return (name, data);
            }
            public void Close() { try { _tcp.Close(); } catch (Exception) { } }
        }
    }

    /// <summary>
    /// The delivery mode passed to either send method is ignored, so every message goes over TCP,
    /// whole and in order. Netcode can drop or reorder messages sent with the unreliable modes.
    /// </summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager _manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);
        /// <summary>A client may send only to the server; the server to any connected client.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            _manager.Send(messageName, clientId, messageStream.ToArray());
        /// <summary>From the server to every connected client.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            _manager.SendToAll(messageName, messageStream.ToArray());
        /// <summary>Stand-in entry point: hands a message that arrived from a peer to the handler
        /// registered under its name; a name with no handler is dropped.</summary>
        public void Receive(string name, ulong senderClientId, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
                handler(senderClientId, new FastBufferReader(payload, Allocator.None));
        }
    }

    public class NetworkSpawnManager
    {
        ulong _nextId = 1;
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
        internal void Spawn(NetworkObject obj)
        {
            obj.NetworkObjectId = _nextId++;
            obj.IsSpawned = true;
            SpawnedObjects[obj.NetworkObjectId] = obj;
        }
        internal void Despawn(NetworkObject obj)
        {
            if (SpawnedObjects.TryGetValue(obj.NetworkObjectId, out NetworkObject o) && ReferenceEquals(o, obj)) SpawnedObjects.Remove(obj.NetworkObjectId);
            obj.IsSpawned = false;
        }
        internal void Clear()
        {
            foreach (NetworkObject o in SpawnedObjects.Values) o.IsSpawned = false;
            SpawnedObjects.Clear();
            _nextId = 1;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        /// <summary>Ids follow spawn order, so peers that spawn the same objects in the same order
        /// agree on them.</summary>
        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId);
        /// <summary>
        /// Any listening peer may spawn here, a client included, and nothing is sent to other
        /// peers. Netcode throws when a client spawns and replicates a server's spawn to the
        /// clients. destroyWithScene is ignored here.
        /// </summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            net.SpawnManager.Spawn(this);
            OwnerClientId = clientId;
        }
        void OnDestroy() { if (IsSpawned && NetworkManager.Singleton != null) NetworkManager.Singleton.SpawnManager.Despawn(this); }
        internal override void OnCloned() { NetworkObjectId = 0; IsSpawned = false; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsOwner
        {
            get
            {
                NetworkManager net = NetworkManager.Singleton;
                return net != null && net.IsListening && NetworkObject != null && NetworkObject.OwnerClientId == net.LocalClientId;
            }
        }
    }
}
