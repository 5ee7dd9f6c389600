// Stand-in for Mirror's NetworkIdentity, NetworkBehaviour, the code attributes, SyncList and NetworkTime.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
        public uint assetId;
        public ulong sceneId;
        public bool isServer { get; internal set; }
        public bool isClient { get; internal set; }
        public bool isLocalPlayer { get { return ReferenceEquals(NetworkClient.localPlayer, this); } }
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        NetworkBehaviour[] behaviours;
        /// <summary>The state last sent to the ready guests (server).</summary>
        internal byte[] lastState;

        /// <summary>The behaviours of this object and its children that belong to it, in a fixed order (their component indices).</summary>
        public NetworkBehaviour[] NetworkBehaviours
        {
            get { return behaviours ?? (behaviours = Array.FindAll(GetComponentsInChildren<NetworkBehaviour>(true), behaviour => behaviour.netIdentity == this)); }
        }

        /// <summary>A destroyed object leaves the spawned tables (server and client) and stops being the local player.</summary>
        void OnDestroy()
        {
            if (isServer) NetworkServer.Unspawn(this);
            NetworkIdentity live;
            if (NetworkClient.spawned.TryGetValue(netId, out live) && ReferenceEquals(live, this)) NetworkClient.spawned.Remove(netId);
            if (ReferenceEquals(NetworkClient.localPlayer, this)) NetworkClient.localPlayer = null;
        }

        /// <summary>Calls OnStartServer or OnStartClient on each behaviour of this object and its children.</summary>
        internal void StartBehaviours(bool server)
        {
            foreach (var behaviour in NetworkBehaviours)
            {
                try { if (server) behaviour.OnStartServer(); else behaviour.OnStartClient(); }
                catch (Exception error) { Log.Error(behaviour.GetType().Name + (server ? ".OnStartServer" : ".OnStartClient") + " threw " + error); }
            }
        }

        /// <summary>The position and rotation, then every behaviour's SyncVar fields and SyncLists, as the server sends them.</summary>
        internal byte[] SerializeState()
        {
            var writer = new NetworkWriter();
            Vector3 position = transform.position;
            Quaternion rotation = transform.rotation;
            foreach (float value in new[] { position.x, position.y, position.z, rotation.x, rotation.y, rotation.z, rotation.w }) writer.WriteFloat(value);
            foreach (var behaviour in NetworkBehaviours)
                foreach (var field in SyncFields(behaviour.GetType()))
                {
                    object value = field.GetValue(behaviour);
                    var list = value as IList;
                    if (list == null) { Write(writer, field.FieldType, value); continue; }
                    writer.WriteInt(list.Count);
                    foreach (object item in list) Write(writer, field.FieldType.GetGenericArguments()[0], item);
                }
            return writer.ToArray();
        }

        /// <summary>Client: takes the server's state; object references are looked up among the spawned objects.</summary>
        internal void DeserializeState(byte[] state)
        {
            var reader = new NetworkReader(state);
            transform.position = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
            transform.rotation = new Quaternion(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
            foreach (var behaviour in NetworkBehaviours)
                foreach (var field in SyncFields(behaviour.GetType()))
                {
                    var list = field.GetValue(behaviour) as IList;
                    if (list == null) { Assign(behaviour, field, Read(reader, field.FieldType)); continue; }
                    list.Clear();
                    for (int count = reader.ReadInt(); count > 0; count--) list.Add(Read(reader, field.FieldType.GetGenericArguments()[0]));
                }
        }

        static void Assign(NetworkBehaviour behaviour, FieldInfo field, object value)
        {
            object old = field.GetValue(behaviour);
            field.SetValue(behaviour, value);
            string hook = field.GetCustomAttribute<SyncVarAttribute>().hook;
            if (hook != null && !Equals(old, value))
                field.DeclaringType.GetMethod(hook, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(behaviour, new[] { old, value });
        }

        static readonly Dictionary<Type, FieldInfo[]> syncFields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>The [SyncVar] and SyncList fields of a behaviour type and its bases.</summary>
        static FieldInfo[] SyncFields(Type type)
        {
            FieldInfo[] fields;
            if (syncFields.TryGetValue(type, out fields)) return fields;
            var found = new List<FieldInfo>();
            for (Type level = type; level != typeof(NetworkBehaviour); level = level.BaseType)
                foreach (var field in level.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.IsDefined(typeof(SyncVarAttribute)) || (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(SyncList<>))) found.Add(field);
            return syncFields[type] = found.ToArray();
        }

        static void Write(NetworkWriter writer, Type type, object value)
        {
            if (type == typeof(bool)) writer.WriteBool((bool)value);
            else if (type == typeof(int)) writer.WriteInt((int)value);
            else if (type == typeof(long)) writer.WriteLong((long)value);
            else if (type == typeof(ulong)) writer.WriteULong((ulong)value);
            else if (type == typeof(float)) writer.WriteFloat((float)value);
            else if (type == typeof(double)) writer.WriteDouble((double)value);
            else if (type == typeof(string)) writer.WriteString((string)value);
            else if (type.IsEnum) writer.WriteLong(Convert.ToInt64(value));
            else if (typeof(NetworkBehaviour).IsAssignableFrom(type)) { var behaviour = value as NetworkBehaviour; writer.WriteUInt(behaviour == null ? 0 : behaviour.netId); }
            else throw new NotSupportedException("SyncVar of type " + type);
        }

        static object Read(NetworkReader reader, Type type)
        {
            if (type == typeof(bool)) return reader.ReadBool();
            if (type == typeof(int)) return reader.ReadInt();
            if (type == typeof(long)) return reader.ReadLong();
            if (type == typeof(ulong)) return reader.ReadULong();
            if (type == typeof(float)) return reader.ReadFloat();
            if (type == typeof(double)) return reader.ReadDouble();
            if (type == typeof(string)) return reader.ReadString();
            if (type.IsEnum) return Enum.ToObject(type, reader.ReadLong());
            NetworkIdentity identity;
            uint netId = reader.ReadUInt();
            return netId != 0 && NetworkClient.spawned.TryGetValue(netId, out identity) && identity != null ? identity.GetComponent(type) : null;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity cachedIdentity;

        /// <summary>The NetworkIdentity on this object or its nearest parent.</summary>
        public NetworkIdentity netIdentity
        {
            get
            {
                if (cachedIdentity == null) cachedIdentity = GetComponent<NetworkIdentity>();
                if (cachedIdentity == null) cachedIdentity = GetComponentInParent<NetworkIdentity>();
                return cachedIdentity;
            }
        }

        public uint netId { get { var id = netIdentity; return id == null ? 0 : id.netId; } }
        public bool isServer { get { var id = netIdentity; return id != null && id.isServer; } }
        public bool isClient { get { var id = netIdentity; return id != null && id.isClient; } }
        public bool isLocalPlayer { get { var id = netIdentity; return id != null && id.isLocalPlayer; } }
        public NetworkConnectionToClient connectionToClient { get { var id = netIdentity; return id == null ? null : id.connectionToClient; } }

        /// <summary>Called when the server spawns this object.</summary>
        public virtual void OnStartServer() { }
        /// <summary>Called when a client (the host's included) spawns this object.</summary>
        public virtual void OnStartClient() { }

        byte ComponentIndex { get { return (byte)Array.IndexOf(netIdentity.NetworkBehaviours, this); } }

        /// <summary>Client: sends a command to the server, where the named static invoker of this behaviour runs it.</summary>
        public void SendCommandInternal(string functionName, NetworkWriter writer)
        {
            NetworkClient.Send(new CommandMessage { netId = netId, componentIndex = ComponentIndex, functionName = functionName, payload = writer.ToArray() });
        }

        /// <summary>Server: sends a ClientRpc to every ready guest; the host's own client runs it itself.</summary>
        public void SendRPCInternal(string functionName, NetworkWriter writer)
        {
            foreach (var conn in NetworkServer.connections.Values)
                if (conn.isReady && !(conn is LocalConnectionToClient)) SendTargetRPCInternal(conn, functionName, writer);
        }

        /// <summary>Server: sends a TargetRpc to one guest.</summary>
        public void SendTargetRPCInternal(NetworkConnection conn, string functionName, NetworkWriter writer)
        {
            conn.Send(new RpcMessage { netId = netId, componentIndex = ComponentIndex, functionName = functionName, payload = writer.ToArray() });
        }

        /// <summary>Runs a received command or rpc: the static method of that name on the behaviour's type or a base, as (behaviour, reader, sender).</summary>
        internal static void Invoke(NetworkIdentity identity, byte componentIndex, string functionName, byte[] payload, NetworkConnectionToClient sender)
        {
            if (identity == null || componentIndex >= identity.NetworkBehaviours.Length) return;
            NetworkBehaviour behaviour = identity.NetworkBehaviours[componentIndex];
            for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo invoker = type.GetMethod(functionName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (invoker == null) continue;
                invoker.Invoke(null, new object[] { behaviour, new NetworkReader(payload ?? new byte[0]), sender });
                return;
            }
            Log.Warning("No invoker " + functionName + " on " + behaviour.GetType().Name);
        }
    }

    /// <summary>
    /// Markers: SyncVar fields travel in NetworkIdentity's state (hook: a method (old value, new value)
    /// a client runs when the server's value changes it); commands and rpcs are sent by the Send*Internal calls.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute { public string hook; }
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute { public bool requiresAuthority = true; }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute { }

    /// <summary>A plain list; the server's contents travel in NetworkIdentity's state.</summary>
    public class SyncList<T> : List<T> { }

    public static class NetworkTime
    {
        /// <summary>Server clock minus this process's clock, learned on connect.</summary>
        internal static double offset;
        public static double localTime { get { return Time.unscaledTimeAsDouble; } }
        /// <summary>The server's clock, in seconds.</summary>
        public static double time { get { return NetworkServer.active ? localTime : localTime + offset; } }
    }
}
