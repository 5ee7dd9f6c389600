// Stand-in for the host game's challenges, upgrades and their managers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using TMPro;
using UnityEngine;

public class Challenge : ScriptableObject
{
    public int challengeID;
    public string title;
    public float goal = 1f;
}

[Serializable]
public class ConditionStateSyncData
{
    public int conditionIndex;
    public float value;
}

public class ChallengeProgress
{
    public Challenge challenge;
    public float progress;
    public bool isCompleted, isClaimed;
    public int completionCount;
    public BigNumber lastBet = BigNumber.Zero, lastPayout = BigNumber.Zero, quotaAtActivation = BigNumber.Zero;
    public CasinoGameType lastGameType;
    public List<ConditionStateSyncData> conditionStates = new List<ConditionStateSyncData>();
}

public class ChallengeManager : Extensions.NetworkSingleton<ChallengeManager>
{
    [SerializeField] internal Transform activeChallengeListParent;
    private readonly List<ChallengeProgress> _active = new List<ChallengeProgress>();

    public List<ChallengeProgress> GetActiveChallenges() { return _active; }

    public ConditionStateSyncData[] GetConditionStateSnapshot(Challenge challenge)
    {
        foreach (ChallengeProgress progress in _active)
            if (progress.challenge == challenge) return progress.conditionStates.ToArray();
        return null;
    }

    public ChallengeProgress ServerActivateChallenge(Challenge challenge)
    {
        GameManager game = Extensions.NetworkSingleton<GameManager>.Instance;
        var progress = new ChallengeProgress { challenge = challenge, quotaAtActivation = game == null ? BigNumber.Zero : game.currentQuota };
        _active.Add(progress);
        RpcUpdateActiveChallengesUI();
        return progress;
    }

    public void ServerResetAllChallenges() { _active.Clear(); RpcUpdateActiveChallengesUI(); }

    // Every client redraws its list when the active challenges change.
    [ClientRpc]
    public void RpcUpdateActiveChallengesUI() { GameRemote.Rpc(this, InvokeUserCode_RpcUpdateActiveChallengesUI, writer => { }); }

    protected static void InvokeUserCode_RpcUpdateActiveChallengesUI(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((ChallengeManager)obj).UpdateActiveChallengesUI(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient() { UpdateActiveChallengesUI(); }

    // One text row per active challenge under the list parent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateActiveChallengesUI()
    {
        if (activeChallengeListParent == null) return;
        for (int i = activeChallengeListParent.childCount - 1; i >= 0; i--) Destroy(activeChallengeListParent.GetChild(i).gameObject);
        foreach (ChallengeProgress progress in _active)
        {
            var row = new GameObject("Challenge", typeof(RectTransform));
            row.transform.SetParent(activeChallengeListParent, false);
            row.AddComponent<TextMeshProUGUI>().text = (progress.challenge == null ? "?" : progress.challenge.title) + (progress.isCompleted ? " (done)" : "");
        }
    }
}

public enum UpgradeType { MoveSpeed, Luck, Interest, Capacity }

public class PlayerUpgradeData
{
    public Dictionary<UpgradeType, int> Upgrades = new Dictionary<UpgradeType, int>();
}

public class UpgradeManager : Extensions.NetworkSingleton<UpgradeManager>
{
    private readonly Dictionary<ulong, PlayerUpgradeData> _data = new Dictionary<ulong, PlayerUpgradeData>();

    public Dictionary<ulong, PlayerUpgradeData> GetAllUpgradeDataBySteamId() { return _data; }

    public PlayerUpgradeData GetUpgradeData(ulong steamId)
    {
        PlayerUpgradeData data;
        if (!_data.TryGetValue(steamId, out data)) _data[steamId] = data = new PlayerUpgradeData();
        return data;
    }

    public void ServerSetUpgrade(ulong steamId, UpgradeType type, int value)
    {
        GameRemote.Rpc(this, InvokeUserCode_RpcSetUpgrade, writer => { writer.WriteULong(steamId); writer.WriteInt((int)type); writer.WriteInt(value); });
    }

    public void ServerResetAllUpgradesToDefaults() { GameRemote.Rpc(this, InvokeUserCode_RpcResetAllUpgrades, writer => { }); }

    // Every client keeps the upgrade data and refreshes or clears its own panel.
    protected static void InvokeUserCode_RpcSetUpgrade(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        ((UpgradeManager)obj).GetUpgradeData(reader.ReadULong()).Upgrades[(UpgradeType)reader.ReadInt()] = reader.ReadInt();
        if (UpgradeUI._instance != null) UpgradeUI._instance.UpdateUpgradeUI();
    }

    protected static void InvokeUserCode_RpcResetAllUpgrades(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        ((UpgradeManager)obj)._data.Clear();
        if (UpgradeUI._instance != null) UpgradeUI._instance.ClearUpgradeUI();
    }
}
