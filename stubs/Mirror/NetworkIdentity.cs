// Stand-in for Mirror's NetworkIdentity, NetworkBehaviour, the code attributes, SyncList and NetworkTime.
using System;
using System.Collections.Generic;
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
            foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                try { if (server) behaviour.OnStartServer(); else behaviour.OnStartClient(); }
                catch (Exception error) { Log.Error(behaviour.GetType().Name + (server ? ".OnStartServer" : ".OnStartClient") + " threw " + error); }
            }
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
    }

    /// <summary>Markers only: nothing is replicated or called remotely.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute { public bool requiresAuthority = true; }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute { }

    /// <summary>A plain list; nothing is replicated.</summary>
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
