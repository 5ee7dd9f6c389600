// Stand-in for Mirror's connections: remote ones go through Transport.active, the host's local pair through in-process queues.
using System;

namespace Mirror
{
    public abstract class NetworkConnection
    {
        public readonly int connectionId;
        public bool isAuthenticated;
        public bool isReady;
        public NetworkIdentity identity { get; internal set; }

        protected NetworkConnection(int networkConnectionId) { connectionId = networkConnectionId; }

        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            var writer = new NetworkWriter();
            NetworkMessages.Pack(message, writer);
            // Each message goes out at once as its own packet; Mirror's connections batch messages
            // per channel and flush them in the network update.
            SendToTransport(writer.ToArraySegment(), channelId);
        }

        internal abstract void SendToTransport(ArraySegment<byte> segment, int channelId);
        public abstract void Disconnect();
        public override string ToString() { return "connection(" + connectionId + ")"; }
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        /// <summary>The transport's address of the peer (a Steam id on FizzySteamworks).</summary>
        public readonly string address;

        public NetworkConnectionToClient(int networkConnectionId, string clientAddress) : base(networkConnectionId) { address = clientAddress; }

        internal override void SendToTransport(ArraySegment<byte> segment, int channelId)
        {
            if (Transport.active != null) Transport.active.ServerSend(connectionId, segment, channelId);
        }

        public override void Disconnect()
        {
            isReady = false;
            if (Transport.active != null) Transport.active.ServerDisconnect(connectionId);
        }
    }

    /// <summary>The host's own connection on the server side; what it sends reaches the local client.</summary>
    public class LocalConnectionToClient : NetworkConnectionToClient
    {
        public LocalConnectionToServer connectionToServer;

        public LocalConnectionToClient() : base(0, "localhost") { }

        internal override void SendToTransport(ArraySegment<byte> segment, int channelId) { NetworkClient.localQueue.Enqueue(segment.ToArray()); }

        public override void Disconnect()
        {
            isReady = false;
            NetworkServer.OnDisconnected(this);
            NetworkClient.OnTransportDisconnected();
        }
    }

    public class NetworkConnectionToServer : NetworkConnection
    {
        public NetworkConnectionToServer() : base(0) { }

        internal override void SendToTransport(ArraySegment<byte> segment, int channelId)
        {
            if (Transport.active != null) Transport.active.ClientSend(segment, channelId);
        }

        public override void Disconnect() { NetworkClient.Disconnect(); }
    }

    /// <summary>The host's local client side; what it sends reaches the server as from NetworkServer.localConnection.</summary>
    public class LocalConnectionToServer : NetworkConnectionToServer
    {
        public LocalConnectionToClient connectionToClient;

        internal override void SendToTransport(ArraySegment<byte> segment, int channelId) { NetworkServer.localQueue.Enqueue(segment.ToArray()); }
    }
}
