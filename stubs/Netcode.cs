/*
 * STAND-IN for Unity Netcode for GameObjects (Unity.Netcode). It cannot be had here, so this is a
 * plain replacement with only the members the plug-in and the game stand-in call: a network manager
 * that starts as host or client over TCP on this machine (127.0.0.1, port in Port), named messages
 * carried to their receiver and handled on its frame loop, and buffers that really write and read
 * ints and bytes. A message to a peer that is not connected, or for a name with no handler, is
 * dropped. On the wire a message is its name (a length-prefixed string), then a 4-byte length and
 * the payload; a message with an empty name tells a new client its id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; } = null!;

        /// <summary>Stand-in for the transport's port on 127.0.0.1; 0 lets the host pick a free one, set here.</summary>
        public int Port = 7777;
        private readonly Dictionary<ulong, TcpClient> peers = new();
        private TcpListener? listener;
        private ulong nextClientId = 1;
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        // The host itself (0) and the clients joined to it; a client lists none.
        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get { lock (peers) return IsServer ? peers.Keys.Prepend(ServerClientId).ToArray() : Array.Empty<ulong>(); }
        }
        public CustomMessagingManager CustomMessagingManager { get; private set; } = null!;

        private void Awake() => Singleton = this;

        /// <summary>This peer becomes the server with itself (id 0) connected, and takes clients on Port.</summary>
        public bool StartHost()
        {
            if (IsListening) return false;
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            CustomMessagingManager = new CustomMessagingManager(this);
            IsServer = IsListening = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            TcpListener taking = listener;
            Run(() => Accept(taking));
            return true;
        }

        /// <summary>Connects to the host on Port; IsConnectedClient turns true once the host gives an id.</summary>
        public bool StartClient()
        {
            if (IsListening) return false;
            var server = new TcpClient { NoDelay = true };
            try { server.Connect(IPAddress.Loopback, Port); }
            catch (SocketException) { return false; }
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = true;
            lock (peers) peers[ServerClientId] = server;
            Run(() => Read(server, ServerClientId));
            return true;
        }

        public void Shutdown()
        {
            IsServer = IsListening = IsConnectedClient = false;
            listener?.Stop();
            listener = null;
            lock (peers)
            {
                foreach (TcpClient peer in peers.Values) peer.Close();
                peers.Clear();
            }
        }

        private static void Run(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        private void Accept(TcpListener taking)
        {
            try
            {
                while (true)
                {
                    TcpClient client = taking.AcceptTcpClient();
                    client.NoDelay = true;
                    ulong id;
                    lock (peers)
                    {
                        id = nextClientId++;
                        peers[id] = client;
                    }
                    Deliver("", id, BitConverter.GetBytes(id));
                    Run(() => Read(client, id));
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
        }

        // Queues each message from a peer for the frame loop until the connection ends.
        private void Read(TcpClient peer, ulong sender)
        {
            try
            {
                var reader = new BinaryReader(peer.GetStream());
                while (true)
                {
                    string name = reader.ReadString();
                    byte[] bytes = reader.ReadBytes(reader.ReadInt32());
                    if (name.Length > 0) CustomMessagingManager.Receive(name, sender, bytes);
                    else if (!IsServer) { LocalClientId = BitConverter.ToUInt64(bytes, 0); IsConnectedClient = true; }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
            lock (peers)
            {
                if (peers.TryGetValue(sender, out TcpClient? known) && known == peer) peers.Remove(sender);
            }
            peer.Close();
            if (!IsServer) IsConnectedClient = false;
        }

        // Hands a message to the connected peer it is for; a peer does not send to itself.
        internal void Deliver(string name, ulong clientId, byte[] bytes)
        {
            TcpClient? peer;
            lock (peers) peers.TryGetValue(clientId, out peer);
            if (peer == null) return;
            try
            {
                lock (peer)
                {
                    var writer = new BinaryWriter(peer.GetStream());
                    writer.Write(name);
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                    writer.Flush();
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
        }

        private void Update()
        {
            if (IsListening) CustomMessagingManager.HandleQueued();
        }

        private void OnDestroy() => Shutdown();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        private readonly Queue<(string Name, ulong Sender, byte[] Bytes)> received = new();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => manager.Deliver(messageName, clientId, messageStream.ToArray());

        // To every connected peer but this one.
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in manager.ConnectedClientsIds)
                if (id != manager.LocalClientId) SendNamedMessage(messageName, id, messageStream, networkDelivery);
        }

        internal void Receive(string name, ulong sender, byte[] bytes)
        {
            lock (received) received.Enqueue((name, sender, bytes));
        }

        // Runs the handlers of the messages received since the last frame; unknown names are dropped.
        internal void HandleQueued()
        {
            while (true)
            {
                (string Name, ulong Sender, byte[] Bytes) m;
                lock (received)
                {
                    if (received.Count == 0) return;
                    m = received.Dequeue();
                }
                if (handlers.TryGetValue(m.Name, out var handler)) handler(m.Sender, new FastBufferReader(m.Bytes));
            }
        }
    }

    /// <summary>Writes ints (little-endian) and bytes into a buffer of a fixed size; writing past it throws.</summary>
    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        public int Position { get; private set; }

        public FastBufferWriter(int size, Allocator allocator) { buffer = new byte[size]; }

        public void WriteValueSafe(in int value) =>
            WriteBytesSafe(new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) });

        public void WriteBytesSafe(byte[] value)
        {
            if (Position + value.Length > buffer.Length)
                throw new OverflowException("Writing past the end of the buffer");
            Buffer.BlockCopy(value, 0, buffer, Position, value.Length);
            Position += value.Length;
        }

        internal byte[] ToArray()
        {
            var bytes = new byte[Position];
            Buffer.BlockCopy(buffer, 0, bytes, 0, Position);
            return bytes;
        }

        public void Dispose() { }
    }

    /// <summary>Reads what a FastBufferWriter wrote; reading past the end throws.</summary>
    public sealed class FastBufferReader
    {
        private readonly byte[] buffer;
        public int Length => buffer.Length;
        public int Position { get; private set; }

        internal FastBufferReader(byte[] bytes) { buffer = bytes; }

        public void ReadValueSafe(out int value)
        {
            byte[] b = new byte[4];
            ReadBytesSafe(ref b, 4);
            value = b[0] | b[1] << 8 | b[2] << 16 | b[3] << 24;
        }

        public void ReadBytesSafe(ref byte[] value, int size)
        {
            if (Position + size > buffer.Length)
                throw new OverflowException("Reading past the end of the buffer");
            Buffer.BlockCopy(buffer, Position, value, 0, size);
            Position += size;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }

        /// <summary>Stand-in for the server's spawn: the object becomes a live network object.</summary>
        public void Spawn() => IsSpawned = true;

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned");
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }
}
