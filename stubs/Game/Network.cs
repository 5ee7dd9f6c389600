// Stand-in for the host game's network manager: player objects by Steam id, scene-ready once per scene.
using System.Runtime.CompilerServices;
using Mirror;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

public class CustomNetworkManager : NetworkManager
{
    private string lastSceneReadySent;

    // The host's player is the local Steam user; a guest's connection address is its Steam id.
    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        ulong steamId;
        if (ReferenceEquals(conn, NetworkServer.localConnection)) steamId = SteamUser.GetSteamID().m_SteamID;
        else if (!ulong.TryParse(conn.address, out steamId)) return;
        GameObject player = Players.CreatePlayerObject(steamId, "Player " + steamId);
        NetworkServer.AddPlayerForConnection(conn, player);
        // At Home a new player starts in bed.
        HomeScene.Bed(player.GetComponent<PlayerController>());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnClientConnect()
    {
        base.OnClientConnect();
        lastSceneReadySent = SceneManager.GetActiveScene().name;
    }

    // Readiness is sent once per scene name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnClientSceneChanged()
    {
        string scene = SceneManager.GetActiveScene().name;
        if (scene == lastSceneReadySent) return;
        lastSceneReadySent = scene;
        base.OnClientSceneChanged();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStopClient() { lastSceneReadySent = null; base.OnStopClient(); }

    public override void OnStartServer() { base.OnStartServer(); GameBoot.SpawnManagers(); CasinoScene.SpawnManagers(); }

    // On a guest every player is built as the host builds it; its profile comes with the spawn's state.
    public override GameObject OnClientSpawnLocalPlayer(SpawnMessage message)
    {
        ulong steamId = message.isLocalPlayer ? SteamUser.GetSteamID().m_SteamID : 0;
        return Players.CreatePlayerObject(steamId, "Player " + steamId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStopServer() { base.OnStopServer(); }
}
