// Stand-in for the Mirror networking library, a small working replacement. Each message is turned
// into bytes by the Writer<T> registered for it and read back by its Reader<T> (a missing one throws),
// carried over TCP on the loopback, or inside the process to the host's own client, and handed to its
// handler on the main thread in the frame step. Objects are not spawned over the network: every
// process builds the same scene with the same netIds and fills `spawned` itself.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage
    {
    }

    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }

    public class NetworkWriter
    {
        internal readonly BinaryWriter bytes = new BinaryWriter(new MemoryStream());

        public void WriteUInt(uint value) => bytes.Write(value);

        public void WriteBool(bool value) => bytes.Write(value);
    }

    public class NetworkReader
    {
        internal readonly BinaryReader bytes;

        internal NetworkReader(byte[] data)
        {
            bytes = new BinaryReader(new MemoryStream(data));
        }

        public uint ReadUInt() => bytes.ReadUInt32();

        public bool ReadBool() => bytes.ReadBoolean();
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId;

        public bool isLocalPlayer => NetworkClient.localPlayer == this;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();

        public bool isLocalPlayer => netIdentity.isLocalPlayer;
    }

    /// <summary>A message as bytes: the type's name, then what its Writer wrote.</summary>
    internal static class Wire
    {
        private static readonly ConcurrentQueue<Action> Inbox = new ConcurrentQueue<Action>();

        static Wire()
        {
            Frame.EarlyUpdate += () =>
            {
                while (Inbox.TryDequeue(out Action received)) received();
            };
        }

        /// <summary>What another thread received is handled on the main thread, in the frame step.</summary>
        public static void Post(Action received) => Inbox.Enqueue(received);

        public static byte[] Pack<T>(T message)
        {
            if (Writer<T>.write == null) throw new InvalidOperationException("No Writer<" + typeof(T).Name + "> is registered");
            NetworkWriter writer = new NetworkWriter();
            // The message type goes on the wire as its full name, where Mirror sends a two-byte
            // hash of it instead.
            writer.bytes.Write(typeof(T).FullName);
            Writer<T>.write(writer, message);
            return ((MemoryStream)writer.bytes.BaseStream).ToArray();
        }

        public static T Unpack<T>(NetworkReader reader)
        {
            if (Reader<T>.read == null) throw new InvalidOperationException("No Reader<" + typeof(T).Name + "> is registered");
            return Reader<T>.read(reader);
        }

        public static void Handle<TArg>(Dictionary<string, Action<TArg, NetworkReader>> handlers, TArg arg, byte[] data)
        {
            NetworkReader reader = new NetworkReader(data);
            string type = reader.bytes.ReadString();
            if (handlers.TryGetValue(type, out Action<TArg, NetworkReader> handler)) handler(arg, reader);
            else Console.Error.WriteLine("Mirror: no handler for " + type);
        }

        /// <summary>Frames on a socket are a length, then the bytes.</summary>
        public static void Send(TcpClient socket, byte[] data)
        {
            lock (socket)
            {
                NetworkStream stream = socket.GetStream();
                stream.Write(BitConverter.GetBytes(data.Length));
                stream.Write(data);
            }
        }

        public static void Receive(TcpClient socket, Action<byte[]> received, Action closed)
        {
            new Thread(() =>
            {
                try
                {
                    BinaryReader reader = new BinaryReader(socket.GetStream());
                    while (true)
                    {
                        byte[] data = reader.ReadBytes(reader.ReadInt32());
                        Post(() => received(data));
                    }
                }
                catch (Exception)
                {
                    Post(closed);
                }
            }) { IsBackground = true }.Start();
        }
    }

    public class NetworkConnectionToClient
    {
        internal Action<byte[]> deliver;
        internal TcpClient socket;

        public NetworkIdentity identity { get; internal set; }

        public void Send<T>(T message) where T : struct, NetworkMessage => deliver(Wire.Pack(message));
    }

    public static class NetworkServer
    {
        private static readonly Dictionary<string, Action<NetworkConnectionToClient, NetworkReader>> Handlers =
            new Dictionary<string, Action<NetworkConnectionToClient, NetworkReader>>();
        internal static readonly List<NetworkConnectionToClient> Connections = new List<NetworkConnectionToClient>();
        private static TcpListener _listener;

        public static bool active { get; private set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        /// <summary>Raised on the main thread for each client that connects, the host's own one too.</summary>
        public static event Action<NetworkConnectionToClient> OnConnectedEvent;

        /// <summary>Listens on the loopback; port 0 takes a free one.</summary>
        public static void Listen(int port)
        {
            // Here the argument is the port to bind, while in Mirror Listen takes the maximum
            // number of connections and the port belongs to the transport.
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _listener = listener;
            active = true;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient socket = listener.AcceptTcpClient();
                        NetworkConnectionToClient conn = new NetworkConnectionToClient { socket = socket };
                        conn.deliver = data => Wire.Send(socket, data);
                        Wire.Post(() => Connected(conn));
                        Wire.Receive(socket, data => Handle(conn, data), () => Connections.Remove(conn));
                    }
                }
                catch (SocketException)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
        }

        public static void Shutdown()
        {
            active = false;
            _listener?.Stop();
            foreach (NetworkConnectionToClient conn in Connections) conn.socket?.Close();
            Connections.Clear();
        }

        internal static void Connected(NetworkConnectionToClient conn)
        {
            Connections.Add(conn);
            OnConnectedEvent?.Invoke(conn);
        }

        internal static void Handle(NetworkConnectionToClient conn, byte[] data)
        {
            if (active) Wire.Handle(Handlers, conn, data);
        }

        /// <summary>
        /// Only records the player's identity on the connection, while Mirror's returns a bool and
        /// also spawns the player for its owner and the clients.
        /// </summary>
        public static void AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player) =>
            conn.identity = player.GetComponent<NetworkIdentity>();

        /// <summary>
        /// requireAuthentication is ignored in this stub, so every connection's messages reach the
        /// handler, while Mirror disconnects an unauthenticated sender when it is true.
        /// </summary>
        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage =>
            Handlers[typeof(T).FullName] = (conn, reader) => handler(conn, Wire.Unpack<T>(reader));

        public static void SendToAll<T>(T message) where T : struct, NetworkMessage
        {
            foreach (NetworkConnectionToClient conn in Connections.ToArray()) conn.Send(message);
        }

        /// <summary>Takes the object out of `spawned` on both sides of this process and destroys it.</summary>
        public static void Destroy(GameObject obj)
        {
            // Only this process forgets and destroys the object, while Mirror's Destroy also tells
            // the clients to destroy it.
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            spawned.Remove(identity.netId);
            NetworkClient.spawned.Remove(identity.netId);
            UnityEngine.Object.Destroy(obj);
        }
    }

    public static class NetworkClient
    {
        private static readonly Dictionary<string, Action<object, NetworkReader>> Handlers =
            new Dictionary<string, Action<object, NetworkReader>>();
        private static Action<byte[]> _toServer;
        private static TcpClient _socket;
        private static NetworkConnectionToClient _hostConnection;

        public static bool active { get; private set; }
        public static bool ready { get; private set; }
        public static NetworkIdentity localPlayer { get; set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        /// <summary>Connects to a server on another process.</summary>
        public static void Connect(string address, int port)
        {
            // The port is a parameter here, while Mirror's Connect takes only the address and
            // leaves the port to the transport.
            TcpClient socket = new TcpClient(address, port);
            _socket = socket;
            _toServer = data => Wire.Send(socket, data);
            // ready turns true on connecting in this stub, while in Mirror it waits for a call to
            // NetworkClient.Ready.
            active = ready = true;
            Wire.Receive(socket, Handle, () =>
            {
                if (_socket == socket) Disconnect();
            });
        }

        /// <summary>The host's own client: it joins the server of this process without a socket.</summary>
        public static void ConnectHost()
        {
            NetworkConnectionToClient conn = new NetworkConnectionToClient { deliver = data => Wire.Post(() => Handle(data)) };
            _hostConnection = conn;
            _toServer = data => Wire.Post(() => NetworkServer.Handle(conn, data));
            active = ready = true;
            NetworkServer.Connected(conn);
        }

        public static void Disconnect()
        {
            active = ready = false;
            _toServer = null;
            _socket?.Close();
            _socket = null;
            NetworkServer.Connections.Remove(_hostConnection);
            _hostConnection = null;
        }

        private static void Handle(byte[] data)
        {
            if (active) Wire.Handle(Handlers, null, data);
        }

        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
            Handlers[typeof(T).FullName] = (_, reader) => handler(Wire.Unpack<T>(reader));

        public static void Send<T>(T message) where T : struct, NetworkMessage => _toServer(Wire.Pack(message));
    }
}
