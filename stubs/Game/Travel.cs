// Stand-in for the host game's travel pieces: elevator and floors, phone booth and limo, departure zone, scene switch, local player list.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class CasinoFloor : MonoBehaviour
{
    public int floorIndex; // the physical floor, 1 up (the elevator counts its floors list from 0)
    public Transform arrivalPoint;
}

public class ElevatorManager : NetworkBehaviour
{
    internal static ElevatorManager _instance;
    public List<CasinoFloor> floors = new List<CasinoFloor>();
    public float travelSeconds = 1f;
    public bool isTeleporting;
    private int _currentFloorIndex;

    private void Awake() { _instance = this; }
    private void OnDestroy() { if (_instance == this) _instance = null; }

    // Same floor: nothing to do (the compiled shape is read by a transpiler: ldarg.0; ldfld; ldarg.1; bne.un; ret).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerForceTeleportPlayers(int floorIndex)
    {
        if (isTeleporting) return;
        if (_currentFloorIndex == floorIndex) return;
        StartCoroutine(ServerElevatorRoutine(floorIndex));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator ServerElevatorRoutine(int floorIndex)
    {
        isTeleporting = true;
        yield return new WaitForSeconds(travelSeconds);
        CasinoFloor floor = floorIndex >= 0 && floorIndex < floors.Count ? floors[floorIndex] : null;
        if (floor != null)
            foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
                if (connection.identity != null) connection.identity.transform.position = (floor.arrivalPoint != null ? floor.arrivalPoint : floor.transform).position;
        _currentFloorIndex = floorIndex;
        isTeleporting = false;
        // After the day's time ran out the day summary opens on arrival; its skip opens the return limo.
        GameManager manager = Extensions.NetworkSingleton<GameManager>.Instance;
        if (manager != null && manager.HasDayStarted && manager.Network_timer >= manager.DayDuration && manager.daySummaryUI != null) manager.daySummaryUI.Show();
    }
}

public class PhoneBooth : InteractableBase
{
    [SerializeField] internal VehicleDoors vehicleDoors;
    private bool _isVehicleCalled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ServerOnInteract(PlayerInteract player) { if (!_isVehicleCalled) ServerFirstInteraction(); }

    // Calls the limo: its doors open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerFirstInteraction()
    {
        _isVehicleCalled = true;
        if (vehicleDoors != null) vehicleDoors.ServerOpenDoors();
    }
}

public class VehicleDoors : NetworkBehaviour
{
    [SerializeField] internal AllPlayersTriggerZone triggerZone;
    private bool _doorsOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer() { }

    public void ServerOpenDoors() { _doorsOpen = true; if (triggerZone != null) triggerZone.enabled = true; }
}

// Counts down once every connected player stands inside its collider, then fires onCountDownEnd.
public class AllPlayersTriggerZone : NetworkBehaviour
{
    [SerializeField] private float delayBeforeEvent = 5f;
    [SerializeField] internal UnityEvent onCountDownEnd = new UnityEvent();
    [SerializeField] internal TMP_Text countdownText;
    private bool _hasTriggered;
    private Coroutine _countdownRoutine, _countdownTextRoutine;

    public bool IsActive { get { return isActiveAndEnabled; } }

    private void Update()
    {
        if (!NetworkServer.active) return;
        bool all = AllPlayersInside();
        if (all && !_hasTriggered)
        {
            _hasTriggered = true;
            _countdownRoutine = StartCoroutine(CountdownRoutine());
            RpcUpdateCountdownText(true);
        }
        else if (!all && _hasTriggered)
        {
            if (_countdownRoutine != null) StopCoroutine(_countdownRoutine);
            _countdownRoutine = null; _hasTriggered = false;
            RpcUpdateCountdownText(false);
        }
    }

    private bool AllPlayersInside()
    {
        Collider zone = GetComponent<Collider>();
        if (zone == null || NetworkServer.connections.Count == 0) return false;
        foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
            if (connection.identity == null || !zone.bounds.Contains(connection.identity.transform.position)) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator CountdownRoutine()
    {
        yield return new WaitForSeconds(delayBeforeEvent);
        _countdownRoutine = null;
        RpcUpdateCountdownText(false);
        onCountDownEnd.Invoke();
    }

    [ClientRpc]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcUpdateCountdownText(bool show) { GameRemote.Rpc(this, InvokeUserCode_RpcUpdateCountdownText__Boolean, writer => writer.WriteBool(show)); }

    protected static void InvokeUserCode_RpcUpdateCountdownText__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((AllPlayersTriggerZone)obj).UserCode_RpcUpdateCountdownText__Boolean(reader.ReadBool()); }

    protected void UserCode_RpcUpdateCountdownText__Boolean(bool show)
    {
        if (_countdownTextRoutine != null) { StopCoroutine(_countdownTextRoutine); _countdownTextRoutine = null; }
        if (countdownText == null) return;
        countdownText.text = "";
        if (show) _countdownTextRoutine = StartCoroutine(CountdownTextRoutine());
    }

    private IEnumerator CountdownTextRoutine()
    {
        for (int left = Mathf.CeilToInt(delayBeforeEvent); left > 0; left--)
        {
            countdownText.text = left.ToString();
            yield return new WaitForSeconds(1f);
        }
        countdownText.text = "";
        _countdownTextRoutine = null;
    }
}

public class SceneSwitcher : NetworkBehaviour
{
    [SerializeField] private bool isInteractable = true;

    // Moves the game on to its next scene without a player pressing anything.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerProgressSceneWithoutInteraction()
    {
        GameManager manager = Extensions.NetworkSingleton<GameManager>.Instance;
        if (!isInteractable || manager == null) return;
        isInteractable = false;
        if (manager.state == GameState.Home) manager.ServerSetScene(GameState.Casino); else manager.ProgressGame();
    }
}

public class PlayerReferences
{
    public NetworkIdentity identity;
    public PlayerProfile profile;
}

// This client's view: its camera and the spawned players it sees.
public class LocalManager : MonoBehaviour
{
    internal static LocalManager _instance;
    public Camera mainCamera;
    public List<PlayerReferences> players = new List<PlayerReferences>();

    private void Awake() { _instance = this; }
    private void OnDestroy() { if (_instance == this) _instance = null; }

    private void Update()
    {
        players.Clear();
        foreach (NetworkIdentity identity in (NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned).Values)
        {
            PlayerProfile profile = identity == null ? null : identity.GetComponent<PlayerProfile>();
            if (profile != null) players.Add(new PlayerReferences { identity = identity, profile = profile });
        }
        PlayerController local = NetworkClient.localPlayer == null ? null : NetworkClient.localPlayer.GetComponent<PlayerController>();
        if (mainCamera != null && local != null && local.head != null) mainCamera.transform.SetPositionAndRotation(local.head.position, local.head.rotation);
    }
}
