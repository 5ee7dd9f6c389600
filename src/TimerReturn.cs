/*
 * Lets the game's expired-day timer continue its elevator and return sequence when the elevator
 * already sits at floor 0, instead of stopping at the native same-floor early return in
 * ServerForceTeleportPlayers. A prefix on the timer coroutine's MoveNext records the owning
 * GameManager in a thread-static field and triggers item cleanup on resume. A transpiler places a
 * ContinueSameFloor call before the native early return, and that call branches on to the teleport
 * code only when TimerReturnPolicy allows it. The reflection-based checks fall back to native
 * behavior when they fail.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChaosNight
{
    public static class TimerReturnPolicy
    {
        /// <summary>
        /// Every condition must hold, and both floors must be 0.
        /// </summary>
        public static bool CanContinue(bool enabled, bool server, bool timerScope,
            bool sameOwner, bool casino, bool activeDay, bool expired, bool transitioning,
            bool elevatorBusy, bool partyReady, int currentFloor, int targetFloor)
        {
            return enabled && server && timerScope && sameOwner && casino && activeDay
                && expired && !transitioning && !elevatorBusy && partyReady
                && currentFloor == 0 && targetFloor == 0;
        }
    }

    internal static class ChaosTimerReturn
    {
        /// <summary>
        /// These private fields are read by reflection. In the two methods that wrap their reads in
        /// try/catch, a missing field makes the read throw, and the catch keeps native behavior.
        /// </summary>
        private static readonly FieldInfo GameInstance = AccessTools.Field(typeof(GameManager), "_instance");
        private static readonly FieldInfo ElevatorInstance = AccessTools.Field(typeof(ElevatorManager), "_instance");
        private static readonly FieldInfo Expired = AccessTools.Field(typeof(GameManager), "_isTimeOver");
        private static readonly FieldInfo Transitioning = AccessTools.Field(typeof(GameManager), "_isTransitioning");
        internal static readonly FieldInfo Floor = AccessTools.Field(typeof(ElevatorManager), "_currentFloorIndex");
        /// <summary>
        /// Set only while a timer MoveNext runs on this thread, and restored afterwards by the
        /// patch's finalizer.
        /// </summary>
        [System.ThreadStatic]
        internal static GameManager TimerOwner;

        /// <summary>
        /// Acts only when the coroutine's "&lt;&gt;1__state" is 1 and the current GameManager is
        /// the timer owner, runs on an active server in the casino day, and has expired in
        /// "CasinoScene". Otherwise it returns without changing anything.
        /// </summary>
        internal static void PrepareResumedTimer(object coroutine)
        {
            Plugin plugin = Plugin.Instance; if (plugin == null) return;
            try
            {
                int state = (int)AccessTools.Field(coroutine.GetType(), "<>1__state").GetValue(coroutine);
                GameManager manager = GameInstance.GetValue(null) as GameManager;
                if (state != 1 || !object.ReferenceEquals(manager, TimerOwner) || manager == null || !manager.isServer
                    || !NetworkServer.active || manager.state != GameState.Casino || !manager.HasDayStarted
                    || !(bool)Expired.GetValue(manager) || SceneManager.GetActiveScene().name != "CasinoScene") return;
                plugin.PrepareExpiredTimerItems(ElevatorInstance.GetValue(null) as ElevatorManager);
                plugin.TraceTimerReturn("Expired timer: native item cleanup and return sequence resumed.");
            }
            catch (System.Exception problem) { plugin.TraceTimerReturn("Timer preflight kept native behavior: " + problem.GetBaseException().Message); }
        }
        /// <summary>
        /// Requires a nonzero netId that the server's spawned table maps back to this same identity
        /// object.
        /// </summary>
        private static bool ServerSpawned(NetworkIdentity identity)
        {
            NetworkIdentity registered;
            return identity != null && identity.netId != 0 && NetworkServer.spawned.TryGetValue(identity.netId, out registered)
                && object.ReferenceEquals(registered, identity);
        }

        /// <summary>
        /// Finds the single nested type whose name starts with "&lt;OnTimerEnd&gt;" and returns its
        /// MoveNext. It throws when there are none, several, or a different shape, so TargetMethod
        /// fails instead of patching the wrong method.
        /// </summary>
        internal static MethodBase TimerAdvance()
        {
            System.Type stateMachine = null;
            foreach (var nested in typeof(GameManager).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!nested.Name.StartsWith("<OnTimerEnd>", System.StringComparison.Ordinal)) continue;
                if (stateMachine != null) throw new System.InvalidOperationException("Timer coroutine is ambiguous.");
                stateMachine = nested;
            }
            var method = stateMachine == null ? null : AccessTools.Method(stateMachine, "MoveNext");
            var owner = stateMachine == null ? null : AccessTools.Field(stateMachine, "<>4__this");
            if (method == null || method.ReturnType != typeof(bool) || owner == null || owner.FieldType != typeof(GameManager))
                throw new System.InvalidOperationException("Native timer coroutine shape changed.");
            return method;
        }

        /// <summary>
        /// Returns true to branch into the teleport code. The serverScope checks require the
        /// singleton managers to be this elevator and the timer owner, both spawned on the server,
        /// in the active scene.
        /// </summary>
        internal static bool ContinueSameFloor(ElevatorManager elevator, int targetFloor)
        {
            try
            {
            Plugin plugin = Plugin.Instance;
            GameManager manager = GameInstance.GetValue(null) as GameManager;
            bool serverScope = manager != null && elevator != null && manager.isServer && elevator.isServer
                && object.ReferenceEquals(manager, TimerOwner) && object.ReferenceEquals(ElevatorInstance.GetValue(null), elevator)
                && ServerSpawned(manager.netIdentity) && ServerSpawned(elevator.netIdentity)
                && elevator.gameObject.scene.handle == SceneManager.GetActiveScene().handle;
            bool hostReady = NetworkServer.active && NetworkServer.localConnection != null
                && NetworkServer.localConnection.isAuthenticated && NetworkServer.localConnection.isReady;
            bool enabled = serverScope && plugin != null && plugin.TimerReturnAllowed;
            bool allowed = TimerReturnPolicy.CanContinue(enabled, hostReady, TimerOwner != null, serverScope,
                SceneManager.GetActiveScene().name == "CasinoScene", manager != null && manager.state == GameState.Casino && manager.HasDayStarted,
                manager != null && (bool)Expired.GetValue(manager), manager == null || (bool)Transitioning.GetValue(manager),
                elevator == null || elevator.isTeleporting, enabled,
                elevator == null ? -1 : (int)Floor.GetValue(elevator), targetFloor);
            if (allowed) plugin.TraceTimerReturn("Expired timer at floor 0: continuing the native elevator and return-limo sequence.");
            return allowed;
            }
            catch (System.Exception problem)
            {
                if (Plugin.Instance != null) Plugin.Instance.TraceTimerReturn("Same-floor return kept native guard: " + problem.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Looks for exactly one sequence of the form "ldarg.0; ldfld _currentFloorIndex; ldarg.1;
        /// bne.un target; ret", the native "same floor, return" exit. It inserts "ldarg.0; ldarg.1;
        /// call ContinueSameFloor; brtrue target" before that ret.
        /// </summary>
        internal static IEnumerable<CodeInstruction> PreserveNativeReturn(IEnumerable<CodeInstruction> original)
        {
            var code = new List<CodeInstruction>();
            // Copying each instruction leaves the incoming instruction objects unchanged.
            foreach (var instruction in original) code.Add(new CodeInstruction(instruction));
            int candidate = -1;
            for (int i = 2; i + 2 < code.Count; i++)
            {
                if (code[i - 1].opcode != OpCodes.Ldarg_0 || code[i].opcode != OpCodes.Ldfld || !object.Equals(code[i].operand, Floor)
                    || code[i + 1].opcode != OpCodes.Ldarg_1 || (code[i + 2].opcode != OpCodes.Bne_Un_S && code[i + 2].opcode != OpCodes.Bne_Un)
                    || i + 3 >= code.Count || code[i + 3].opcode != OpCodes.Ret) continue;
                if (candidate >= 0) throw new System.InvalidOperationException("Native same-floor return is ambiguous.");
                candidate = i + 3;
            }
            if (candidate < 0) throw new System.InvalidOperationException("Verified native same-floor timer return was not found.");
            // The bne operand is the label where the different-floor path continues, which becomes
            // the brtrue target.
            object teleportTarget = code[candidate - 1].operand;
            // Labels move from the ret to the first inserted instruction, so jumps that reached
            // the ret now pass through the check first.
            var loadElevator = new CodeInstruction(OpCodes.Ldarg_0); loadElevator.labels.AddRange(code[candidate].labels); code[candidate].labels.Clear();
            code.InsertRange(candidate, new[]
            {
                loadElevator, new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ChaosTimerReturn), "ContinueSameFloor")),
                new CodeInstruction(OpCodes.Brtrue, teleportTarget)
            });
            return code;
        }
    }

    /// <summary>Runs native timer behavior unchanged while binding only item bookkeeping to the owning local GameManager.</summary>
    [HarmonyPatch]
    internal static class TimerReturnNativeScopePatch
    {
        private static MethodBase TargetMethod() { return ChaosTimerReturn.TimerAdvance(); }
        /// <summary>
        /// Saves the outer owner before installing this coroutine's "&lt;&gt;4__this", so the
        /// finalizer can restore it after nested or failed calls.
        /// </summary>
        private static void Prefix(object __instance, out GameManager __state)
        {
            __state = ChaosTimerReturn.TimerOwner;
            ChaosTimerReturn.TimerOwner = AccessTools.Field(__instance.GetType(), "<>4__this").GetValue(__instance) as GameManager;
            ChaosTimerReturn.PrepareResumedTimer(__instance);
        }
        private static System.Exception Finalizer(System.Exception __exception, GameManager __state)
        {
            ChaosTimerReturn.TimerOwner = __state;
            if (__exception != null && Plugin.Instance != null) Plugin.Instance.TraceTimerReturn("Native timer stopped: " + __exception);
            // Returning the exception keeps the native failure propagating after it is logged.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ElevatorManager), "ServerForceTeleportPlayers")]
    internal static class TimerReturnSameFloorPatch
    {
        /// <summary>
        /// Throws during patching if the native same-floor return is missing or ambiguous.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { return ChaosTimerReturn.PreserveNativeReturn(instructions); }
    }
}
