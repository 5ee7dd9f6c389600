// Stand-in for Mirror's NetworkManager (start/stop host and client, player creation, scene changes, per-frame pumping) and Transport.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    /// <summary>Carries framed messages. Callbacks are raised only from ServerEarlyUpdate/ClientEarlyUpdate, on the frame loop.</summary>
    public abstract class Transport : MonoBehaviour
    {
        public static Transport active;

        public Action OnClientConnected;
        public Action<ArraySegment<byte>, int> OnClientDataReceived;
        public Action OnClientDisconnected;
        public Action<int> OnServerConnected;
        public Action<int, ArraySegment<byte>, int> OnServerDataReceived;
        public Action<int> OnServerDisconnected;

        public abstract void ClientConnect(string address);
        public abstract void ClientSend(ArraySegment<byte> segment, int channelId = Channels.Reliable);
        public abstract void ClientDisconnect();
        public abstract void ServerStart();
        public abstract void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId = Channels.Reliable);
        public abstract void ServerDisconnect(int connectionId);
        public abstract string ServerGetClientAddress(int connectionId);
        public abstract void ServerStop();
        public virtual void ClientEarlyUpdate() { }
        public virtual void ServerEarlyUpdate() { }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; internal set; }
        public string networkAddress = "localhost";
        public Transport transport;
        AsyncOperation loadingSceneAsync;

        public virtual void Awake() { singleton = this; }

        /// <summary>Pumps server and client; local host traffic is drained until quiet, so one frame completes a host handshake.</summary>
        public virtual void Update()
        {
            NetworkServer.NetworkEarlyUpdate();
            NetworkClient.NetworkEarlyUpdate();
            for (int i = 0; i < 16 && (NetworkServer.ProcessLocal() | NetworkClient.ProcessLocal()); i++) { }
            if (loadingSceneAsync == null || !loadingSceneAsync.isDone) return;
            loadingSceneAsync = null;
            NetworkServer.isLoadingScene = NetworkClient.isLoadingScene = false;
            if (Transport.active != null) Transport.active.enabled = true;
            if (NetworkServer.active) OnServerSceneChanged(SceneManager.GetActiveScene().name);
            if (NetworkClient.isConnected) OnClientSceneChanged();
        }

        /// <summary>Sends the state of spawned objects that changed this frame to the guests.</summary>
        public virtual void LateUpdate() { NetworkServer.NetworkLateUpdate(); }

        /// <summary>Server: every client turns not ready and loads the scene; each reports ready again when it has loaded.</summary>
        public virtual void ServerChangeScene(string newSceneName)
        {
            NetworkServer.isLoadingScene = true;
            foreach (var conn in NetworkServer.connections.Values)
            {
                conn.isReady = false;
                if (!ReferenceEquals(conn, NetworkServer.localConnection)) conn.Send(new SceneMessage { sceneName = newSceneName });
            }
            if (NetworkServer.localConnection != null) NetworkClient.NotReady();
            loadingSceneAsync = SceneManager.LoadSceneAsync(newSceneName);
        }

        /// <summary>Guest: loads the server's scene; what arrives meanwhile waits in the transport until it has loaded.</summary>
        internal void ClientChangeScene(string newSceneName)
        {
            NetworkClient.isLoadingScene = true;
            if (Transport.active != null) Transport.active.enabled = false;
            NetworkClient.NotReady();
            loadingSceneAsync = SceneManager.LoadSceneAsync(newSceneName);
        }

        void Setup()
        {
            singleton = this;
            if (transport == null) transport = GetComponent<Transport>();
            if (transport != null) Transport.active = transport;
        }

        public void StartHost()
        {
            Setup();
            NetworkServer.Listen();
            OnStartServer();
            NetworkClient.ConnectHost();
            OnStartClient();
        }

        public void StartClient()
        {
            Setup();
            NetworkClient.Connect(networkAddress);
            OnStartClient();
        }

        public void StopHost()
        {
            StopClient();
            StopServer();
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            OnStopServer();
            NetworkServer.Shutdown();
        }

        public void StopClient()
        {
            if (!NetworkClient.active && NetworkClient.connection == null) return;
            OnStopClient();
            NetworkClient.Shutdown();
        }

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        /// <summary>Server: the scene it changed to has finished loading.</summary>
        public virtual void OnServerSceneChanged(string sceneName) { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) { NetworkServer.DestroyPlayerForConnection(conn); }

        /// <summary>Makes the player object of a connection: by default a bare object with a NetworkIdentity.</summary>
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            var player = new GameObject("Player [connId=" + conn.connectionId + "]");
            player.AddComponent<NetworkIdentity>();
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        public virtual void OnClientConnect()
        {
            if (!NetworkClient.ready) NetworkClient.Ready();
            NetworkClient.AddPlayer();
        }

        /// <summary>After a scene load: ready again, and ask for a player if there is none.</summary>
        public virtual void OnClientSceneChanged()
        {
            if (!NetworkClient.ready) NetworkClient.Ready();
            if (NetworkClient.localPlayer == null) NetworkClient.AddPlayer();
        }

        /// <summary>On a guest, makes the local object for a netId the server spawned for it and no prefab or spawn handler covers.</summary>
        public virtual GameObject OnClientSpawnLocalPlayer(SpawnMessage message)
        {
            var player = new GameObject("Player [netId=" + message.netId + "]");
            player.AddComponent<NetworkIdentity>();
            return player;
        }
    }
}
