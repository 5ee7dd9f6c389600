// Stand-in for Mirror's messages: the marker interface, stable ids from the type name, packing and the built-in messages.
using System;
using System.Collections.Generic;

namespace Mirror
{
    public interface NetworkMessage { }

    public delegate void NetworkMessageDelegate(NetworkConnection connection, NetworkReader reader, int channelId);

    public static class Channels { public const int Reliable = 0; }

    public static class NetworkMessages
    {
        /// <summary>Message id to the first type that took it.</summary>
        public static readonly Dictionary<ushort, Type> Lookup = new Dictionary<ushort, Type>();

        static class Id<T> { internal static readonly ushort Value = Register(typeof(T)); }

        static ushort Register(Type type)
        {
            ushort id = StableId(type.FullName);
            lock (Lookup) if (!Lookup.ContainsKey(id)) Lookup[id] = type;
            return id;
        }

        /// <summary>A hash of the full type name that is the same in every process.</summary>
        public static ushort StableId(string name)
        {
            unchecked
            {
                int hash = 23;
                foreach (char c in name) hash = hash * 31 + c;
                return (ushort)hash;
            }
        }

        public static ushort GetId<T>() where T : struct, NetworkMessage { return Id<T>.Value; }

        public static void Pack<T>(T message, NetworkWriter writer) where T : struct, NetworkMessage
        {
            writer.WriteUShort(GetId<T>());
            writer.Write(message);
        }

        /// <summary>Wraps a typed handler: reads the message and gives up on the connection when it can't.</summary>
        internal static NetworkMessageDelegate WrapHandler<T, C>(Action<C, T> handler, bool requireAuthentication)
            where T : struct, NetworkMessage where C : NetworkConnection
        {
            return delegate(NetworkConnection connection, NetworkReader reader, int channelId)
            {
                T message;
                try
                {
                    if (requireAuthentication && !connection.isAuthenticated) throw new InvalidOperationException("unauthenticated connection");
                    message = reader.Read<T>();
                }
                catch (Exception error)
                {
                    Log.Error("Closed connection " + connection.connectionId + ": bad " + typeof(T).Name + ": " + error.Message);
                    connection.Disconnect();
                    return;
                }
                handler((C)connection, message);
            };
        }

        /// <summary>Reads the id in front of one message and hands the rest to its handler.</summary>
        internal static void Dispatch(Dictionary<ushort, NetworkMessageDelegate> handlers, NetworkConnection connection, ArraySegment<byte> data, int channelId)
        {
            var reader = new NetworkReader(data);
            if (reader.Remaining < 2) { Log.Error("Message too short from connection " + connection.connectionId); connection.Disconnect(); return; }
            ushort id = reader.ReadUShort();
            NetworkMessageDelegate handler;
            if (!handlers.TryGetValue(id, out handler)) { Log.Warning("No handler for message id " + id); return; }
            try { handler(connection, reader, channelId); }
            catch (Exception error) { Log.Error("Handler for message id " + id + " threw " + error); }
        }

        static bool registered;
        internal static void RegisterBuiltIns()
        {
            if (registered) return;
            registered = true;
            Writer<ReadyMessage>.write = delegate { };
            Reader<ReadyMessage>.read = r => new ReadyMessage();
            Writer<AddPlayerMessage>.write = delegate { };
            Reader<AddPlayerMessage>.read = r => new AddPlayerMessage();
            Writer<SpawnMessage>.write = (w, m) => { w.WriteUInt(m.netId); w.WriteBool(m.isLocalPlayer); w.WriteUInt(m.assetId); w.WriteULong(m.sceneId); w.WriteBytesAndSize(m.payload); };
            Reader<SpawnMessage>.read = r => new SpawnMessage { netId = r.ReadUInt(), isLocalPlayer = r.ReadBool(), assetId = r.ReadUInt(), sceneId = r.ReadULong(), payload = r.ReadBytesAndSize() };
            Writer<EntityStateMessage>.write = (w, m) => { w.WriteUInt(m.netId); w.WriteBytesAndSize(m.payload); };
            Reader<EntityStateMessage>.read = r => new EntityStateMessage { netId = r.ReadUInt(), payload = r.ReadBytesAndSize() };
            Writer<CommandMessage>.write = (w, m) => { w.WriteUInt(m.netId); w.WriteByte(m.componentIndex); w.WriteString(m.functionName); w.WriteBytesAndSize(m.payload); };
            Reader<CommandMessage>.read = r => new CommandMessage { netId = r.ReadUInt(), componentIndex = r.ReadByte(), functionName = r.ReadString(), payload = r.ReadBytesAndSize() };
            Writer<RpcMessage>.write = (w, m) => { w.WriteUInt(m.netId); w.WriteByte(m.componentIndex); w.WriteString(m.functionName); w.WriteBytesAndSize(m.payload); };
            Reader<RpcMessage>.read = r => new RpcMessage { netId = r.ReadUInt(), componentIndex = r.ReadByte(), functionName = r.ReadString(), payload = r.ReadBytesAndSize() };
            Writer<ObjectDestroyMessage>.write = (w, m) => w.WriteUInt(m.netId);
            Reader<ObjectDestroyMessage>.read = r => new ObjectDestroyMessage { netId = r.ReadUInt() };
            Writer<SceneMessage>.write = (w, m) => w.WriteString(m.sceneName);
            Reader<SceneMessage>.read = r => new SceneMessage { sceneName = r.ReadString() };
            Writer<TimeMessage>.write = (w, m) => w.WriteDouble(m.serverTime);
            Reader<TimeMessage>.read = r => new TimeMessage { serverTime = r.ReadDouble() };
        }
    }

    public struct ReadyMessage : NetworkMessage { }
    public struct AddPlayerMessage : NetworkMessage { }
    /// <summary>The payload is the object's state (NetworkIdentity.SerializeState).</summary>
    public struct SpawnMessage : NetworkMessage { public uint netId; public bool isLocalPlayer; public uint assetId; public ulong sceneId; public byte[] payload; }
    /// <summary>The server's current state of a spawned object, sent when it changed.</summary>
    public struct EntityStateMessage : NetworkMessage { public uint netId; public byte[] payload; }
    /// <summary>A command called on a client, run on the server by the named invoker of that behaviour.</summary>
    public struct CommandMessage : NetworkMessage { public uint netId; public byte componentIndex; public string functionName; public byte[] payload; }
    /// <summary>A ClientRpc or TargetRpc called on the server, run on a client by the named invoker of that behaviour.</summary>
    public struct RpcMessage : NetworkMessage { public uint netId; public byte componentIndex; public string functionName; public byte[] payload; }
    public struct ObjectDestroyMessage : NetworkMessage { public uint netId; }
    public struct SceneMessage : NetworkMessage { public string sceneName; }
    /// <summary>The server's clock, sent to each client on connect and to the ready guests every frame.</summary>
    public struct TimeMessage : NetworkMessage { public double serverTime; }

    static class Log
    {
        internal static void Warning(string text) { Console.Error.WriteLine("[Mirror] " + text); }
        internal static void Error(string text) { Console.Error.WriteLine("[Mirror] error: " + text); }
    }
}
