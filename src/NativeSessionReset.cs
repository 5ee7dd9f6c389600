/*
 * Harmony patches and host-side helpers that replace the game's save state and reload the Home
 * scene. The wardrobe patches send CosmeticWardrobe setup, preview placement and slot naming
 * through ChaosWardrobe.Active. NativeSessionReset either snapshots the live managers into a
 * SaveData (CaptureLive) or builds a fresh one for a chosen day and cash (PrepareFresh). ApplyData
 * then loads that data into SaveManager, verifies it, writes it to disk and selects the slot.
 * ReloadHome switches to Home, and the client patches track scene handles so that a Home-to-Home
 * reload resends scene readiness. Private game members are reached through reflection handles that
 * are resolved once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using ChaosNight.Core;
using Extensions;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace ChaosNight;

/// <summary>
/// Runs before the native OnStartClient, so the active ChaosWardrobe prepares the wardrobe first.
/// Nothing happens when no ChaosWardrobe is active.
/// </summary>
[HarmonyPatch(typeof(CosmeticWardrobe), "OnStartClient")]
internal static class WardrobeStartPatch
{
    private static void Prefix(CosmeticWardrobe __instance)
    {
        if (ChaosWardrobe.Active != null)
            ChaosWardrobe.Active.Prepare(__instance);
    }
}

/// <summary>
/// The same preparation is repeated before every LoadAndDisplayCosmetics call, so Prepare can run
/// more than once for one wardrobe.
/// </summary>
[HarmonyPatch(typeof(CosmeticWardrobe), "LoadAndDisplayCosmetics")]
internal static class WardrobeLoadPatch
{
    private static void Prefix(CosmeticWardrobe __instance)
    {
        if (ChaosWardrobe.Active != null)
            ChaosWardrobe.Active.Prepare(__instance);
    }
}

[HarmonyPatch(typeof(CosmeticWardrobe), "SpawnCosmetic")]
internal static class WardrobePreviewFitPatch
{
    /// <summary>
    /// Harmony passes SpawnCosmetic's second argument as __1. FitPreview receives it after the
    /// native spawn has finished.
    /// </summary>
    private static void Postfix(CosmeticWardrobe __instance, Transform __1)
    {
        if (ChaosWardrobe.Active != null)
            ChaosWardrobe.Active.FitPreview(__instance, __1);
    }
}

[HarmonyPatch(typeof(CosmeticWardrobe), "SetSlotParentName")]
internal static class WardrobeNamePatch
{
    /// <summary>
    /// Returning false skips the native SetSlotParentName. That happens only when the slot's parent
    /// has a ChaosWardrobeInteraction, which then takes the name as its InteractableName. Any other
    /// transform falls through to the native code.
    /// </summary>
    private static bool Prefix(Transform __0, string __1)
    {
        if (__0 == null || __0.parent == null) return true;
        ChaosWardrobeInteraction slot = __0.parent.GetComponent<ChaosWardrobeInteraction>();
        if (slot == null) return true;
        slot.InteractableName = __1;
        return false;
    }
}

internal static class NativeSessionReset
{
    /// <summary>
    /// Upper bound on the day accepted by both TryRecommendedFreshCash and PrepareFresh.
    /// </summary>
    public const int MaximumDay = 9999;
    /// <summary>
    /// Any of these handles can be null if the member is absent. RequireHost and ReloadHome turn a
    /// null handle into MissingMemberException, and the client scene methods simply return.
    /// </summary>
    private static readonly FieldInfo CurrentData = AccessTools.Field(typeof(SaveManager), "currentSaveData");
    private static readonly FieldInfo Loaded = AccessTools.Field(typeof(SaveManager), "hasLoadedGame");
    private static readonly MethodInfo SaveFile = AccessTools.Method(typeof(SaveManager), "SaveGameDataToFile", new[] { typeof(SaveData) });
    private static readonly MethodInfo SaveDirectory = AccessTools.PropertyGetter(typeof(SaveManager), "SaveDirectoryPath");
    private static readonly FieldInfo LocalSelector = AccessTools.Field(typeof(LocalSaveManager), "_instance");
    private static readonly FieldInfo Transitioning = AccessTools.Field(typeof(GameManager), "_isTransitioning");
    private static readonly MethodInfo ResetTransitionUi = AccessTools.Method(typeof(GameManager), "RpcResetSummaryAndGameOverUI");
    private static readonly MethodInfo ToggleInputs = AccessTools.Method(typeof(GameManager), "RpcToggleInputs", new[] { typeof(int) });
    private static readonly FieldInfo LastSceneReadySent = AccessTools.Field(typeof(CustomNetworkManager), "lastSceneReadySent");
    /// <summary>
    /// Client-side record of the last active scene seen and the manager it was seen under.
    /// BeforeClientSceneChanged compares against it, and ForgetClient clears it.
    /// </summary>
    private static CustomNetworkManager lastClientSceneManager;
    private static int lastClientSceneHandle;
    private static string lastClientSceneName;

    /// <summary>
    /// Suggests starting cash text for a day, on the host only. Day 1 uses rules.startingMoney.
    /// Later days replay the quota schedule from the starting quota for the number of completed
    /// steps SessionInput derives. Any exception, failed parse or unusable value yields false with
    /// null text.
    /// </summary>
    internal static bool TryRecommendedFreshCash(SaveManager save, int day, out string text)
    {
        text = null;
        if (!NetworkServer.active || save == null || CurrentData == null || day < 1 || day > MaximumDay)
            return false;
        try
        {
            SaveData data = CurrentData.GetValue(save) as SaveData;
            GameSettings settings = Resources.Load<GameSettings>("GameSettings");
            if (data == null || settings == null || settings.daysBeforeQuota <= 0) return false;
            // The JSON round trip gives a separate rules object, so EnsureValid changes the copy
            // and not the save's own rules.
            SaveGameRules rules = data.rules == null ? SaveGameRules.FromGameSettings(settings)
                : JsonUtility.FromJson<SaveGameRules>(JsonUtility.ToJson(data.rules));
            if (rules == null) return false;
            rules.EnsureValid(settings);
            if (day == 1)
            {
                text = rules.startingMoney.ToString(CultureInfo.InvariantCulture);
                return SessionInput.TryCash(text, out _, out _);
            }
            if (!SessionInput.TryPreviousDayQuotaStep(day, settings.daysBeforeQuota, out int completed))
                return false;
            BigNumber cash = settings.GetStartingQuota(rules.QuotaMultiplier);
            // Each step passes the previous quota as both prior arguments, and the check after
            // each step stops at the first value out of range. Example: completed 2 calls
            // GetQuota(1, start, start) and then GetQuota(2, q1, q1).
            for (int step = 1; step <= completed; step++)
            {
                cash = settings.GetQuota(step, cash, cash, rules.QuotaMultiplier);
                if (!UsableCash(cash)) return false;
            }
            return UsableCash(cash) && SessionInput.TryCashText(cash.Mantissa, cash.Exponent, out text);
        }
        catch
        {
            text = null;
            return false;
        }
    }

    /// <summary>
    /// Accepts values from zero up to BigNumber.MaxValue whose mantissa and double conversion are
    /// both finite. PrepareFresh applies the same test but throws instead.
    /// </summary>
    private static bool UsableCash(BigNumber cash)
    {
        double display = cash.ToDouble();
        return cash >= BigNumber.Zero && cash <= BigNumber.MaxValue
            && !double.IsNaN(cash.Mantissa) && !double.IsInfinity(cash.Mantissa)
            && !double.IsNaN(display) && !double.IsInfinity(display);
    }

    /// <summary>
    /// Starts from a deep copy of the current SaveData, so fields it leaves alone, such as seed and
    /// rules, keep their saved values. It then overwrites progress, money, tickets, items,
    /// challenges, organs, upgrades and profit history from the live managers. It throws if the
    /// host checks fail, the money or item manager is missing, or the save name does not match the
    /// selected slot.
    /// </summary>
    public static SaveData CaptureLive(SaveManager save, GameManager manager)
    {
        RequireHost(save, manager);
        var money = NetworkSingleton<MoneyManager>.Instance;
        var items = NetworkSingleton<ItemManager>.Instance;
        if (money == null || items == null) throw new InvalidOperationException("Native save managers are not ready.");
        SaveData data = Clone((SaveData)CurrentData.GetValue(save));
        RequireSlot(save, data);
        data.saveTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        data.successfulQuota = manager.successfulQuota;
        data.daysLeft = manager.daysLeft;
        data.daysPassed = manager.daysPassed;
        data.SetCurrentQuota(manager.currentQuota);
        data.currentFloor = manager.currentFloor;
        data.requiredQuotaToNextFloor = manager.requiredQuotaToNextFloor;
        data.SetMoney(money.balance);
        data.tickets = money.ticketBalance;
        if (NetworkSingleton<PayoutTracker>.Instance != null)
        {
            data.SetPayoutTotalWins(NetworkSingleton<PayoutTracker>.Instance.GetLifetimeTotalWins());
            data.SetPayoutTotalLosses(NetworkSingleton<PayoutTracker>.Instance.GetLifetimeTotalLosses());
        }
        // The lists are replaced rather than appended to, so entries from the copied save never
        // mix with live ones. When an optional manager is missing, its list stays empty.
        data.itemIds = new List<int>(items.GetCurrentItemIds());
        data.challengeIds = new List<int>();
        data.challengeProgress = new List<ChallengeProgressSaveData>();
        ChallengeManager challenges = NetworkSingleton<ChallengeManager>.Instance;
        if (challenges != null) foreach (ChallengeProgress progress in challenges.GetActiveChallenges())
        {
            if (progress == null || progress.challenge == null) continue;
            data.challengeIds.Add(progress.challenge.challengeID);
            // Every BigNumber is stored three ways: as a long from ToLong, plus its mantissa and
            // exponent.
            var saved = new ChallengeProgressSaveData
            {
                challengeID = progress.challenge.challengeID,
                progress = progress.progress,
                isCompleted = progress.isCompleted,
                isClaimed = progress.isClaimed,
                completionCount = progress.completionCount,
                lastBet = progress.lastBet.ToLong(),
                lastBetM = progress.lastBet.Mantissa,
                lastBetE = progress.lastBet.Exponent,
                lastPayout = progress.lastPayout.ToLong(),
                lastPayoutM = progress.lastPayout.Mantissa,
                lastPayoutE = progress.lastPayout.Exponent,
                lastGameType = progress.lastGameType,
                quotaAtActivation = progress.quotaAtActivation.ToLong(),
                quotaAtActivationM = progress.quotaAtActivation.Mantissa,
                quotaAtActivationE = progress.quotaAtActivation.Exponent
            };
            ConditionStateSyncData[] states = challenges.GetConditionStateSnapshot(progress.challenge);
            if (states != null) saved.conditionStates.AddRange(states);
            data.challengeProgress.Add(saved);
        }
        data.playerOrganStates = new List<PlayerOrganSaveData>();
        if (NetworkSingleton<OrganManager>.Instance != null)
            foreach (var organ in NetworkSingleton<OrganManager>.Instance.GetAllOrganDataBySteamId())
                data.playerOrganStates.Add(new PlayerOrganSaveData
                {
                    steamId = organ.Key.ToString(),
                    leftEye = organ.Value.leftEye,
                    rightEye = organ.Value.rightEye,
                    body = organ.Value.body,
                    mouth = organ.Value.mouth
                });
        data.playerUpgradeStates = new List<PlayerUpgradeSaveData>();
        if (NetworkSingleton<UpgradeManager>.Instance != null)
            foreach (var upgrades in NetworkSingleton<UpgradeManager>.Instance.GetAllUpgradeDataBySteamId())
            {
                var saved = new PlayerUpgradeSaveData { steamId = upgrades.Key.ToString() };
                foreach (var upgrade in upgrades.Value.Upgrades)
                    saved.upgrades.Add(new PlayerUpgradeValue { type = upgrade.Key, value = upgrade.Value });
                data.playerUpgradeStates.Add(saved);
            }
        data.profitHistory = new List<ProfitHistorySaveData>();
        var history = NetworkSingleton<MoneyDisplayAndFeedbacks>.Instance;
        if (history != null)
        {
            // The out variables are reused for each WriteSave call. A player name stays null when
            // the LobbySettings asset or the player is not found.
            long amount, exponent; double mantissa;
            var lobby = Resources.Load<LobbySettings>("LobbySettings");
            foreach (var profit in history.GetProfitHistorySnapshot())
            {
                BigNumber value = profit.Value;
                value.WriteSave(out amount, out mantissa, out exponent);
                PlayerInfo player = lobby == null ? null : lobby.GetPlayerBySteamId(profit.Key);
                data.profitHistory.Add(new ProfitHistorySaveData
                {
                    steamId = profit.Key.ToString(),
                    playerName = player == null ? null : player.playerName,
                    profitAmount = amount,
                    profitAmountM = mantissa,
                    profitAmountE = exponent
                });
            }
        }
        // A second JSON clone returns only what survives JsonUtility serialization, which is the
        // same form ApplyData uses when it compares against the file.
        return Clone(data);
    }

    /// <summary>
    /// Builds a new SaveData as if the run were at the start of the given day with the given cash.
    /// Completed days are day - 1, quota steps passed are completed / daysBeforeQuota, and the
    /// quota is replayed over those steps. Example with daysBeforeQuota 3 and day 8: completed is
    /// 7, step is 2, and daysLeft is 3 - 7 % 3 = 2.
    /// </summary>
    public static SaveData PrepareFresh(SaveManager save, GameManager manager, int day, BigNumber cash)
    {
        RequireHost(save, manager);
        if (day < 1 || day > MaximumDay) throw new ArgumentOutOfRangeException("day");
        double display = cash.ToDouble();
        if (cash < BigNumber.Zero || cash > BigNumber.MaxValue || double.IsNaN(cash.Mantissa)
            || double.IsInfinity(cash.Mantissa) || double.IsNaN(display) || double.IsInfinity(display))
            throw new ArgumentOutOfRangeException("cash", "Cash must fit the native balance and display.");
        SaveData current = (SaveData)CurrentData.GetValue(save);
        RequireSlot(save, current);
        GameSettings settings = Resources.Load<GameSettings>("GameSettings");
        if (settings == null || settings.daysBeforeQuota <= 0 || settings.floorData == null || settings.floorData.Count == 0)
            throw new InvalidOperationException("The native quota schedule is unavailable.");
        SaveGameRules rules = current.rules == null ? SaveGameRules.FromGameSettings(settings)
            : JsonUtility.FromJson<SaveGameRules>(JsonUtility.ToJson(current.rules));
        rules.EnsureValid(settings);
        int completed = day - 1;
        int step = completed / settings.daysBeforeQuota;
        // Going past the end of the fixed quota table switches on endlessMode in the copied rules.
        // With a missing or empty table, the flag keeps its existing value.
        if (settings.quotas != null && settings.quotas.Length > 0 && step >= settings.quotas.Length)
            rules.endlessMode = true;
        BigNumber quota = settings.GetStartingQuota(rules.QuotaMultiplier);
        for (int next = 1; next <= step; next++)
            quota = settings.GetQuota(next, quota, quota, rules.QuotaMultiplier);
        // Unlike TryRecommendedFreshCash, this also rejects a quota of zero.
        if (quota <= BigNumber.Zero || quota > BigNumber.MaxValue || double.IsNaN(quota.Mantissa) || double.IsInfinity(quota.Mantissa))
            throw new InvalidOperationException("The selected day exceeds the native quota representation.");
        // DayToFloor is given the number of quota steps passed, not the day.
        int floor = settings.DayToFloor(step);
        // A zero seed in the rules is replaced by a hash of a new GUID. A hash that happens to be
        // zero becomes 1, so the stored seed is never zero.
        int seed = rules.seed == 0 ? System.Guid.NewGuid().GetHashCode() : rules.seed;
        if (seed == 0) seed = 1;
        // Only the save name and the rules copy come from the current save. On the last floor,
        // requiredQuotaToNextFloor falls back to long.MaxValue, and tickets come from
        // ChaosResetTicketBaseline for the day.
        SaveData data = new SaveData
        {
            saveName = current.saveName,
            saveTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            successfulQuota = step,
            daysPassed = completed,
            daysLeft = settings.daysBeforeQuota - completed % settings.daysBeforeQuota,
            currentFloor = floor,
            requiredQuotaToNextFloor = floor + 1 < settings.floorData.Count
                ? settings.floorData[floor + 1].requiredQuotaToAccess : long.MaxValue,
            tickets = ChaosResetTicketBaseline.ForDay(settings, rules, day),
            seed = seed,
            rules = rules
        };
        data.SetCurrentQuota(quota);
        data.SetMoney(cash);
        return data;
    }

    /// <summary>
    /// Replaces the live session with a clone of snapshot, on the host only. Organs, upgrades and
    /// challenges are reset before the clone is installed, so LoadGame restores onto default
    /// managers. hasLoadedGame is cleared first, so a true value afterwards shows that LoadGame set
    /// it. Money and tickets are then checked, the day-start balance is recorded, the file is
    /// written and reread, and the slot selection is synced. Each failed check throws.
    /// </summary>
    public static void ApplyData(SaveManager save, SaveData snapshot, bool resetDefaults)
    {
        RequireHost(save, NetworkSingleton<GameManager>.Instance);
        RequireSlot(save, snapshot);
        SaveData selected = Clone(snapshot);
        if (resetDefaults) save.ResetCurrentSaveToDefaults();
        if (NetworkSingleton<OrganManager>.Instance != null)
            NetworkSingleton<OrganManager>.Instance.ServerResetAllOrgansToDefaults();
        if (NetworkSingleton<UpgradeManager>.Instance != null)
            NetworkSingleton<UpgradeManager>.Instance.ServerResetAllUpgradesToDefaults();
        if (NetworkSingleton<ChallengeManager>.Instance != null)
            NetworkSingleton<ChallengeManager>.Instance.ServerResetAllChallenges();
        CurrentData.SetValue(save, selected);
        Loaded.SetValue(save, false);
        save.LoadGame();
        if (!(bool)Loaded.GetValue(save))
            throw new InvalidOperationException("Native save state could not be applied.");
        if (NetworkSingleton<SeededRandomManager>.Instance != null)
            NetworkSingleton<SeededRandomManager>.Instance.InitializeSeed(selected.seed);
        MoneyManager money = NetworkSingleton<MoneyManager>.Instance;
        if (money == null || money.balance != selected.GetMoney() || money.ticketBalance != selected.tickets)
            throw new InvalidOperationException("Native cash or tickets differ from the selected snapshot.");
        // Records the just-loaded balance as the day-start balance. The following check confirms
        // the retry ticket baseline matches the snapshot.
        money.SetDayStartBalance();
        if (money.dayStartTicketBalance != selected.tickets)
            throw new InvalidOperationException("Native retry tickets differ from the selected snapshot.");
        SaveFile.Invoke(save, new object[] { selected });
        // RequireSlot has already confirmed saveName is a bare file name, so this path points
        // directly into the save directory. Verification compares the JsonUtility output of both
        // objects.
        string file = Path.Combine((string)SaveDirectory.Invoke(save, null), selected.saveName + ".json");
        SaveData verified = File.Exists(file) ? JsonUtility.FromJson<SaveData>(File.ReadAllText(file)) : null;
        if (verified == null || JsonUtility.ToJson(verified) != JsonUtility.ToJson(selected))
            throw new IOException("The selected native save failed verification.");
        SyncSelection(save, selected.saveName);
    }

    /// <summary>
    /// Outside Home, the native ServerSetScene handles the switch. Already in Home, the same scene
    /// is reloaded by hand: the transitioning flag is set, the summary UI is reset, the loading
    /// screen is shown and a coroutine is started. If any of that throws, the flag is cleared
    /// before rethrowing, so the transitioning check above does not block later calls.
    /// </summary>
    public static void ReloadHome(GameManager manager)
    {
        if (!NetworkServer.active || manager == null || NetworkManager.singleton == null || NetworkServer.isLoadingScene)
            throw new InvalidOperationException("The native host is unavailable or already changing scenes.");
        if ((bool)Transitioning.GetValue(manager))
            throw new InvalidOperationException("The native game is already transitioning.");
        Scene scene = SceneManager.GetActiveScene();
        Log("Native Home reload requested: from=" + scene.name + ", handle=" + scene.handle
            + ", sameLobby=" + (manager.state == GameState.Home) + ".");
        if (manager.state == GameState.Home)
        {
            if (NetworkSingleton<GameUI>.Instance == null || ResetTransitionUi == null || ToggleInputs == null || LastSceneReadySent == null)
                throw new MissingMemberException("The native Home reload API is incompatible.");
            Transitioning.SetValue(manager, true);
            try
            {
                ResetTransitionUi.Invoke(manager, null);
                NetworkSingleton<GameUI>.Instance.ServerSetLoadingScreen(true, 0.5f, true);
                manager.StartCoroutine(ReloadCurrentHome(manager, NetworkServer.localConnection, NetworkManager.singleton));
            }
            catch
            {
                Transitioning.SetValue(manager, false);
                throw;
            }
        }
        else
        {
            manager.ServerSetScene(GameState.Home);
        }
    }

    /// <summary>
    /// After the wait, this checks again that the server is active, no scene load has started, and
    /// the host connection and network manager are the same objects captured earlier. If not, it
    /// clears the transitioning flag and stops. Otherwise it calls RpcToggleInputs(1) and
    /// ServerChangeScene("HomeScene"), leaving the flag set.
    /// </summary>
    private static IEnumerator ReloadCurrentHome(GameManager manager, NetworkConnectionToClient host, NetworkManager network)
    {
        yield return new WaitForSeconds(0.6f);
        if (!NetworkServer.active || manager == null || !ReferenceEquals(host, NetworkServer.localConnection)
            || !ReferenceEquals(network, NetworkManager.singleton) || NetworkServer.isLoadingScene)
        {
            if (manager != null) Transitioning.SetValue(manager, false);
            yield break;
        }
        ToggleInputs.Invoke(manager, new object[] { 1 });
        network.ServerChangeScene("HomeScene");
    }

    /// <summary>
    /// Called before the native OnClientSceneChanged. When the same manager sees HomeScene replaced
    /// by a HomeScene with a new handle, and its last scene-ready name is already HomeScene, that
    /// cached name is cleared so the native callback sends readiness again. In every case where it
    /// gets past the early returns, the current scene becomes the remembered one.
    /// </summary>
    internal static void BeforeClientSceneChanged(CustomNetworkManager manager)
    {
        if (Plugin.Instance == null || !NetworkClient.isConnected || manager == null || LastSceneReadySent == null)
            return;
        Scene active = SceneManager.GetActiveScene();
        if (!active.IsValid() || !active.isLoaded) return;
        bool sameManager = object.ReferenceEquals(manager, lastClientSceneManager);
        string sent = (string)LastSceneReadySent.GetValue(manager);
        if (sameManager && NeedsHomeSceneReady(lastClientSceneHandle, lastClientSceneName,
            active.handle, active.name, sent))
        {
            LastSceneReadySent.SetValue(manager, null);
            Log("Native Home scene-ready cache renewed: handle " + lastClientSceneHandle + " -> " + active.handle + "; original client callback will send readiness.");
        }
        lastClientSceneManager = manager;
        lastClientSceneHandle = active.handle;
        lastClientSceneName = active.name;
    }

    /// <summary>
    /// Records a baseline right after connect, so the first scene change has an earlier handle to
    /// compare with.
    /// </summary>
    internal static void RememberClientConnect(CustomNetworkManager manager)
    {
        if (Plugin.Instance == null || !NetworkClient.isConnected || manager == null || LastSceneReadySent == null)
            return;
        Scene active = SceneManager.GetActiveScene();
        if (!active.IsValid() || !active.isLoaded) return;
        lastClientSceneManager = manager;
        lastClientSceneHandle = active.handle;
        lastClientSceneName = active.name;
        Log("Native initial client scene observed: " + active.name + ", handle=" + active.handle + ", nativeLastSent=" + (string)LastSceneReadySent.GetValue(manager) + ".");
    }

    /// <summary>
    /// Clears the record only when the stopping manager is the one recorded. A stop on another
    /// instance leaves it in place.
    /// </summary>
    internal static void ForgetClient(CustomNetworkManager manager)
    {
        if (!object.ReferenceEquals(manager, lastClientSceneManager)) return;
        lastClientSceneManager = null;
        lastClientSceneHandle = 0;
        lastClientSceneName = null;
        Log("Native client scene observation cleared after stop.");
    }

    /// <summary>
    /// All four conditions must hold: the handle changed, both scenes are HomeScene, and the last
    /// sent name matches. Example: handles 11 and 12 with "HomeScene" everywhere give true, while
    /// the same handle 11 twice gives false.
    /// </summary>
    private static bool NeedsHomeSceneReady(int previousHandle, string previousName, int currentHandle, string currentName, string sentName)
    {
        return previousHandle != currentHandle && previousName == "HomeScene" && currentName == "HomeScene" && sentName == currentName;
    }

    /// <summary>
    /// Checks NeedsHomeSceneReady against fixed cases. It also confirms that each of the three
    /// client patches is registered as the expected prefix or postfix.
    /// </summary>
    public static bool SceneReadySelfTest()
    {
        return NeedsHomeSceneReady(11, "HomeScene", 12, "HomeScene", "HomeScene")
            && !NeedsHomeSceneReady(11, "HomeScene", 11, "HomeScene", "HomeScene")
            && !NeedsHomeSceneReady(11, "CasinoScene", 12, "HomeScene", "CasinoScene")
            && !NeedsHomeSceneReady(11, "HomeScene", 12, "HomeScene", null)
            && !NeedsHomeSceneReady(11, "CasinoScene", 12, "CasinoScene", "CasinoScene")
            && HasSceneHook("OnClientConnect", typeof(InitialClientHomeScenePatch), true)
            && HasSceneHook("OnClientSceneChanged", typeof(ReloadedHomeSceneReadyPatch), false)
            && HasSceneHook("OnStopClient", typeof(StoppedClientHomeScenePatch), true);
    }

    /// <summary>
    /// Matches on both the Harmony owner id and the exact patch method. Returns false when the
    /// native method has no patches.
    /// </summary>
    private static bool HasSceneHook(string nativeName, Type hook, bool postfix)
    {
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(CustomNetworkManager), nativeName));
        if (patches == null) return false;
        MethodInfo expected = AccessTools.Method(hook, postfix ? "Postfix" : "Prefix");
        foreach (Patch patch in postfix ? patches.Postfixes : patches.Prefixes)
            if (patch.owner == "co.quasaza.gwyf.chaosnight" && patch.PatchMethod == expected)
                return true;
        return false;
    }

    private static void Log(string message)
    {
        if (Plugin.Instance != null) Plugin.Instance.NativeResetLog(message);
    }

    /// <summary>
    /// Uses the existing LocalSaveManager instance if there is one. Otherwise it creates an
    /// inactive temporary one for this call and destroys it in finally. Selecting and rereading the
    /// slot must give the same JSON as SaveManager's current data, or an IOException is thrown.
    /// </summary>
    private static void SyncSelection(SaveManager save, string name)
    {
        var selector = LocalSelector == null ? null : LocalSelector.GetValue(null) as LocalSaveManager;
        GameObject temporary = null;
        try
        {
            if (selector == null)
            {
                temporary = new GameObject("Chaos Night scoped native save selector");
                temporary.SetActive(false);
                selector = temporary.AddComponent<LocalSaveManager>();
            }
            selector.SelectSave(name);
            SaveData reread = selector.LoadSaveData(name);
            if (selector.SelectedSaveName != name || reread == null
                || JsonUtility.ToJson(reread) != JsonUtility.ToJson((SaveData)CurrentData.GetValue(save)))
                throw new IOException("The native selected save failed verification.");
        }
        finally
        {
            if (temporary != null) UnityEngine.Object.Destroy(temporary);
        }
    }

    /// <summary>
    /// Deep copy through a JsonUtility round trip, so only serializable fields survive. A null
    /// input throws.
    /// </summary>
    private static SaveData Clone(SaveData data)
    {
        if (data == null) throw new InvalidOperationException("There is no active native save.");
        return JsonUtility.FromJson<SaveData>(JsonUtility.ToJson(data));
    }

    /// <summary>
    /// Requires an active server and non-null arguments. It also requires the save, file, directory
    /// and transitioning reflection handles to have resolved.
    /// </summary>
    private static void RequireHost(SaveManager save, GameManager manager)
    {
        if (!NetworkServer.active || save == null || manager == null)
            throw new InvalidOperationException("This operation requires the actual active host.");
        if (CurrentData == null || Loaded == null || SaveFile == null || SaveDirectory == null || Transitioning == null)
            throw new MissingMemberException("The installed native save API is incompatible.");
    }

    /// <summary>
    /// The data's save name must equal the selected slot and be a plain file name: not empty, not
    /// "." or "..", with no directory part and no invalid file-name characters.
    /// </summary>
    private static void RequireSlot(SaveManager save, SaveData data)
    {
        if (data == null || string.IsNullOrEmpty(data.saveName) || data.saveName != save.CurrentSaveName
            || data.saveName == "." || data.saveName == ".." || Path.GetFileName(data.saveName) != data.saveName
            || data.saveName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidOperationException("The snapshot does not match the selected native save slot.");
    }
}

[HarmonyPatch(typeof(CustomNetworkManager), "OnClientSceneChanged")]
internal static class ReloadedHomeSceneReadyPatch
{
    /// <summary>
    /// Runs as a prefix, so any cleared cache is in place before the native OnClientSceneChanged
    /// reads it.
    /// </summary>
    private static void Prefix(CustomNetworkManager __instance)
    {
        NativeSessionReset.BeforeClientSceneChanged(__instance);
    }
}

[HarmonyPatch(typeof(CustomNetworkManager), "OnClientConnect")]
internal static class InitialClientHomeScenePatch
{
    /// <summary>
    /// Runs as a postfix, so the baseline is recorded after the native connect handling.
    /// </summary>
    private static void Postfix(CustomNetworkManager __instance)
    {
        NativeSessionReset.RememberClientConnect(__instance);
    }
}

[HarmonyPatch(typeof(CustomNetworkManager), "OnStopClient")]
internal static class StoppedClientHomeScenePatch
{
    /// <summary>
    /// Runs as a postfix, so the record is dropped after the native stop handling.
    /// </summary>
    private static void Postfix(CustomNetworkManager __instance)
    {
        NativeSessionReset.ForgetClient(__instance);
    }
}
