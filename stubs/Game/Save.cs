// Stand-in for the host game's saves: SaveManager, SaveData and its parts, GameSettings, SaveGameRules, LobbySettings, LocalSaveManager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class SaveData
{
    public string saveName;
    public long saveTime;
    public int successfulQuota;
    public int daysLeft;
    public int daysPassed;
    public long currentQuota;
    public double currentQuotaM;
    public long currentQuotaE;
    public int currentFloor;
    public long requiredQuotaToNextFloor;
    public long money;
    public double moneyM;
    public long moneyE;
    public long tickets;
    public double payoutTotalWinsM;
    public long payoutTotalWinsE;
    public double payoutTotalLossesM;
    public long payoutTotalLossesE;
    public int seed;
    public SaveGameRules rules;
    public List<int> itemIds = new List<int>();
    public List<int> challengeIds = new List<int>();
    public List<ChallengeProgressSaveData> challengeProgress = new List<ChallengeProgressSaveData>();
    public List<PlayerOrganSaveData> playerOrganStates = new List<PlayerOrganSaveData>();
    public List<PlayerUpgradeSaveData> playerUpgradeStates = new List<PlayerUpgradeSaveData>();
    public List<ProfitHistorySaveData> profitHistory = new List<ProfitHistorySaveData>();

    public BigNumber GetMoney() { return new BigNumber(moneyM, moneyE); }
    public void SetMoney(BigNumber value) { value.WriteSave(out money, out moneyM, out moneyE); }
    public BigNumber GetCurrentQuota() { return new BigNumber(currentQuotaM, currentQuotaE); }
    public void SetCurrentQuota(BigNumber value) { value.WriteSave(out currentQuota, out currentQuotaM, out currentQuotaE); }
    public void SetPayoutTotalWins(BigNumber value) { payoutTotalWinsM = value.Mantissa; payoutTotalWinsE = value.Exponent; }
    public void SetPayoutTotalLosses(BigNumber value) { payoutTotalLossesM = value.Mantissa; payoutTotalLossesE = value.Exponent; }
}

[Serializable]
public class ChallengeProgressSaveData
{
    public int challengeID;
    public float progress;
    public bool isCompleted;
    public bool isClaimed;
    public int completionCount;
    public long lastBet;
    public double lastBetM;
    public long lastBetE;
    public long lastPayout;
    public double lastPayoutM;
    public long lastPayoutE;
    public CasinoGameType lastGameType;
    public long quotaAtActivation;
    public double quotaAtActivationM;
    public long quotaAtActivationE;
    public List<ConditionStateSyncData> conditionStates = new List<ConditionStateSyncData>();
}

[Serializable]
public class PlayerOrganSaveData
{
    public string steamId;
    public bool leftEye, rightEye, body, mouth;
}

[Serializable]
public class PlayerUpgradeSaveData
{
    public string steamId;
    public List<PlayerUpgradeValue> upgrades = new List<PlayerUpgradeValue>();
}

[Serializable]
public class PlayerUpgradeValue
{
    public UpgradeType type;
    public int value;
}

[Serializable]
public class ProfitHistorySaveData
{
    public string steamId;
    public string playerName;
    public long profitAmount;
    public double profitAmountM;
    public long profitAmountE;
}

[Serializable]
public class FloorData
{
    public long requiredQuotaToAccess;
    public int ticketReward;
}

/// <summary>The run's quota schedule and starting values.</summary>
public class GameSettings : ScriptableObject
{
    public int daysBeforeQuota = 3;
    public long startingMoney = 100;
    public int startingTickets = 10;
    public int dailyTicketReward = 5;
    public float dayDuration = 300f;
    public double startingQuota = 500;
    public double quotaGrowth = 2;
    public long[] quotas = { 500, 1000, 2500, 5000, 10000 };
    public List<FloorData> floorData = new List<FloorData>();

    public BigNumber GetStartingQuota(float multiplier) { return new BigNumber(startingQuota * multiplier); }

    /// <summary>The quota after `step` paid quotas: the fixed table while it lasts, then growth on the previous one.</summary>
    public BigNumber GetQuota(int step, BigNumber previousQuota, BigNumber currentQuota, float multiplier)
    {
        if (quotas != null && step < quotas.Length) return new BigNumber(quotas[step] * (double)multiplier);
        return currentQuota * quotaGrowth;
    }

    /// <summary>The highest floor whose required paid quotas `step` reaches.</summary>
    public int DayToFloor(int step)
    {
        int floor = 0;
        for (int i = 1; i < floorData.Count; i++) if (step >= floorData[i].requiredQuotaToAccess) floor = i;
        return floor;
    }

    public int GetTicketReward(int index)
    {
        return floorData.Count == 0 ? 0 : floorData[Math.Min(index, floorData.Count - 1)].ticketReward;
    }
}

[Serializable]
public class SaveGameRules
{
    public long startingMoney;
    public int startingTickets;
    public float quotaMultiplier = 1f;
    public bool endlessMode;
    public int seed;

    public float QuotaMultiplier { get { return quotaMultiplier; } }

    public static SaveGameRules FromGameSettings(GameSettings settings)
    {
        return new SaveGameRules { startingMoney = settings.startingMoney, startingTickets = settings.startingTickets };
    }

    /// <summary>Puts values the settings cannot use back to the settings' defaults.</summary>
    public void EnsureValid(GameSettings settings)
    {
        if (startingMoney < 0) startingMoney = settings.startingMoney;
        if (startingTickets < 0) startingTickets = settings.startingTickets;
        if (!(quotaMultiplier > 0) || float.IsInfinity(quotaMultiplier)) quotaMultiplier = 1f;
    }
}

[Serializable]
public class PlayerInfo
{
    public ulong steamId;
    public string playerName;
}

/// <summary>The players of the current lobby.</summary>
public class LobbySettings : ScriptableObject
{
    public List<PlayerInfo> players = new List<PlayerInfo>();

    public PlayerInfo GetPlayerBySteamId(ulong steamId) { return players.Find(player => player.steamId == steamId); }
}

/// <summary>Holds the run's save: JSON files named after the save under SaveDirectoryPath.</summary>
public class SaveManager : Extensions.NetworkSingleton<SaveManager>
{
    /// <summary>Stand-in only: the folder holding the saves (GAME_SAVE_DIR when set).</summary>
    public static string SaveRoot = Environment.GetEnvironmentVariable("GAME_SAVE_DIR") ?? Path.Combine(Path.GetTempPath(), "game-saves");

    public SaveData currentSaveData;
    public bool hasLoadedGame;

    public string SaveDirectoryPath { get { Directory.CreateDirectory(SaveRoot); return SaveRoot; } }
    public string CurrentSaveName { get { return currentSaveData == null ? null : currentSaveData.saveName; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameDataToFile(SaveData saveData)
    {
        File.WriteAllText(Path.Combine(SaveDirectoryPath, saveData.saveName + ".json"), JsonUtility.ToJson(saveData, true));
    }

    /// <summary>Stand-in only: reads the named save into currentSaveData (a fresh one when there is no file) and loads it.</summary>
    public void OpenSave(string saveName)
    {
        string file = Path.Combine(SaveDirectoryPath, saveName + ".json");
        currentSaveData = File.Exists(file) ? JsonUtility.FromJson<SaveData>(File.ReadAllText(file)) : null;
        if (currentSaveData == null) { currentSaveData = new SaveData { saveName = saveName }; ResetCurrentSaveToDefaults(); }
        LocalSaveManager.SelectSaveName(saveName);
        LoadGame();
    }

    /// <summary>Puts currentSaveData into the live managers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame()
    {
        SaveData data = currentSaveData;
        GameManager game = GameManager.Instance;
        MoneyManager money = MoneyManager.Instance;
        if (data == null || game == null || money == null) return;
        game.daysPassed = data.daysPassed;
        game.daysLeft = data.daysLeft;
        game.successfulQuota = data.successfulQuota;
        game.currentFloor = data.currentFloor;
        game.requiredQuotaToNextFloor = data.requiredQuotaToNextFloor;
        game.currentQuota = data.GetCurrentQuota();
        if (data.rules != null) game.Network_endlessMode = data.rules.endlessMode;
        money.ServerSetBalance(data.GetMoney());
        money.NetworkticketBalance = data.tickets;
        OrganManager organs = OrganManager.Instance;
        if (organs != null)
            foreach (PlayerOrganSaveData organ in data.playerOrganStates)
            {
                ulong steamId;
                if (ulong.TryParse(organ.steamId, out steamId)) organs.SetOrganDataBySteamId(steamId, organ.leftEye, organ.rightEye, organ.body, organ.mouth);
            }
        if (SeededRandomManager.Instance != null) SeededRandomManager.Instance.InitializeSeed(data.seed);
        hasLoadedGame = true;
    }

    /// <summary>Replaces the current save with a day-one save of the same name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetCurrentSaveToDefaults()
    {
        GameSettings settings = Resources.Load<GameSettings>("GameSettings") ?? ScriptableObject.CreateInstance<GameSettings>();
        SaveGameRules rules = SaveGameRules.FromGameSettings(settings);
        SaveData data = new SaveData
        {
            saveName = currentSaveData == null ? null : currentSaveData.saveName,
            saveTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            daysLeft = settings.daysBeforeQuota,
            tickets = rules.startingTickets,
            requiredQuotaToNextFloor = settings.floorData.Count > 1 ? settings.floorData[1].requiredQuotaToAccess : long.MaxValue,
            seed = 1,
            rules = rules
        };
        data.SetMoney(new BigNumber(rules.startingMoney));
        data.SetCurrentQuota(settings.GetStartingQuota(rules.QuotaMultiplier));
        currentSaveData = data;
    }
}

/// <summary>The save chosen on this computer.</summary>
public class LocalSaveManager : MonoBehaviour
{
    private static LocalSaveManager _instance;

    private static string SelectionFile { get { return Path.Combine(SaveManager.SaveRoot, "selected.txt"); } }
    public string SelectedSaveName { get { return File.Exists(SelectionFile) ? File.ReadAllText(SelectionFile) : null; } }

    private void Awake() { if (_instance == null) _instance = this; }
    private void OnDestroy() { if (ReferenceEquals(_instance, this)) _instance = null; }

    public void SelectSave(string saveName) { SelectSaveName(saveName); }

    internal static void SelectSaveName(string saveName)
    {
        Directory.CreateDirectory(SaveManager.SaveRoot);
        File.WriteAllText(SelectionFile, saveName);
    }

    public SaveData LoadSaveData(string saveName)
    {
        string file = Path.Combine(SaveManager.SaveRoot, saveName + ".json");
        return File.Exists(file) ? JsonUtility.FromJson<SaveData>(File.ReadAllText(file)) : null;
    }
}
