/*
 * Harmony hooks that forward game events to ChaosBodyRepair.Active, and do nothing when no
 * instance exists. Machine startup registers the machine, ServerLock records lock state, and
 * AssignPlayer marks the player bedded. ServerWakeUp starts the wake grace period, and server stop
 * clears all tracking.
 */
using HarmonyLib;
using UnityEngine;

namespace ChaosNight {
    [HarmonyPatch(typeof(BodyShreddingMachine), "OnStartClient")]
    static class BodyRepairMachinePatch {
        static void Postfix(BodyShreddingMachine __instance) {
            if (ChaosBodyRepair.Active != null) ChaosBodyRepair.Active.RegisterMachine(__instance);
        }
    }
    [HarmonyPatch(typeof(PlayerController), "ServerLock")]
    static class BodyRepairLockPatch {
        /// <summary>
        /// __0 is ServerLock's bool argument.
        /// </summary>
        static void Postfix(PlayerController __instance, bool __0) {
            if (ChaosBodyRepair.Active != null) ChaosBodyRepair.Active.NativeLock(__instance, __0);
        }
    }
    [HarmonyPatch(typeof(SpawnBoxPlayerRagdollTrigger), "AssignPlayer")]
    static class BodyRepairBedPatch {
        /// <summary>
        /// This is a Prefix, so the bedded state is recorded before AssignPlayer runs.
        /// </summary>
        static void Prefix(PlayerController __0) { if (ChaosBodyRepair.Active != null) ChaosBodyRepair.Active.NativeBed(__0); }
    }
    [HarmonyPatch(typeof(PlayerController), "ServerWakeUp")]
    static class BodyRepairWakePatch {
        static void Postfix(PlayerController __instance) { if (ChaosBodyRepair.Active != null) ChaosBodyRepair.Active.NativeWake(__instance); }
    }
    [HarmonyPatch(typeof(CustomNetworkManager), "OnStopServer")]
    static class BodyRepairServerStopPatch {
        static void Postfix() { if (ChaosBodyRepair.Active != null) ChaosBodyRepair.Active.NativeServerStopped(); }
    }
}
