// Stand-in for the host game's core managers: NetworkSingleton, GameManager, GameState, GameUI, SeededRandomManager, and the boot that creates them.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MoreMountains.Feedbacks;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Extensions
{
    /// <summary>One live instance per type, registered when it wakes.</summary>
    public class NetworkSingleton<T> : NetworkBehaviour where T : NetworkBehaviour
    {
        protected static T _instance;
        public static T Instance { get { return _instance; } }

        protected virtual void Awake() { if (_instance == null) _instance = this as T; }
        protected virtual void OnDestroy() { if (ReferenceEquals(_instance, this)) _instance = null; }
    }
}

public enum GameState { Home, Casino }

public class GameManager : Extensions.NetworkSingleton<GameManager>
{
    [SyncVar] public GameState state;
    [SyncVar] public int daysPassed;
    [SyncVar] public int daysLeft;
    [SyncVar] public int successfulQuota;
    [SyncVar] public int currentFloor;
    [SyncVar] public long requiredQuotaToNextFloor;
    [SyncVar] private double _currentQuotaM;
    [SyncVar] private long _currentQuotaE;
    [SyncVar] private float _timer;
    [SyncVar] private float _dayDuration = 300f;
    [SyncVar] private bool _roundTimerEnabled = true;
    [SyncVar] private bool _endlessMode;
    private bool _isTimeOver;
    private bool _isTransitioning;
    private HashSet<int> _scenePlayReady = new HashSet<int>();
    private int _expectedScenePlayers;
    public MMF_Player dayEndFb;
    public DaySummaryUI daySummaryUI;

    public BigNumber currentQuota
    {
        get { return new BigNumber(_currentQuotaM, _currentQuotaE); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal set { _currentQuotaM = value.Mantissa; _currentQuotaE = value.Exponent; }
    }
    public bool HasDayStarted { get; private set; }
    public float DayDuration { get { return _dayDuration; } }
    public bool EndlessMode { get { return _endlessMode; } }
    public bool RoundTimerEnabled { get { return _roundTimerEnabled; } }

    public float Network_timer { get { return _timer; } set { _timer = value; } }
    public float Network_dayDuration { get { return _dayDuration; } set { _dayDuration = value; } }
    public bool Network_roundTimerEnabled { get { return _roundTimerEnabled; } set { _roundTimerEnabled = value; } }
    public bool Network_endlessMode { get { return _endlessMode; } set { _endlessMode = value; } }
    public GameState Networkstate { get { return state; } set { state = value; } }

    /// <summary>Server: opens the casino day and starts its timer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDay()
    {
        HasDayStarted = true;
        _isTimeOver = false;
        Network_timer = 0f;
        if (MoneyManager.Instance != null) MoneyManager.Instance.SetDayStartBalance();
    }

    /// <summary>Server: ends the day, advances the day count, pays the quota when it falls due, and goes Home.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProgressGame()
    {
        HasDayStarted = false;
        _isTimeOver = false;
        daysPassed++;
        daysLeft--;
        if (daysLeft <= 0) ServerPayDebt();
        ServerSetScene(GameState.Home);
    }

    /// <summary>Server: pays the quota from the balance and sets the next one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerPayDebt()
    {
        MoneyManager money = MoneyManager.Instance;
        if (money != null) money.TryChangeBalance(-currentQuota, null, ChangeType.LOSS);
        successfulQuota++;
        GameSettings settings = Resources.Load<GameSettings>("GameSettings");
        SaveData save = SaveManager.Instance == null ? null : SaveManager.Instance.currentSaveData;
        float multiplier = save == null || save.rules == null ? 1f : save.rules.QuotaMultiplier;
        if (settings != null)
        {
            currentQuota = settings.GetQuota(successfulQuota, currentQuota, currentQuota, multiplier);
            daysLeft = settings.daysBeforeQuota;
        }
    }

    /// <summary>Server: puts cash and tickets back to the day start and replays the day from Home.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerRetrySameDay()
    {
        MoneyManager money = MoneyManager.Instance;
        if (money != null)
        {
            money.ServerSetBalance(money.dayStartBalance);
            money.NetworkticketBalance = money.dayStartTicketBalance;
        }
        HasDayStarted = false;
        _isTimeOver = false;
        ServerSetScene(GameState.Home);
    }

    /// <summary>Server: switches to the scene of the given state; the party reports ready again there.</summary>
    public void ServerSetScene(GameState target)
    {
        _isTransitioning = true;
        Networkstate = target;
        _scenePlayReady.Clear();
        RpcToggleInputs(1);
        if (NetworkManager.singleton != null) NetworkManager.singleton.ServerChangeScene(SceneOf(target));
    }

    public static string SceneOf(GameState target) { return target == GameState.Home ? "HomeScene" : "CasinoScene"; }

    [ClientRpc]
    public void RpcResetSummaryAndGameOverUI() { GameRemote.Rpc(this, InvokeUserCode_RpcResetSummaryAndGameOverUI, writer => { }); }

    protected void UserCode_RpcResetSummaryAndGameOverUI()
    {
        if (daySummaryUI != null) daySummaryUI.gameObject.SetActive(false);
    }

    protected static void InvokeUserCode_RpcResetSummaryAndGameOverUI(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((GameManager)obj).UserCode_RpcResetSummaryAndGameOverUI(); }

    /// <summary>1 holds world input behind the UI layer, 0 gives it back.</summary>
    [ClientRpc]
    public void RpcToggleInputs(int blocked) { GameRemote.Rpc(this, InvokeUserCode_RpcToggleInputs__Int32, writer => writer.WriteInt(blocked)); }

    protected void UserCode_RpcToggleInputs__Int32(int blocked)
    {
        InputEvents.ActiveLayer = blocked != 0 ? InputLayer.UI_INPUT : InputLayer.Unbound;
    }

    protected static void InvokeUserCode_RpcToggleInputs__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((GameManager)obj).UserCode_RpcToggleInputs__Int32(reader.ReadInt()); }

    [ClientRpc]
    public void RpcPlayDayEndFeedback() { GameRemote.Rpc(this, InvokeUserCode_RpcPlayDayEndFeedback, writer => { }); }

    protected static void InvokeUserCode_RpcPlayDayEndFeedback(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((GameManager)obj).UserCode_RpcPlayDayEndFeedback(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UserCode_RpcPlayDayEndFeedback()
    {
        if (dayEndFb != null) dayEndFb.PlayFeedbacks();
    }

    /// <summary>The expired day: feedback, then the elevator takes everyone back to floor 0.</summary>
    private IEnumerator OnTimerEnd()
    {
        RpcPlayDayEndFeedback();
        yield return new WaitForSeconds(1f);
        ElevatorManager elevator = Object.FindObjectOfType<ElevatorManager>();
        if (elevator != null) elevator.ServerForceTeleportPlayers(0);
    }

    protected override void Awake()
    {
        base.Awake();
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    protected override void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        base.OnDestroy();
    }

    /// <summary>Server: a loaded scene ends the transition; the party reports ready again in it.</summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // A guest loads while not ready, so the host's RpcToggleInputs(0) below does not reach it: its loaded scene gives input back itself.
        if (!NetworkServer.active && NetworkClient.active) InputEvents.ActiveLayer = InputLayer.Unbound;
        if (!NetworkServer.active || scene.name != SceneOf(state)) return;
        _isTransitioning = false;
        _scenePlayReady.Clear();
        _expectedScenePlayers = NetworkServer.connections.Count;
        RpcToggleInputs(0);
    }

    private void Update()
    {
        if (!NetworkServer.active || _isTransitioning || NetworkServer.isLoadingScene) return;
        foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
            if (connection != null && connection.isReady && connection.identity != null) _scenePlayReady.Add(connection.connectionId);
        if (state == GameState.Casino && !HasDayStarted && !_isTimeOver && _expectedScenePlayers > 0 && _scenePlayReady.Count >= _expectedScenePlayers)
            StartDay();
        if (!HasDayStarted || _isTimeOver || !_roundTimerEnabled) return;
        Network_timer = _timer + Time.deltaTime;
        if (_timer < _dayDuration) return;
        _isTimeOver = true;
        StartCoroutine(OnTimerEnd());
    }
}

public class GameUI : Extensions.NetworkSingleton<GameUI>
{
    public bool loadingScreenVisible;
    public float loadingFadeDuration;

    public void ServerSetLoadingScreen(bool visible, float fadeDuration, bool blockInput)
    {
        loadingScreenVisible = visible;
        loadingFadeDuration = fadeDuration;
        if (blockInput) InputEvents.ActiveLayer = visible ? InputLayer.UI_INPUT : InputLayer.Unbound;
    }
}

public class SeededRandomManager : Extensions.NetworkSingleton<SeededRandomManager>
{
    public int seed;
    public System.Random random = new System.Random();

    public void InitializeSeed(int value) { seed = value; random = new System.Random(value); }
}

/// <summary>Stand-in only: what the game's boot scene would hold.</summary>
public static class GameBoot
{
    private static readonly List<GameObject> managers = new List<GameObject>();

    /// <summary>Creates the lasting managers (each on its own DontDestroyOnLoad object), the settings assets and the scene hooks; again after the engine was reset.</summary>
    public static void CreateManagers()
    {
        managers.RemoveAll(manager => manager == null);
        if (managers.Count > 0) return;
        InputEvents.Reset();
        HomeScene.Hook();
        GameSettings settings = ScriptableObject.CreateInstance<GameSettings>();
        settings.name = "GameSettings";
        for (int floor = 0; floor < 3; floor++) settings.floorData.Add(new FloorData { requiredQuotaToAccess = floor * 2, ticketReward = 2 + floor });
        Resources.Register("GameSettings", settings);
        LobbySettings lobby = ScriptableObject.CreateInstance<LobbySettings>();
        lobby.name = "LobbySettings";
        Resources.Register("LobbySettings", lobby);
        GameManager game = Add<GameManager>("GameManager");
        game.dayEndFb = DayEndFeedback(game.transform);
        Add<MoneyManager>("MoneyManager");
        Add<SaveManager>("SaveManager");
        Add<OrganManager>("OrganManager");
        Add<GameUI>("GameUI");
        Add<SeededRandomManager>("SeededRandomManager");
        Add<MoneyDisplayAndFeedbacks>("MoneyDisplayAndFeedbacks");
        GameObject local = new GameObject("LocalSaveManager");
        local.AddComponent<LocalSaveManager>();
        Object.DontDestroyOnLoad(local);
        Object.DontDestroyOnLoad(new GameObject("InputReader", typeof(InputReader)));
        Object.DontDestroyOnLoad(new GameObject("UICursor", typeof(UICursorSimple)));
        CasinoScene.Install();
    }

    /// <summary>Server: spawns the manager objects so they carry net ids (call when the host starts).</summary>
    public static void SpawnManagers()
    {
        foreach (GameObject manager in managers)
            if (manager != null && NetworkServer.active && manager.GetComponent<NetworkIdentity>().netId == 0) NetworkServer.Spawn(manager);
    }

    private static T Add<T>(string name) where T : Component
    {
        GameObject holder = new GameObject(name);
        holder.AddComponent<NetworkIdentity>().sceneId = SceneId(name);
        T manager = holder.AddComponent<T>();
        Object.DontDestroyOnLoad(holder);
        managers.Add(holder);
        return manager;
    }

    /// <summary>The id of an object built the same way in every process (the editor assigns these in the game): a 64-bit FNV-1a hash of its key.</summary>
    public static ulong SceneId(string key)
    {
        ulong hash = 14695981039346656037UL;
        foreach (char c in key) hash = (hash ^ c) * 1099511628211UL;
        return hash;
    }

    /// <summary>The day-end overlay: a canvas group faded in, then out again.</summary>
    private static MMF_Player DayEndFeedback(Transform owner)
    {
        GameObject holder = new GameObject("DayEndFeedback");
        holder.transform.SetParent(owner, false);
        MMF_Player player = holder.AddComponent<MMF_Player>();
        GameObject overlay = new GameObject("DayEndOverlay");
        overlay.transform.SetParent(holder.transform, false);
        CanvasGroup canvas = overlay.AddComponent<CanvasGroup>();
        canvas.alpha = 0f;
        player.AddFeedback(new MMF_CanvasGroup { TargetCanvasGroup = canvas, RemapZero = 0f, RemapOne = 1f, Duration = 0.5f });
        player.AddFeedback(new MMF_CanvasGroup { TargetCanvasGroup = canvas, RemapZero = 1f, RemapOne = 0f, Duration = 0.5f });
        return player;
    }
}
