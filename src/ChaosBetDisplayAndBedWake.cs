/*
 * Keeps casino keypad min/max bet labels current from the host and lets the local player wake from
 * bed by standing up. ChaosBetDisplay tracks keypads through Harmony hooks on keypad enable, game
 * binding, input and disable. It pushes the bound game's MinBet/MaxBet through
 * ServerUpdateMinMaxBetText, and quota changes and day starts refresh every tracked keypad.
 * Clients re-render after binding and after the label RPC arrives. ChaosBedWake replaces WakeUp
 * only while the target-wake RPC for that same controller is running, as recorded by
 * BedWakeCallScope. Each feature allows one Active instance, set by its constructor and cleared by
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using TMPro;
using MoreMountains.Tools;
using Newtonsoft.Json;
using Steamworks;

namespace ChaosNight {
    [HarmonyPatch(typeof(Keypad), "UpdateMinMaxBetText")]
    internal static class AllInLabelPatch {
        /// <summary>
        /// Passes the keypad and both BigNumber arguments to ChaosAllIn.Active.Label after the
        /// label update, and does nothing when no instance is set.
        /// </summary>
        private static void Postfix(Keypad __instance, BigNumber __0, BigNumber __1) {
            if (ChaosAllIn.Active != null) ChaosAllIn.Active.Label(__instance, __0, __1);
        }
    }
    [HarmonyPatch(typeof(Keypad), "OnDisable")]
    internal static class AllInKeypadDisablePatch {
        /// <summary>
        /// Runs alongside BetDisplayDisablePatch, since both prefix the same Keypad.OnDisable.
        /// </summary>
        private static void Prefix(Keypad __instance) {
            if (ChaosAllIn.Active != null) ChaosAllIn.Active.ForgetKeypad(__instance);
        }
    }

    public static class BetDisplayPolicy {
        /// <summary>
        /// Returns true only when all eight flags are true, so any single false condition blocks a
        /// refresh.
        /// </summary>
        public static bool CanRefresh(bool enabled, bool server, bool casino, bool gameManager, bool gameState, bool liveKeypad, bool liveGame, bool correctBinding) { return enabled && server && casino && gameManager && gameState && liveKeypad && liveGame && correctBinding; }
        /// <summary>
        /// Returns true when there is no prior quote, or when any mantissa or exponent differs. For
        /// example, an old 4.8e1..4.8e2 against a new 4.1e1..4.1e2 gives true, while identical
        /// values give false.
        /// </summary>
        public static bool LimitsChanged(bool hasPrevious, double oldMin, long oldMinExponent, double oldMax, long oldMaxExponent, double newMin, long newMinExponent, double newMax, long newMaxExponent) { return !hasPrevious || oldMin != newMin || oldMinExponent != newMinExponent || oldMax != newMax || oldMaxExponent != newMaxExponent; }
    }
    public sealed class ChaosBetDisplay : IDisposable {
        /// <summary>
        /// Caps the dictionary size, so keypads seen after the cap are never tracked or refreshed.
        /// </summary>
        private const int MaximumTrackedKeypads = 512;
        internal static ChaosBetDisplay Active;
        private readonly Func<bool> canRefresh; private readonly Action<string> log;
        private readonly Dictionary<Keypad, Quote> keypads = new Dictionary<Keypad, Quote>();
        /// <summary>
        /// scratch holds a copy of the keys so entries can be removed while iterating. refreshing
        /// blocks nested RefreshAll runs, and reported limits logging to the first error.
        /// </summary>
        private readonly List<Keypad> scratch = new List<Keypad>(); private bool disposed, refreshing, reported;
        /// <summary>
        /// Throws when another instance is already Active or the reflected members are missing. The
        /// logger may be null.
        /// </summary>
        public ChaosBetDisplay(Func<bool> refreshAllowed, Action<string> logger) { canRefresh = refreshAllowed ?? throw new ArgumentNullException("refreshAllowed"); if (Active != null) throw new InvalidOperationException("Native bet display is already initialized."); if (!NativeApiAvailable()) throw new InvalidOperationException("Verified native bet-display API is unavailable."); log = logger; Active = this; }
        public void RefreshAll() {
            // Only the host refreshes, and a run already in progress returns at once instead of
            // reusing scratch.
            if (disposed || refreshing || !NetworkServer.active) return;
            refreshing = true;
            // Unity's overloaded null check drops destroyed keypads, and inactive ones are dropped
            // too. An exception from one keypad ends the rest of this pass.
            try { scratch.Clear(); foreach (var pair in keypads) scratch.Add(pair.Key); foreach (var keypad in scratch) { if (keypad == null || !keypad.gameObject.activeInHierarchy) keypads.Remove(keypad); else RefreshOne(keypad, false); } }
            catch (Exception e) { Report(e); }
            finally { scratch.Clear(); refreshing = false; }
        }
        internal void Observe(Keypad keypad, bool force) {
            if (disposed || keypad == null) return;
            try {
                Quote quote;
                // A keypad that is not yet tracked gets a fresh Quote, unless the cap is reached,
                // in which case it is silently ignored.
                if (!keypads.TryGetValue(keypad, out quote)) { if (keypads.Count >= MaximumTrackedKeypads) return; keypads.Add(keypad, quote = new Quote()); }
                // Clearing HasPrevious makes the next comparison count as changed, so the label is
                // resent even if the limits match the cache.
                if (force) quote.HasPrevious = false;
                RefreshOne(keypad, force);
            }
            catch (Exception e) { Report(e); }
        }
        /// <summary>
        /// ReferenceEquals, unlike Unity's ==, still removes a destroyed keypad whose reference is
        /// non-null.
        /// </summary>
        internal void Forget(Keypad keypad) { if (!disposed && !ReferenceEquals(keypad, null)) keypads.Remove(keypad); }
        private void RefreshOne(Keypad keypad, bool force) {
            if (disposed || !NetworkServer.active || !canRefresh() || keypad == null) return;
            Scene scene = SceneManager.GetActiveScene(); GameManager manager = ManagerInstance.GetValue(null) as GameManager; GameBase game = keypad.casinoGame;
            // The keypad must be the one its game points back to, so a stale link from a keypad to
            // a game that has moved on is skipped.
            bool bound = game != null && ReferenceEquals(game.Keypad, keypad);
            // Refreshes happen only in CasinoScene during the Casino state, with the manager, keypad and
            // game all server-side and active.
            if (!BetDisplayPolicy.CanRefresh(true, true, scene.IsValid() && scene.isLoaded && scene.name == "CasinoScene", manager != null, manager != null && manager.isServer && manager.state == GameState.Casino, keypad.isServer && keypad.gameObject.activeInHierarchy && keypad.isActiveAndEnabled, game != null && game.isServer && game.gameObject.activeInHierarchy, bound)) return;
            // Only keypads registered through Observe are refreshed; untracked ones return here
            // even when valid.
            Quote quote; if (!keypads.TryGetValue(keypad, out quote)) return;
            BigNumber min = game.MinBet, max = game.MaxBet;
            // Skips sending when the game is unchanged and neither limit changed, unless force is
            // set.
            if (!force && ReferenceEquals(quote.Game, game) && !BetDisplayPolicy.LimitsChanged(quote.HasPrevious, quote.Min, quote.MinExponent, quote.Max, quote.MaxExponent, min.Mantissa, min.Exponent, max.Mantissa, max.Exponent)) return;
            // The cache is updated only after the send, so an exception from the send leaves the
            // old quote in place and a later call retries.
            keypad.ServerUpdateMinMaxBetText(min, max); quote.Game = game; quote.HasPrevious = true; quote.Min = min.Mantissa; quote.MinExponent = min.Exponent; quote.Max = max.Mantissa; quote.MaxExponent = max.Exponent;
        }
        internal void Render(Keypad keypad) {
            if (disposed || keypad == null || !NetworkClient.active) return;
            // Runs only on a client. RequestRender is private and parameterless, so it is called
            // through reflection with no arguments.
            try { if (canRefresh()) RequestRender.Invoke(keypad, null); }
            catch (Exception e) { Report(e); }
        }
        /// <summary>
        /// Only the first exception is logged, and an exception thrown by the logger itself is
        /// swallowed.
        /// </summary>
        private void Report(Exception error) { if (reported) return; reported = true; if (log != null) try { log("Native bet-label refresh held: " + error.GetBaseException().Message); } catch {} }
        private static bool NativeApiAvailable() {
            // ManagerInstance must be static because RefreshOne reads it with a null target. The
            // RPC method and the currentQuota setter are checked because Harmony patches target
            // them.
            return ManagerInstance != null && ManagerInstance.IsStatic && RequestRender != null && RequestRender.ReturnType == typeof(void) && AccessTools.PropertyGetter(typeof(GameBase), "MinBet") != null && AccessTools.PropertyGetter(typeof(GameBase), "MaxBet") != null
                && AccessTools.Method(typeof(Keypad), "ServerUpdateMinMaxBetText", new[] { typeof(BigNumber), typeof(BigNumber) }) != null && AccessTools.Method(typeof(Keypad), "UserCode_RpcSyncMinMaxBetLabels__Double__Int64__Double__Int64", new[] { typeof(double), typeof(long), typeof(double), typeof(long) }) != null && AccessTools.PropertySetter(typeof(GameManager), "currentQuota") != null;
        }
        /// <summary>
        /// Checks that one false flag blocks a refresh and that differing or identical limits are
        /// detected correctly. Throws on any mismatch and otherwise returns a pass string.
        /// </summary>
        public static string SelfTest() { if (!NativeApiAvailable()) throw new InvalidOperationException("Native bet-display API shape changed."); if (!BetDisplayPolicy.CanRefresh(true, true, true, true, true, true, true, true) || BetDisplayPolicy.CanRefresh(true, false, true, true, true, true, true, true) || !BetDisplayPolicy.LimitsChanged(true, 4.8, 1, 4.8, 2, 4.1, 1, 4.1, 2) || BetDisplayPolicy.LimitsChanged(true, 4.1, 1, 4.1, 2, 4.1, 1, 4.1, 2)) throw new InvalidOperationException("Native bet-display refresh policy failed."); return "PASS: native bet-display API and host quote refresh policy (offline)"; }
        /// <summary>
        /// Clears Active only if it still points at this instance, so disposing an older instance
        /// cannot detach a newer one.
        /// </summary>
        public void Dispose() { disposed = true; keypads.Clear(); scratch.Clear(); if (ReferenceEquals(Active, this)) Active = null; }
        private static readonly FieldInfo ManagerInstance = AccessTools.Field(typeof(GameManager), "_instance");
        private static readonly MethodInfo RequestRender = AccessTools.Method(typeof(Keypad), "RequestRender", Type.EmptyTypes);
        /// <summary>
        /// Holds the game and the min/max mantissa and exponent last sent to a keypad. HasPrevious
        /// is false until the first send.
        /// </summary>
        private sealed class Quote { internal GameBase Game; internal bool HasPrevious; internal double Min, Max; internal long MinExponent, MaxExponent; }
    }
    [HarmonyPatch(typeof(Keypad), "OnEnable")]
    internal static class BetDisplayEnablePatch {
        private static void Postfix(Keypad __instance) { if (ChaosBetDisplay.Active != null) ChaosBetDisplay.Active.Observe(__instance, true); }
    }
    [HarmonyPatch(typeof(Keypad), "OnCasinoGameSet")]
    internal static class BetDisplayBindingPatch {
        /// <summary>
        /// A new game binding forces a resend from the host and a local re-render on the client.
        /// </summary>
        private static void Postfix(Keypad __instance) { if (ChaosBetDisplay.Active != null) { ChaosBetDisplay.Active.Observe(__instance, true); ChaosBetDisplay.Active.Render(__instance); } }
    }
    [HarmonyPatch(typeof(Keypad), "ApplyInput")]
    internal static class BetDisplayInputPatch {
        /// <summary>
        /// Runs before input is applied, without force, so it resends only when the limits have
        /// changed.
        /// </summary>
        private static void Prefix(Keypad __instance) { if (ChaosBetDisplay.Active != null) ChaosBetDisplay.Active.Observe(__instance, false); }
    }
    [HarmonyPatch(typeof(Keypad), "OnDisable")]
    internal static class BetDisplayDisablePatch {
        private static void Prefix(Keypad __instance) { if (ChaosBetDisplay.Active != null) ChaosBetDisplay.Active.Forget(__instance); }
    }
    [HarmonyPatch(typeof(GameManager), "set_currentQuota")]
    internal static class BetDisplayQuotaPatch {
        /// <summary>
        /// Any quota assignment can change bet limits, so every tracked keypad is re-checked.
        /// </summary>
        private static void Postfix() { if (ChaosBetDisplay.Active != null) ChaosBetDisplay.Active.RefreshAll(); }
    }
    [HarmonyPatch(typeof(GameManager), "StartDay")]
    internal static class BetDisplayDayPatch {
        private static void Postfix() { if (ChaosBetDisplay.Active != null) ChaosBetDisplay.Active.RefreshAll(); }
    }
    [HarmonyPatch(typeof(Keypad), "UserCode_RpcSyncMinMaxBetLabels__Double__Int64__Double__Int64")]
    internal static class BetDisplayLabelsReceivedPatch {
        private static void Postfix(Keypad __instance) { if (ChaosBetDisplay.Active != null) ChaosBetDisplay.Active.Render(__instance); }
    }
    public static class BedWakePolicy {
        /// <summary>
        /// A null expected value never matches; otherwise the two must be the same object, not
        /// merely equal.
        /// </summary>
        public static bool SameOwner(object expected, object actual) { return expected != null && ReferenceEquals(expected, actual); }
        public static bool CanStand(bool enabled, bool clientReady, bool localOwner, bool home, bool nativeWakeScope, bool spawnBoxInput, bool hasBody, bool nativeComponentsReady) { return enabled && clientReady && localOwner && home && nativeWakeScope && spawnBoxInput && hasBody && nativeComponentsReady; }
    }
    /// <summary>
    /// Current is [ThreadStatic], so the scope is per thread. Enter returns the previous owner so
    /// nested calls can restore it.
    /// </summary>
    internal static class BedWakeCallScope<T> where T : class { [ThreadStatic] internal static T Current; internal static T Enter(T owner) { T old = Current; Current = owner; return old; } internal static void Restore(T previous) { Current = previous; } }
    [HarmonyPatch(typeof(PlayerController), "WakeUp")]
    internal static class BedWakeStandingPatch {
        /// <summary>
        /// Returning false skips the game's own WakeUp, which happens only when TryStand succeeded.
        /// </summary>
        private static bool Prefix(PlayerController __instance) { return ChaosBedWake.Active == null || !ChaosBedWake.Active.TryStand(__instance); }
    }
    [HarmonyPatch(typeof(PlayerController), "UserCode_TargetWakeUp__NetworkConnection")]
    internal static class BedWakeNativeTargetScopePatch {
        /// <summary>
        /// Records this controller as the wake scope for the duration of the RPC body, and keeps
        /// the previous scope in __state.
        /// </summary>
        private static void Prefix(PlayerController __instance, out PlayerController __state) { __state = BedWakeCallScope<PlayerController>.Enter(__instance); }
        /// <summary>
        /// Restores the previous scope even when the RPC throws, then returns the same exception so
        /// it still propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception, PlayerController __state) { BedWakeCallScope<PlayerController>.Restore(__state); return __exception; }
    }
    public sealed class ChaosBedWake : IDisposable {
        internal static ChaosBedWake Active;
        private readonly Func<bool> canUse; private readonly Action<string> log; private bool disposed, reported;
        private static readonly FieldInfo Waking = AccessTools.Field(typeof(PlayerController), "_isWakingUp"), Body = AccessTools.Field(typeof(PlayerController), "_rb"), Carry = AccessTools.Field(typeof(PlayerController), "_pc");
        private static readonly MethodInfo FreeState = AccessTools.Method(typeof(PlayerController), "SetPlayerState", new[] { typeof(PlayerController.PlayerState) });
        /// <summary>
        /// Like the bet display, it throws on a second instance or on missing reflected members.
        /// </summary>
        public ChaosBedWake(Func<bool> canUseNativeFeatures, Action<string> logger) { canUse = canUseNativeFeatures ?? throw new ArgumentNullException("canUseNativeFeatures"); if (Active != null) throw new InvalidOperationException("Native bed wake is already initialized."); if (!NativeApiAvailable()) throw new InvalidOperationException("Verified native bed-wake API is unavailable."); log = logger; Active = this; }
        internal bool TryStand(PlayerController controller) {
            // Outside the target-wake RPC for this exact controller, WakeUp always runs normally.
            if (disposed || controller == null || !BedWakePolicy.SameOwner(BedWakeCallScope<PlayerController>.Current, controller)) return false;
            try {
                Scene scene = SceneManager.GetActiveScene(); NetworkIdentity identity = controller.netIdentity; NetworkIdentity spawned;
                // The controller must be the client's local player, and its identity must be
                // non-zero and registered in NetworkClient.spawned as the same object.
                bool owner = NetworkClient.localPlayer != null && controller.isLocalPlayer && BedWakePolicy.SameOwner(NetworkClient.localPlayer, identity) && BedWakePolicy.SameOwner(identity.GetComponent<PlayerController>(), controller) && identity.netId != 0 && NetworkClient.spawned.TryGetValue(identity.netId, out spawned) && BedWakePolicy.SameOwner(spawned, identity);
                bool home = scene.IsValid() && scene.isLoaded && scene.name == "HomeScene";
                // The wake-scope and component flags are passed as true because the scope was
                // checked above and the components are checked next. Input must be on the Spawn
                // layer.
                if (!BedWakePolicy.CanStand(canUse(), NetworkClient.active && NetworkClient.ready, owner, home, true, InputEvents.ActiveLayer == InputLayer.Spawn, controller.hasBody, true)) return false;
                Rigidbody body = Body.GetValue(controller) as Rigidbody; PlayerCarry carry = Carry.GetValue(controller) as PlayerCarry;
                // The private Rigidbody and PlayerCarry fields must be the same components found
                // on the controller's own GameObject.
                if (!controller.gameObject.activeInHierarchy || !controller.isActiveAndEnabled || body == null || carry == null || controller.head == null || !BedWakePolicy.SameOwner(body, controller.GetComponent<Rigidbody>()) || !BedWakePolicy.SameOwner(carry, controller.GetComponent<PlayerCarry>())) return false;
                // The native waking flag is set, input is unbound and the controller is unlocked
                // before its state changes.
                Waking.SetValue(controller, true); InputEvents.ActiveLayer = InputLayer.Unbound; controller.IsLocked = false;
                PlayerController.PlayerState oldState = controller.State; controller.State = PlayerController.PlayerState.DisableMovement;
                // SetPlayerState is invoked directly only when the old state already was
                // DisableMovement; for any other old state the assignment above is the only state
                // change.
                if (oldState == PlayerController.PlayerState.DisableMovement) FreeState.Invoke(controller, new object[] { PlayerController.PlayerState.DisableMovement });
                return true;
            } catch (Exception error) { Report(error); return false; }
        }
        private void Report(Exception error) { if (reported) return; reported = true; if (log != null) try { log("Standing bed wake held; native wake retained: " + error.GetBaseException().Message); } catch {} }
        /// <summary>
        /// Also requires WakeUp, the RPC body and DelayedWakeUp to exist with the expected
        /// signatures.
        /// </summary>
        private static bool NativeApiAvailable() { return Waking != null && Waking.FieldType == typeof(bool) && !Waking.IsStatic && Body != null && Body.FieldType == typeof(Rigidbody) && Carry != null && Carry.FieldType == typeof(PlayerCarry) && FreeState != null && !FreeState.IsStatic && FreeState.ReturnType == typeof(void) && AccessTools.Method(typeof(PlayerController), "WakeUp", Type.EmptyTypes) != null && AccessTools.Method(typeof(PlayerController), "UserCode_TargetWakeUp__NetworkConnection", new[] { typeof(NetworkConnection) }) != null && AccessTools.Method(typeof(PlayerController), "DelayedWakeUp", Type.EmptyTypes) != null; }
        /// <summary>
        /// Checks that clearing the localOwner, home, nativeWakeScope or hasBody flag each blocks
        /// standing.
        /// </summary>
        public static string SelfTest() { if (!NativeApiAvailable()) throw new InvalidOperationException("Native bed-wake API shape changed."); if (!BedWakePolicy.CanStand(true, true, true, true, true, true, true, true) || BedWakePolicy.CanStand(true, true, false, true, true, true, true, true) || BedWakePolicy.CanStand(true, true, true, false, true, true, true, true) || BedWakePolicy.CanStand(true, true, true, true, false, true, true, true) || BedWakePolicy.CanStand(true, true, true, true, true, true, false, true)) throw new InvalidOperationException("Native bed-wake scope policy failed."); return "PASS: native standing bed-wake API and local-owner/Home/target scope (offline)"; }
        public void Dispose() { disposed = true; if (ReferenceEquals(Active, this)) Active = null; }
    }

    public static class BodyRepairPolicy {
        public const int MaximumPlayers = 32;
        /// <summary>
        /// Requires every positive flag to be true, and resetting and shredderProcessing to be
        /// false.
        /// </summary>
        public static bool CanStart(bool enabled, bool server, bool actualHost, bool validPhase, bool partyReady, bool sceneReady, bool resetting, bool shredderProcessing) { return enabled && server && actualHost && validPhase && partyReady && sceneReady && !resetting && !shredderProcessing; }
        /// <summary>
        /// The order of checks decides the result. A proof with both eyes, body and mouth present
        /// that is also Sleeping returns AlreadyWhole, not TemporarilyBusy.
        /// </summary>
        public static BodyRepairDisposition Classify(BodyRepairProof proof) {
            // A null proof, or any missing identity fact, returns InvalidIdentity before any other
            // check.
            if (proof == null || !proof.CurrentConnection || !proof.Authenticated || !proof.OwnedSpawnedCharacter || !proof.CurrentOrgans) return BodyRepairDisposition.InvalidIdentity;
            if (!proof.Ready || !proof.ActiveCharacter) return BodyRepairDisposition.NotReady;
            if (!proof.NativeReferencesReady || !proof.NativeDataBound) return BodyRepairDisposition.IncompleteSetup;
            if (proof.LeftEye && proof.RightEye && proof.Body && proof.Mouth) return BodyRepairDisposition.AlreadyWhole;
            // Reached only when at least one of the two eyes, body or mouth is missing.
            if (proof.Sleeping || proof.Waking || proof.MovementLocked) return BodyRepairDisposition.TemporarilyBusy;
            return BodyRepairDisposition.Eligible;
        }
    }
    /// <summary>
    /// Plain flags filled by the caller. Every flag defaults to false, which Classify treats as
    /// InvalidIdentity.
    /// </summary>
    public sealed class BodyRepairProof { public bool CurrentConnection, Authenticated, Ready, OwnedSpawnedCharacter, CurrentOrgans, ActiveCharacter, NativeReferencesReady, NativeDataBound, Sleeping, Waking, MovementLocked, LeftEye, RightEye, Body, Mouth; }
}
