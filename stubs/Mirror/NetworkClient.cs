// Stand-in for Mirror's NetworkClient: the connection to the server, handlers, readiness, the local player and prefabs.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public delegate GameObject SpawnHandlerDelegate(SpawnMessage msg);
    public delegate void UnSpawnDelegate(GameObject spawned);

    public static class NetworkClient
    {
        public static NetworkConnectionToServer connection { get; private set; }
        public static bool active { get; private set; }
        public static bool isConnected { get; private set; }
        public static bool ready { get; private set; }
        public static bool isLoadingScene;
        public static NetworkIdentity localPlayer { get; internal set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();
        internal static readonly Dictionary<uint, SpawnHandlerDelegate> spawnHandlers = new Dictionary<uint, SpawnHandlerDelegate>();
        internal static readonly Dictionary<uint, UnSpawnDelegate> unspawnHandlers = new Dictionary<uint, UnSpawnDelegate>();
        internal static readonly Dictionary<ushort, NetworkMessageDelegate> handlers = new Dictionary<ushort, NetworkMessageDelegate>();
        internal static readonly Queue<byte[]> localQueue = new Queue<byte[]>();

        static bool host { get { return connection is LocalConnectionToServer; } }

        static void Begin()
        {
            NetworkMessages.RegisterBuiltIns();
            RegisterHandler<SpawnMessage>(OnSpawn);
            RegisterHandler<ObjectDestroyMessage>(OnObjectDestroy);
            RegisterHandler<EntityStateMessage>(m => { NetworkIdentity identity; if (!host && spawned.TryGetValue(m.netId, out identity) && identity != null) identity.DeserializeState(m.payload); });
            RegisterHandler<RpcMessage>(m => { NetworkIdentity identity; if (!host && spawned.TryGetValue(m.netId, out identity)) NetworkBehaviour.Invoke(identity, m.componentIndex, m.functionName, m.payload, null); });
            RegisterHandler<SceneMessage>(m => { if (!host && NetworkManager.singleton != null) NetworkManager.singleton.ClientChangeScene(m.sceneName); });
            // One message sets the clock offset outright here; Mirror instead estimates it from
            // repeated ping and pong messages, smoothed over time.
            RegisterHandler<TimeMessage>(m => { if (!host) NetworkTime.offset = m.serverTime - NetworkTime.localTime; });
            active = true;
        }

        /// <summary>Connects to a remote server through Transport.active; address as the transport takes it.</summary>
        public static void Connect(string address)
        {
            if (active) return;
            var transport = Transport.active;
            if (transport == null) throw new InvalidOperationException("NetworkClient.Connect needs Transport.active");
            Begin();
            connection = new NetworkConnectionToServer();
            transport.OnClientConnected = OnTransportConnected;
            // Each transport packet is dispatched as a single message here, whereas Mirror's
            // client first unbatches a packet into the messages it holds.
            transport.OnClientDataReceived = (data, channelId) => { if (connection != null) NetworkMessages.Dispatch(handlers, connection, data, channelId); };
            transport.OnClientDisconnected = OnTransportDisconnected;
            transport.ClientConnect(address);
        }

        /// <summary>Host mode: connects the local client to the server running in this process.</summary>
        public static void ConnectHost()
        {
            if (active || !NetworkServer.active) return;
            Begin();
            var toServer = new LocalConnectionToServer();
            var toClient = new LocalConnectionToClient();
            toServer.connectionToClient = toClient;
            toClient.connectionToServer = toServer;
            connection = toServer;
            // Objects the server spawned before the host's client existed become client objects too.
            foreach (var identity in new List<NetworkIdentity>(NetworkServer.spawned.Values))
            {
                if (identity == null || identity.isClient) continue;
                identity.isClient = true;
                spawned[identity.netId] = identity;
                identity.StartBehaviours(false);
            }
            NetworkServer.SetLocalConnection(toClient);
            OnTransportConnected();
        }

        static void OnTransportConnected()
        {
            if (connection == null) return;
            isConnected = true;
            connection.isAuthenticated = true;
            if (NetworkManager.singleton != null) NetworkManager.singleton.OnClientConnect();
        }

        internal static void OnTransportDisconnected()
        {
            if (connection == null) return;
            isConnected = false;
            if (NetworkManager.singleton != null) NetworkManager.singleton.StopClient();
            if (connection != null) Cleanup();
        }

        static void Cleanup()
        {
            bool wasHost = host;
            connection = null;
            active = isConnected = ready = false;
            localPlayer = null;
            localQueue.Clear();
            // Scene objects are destroyed here too; Mirror resets and deactivates a scene object
            // that no unspawn handler takes, and destroys only the others.
            foreach (var identity in new List<NetworkIdentity>(spawned.Values))
            {
                if (identity == null || wasHost) continue;
                UnSpawnDelegate unspawn;
                if (unspawnHandlers.TryGetValue(identity.assetId, out unspawn)) unspawn(identity.gameObject);
                else UnityEngine.Object.Destroy(identity.gameObject);
            }
            spawned.Clear();
        }

        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (connection == null || !isConnected) { Log.Error("NetworkClient.Send " + typeof(T).Name + " while not connected"); return; }
            connection.Send(message, channelId);
        }

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            handlers[NetworkMessages.GetId<T>()] = NetworkMessages.WrapHandler<T, NetworkConnection>((conn, msg) => handler(msg), requireAuthentication);
        }

        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage { return handlers.Remove(NetworkMessages.GetId<T>()); }

        /// <summary>Tells the server this client is ready for messages about the game.</summary>
        public static bool Ready()
        {
            if (connection == null || ready) return false;
            ready = true;
            connection.isReady = true;
            connection.Send(new ReadyMessage());
            return true;
        }

        internal static void NotReady()
        {
            ready = false;
            if (connection != null) connection.isReady = false;
        }

        public static bool AddPlayer()
        {
            if (connection == null || !ready || localPlayer != null) return false;
            connection.Send(new AddPlayerMessage());
            return true;
        }

        /// <summary>Objects of that asset id are made and removed by the handlers instead of from the prefab.</summary>
        public static void RegisterPrefab(GameObject prefab, uint newAssetId, SpawnHandlerDelegate spawnHandler, UnSpawnDelegate unspawnHandler)
        {
            RegisterPrefab(prefab, newAssetId);
            prefabs.Remove(newAssetId);
            spawnHandlers[newAssetId] = spawnHandler;
            unspawnHandlers[newAssetId] = unspawnHandler;
        }

        public static void RegisterPrefab(GameObject prefab, uint newAssetId)
        {
            var identity = prefab.GetComponent<NetworkIdentity>();
            // Throws here, where Mirror logs an error and returns without registering the prefab.
            if (identity == null) throw new ArgumentException(prefab.name + " has no NetworkIdentity");
            identity.assetId = newAssetId;
            prefabs[newAssetId] = prefab;
        }

        public static void UnregisterPrefab(GameObject prefab)
        {
            var identity = prefab.GetComponent<NetworkIdentity>();
            if (identity == null) return;
            prefabs.Remove(identity.assetId);
            spawnHandlers.Remove(identity.assetId);
            unspawnHandlers.Remove(identity.assetId);
        }

        static void OnSpawn(SpawnMessage message)
        {
            NetworkIdentity identity;
            if (!spawned.TryGetValue(message.netId, out identity) || identity == null)
            {
                GameObject obj = null;
                SpawnHandlerDelegate handler;
                GameObject prefab;
                // A scene object is this client's own copy in its loaded scene; before that scene is loaded
                // there is none, and the server sends it again once this client reports ready there.
                if (message.sceneId != 0) { obj = SceneObject(message.sceneId); if (obj == null) return; }
                else if (spawnHandlers.TryGetValue(message.assetId, out handler)) obj = handler(message);
                else if (message.assetId != 0 && prefabs.TryGetValue(message.assetId, out prefab)) obj = UnityEngine.Object.Instantiate(prefab);
                else if (NetworkManager.singleton != null) obj = NetworkManager.singleton.OnClientSpawnLocalPlayer(message);
                if (obj == null) { Log.Error("No way to spawn netId " + message.netId + " (assetId " + message.assetId + ")"); return; }
                identity = obj.GetComponent<NetworkIdentity>();
                if (identity == null) identity = obj.AddComponent<NetworkIdentity>();
                identity.netId = message.netId;
                identity.assetId = message.assetId;
                spawned[message.netId] = identity;
            }
            if (!host && !identity.gameObject.activeSelf) identity.gameObject.SetActive(true);
            if (!host && message.payload != null) identity.DeserializeState(message.payload);
            if (message.isLocalPlayer) localPlayer = identity;
            if (identity.isClient) return;
            identity.isClient = true;
            identity.StartBehaviours(false);
        }

        static GameObject SceneObject(ulong sceneId)
        {
            foreach (var identity in UnityEngine.Object.FindObjectsByType<NetworkIdentity>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (identity.sceneId == sceneId && identity.netId == 0) return identity.gameObject;
            return null;
        }

        static void OnObjectDestroy(ObjectDestroyMessage message)
        {
            NetworkIdentity identity;
            if (host || !spawned.TryGetValue(message.netId, out identity)) return;
            spawned.Remove(message.netId);
            if (ReferenceEquals(localPlayer, identity)) localPlayer = null;
            if (identity == null) return;
            UnSpawnDelegate unspawn;
            // As in Cleanup, a scene object is destroyed here, whereas Mirror deactivates scene
            // objects instead of destroying them.
            if (unspawnHandlers.TryGetValue(identity.assetId, out unspawn)) unspawn(identity.gameObject);
            else UnityEngine.Object.Destroy(identity.gameObject);
        }

        /// <summary>Pumps the transport (guest) or the local queue (host); the frame loop calls this through NetworkManager.</summary>
        public static void NetworkEarlyUpdate()
        {
            if (!active) return;
            if (!host && Transport.active != null) Transport.active.ClientEarlyUpdate();
            ProcessLocal();
        }

        internal static bool ProcessLocal()
        {
            bool any = false;
            while (host && localQueue.Count > 0)
            {
                any = true;
                NetworkMessages.Dispatch(handlers, connection, new ArraySegment<byte>(localQueue.Dequeue()), Channels.Reliable);
            }
            return any;
        }

        public static void Disconnect()
        {
            if (connection == null) return;
            if (host) { var local = NetworkServer.localConnection; if (local != null) NetworkServer.OnDisconnected(local); }
            else if (Transport.active != null) Transport.active.ClientDisconnect();
            Cleanup();
        }

        /// <summary>Disconnects and forgets handlers, so the next start begins clean.</summary>
        public static void Shutdown()
        {
            Disconnect();
            active = false;
            handlers.Clear();
            isLoadingScene = false;
            NetworkTime.offset = 0;
        }
    }
}
