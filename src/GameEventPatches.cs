/*
 * Harmony patches that forward game events to Plugin.Instance, each doing nothing when that
 * instance is null. Prefixes that return false skip the game method: ending a day while police
 * bail holds progress, a blocked wager debit, the escape menu, and the cursor update while the
 * overlay keeps it. BetGameScopePatch and MerchantScopePatch bracket game calls by setting state
 * in a prefix and undoing it in a finalizer, which runs even when the patched method throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using ChaosNight.Core;

namespace ChaosNight
{
    [HarmonyPatch(typeof(GameManager), "StartDay")]
    static class DayStartedPatch
    {
        static void Postfix(GameManager __instance) { if (Plugin.Instance != null) Plugin.Instance.Begin(__instance); }
    }

    [HarmonyPatch(typeof(GameManager), "ProgressGame")]
    static class DayEndedPatch
    {
        static bool Prefix(GameManager __instance)
        {
            // Returning false skips both ProgressGame and End, so the day cannot advance until the
            // hold clears; End runs before the original only when progress is not held.
            if (Plugin.Instance != null && Plugin.Instance.PoliceBailHoldsProgress) return false;
            if (Plugin.Instance != null) Plugin.Instance.End(__instance);
            return true;
        }
    }

    [HarmonyPatch(typeof(GameManager), "ServerPayDebt")]
    static class NextQuotaPatch
    {
        static void Prefix(GameManager __instance)
        {
            // Runs only on an active Mirror server, before ServerPayDebt executes.
            if (Plugin.Instance != null && Mirror.NetworkServer.active)
                Plugin.Instance.RestoreNativeTarget(__instance);
        }
    }

    [HarmonyPatch(typeof(MoneyManager), "TryChangeBalance")]
    static class WagerChargedPatch
    {
        /// <summary>
        /// Only a failed debit is faked: a GAMBLE with a negative amount while BlockNewWagers
        /// is set returns false without touching the balance; credits and other change types always
        /// run.
        /// </summary>
        static bool Prefix(BigNumber amount, ChangeType changeType, ref bool __result)
        {
            // A zero amount is not negative, so it is never blocked.
            if (Plugin.Instance == null || !Plugin.Instance.BlockNewWagers ||
                changeType != ChangeType.GAMBLE || !(amount < BigNumber.Zero)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Harmony still runs this postfix when the prefix skipped the debit, so PaidWager sees
        /// that rejection with __result false.
        /// </summary>
        static void Postfix(BigNumber amount, PlayerProfile changer, ChangeType changeType, bool __result)
        {
            if (Plugin.Instance != null) Plugin.Instance.PaidWager(amount, changer, changeType, __result);
        }
    }

    [HarmonyPatch(typeof(GameBase), "OnDisable")]
    static class WagerCancelledPatch
    {
        static void Prefix(GameBase __instance)
        {
            // Only a game disabled mid-play has its wagers cancelled.
            if (Plugin.Instance != null && __instance.isPlaying)
                Plugin.Instance.CancelGameWagers(__instance);
        }
    }

    [HarmonyPatch]
    static class BetGameScopePatch
    {
        /// <summary>
        /// Blackjack's double and split get the same scope as the game starts.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(GameBase), "TryStartGame");
            yield return AccessTools.Method(typeof(Poker), "TryStartGame");
            yield return AccessTools.Method(typeof(Roulette), "TryStartGame");
            yield return AccessTools.Method(typeof(Blackjack), "PlayerDouble");
            yield return AccessTools.Method(typeof(Blackjack), "PlayerSplit");
        }

        static void Prefix(GameBase __instance, out GameBase __state)
        {
            // The previous context is kept in __state, so nested patched calls restore the outer
            // game instead of clearing it.
            __state = Plugin.BetContext;
            Plugin.BetContext = __instance;
        }

        static Exception Finalizer(GameBase __state, Exception __exception)
        {
            // Runs on both normal return and exception; returning __exception rethrows it
            // unchanged, or returns null when there was none.
            Plugin.BetContext = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(GameResultsManager), "RegisterResult")]
    static class WagerSettledPatch
    {
        static void Postfix(BigNumber bet, BigNumber payout, PlayerProfile playerProfile, CasinoGameType gameType)
        {
            if (Plugin.Instance != null) Plugin.Instance.Result(bet, payout, playerProfile, gameType);
        }
    }

    [HarmonyPatch(typeof(MerchantBuyButton), "ServerOnInteract")]
    static class MerchantScopePatch
    {
        static void Prefix() { if (Plugin.Instance != null) Plugin.Instance.EnterMerchant(); }
        static Exception Finalizer(Exception __exception)
        {
            // Leave is paired with Enter through the finalizer, so a throwing interaction still
            // exits the merchant scope.
            if (Plugin.Instance != null) Plugin.Instance.LeaveMerchant();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(MoneyManager), "TryChangeTicketBalance")]
    static class ShopPurchasePatch
    {
        static void Postfix(long amount, bool __result)
        {
            // Reports every ticket balance change, failed ones included, together with the game's
            // result.
            if (Plugin.Instance != null) Plugin.Instance.TicketSpent(amount, __result);
        }
    }

    [HarmonyPatch(typeof(SaveManager), "SaveGameDataToFile")]
    static class SaveCheckpointPatch
    {
        static void Postfix(SaveData saveData)
        {
            if (Plugin.Instance != null) Plugin.Instance.SaveCheckpoint(saveData);
        }
    }

    [HarmonyPatch(typeof(SaveManager), "LoadGame")]
    static class LoadCheckpointPatch
    {
        static void Postfix()
        {
            if (Plugin.Instance != null) Plugin.Instance.SaveLoaded();
        }
    }

    [HarmonyPatch(typeof(SaveManager), "ResetCurrentSaveToDefaults")]
    static class NativeResetPatch
    {
        static void Prefix() { if (Plugin.Instance != null) Plugin.Instance.NativeSaveReset(); }
    }

    [HarmonyPatch(typeof(GameManager), "ServerRetrySameDay")]
    static class RetryCheckpointPatch
    {
        static void Postfix(GameManager __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.RetryDay(__instance);
        }
    }

    [HarmonyPatch(typeof(InputReader), "OnEscapeMenu")]
    static class OverlayEscapePatch
    {
        /// <summary>
        /// Returning false swallows the escape menu input while BlockEscape is set.
        /// </summary>
        static bool Prefix() { return Plugin.Instance == null || !Plugin.Instance.BlockEscape; }
    }

    [HarmonyPatch(typeof(UICursorSimple), "Update")]
    static class OverlayCursorPatch
    {
        /// <summary>
        /// MaintainOverlayCursor is called every frame; when it returns true, the game's cursor
        /// update is skipped.
        /// </summary>
        static bool Prefix() { return Plugin.Instance == null || !Plugin.Instance.MaintainOverlayCursor(); }
    }
}
