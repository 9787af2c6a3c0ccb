/*
 * STAND-IN for Unity Netcode for GameObjects (Unity.Netcode). It cannot be had here, so this is a
 * plain replacement with only the members the plug-in and the game stand-in call: a network manager
 * that starts as host, named messages queued to their receiver and handled on its frame loop, and
 * buffers that really write and read ints and bytes. A message to a peer that is not connected is
 * dropped.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; } = null!;

        private readonly List<ulong> clientIds = new();
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => clientIds;
        public CustomMessagingManager CustomMessagingManager { get; private set; } = null!;

        private void Awake() => Singleton = this;

        /// <summary>This peer becomes the server with itself (id 0) connected.</summary>
        public bool StartHost()
        {
            if (IsListening) return false;
            CustomMessagingManager = new CustomMessagingManager(this);
            IsServer = IsListening = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            clientIds.Add(ServerClientId);
            return true;
        }

        public void Shutdown()
        {
            IsServer = IsListening = IsConnectedClient = false;
            clientIds.Clear();
        }

        // Hands a message to the connected peer it is for. Only this peer is connected in one
        // process, and a peer does not send to itself, so nothing leaves it yet.
        internal void Deliver(string name, ulong clientId, byte[] bytes)
        {
            if (clientId == LocalClientId || !clientIds.Contains(clientId)) return;
        }

        private void Update()
        {
            if (IsListening) CustomMessagingManager.HandleQueued();
        }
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
            foreach (ulong id in new List<ulong>(manager.ConnectedClientsIds))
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
