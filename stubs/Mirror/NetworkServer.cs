// Stand-in for Mirror's NetworkServer: connections, handlers, readiness, players and the spawned table.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; private set; }
        public static bool isLoadingScene;
        public static LocalConnectionToClient localConnection { get; private set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        internal static readonly Dictionary<ushort, NetworkMessageDelegate> handlers = new Dictionary<ushort, NetworkMessageDelegate>();
        internal static readonly Queue<byte[]> localQueue = new Queue<byte[]>();
        static uint nextNetId = 1;

        /// <summary>Starts the server; with Transport.active set it also listens for guests.</summary>
        public static void Listen()
        {
            if (active) return;
            active = true;
            NetworkMessages.RegisterBuiltIns();
            RegisterHandler<ReadyMessage>((conn, msg) => SetClientReady(conn));
            RegisterHandler<AddPlayerMessage>(OnAddPlayer);
            RegisterHandler<CommandMessage>((conn, msg) => { NetworkIdentity identity; if (spawned.TryGetValue(msg.netId, out identity)) NetworkBehaviour.Invoke(identity, msg.componentIndex, msg.functionName, msg.payload, conn); });
            var transport = Transport.active;
            if (transport == null) return;
            transport.OnServerConnected = OnTransportConnected;
            transport.OnServerDataReceived = OnTransportData;
            transport.OnServerDisconnected = id => { NetworkConnectionToClient conn; if (connections.TryGetValue(id, out conn)) OnDisconnected(conn); };
            transport.ServerStart();
        }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            handlers[NetworkMessages.GetId<T>()] = NetworkMessages.WrapHandler(handler, requireAuthentication);
        }

        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage { return handlers.Remove(NetworkMessages.GetId<T>()); }

        static void OnTransportConnected(int connectionId)
        {
            // Guests are accepted here without any limit on their number, unlike Mirror, whose
            // Listen takes a maximum connection count and whose server turns a newcomer away once
            // that many are connected.
            if (connectionId == 0 || connections.ContainsKey(connectionId))
            {
                Transport.active.ServerDisconnect(connectionId);
                return;
            }
            var conn = new NetworkConnectionToClient(connectionId, Transport.active.ServerGetClientAddress(connectionId));
            Connected(conn);
        }

        static void Connected(NetworkConnectionToClient conn)
        {
            connections[conn.connectionId] = conn;
            // No authenticator: every connection counts as authenticated at once.
            conn.isAuthenticated = true;
            conn.Send(new TimeMessage { serverTime = NetworkTime.localTime });
            // A joining client first loads the scene the server is in.
            string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            if (!(conn is LocalConnectionToClient) && !string.IsNullOrEmpty(scene)) conn.Send(new SceneMessage { sceneName = scene });
        }

        internal static void SetLocalConnection(LocalConnectionToClient conn)
        {
            localConnection = conn;
            Connected(conn);
        }

        static void OnTransportData(int connectionId, ArraySegment<byte> data, int channelId)
        {
            NetworkConnectionToClient conn;
            if (connections.TryGetValue(connectionId, out conn)) NetworkMessages.Dispatch(handlers, conn, data, channelId);
        }

        internal static void OnDisconnected(NetworkConnectionToClient conn)
        {
            NetworkConnectionToClient live;
            if (!connections.TryGetValue(conn.connectionId, out live) || !ReferenceEquals(live, conn)) return;
            connections.Remove(conn.connectionId);
            conn.isReady = false;
            if (ReferenceEquals(conn, localConnection)) localConnection = null;
            if (NetworkManager.singleton != null) NetworkManager.singleton.OnServerDisconnect(conn);
            else DestroyPlayerForConnection(conn);
        }

        /// <summary>Pumps the transport and the host's local queue; the frame loop calls this through NetworkManager.</summary>
        public static void NetworkEarlyUpdate()
        {
            if (!active) return;
            if (Transport.active != null) Transport.active.ServerEarlyUpdate();
            ProcessLocal();
        }

        internal static bool ProcessLocal()
        {
            bool any = false;
            while (active && localConnection != null && localQueue.Count > 0)
            {
                any = true;
                NetworkMessages.Dispatch(handlers, localConnection, new ArraySegment<byte>(localQueue.Dequeue()), Channels.Reliable);
            }
            return any;
        }

        /// <summary>A guest that turns ready is sent every spawned object, then each one's state again, so references between them resolve.</summary>
        public static void SetClientReady(NetworkConnectionToClient conn)
        {
            if (conn.isReady) return;
            conn.isReady = true;
            if (conn is LocalConnectionToClient) return;
            // Every spawned object is sent to the newly ready guest, with no observer or interest
            // check, unlike Mirror, which spawns for a connection only the objects it observes.
            foreach (var identity in spawned.Values) if (identity != null) SendSpawn(conn, identity);
            foreach (var identity in spawned.Values) if (identity != null) conn.Send(new EntityStateMessage { netId = identity.netId, payload = identity.SerializeState() });
        }

        static void SendSpawn(NetworkConnectionToClient conn, NetworkIdentity identity)
        {
            conn.Send(new SpawnMessage { netId = identity.netId, isLocalPlayer = ReferenceEquals(conn.identity, identity), assetId = identity.assetId, sceneId = identity.sceneId, payload = identity.SerializeState() });
        }

        /// <summary>Sends the server's clock and each spawned object's state, when it changed since the last send, to the ready guests; the frame loop calls this through NetworkManager.</summary>
        public static void NetworkLateUpdate()
        {
            if (!active) return;
            var guests = new List<NetworkConnectionToClient>();
            foreach (var conn in connections.Values) if (conn.isReady && !(conn is LocalConnectionToClient)) guests.Add(conn);
            foreach (var conn in guests) conn.Send(new TimeMessage { serverTime = NetworkTime.localTime });
            foreach (var identity in spawned.Values)
            {
                if (identity == null) continue;
                // With no guest to tell, everything is sent afresh once one is ready.
                if (guests.Count == 0) { identity.lastState = null; continue; }
                byte[] state = identity.SerializeState();
                // A change is found by comparing the whole serialized state with the last one
                // sent, unlike Mirror, which tracks dirty bits per SyncVar and component and keeps
                // to each component's sync interval.
                if (identity.lastState != null && state.AsSpan().SequenceEqual(identity.lastState)) continue;
                identity.lastState = state;
                foreach (var conn in guests) conn.Send(new EntityStateMessage { netId = identity.netId, payload = state });
            }
        }

        static void OnAddPlayer(NetworkConnectionToClient conn, AddPlayerMessage message)
        {
            if (conn.identity != null) { Log.Warning("Connection " + conn.connectionId + " already has a player"); return; }
            if (NetworkManager.singleton != null) NetworkManager.singleton.OnServerAddPlayer(conn);
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            var identity = player.GetComponent<NetworkIdentity>();
            if (identity == null) { Log.Error("AddPlayer: " + player.name + " has no NetworkIdentity"); return false; }
            if (conn.identity != null) { Log.Warning("AddPlayer: connection " + conn.connectionId + " already has a player"); return false; }
            conn.identity = identity;
            SetClientReady(conn);
            Spawn(player, conn);
            return true;
        }

        /// <summary>Registers the object under a new netId; its owner and every ready guest are told about it.</summary>
        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            if (!active) { Log.Error("Spawn of " + obj.name + " while the server is not active"); return; }
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null) { Log.Error("Spawn: " + obj.name + " has no NetworkIdentity"); return; }
            if (identity.netId != 0 && spawned.ContainsKey(identity.netId)) return;
            identity.netId = nextNetId++;
            identity.isServer = true;
            identity.connectionToClient = ownerConnection;
            spawned[identity.netId] = identity;
            identity.StartBehaviours(true);
            if (localConnection != null && NetworkClient.active && !identity.isClient)
            {
                identity.isClient = true;
                NetworkClient.spawned[identity.netId] = identity;
                identity.StartBehaviours(false);
            }
            // Spawn messages go to the owner and to every ready guest whatever their position or
            // observers, unlike Mirror, which sends them only to connections that observe the
            // object.
            foreach (var conn in connections.Values)
                if (ReferenceEquals(conn, ownerConnection) || (conn.isReady && !(conn is LocalConnectionToClient))) SendSpawn(conn, identity);
        }

        public static void Destroy(GameObject obj)
        {
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null) Unspawn(identity);
            UnityEngine.Object.Destroy(obj);
        }

        internal static void Unspawn(NetworkIdentity identity)
        {
            NetworkIdentity live;
            if (!spawned.TryGetValue(identity.netId, out live) || !ReferenceEquals(live, identity)) return;
            spawned.Remove(identity.netId);
            if (ReferenceEquals(NetworkClient.spawned.TryGetValue(identity.netId, out live) ? live : null, identity)) NetworkClient.spawned.Remove(identity.netId);
            var owner = identity.connectionToClient;
            if (owner != null && ReferenceEquals(owner.identity, identity)) owner.identity = null;
            foreach (var conn in connections.Values)
                if (!(conn is LocalConnectionToClient)) conn.Send(new ObjectDestroyMessage { netId = identity.netId });
            if (ReferenceEquals(NetworkClient.localPlayer, identity)) NetworkClient.localPlayer = null;
            identity.isServer = identity.isClient = false;
        }

        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            if (conn.identity != null) Destroy(conn.identity.gameObject);
        }

        /// <summary>Stops listening and forgets every connection, spawned object and handler.</summary>
        public static void Shutdown()
        {
            if (active && Transport.active != null) Transport.active.ServerStop();
            active = false;
            foreach (var identity in new List<NetworkIdentity>(spawned.Values))
            {
                if (identity == null) continue;
                if (identity.sceneId == 0) Destroy(identity.gameObject);
                else Unspawn(identity);
            }
            spawned.Clear();
            connections.Clear();
            localConnection = null;
            localQueue.Clear();
            handlers.Clear();
            isLoadingScene = false;
            nextNetId = 1;
        }
    }
}
