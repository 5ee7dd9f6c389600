/*
 * Snapshots the plugin's run state together with the game's native day, money and timer state, and
 * returns a delegate that writes all of it back. The snapshot is taken eagerly. The engine state
 * is deep-copied by a JSON round trip, and private GameManager fields are read by reflection. The
 * stats and police-bail parts supply their own restore delegates. The class also holds plugin
 * fields and reflection handles into game types. Harmony postfixes re-attach the plugin to the
 * game's challenge and upgrade UI whenever the game refreshes them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Action = System.Action;
using ChaosNight.Core;
using Steamworks;

namespace ChaosNight
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Capture must run before the changes to be undone; the returned delegate can be called
        /// later to roll back to this moment. Capture throws MissingFieldException, before any
        /// delegate exists, if a needed GameManager field cannot be found by name.
        /// </summary>
        private Action CaptureDirectorRecovery()
        {
            Action restoreStats = CaptureStatsRecovery(); Action restorePoliceBail = CapturePoliceBailRecovery();
            // Writing RunState to JSON and reading it back into a fresh Engine built from the
            // current rules gives a copy that later changes to engine.State do not reach.
            Engine before = new Engine(ReadRules());
            before.Restore(ChaosJson.Read<RunState>(ChaosJson.Write(engine.State)));
            bool wasInDay = inDay, wasSuspended = daySuspended, wasQuota = quotaChanged;
            bool wasLoaded = checkpointLoaded, hadBaseline = nativeBaselineLoaded;
            int skipped = skippedNativeDay, baselineDay = dayStartNativeDay;
            BigNumber quota = originalQuota, adjusted = adjustedQuota, delivered = nativeChaosCashDay, startBalance = nativeStartBalance;
            float duration = originalDuration;
            long tickets = dayStartTickets, spend = stagedShopSpend, beforeSpend = preDayShopSpend, startTickets = nativeStartTickets;
            string beforeJson = preDayEngineJson, nativeJson = dayStartNativeJson, saveName = lastSave, held = holdReason;
            string epoch = session; VoteCoordinator vote = restartVote;
            // The delegate writes to these instances as captured, not to whichever instances are
            // current when it runs.
            MoneyManager money = MoneyManager.Instance; GameManager manager = GameManager.Instance;
            // The money manager's own day-start cash and tickets are saved apart from the plugin's
            // copies so that both can be put back.
            BigNumber actualDayCash = money.dayStartBalance; long actualDayTickets = money.dayStartTicketBalance;
            bool nativeEndless = manager.EndlessMode;
            // Keyed by reflected field, so the restore loop can write each value back with
            // SetValue.
            var nativeFlags = new Dictionary<FieldInfo, object>();
            foreach (string name in new[] { "_timer", "_dayDuration", "_roundTimerEnabled", "_isTimeOver", "_isTransitioning", "<HasDayStarted>k__BackingField" })
            {
                FieldInfo field = AccessTools.Field(typeof(GameManager), name);
                // Failing at capture time means the delegate never exists with only some native
                // fields recorded.
                if (field == null) throw new MissingFieldException("Cannot capture the native restart state: " + name);
                nativeFlags.Add(field, field.GetValue(manager));
            }
            return delegate
            {
                // Subsystem restores run first, then the plugin's own fields are reassigned.
                restoreStats(); restorePoliceBail();
                engine = before; inDay = wasInDay; daySuspended = wasSuspended;
                quotaChanged = wasQuota; checkpointLoaded = wasLoaded; nativeBaselineLoaded = hadBaseline;
                skippedNativeDay = skipped; originalQuota = quota; adjustedQuota = adjusted;
                nativeChaosCashDay = delivered; nativeStartBalance = startBalance;
                originalDuration = duration; dayStartTickets = tickets; stagedShopSpend = spend;
                preDayShopSpend = beforeSpend; nativeStartTickets = startTickets;
                preDayEngineJson = beforeJson; dayStartNativeJson = nativeJson;
                dayStartNativeDay = baselineDay;
                lastSave = saveName; holdReason = held; session = epoch; restartVote = vote;
                // rewardPlayers is emptied, not restored, and Changed runs only after every plugin
                // field is back.
                rewardPlayers.Clear(); Changed();
                // The captured BigNumber is written as its mantissa and exponent through the money
                // manager's Network_ properties.
                money.Network_dayStartBalanceM = actualDayCash.Mantissa;
                money.Network_dayStartBalanceE = actualDayCash.Exponent;
                money.NetworkdayStartTicketBalance = actualDayTickets;
                // Writes every captured native field back directly, including the transition and
                // day-started flags, which get no Network_ assignment here.
                foreach (KeyValuePair<FieldInfo, object> entry in nativeFlags) entry.Key.SetValue(manager, entry.Value);
                // Timer, duration and round-timer values are then assigned again through the
                // Network_ properties; looking the field up by name again yields the key used at
                // capture time.
                manager.Network_timer = (float)nativeFlags[AccessTools.Field(typeof(GameManager), "_timer")];
                manager.Network_dayDuration = (float)nativeFlags[AccessTools.Field(typeof(GameManager), "_dayDuration")];
                manager.Network_roundTimerEnabled = (bool)nativeFlags[AccessTools.Field(typeof(GameManager), "_roundTimerEnabled")];
                manager.Network_endlessMode = nativeEndless;
            };
        }
        private PoliceBailCoordinator policeBail = new PoliceBailCoordinator();
        /// <summary>
        /// Generation, session and NPC attempt identifiers are fresh 32-digit hexadecimal GUID
        /// strings for each plugin instance; the recovery delegate puts the captured session back.
        /// </summary>
        private string policeBailGeneration = System.Guid.NewGuid().ToString("N");
        private StatsWagers statsWagers = new StatsWagers();
        private StatsWriter statsWriter = new StatsWriter();
        /// <summary>
        /// Ordinal comparison, so keys that differ only in case stay separate.
        /// </summary>
        private Dictionary<string, StatsLedger> statsOpenRuns = new Dictionary<string, StatsLedger>(StringComparer.Ordinal);
        private long statsLifetimeSaved = -1, statsRunSaved = -1;
        private int policeBailClosedFrame = -1;
        private Dictionary<string, PaidNotice> paidNotices = new Dictionary<string, PaidNotice>();
        private string session = System.Guid.NewGuid().ToString("N"), npcAttemptEpoch = System.Guid.NewGuid().ToString("N");
        private long guestRevision = -1;
        /// <summary>
        /// Captured and written back by CaptureDirectorRecovery along with the other day fields.
        /// </summary>
        private int skippedNativeDay = -1;
        private long dayStartTickets = 1;
        /// <summary>
        /// One queue of wager records per ulong player key.
        /// </summary>
        private Dictionary<ulong, Queue<WagerStamp>> wagers = new Dictionary<ulong, Queue<WagerStamp>>();
        private HashSet<ulong> livePlayers = new HashSet<ulong>();
        private Dictionary<ulong, PlayerProfile> rewardPlayers = new Dictionary<ulong, PlayerProfile>();

        /// <summary>
        /// Reflection handles into private members of game types, looked up by name once when the
        /// class is initialized.
        /// </summary>
        private static readonly FieldInfo NativeChallengeParent = AccessTools.Field(typeof(ChallengeManager), "activeChallengeListParent");
        private static readonly FieldInfo NativeUpgradeInstance = AccessTools.Field(typeof(UpgradeUI), "_instance");
        private static readonly FieldInfo NativeUpgradeParent = AccessTools.Field(typeof(UpgradeUI), "entryParent");
        private static readonly MethodInfo SetQuotaMethod = AccessTools.PropertySetter(typeof(GameManager), "currentQuota");
        private static readonly MethodInfo GetDurationMethod = AccessTools.PropertyGetter(typeof(GameManager), "DayDuration");
        private static readonly FieldInfo SaveDataField = AccessTools.Field(typeof(SaveManager), "currentSaveData");
        private static readonly MethodInfo GetSaveDirectoryMethod = AccessTools.PropertyGetter(typeof(SaveManager), "SaveDirectoryPath");
        private static readonly FieldInfo NativeManagerInstanceField = AccessTools.Field(typeof(GameManager), "_instance");
        private static readonly FieldInfo NativeTransitionField = AccessTools.Field(typeof(GameManager), "_isTransitioning");
        private static readonly FieldInfo NativeLoadedField = AccessTools.Field(typeof(SaveManager), "hasLoadedGame");
        private static readonly FieldInfo SceneReadyField = AccessTools.Field(typeof(GameManager), "_scenePlayReady");
        private static readonly FieldInfo SceneExpectedField = AccessTools.Field(typeof(GameManager), "_expectedScenePlayers");

        private sealed class WagerStamp { public int Game, Mask, Featured, SourceId; public BigNumber Bet; }
        private sealed class PaidNotice { public string Task; public string Actor; public BigNumber Cash; public bool Penalty; }
    }

    /// <summary>
    /// Runs after every challenge UI refresh and passes the refreshed ChallengeManager to
    /// BindNativeChallenge; it does nothing while Plugin.Instance is null.
    /// </summary>
    [HarmonyPatch(typeof(ChallengeManager), "UpdateActiveChallengesUI")]
    internal static class ChaosNativeChallengeRefreshPatch
    {
        private static void Postfix(ChallengeManager __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.BindNativeChallenge(__instance);
        }
    }

    /// <summary>
    /// Binding also happens when the client starts, without waiting for the first UI refresh.
    /// </summary>
    [HarmonyPatch(typeof(ChallengeManager), "OnStartClient")]
    internal static class ChaosNativeChallengeStartPatch
    {
        private static void Postfix(ChallengeManager __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.BindNativeChallenge(__instance);
        }
    }

    /// <summary>
    /// Re-applies the plugin's upgrade presentation after each upgrade UI refresh.
    /// </summary>
    [HarmonyPatch(typeof(UpgradeUI), "UpdateUpgradeUI")]
    internal static class ChaosNativeUpgradeRefreshPatch
    {
        private static void Postfix(UpgradeUI __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.BindNativeUpgradePresentation(__instance);
        }
    }

    /// <summary>
    /// Also re-applies it after the upgrade list is cleared.
    /// </summary>
    [HarmonyPatch(typeof(UpgradeUI), "ClearUpgradeUI")]
    internal static class ChaosNativeUpgradeClearPatch
    {
        private static void Postfix(UpgradeUI __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.BindNativeUpgradePresentation(__instance);
        }
    }
}
