// Stand-in for the FizzySteamworks transport: carries Mirror's messages between processes over TCP on 127.0.0.1; a peer's address is its Steam id.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Steamworks;

namespace Mirror.FizzySteam
{
    /// <summary>
    /// Each frame on the wire is a 4-byte little-endian length and that many bytes. A guest's first
    /// frame is its 8-byte Steam id. Sockets are served by background threads that only queue
    /// events; the callbacks run from ServerEarlyUpdate/ClientEarlyUpdate on the frame loop.
    /// </summary>
    public class FizzySteamworks : Transport
    {
        /// <summary>Stand-in setting: the port the host listens on and guests connect to by default; from FIZZY_PORT, else 7777. 0 picks a free port at ServerStart.</summary>
        public static int Port = int.TryParse(Environment.GetEnvironmentVariable("FIZZY_PORT"), out int port) ? port : 7777;
        const int MaxFrame = 16 * 1024 * 1024;

        enum Kind { Connected, Data, Disconnected }
        sealed class Peer { public TcpClient Tcp; public readonly object WriteLock = new object(); }
        struct Event { public Kind Kind; public int Id; public Peer Peer; public byte[] Data; }

        readonly ConcurrentQueue<Event> serverEvents = new ConcurrentQueue<Event>();
        readonly ConcurrentQueue<Event> clientEvents = new ConcurrentQueue<Event>();
        readonly ConcurrentDictionary<int, Peer> peers = new ConcurrentDictionary<int, Peer>();
        readonly ConcurrentDictionary<int, string> addresses = new ConcurrentDictionary<int, string>();
        TcpListener listener;
        Peer client;
        int lastId;

        public override void ServerStart()
        {
            serverEvents.Clear();
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var server = listener;
            Background(() =>
            {
                try { while (true) { TcpClient tcp = server.AcceptTcpClient(); Background(() => Serve(tcp)); } }
                catch (Exception) { }
            });
        }

        void Serve(TcpClient tcp)
        {
            int id = 0;
            var peer = new Peer { Tcp = tcp };
            try
            {
                tcp.NoDelay = true;
                byte[] steamId = ReadFrame(tcp.GetStream());
                if (steamId.Length != 8) return;
                id = Interlocked.Increment(ref lastId);
                addresses[id] = BitConverter.ToUInt64(steamId, 0).ToString();
                peers[id] = peer;
                serverEvents.Enqueue(new Event { Kind = Kind.Connected, Id = id });
                while (true) serverEvents.Enqueue(new Event { Kind = Kind.Data, Id = id, Data = ReadFrame(tcp.GetStream()) });
            }
            catch (Exception) { }
            finally
            {
                tcp.Close();
                if (id != 0 && peers.TryRemove(id, out _)) serverEvents.Enqueue(new Event { Kind = Kind.Disconnected, Id = id });
            }
        }

        public override void ServerEarlyUpdate()
        {
            Event e;
            while (serverEvents.TryDequeue(out e))
            {
                if (e.Kind == Kind.Connected) { if (OnServerConnected != null) OnServerConnected(e.Id); }
                else if (e.Kind == Kind.Data) { if (OnServerDataReceived != null) OnServerDataReceived(e.Id, new ArraySegment<byte>(e.Data), Channels.Reliable); }
                else { if (OnServerDisconnected != null) OnServerDisconnected(e.Id); addresses.TryRemove(e.Id, out _); }
            }
        }

        /// <summary>
        /// The channelId argument is ignored, so every message travels on the one ordered TCP
        /// stream, and received data is always reported on Channels.Reliable; the real
        /// FizzySteamworks sends on the reliable or unreliable Steam channel asked for.
        /// </summary>
        public override void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            Peer peer;
            if (peers.TryGetValue(connectionId, out peer)) Write(peer, segment);
        }

        public override void ServerDisconnect(int connectionId)
        {
            Peer peer;
            if (peers.TryGetValue(connectionId, out peer)) peer.Tcp.Close();
        }

        /// <summary>The peer's Steam id as a decimal string, as it sent it on connecting.</summary>
        public override string ServerGetClientAddress(int connectionId)
        {
            string address;
            return addresses.TryGetValue(connectionId, out address) ? address : "";
        }

        public override void ServerStop()
        {
            if (listener != null) listener.Stop();
            listener = null;
            foreach (var peer in peers.Values) peer.Tcp.Close();
        }

        /// <summary>Address "127.0.0.1", "localhost" or either with ":port"; without a port, Port is used.</summary>
        public override void ClientConnect(string address)
        {
            ClientDisconnect();
            clientEvents.Clear();
            var peer = client = new Peer { Tcp = new TcpClient { NoDelay = true } };
            ulong steamId = SteamUser.GetSteamID().m_SteamID;
            string host = address;
            int port = Port;
            // Here the address is an IP host with an optional port, while the real FizzySteamworks
            // takes the host's Steam id as the address to connect to.
            int colon = address.LastIndexOf(':');
            if (colon >= 0) { host = address.Substring(0, colon); port = int.Parse(address.Substring(colon + 1)); }
            IPAddress ip = host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(host);
            Background(() =>
            {
                try
                {
                    peer.Tcp.Connect(ip, port);
                    Write(peer, new ArraySegment<byte>(BitConverter.GetBytes(steamId)));
                    clientEvents.Enqueue(new Event { Kind = Kind.Connected, Peer = peer });
                    while (true) clientEvents.Enqueue(new Event { Kind = Kind.Data, Peer = peer, Data = ReadFrame(peer.Tcp.GetStream()) });
                }
                catch (Exception) { }
                finally
                {
                    peer.Tcp.Close();
                    clientEvents.Enqueue(new Event { Kind = Kind.Disconnected, Peer = peer });
                }
            });
        }

        /// <summary>While disabled (a scene loading) the events wait in the queue.</summary>
        public override void ClientEarlyUpdate()
        {
            Event e;
            while (enabled && clientEvents.TryDequeue(out e))
            {
                if (!ReferenceEquals(e.Peer, client)) continue;
                if (e.Kind == Kind.Connected) { if (OnClientConnected != null) OnClientConnected(); }
                else if (e.Kind == Kind.Data) { if (OnClientDataReceived != null) OnClientDataReceived(new ArraySegment<byte>(e.Data), Channels.Reliable); }
                else { client = null; if (OnClientDisconnected != null) OnClientDisconnected(); }
            }
        }

        public override void ClientSend(ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            var peer = client;
            if (peer != null && peer.Tcp.Connected) Write(peer, segment);
        }

        public override void ClientDisconnect()
        {
            if (client != null) client.Tcp.Close();
            client = null;
        }

        void OnDestroy()
        {
            ServerStop();
            ClientDisconnect();
        }

        static void Write(Peer peer, ArraySegment<byte> segment)
        {
            var frame = new byte[4 + segment.Count];
            BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), segment.Count);
            segment.AsSpan().CopyTo(new Span<byte>(frame, 4, segment.Count));
            try { lock (peer.WriteLock) peer.Tcp.GetStream().Write(frame, 0, frame.Length); }
            catch (Exception) { peer.Tcp.Close(); }
        }

        static byte[] ReadFrame(NetworkStream stream)
        {
            var header = new byte[4];
            stream.ReadExactly(header, 0, 4);
            int length = BitConverter.ToInt32(header, 0);
            if (length < 0 || length > MaxFrame) throw new InvalidOperationException("bad frame length " + length);
            var data = new byte[length];
            stream.ReadExactly(data, 0, length);
            return data;
        }

        static void Background(ThreadStart work) { new Thread(work) { IsBackground = true }.Start(); }
    }
}
