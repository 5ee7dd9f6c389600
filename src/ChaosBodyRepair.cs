/*
 * Lets the host restore missing organs (left eye, right eye, body, mouth) to every player in a
 * fully loaded party, reading the game's private manager and player state through reflection.
 * CanRepair and TryRepair both run BuildPlan, which passes a chain of gates: listen-server host,
 * exact party, Home or Casino scene, scene readiness, and no shredding machine processing.
 * BuildPlan then sorts each player through BodyRepairPolicy using a BodyRepairProof built by
 * Proof. TryRepair checks each target again, writes through SetOrganDataBySteamId and confirms
 * both organ records afterwards. Harmony patches feed machine registrations and per-controller
 * lock, bed and wake state into the shared machines and busy collections, reaching the single live
 * instance through Active.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChaosNight {
    public sealed partial class ChaosBodyRepair : IDisposable {
        /// <summary>
        /// Each reflected member is resolved once when the type loads. If any comes back null,
        /// NativeApiAvailable returns false and the constructor refuses to create an instance, so
        /// these fields are only read after they have been shown to exist.
        /// </summary>
        static readonly FieldInfo ManagerInstance = AccessTools.Field(typeof(GameManager), "_instance");
        static readonly FieldInfo OrganInstance = AccessTools.Field(typeof(OrganManager), "_instance");
        static readonly FieldInfo Transitioning = AccessTools.Field(typeof(GameManager), "_isTransitioning");
        static readonly FieldInfo SceneReady = AccessTools.Field(typeof(GameManager), "_scenePlayReady");
        static readonly FieldInfo ExpectedPlayers = AccessTools.Field(typeof(GameManager), "_expectedScenePlayers");
        static readonly FieldInfo SteamOrgans = AccessTools.Field(typeof(OrganManager), "OrganDataBySteamId");
        static readonly FieldInfo LeftModel = AccessTools.Field(typeof(PlayerOrgans), "leftEyeModel");
        static readonly FieldInfo RightModel = AccessTools.Field(typeof(PlayerOrgans), "rightEyeModel");
        static readonly FieldInfo BodyModel = AccessTools.Field(typeof(PlayerOrgans), "bodyModel");
        static readonly FieldInfo MouthModel = AccessTools.Field(typeof(PlayerOrgans), "mouthModel");
        static readonly FieldInfo OrganController = AccessTools.Field(typeof(PlayerOrgans), "_pc");
        static readonly FieldInfo OrganProfile = AccessTools.Field(typeof(PlayerOrgans), "_pp");
        static readonly FieldInfo OrganRigidbody = AccessTools.Field(typeof(PlayerOrgans), "_rb");
        static readonly FieldInfo OrganDrag = AccessTools.Field(typeof(PlayerOrgans), "_cd");
        static readonly FieldInfo OrganSettings = AccessTools.Field(typeof(PlayerOrgans), "_ps");
        static readonly FieldInfo OrganEyesUI = AccessTools.Field(typeof(PlayerOrgans), "_pe");
        static readonly FieldInfo LocalWaking = AccessTools.Field(typeof(PlayerController), "_isWakingUp");
        static readonly FieldInfo Processing = AccessTools.Field(typeof(BodyShreddingMachine), "_isProcessing");
        /// <summary>
        /// The patches reach the live instance through this handle. The constructor sets it, and
        /// only Dispose on that same instance clears it, so a second instance cannot be built while
        /// one is live.
        /// </summary>
        internal static ChaosBodyRepair Active;

        readonly Func<bool> canUse;
        readonly Func<List<NetworkConnectionToClient>> readyParty;
        readonly Action<string> log;
        /// <summary>
        /// machines holds registered shredding machines, capped at 32. busy maps controllers to
        /// their hook-observed state, capped at 64. Going past either cap sets trackingOverflow,
        /// which blocks planning until NativeServerStopped resets it.
        /// </summary>
        readonly List<BodyShreddingMachine> machines = new List<BodyShreddingMachine>();
        readonly Dictionary<PlayerController, NativeBusy> busy = new Dictionary<PlayerController, NativeBusy>();
        /// <summary>
        /// Holds the operation names already logged, so each failing operation is reported once and
        /// at most 8 distinct operations are ever logged.
        /// </summary>
        readonly HashSet<string> errors = new HashSet<string>();
        /// <summary>
        /// applying is true only while TryRepair's loop runs; BuildPlan returns false during that
        /// time, so a repair cannot start inside another.
        /// </summary>
        bool disposed; bool applying; bool trackingOverflow;

        /// <summary>
        /// Both guards must be non-null, but the logger may be null because Write checks it. Active
        /// is assigned last, so a constructor that throws leaves any existing value untouched.
        /// </summary>
        public ChaosBodyRepair(Func<bool> nativeFeaturesAllowed, Func<List<NetworkConnectionToClient>> readyNativeParty, Action<string> logger) {
            if (nativeFeaturesAllowed == null || readyNativeParty == null) throw new ArgumentNullException("Body repair guards");
            if (Active != null) throw new InvalidOperationException("Body repair already initialized.");
            if (!NativeApiAvailable()) throw new InvalidOperationException("Verified native body repair API is unavailable.");
            canUse = nativeFeaturesAllowed; readyParty = readyNativeParty; log = logger; Active = this;
        }

        /// <summary>
        /// Dry run that builds a plan and throws it away. An exception becomes a "not ready" note
        /// instead of propagating to the caller.
        /// </summary>
        public bool CanRepair(out string note) {
            try { Plan ignored; return BuildPlan(out ignored, out note); }
            catch (Exception error) { Report("body repair availability", error); note = "Player organ data is not ready yet."; return false; }
        }
        /// <summary>
        /// Returns true only when at least one player is confirmed repaired. A failure on one
        /// target is counted and the loop moves on to the next.
        /// </summary>
        public bool TryRepair(out string note) {
            Plan plan; if (!BuildPlanSafe(out plan, out note)) return false;
            applying = true; int repaired = 0; int failed = 0; int changed = 0;
            try {
                foreach (Target target in plan.Targets) {
                    try {
                        // The party can change between planning and applying, so features and
                        // ownership are checked again. A target that no longer passes is counted
                        // as changed, not failed.
                        if (!FeaturesEnabled() || !CurrentOwned(target.Connection, target.Profile, target.Organs)) { changed++; continue; }
                        BodyRepairProof proof = Proof(plan.Manager, target.Connection, target.Profile, target.Organs);
                        // The proof is rebuilt right before the write, so a player who fell
                        // asleep, got locked or became whole since planning is skipped.
                        if (BodyRepairPolicy.Classify(proof) != BodyRepairDisposition.Eligible) { changed++; continue; }
                        // Calls the reflected-verified SetOrganDataBySteamId with the profile's
                        // steamId and all four flags true. The result is checked below rather than
                        // assumed.
                        plan.Manager.SetOrganDataBySteamId(target.Profile.steamId, true, true, true, true);
                        PlayerOrganData steam, current;
                        // Counts as repaired only if both the steamId-keyed and connection-keyed
                        // records still point at this character and both report all four organs.
                        if (BoundData(plan.Manager, target.Connection, target.Profile, target.Organs, out steam, out current) && Whole(steam) && Whole(current)) repaired++;
                        else { failed++; Report("body repair confirmation", new InvalidOperationException("Native organ records did not confirm this character's repair.")); }
                    } catch (Exception error) { failed++; Report("native body repair", error); }
                }
            } finally { applying = false; }
            // Example: repaired 2, plan.Whole 1, plan.Busy 0, changed 1, failed 0 gives "Repaired
            // body parts for 2 players. 1 already whole. 1 skipped while busy or changing state."
            // The note is logged only when something was repaired.
            note = "Repaired body parts for " + repaired + " player" + (repaired == 1 ? "" : "s") + ".";
            if (plan.Whole > 0) note += " " + plan.Whole + " already whole.";
            if (plan.Busy + changed > 0) note += " " + (plan.Busy + changed) + " skipped while busy or changing state.";
            if (plan.Incomplete > 0) note += " " + plan.Incomplete + " skipped until organ data finishes syncing.";
            if (failed > 0) note += " " + failed + " could not be confirmed.";
            if (repaired > 0) Write(note); return repaired > 0;
        }

        /// <summary>
        /// Same as BuildPlan but catches exceptions. It logs under its own "preflight" key, so a
        /// failure here and one in CanRepair are each reported once.
        /// </summary>
        bool BuildPlanSafe(out Plan plan, out string note) {
            try { return BuildPlan(out plan, out note); }
            catch (Exception error) { plan = null; note = "Player organ data is not ready yet."; Report("body repair preflight", error); return false; }
        }
        /// <summary>
        /// Each gate sets note to the message for the next check before returning false, so the
        /// caller always gets the reason of the first gate that failed.
        /// </summary>
        bool BuildPlan(out Plan plan, out string note) {
            plan = null; note = "Only the current host can repair the party.";
            if (disposed || applying || !NetworkServer.active || NetworkServer.localConnection == null) return false;
            NetworkConnectionToClient host = NetworkServer.localConnection;
            // Requires a listen-server: the local connection's identity must be the local client's
            // player object. A dedicated server or a plain client fails here.
            if (host.identity == null || !object.ReferenceEquals(NetworkClient.localPlayer, host.identity)) return false;
            note = "Wait until every player is loaded and the room is compatible."; if (!FeaturesEnabled()) return false;
            List<NetworkConnectionToClient> party = readyParty();
            if (!ExactParty(party, host)) return false;
            GameManager manager = ManagerInstance.GetValue(null) as GameManager;
            OrganManager organs = OrganInstance.GetValue(null) as OrganManager;
            Scene scene = SceneManager.GetActiveScene();
            // Only the pairs HomeScene with GameState.Home and CasinoScene with GameState.Casino
            // count. For example, CasinoScene while the state is still Home blocks the repair.
            bool gameplayReady = manager != null && manager.isServer && organs != null && organs.isServer &&
                ((scene.name == "HomeScene" && manager.state == GameState.Home) ||
                 (scene.name == "CasinoScene" && manager.state == GameState.Casino));
            note = "Wait until native scene loading or the reset finishes.";
            if (!gameplayReady || (bool)Transitioning.GetValue(manager) || !NativeSceneReady(manager, party)) return false;
            // Drops busy entries for controllers no longer in the party. It does not clear
            // trackingOverflow, which is checked next.
            Prune(party); note = "Wait until the body-part machine finishes processing.";
            if (trackingOverflow || RemovalBusy()) return false;
            if (!BodyRepairPolicy.CanStart(true, true, true, gameplayReady, true, true, false, false)) return false;
            // Plan.Manager is the OrganManager, not the GameManager; TryRepair writes through it.
            plan = new Plan { Manager = organs };
            foreach (NetworkConnectionToClient connection in party) {
                PlayerProfile profile = connection.identity.GetComponent<PlayerProfile>();
                PlayerOrgans character = connection.identity.GetComponent<PlayerOrgans>();
                // Each player lands in exactly one bucket. Any disposition other than Eligible,
                // AlreadyWhole or TemporarilyBusy is counted as Incomplete.
                BodyRepairDisposition state = BodyRepairPolicy.Classify(Proof(organs, connection, profile, character));
                if (state == BodyRepairDisposition.Eligible) plan.Targets.Add(new Target { Connection = connection, Profile = profile, Organs = character });
                else if (state == BodyRepairDisposition.AlreadyWhole) plan.Whole++;
                else if (state == BodyRepairDisposition.TemporarilyBusy) plan.Busy++;
                else plan.Incomplete++;
            }
            // Example: 3 eligible, 1 busy and 0 incomplete gives "Repair missing body parts for 3
            // players. 1 will be skipped until ready."
            if (plan.Targets.Count > 0) {
                note = "Repair missing body parts for " + plan.Targets.Count + " player" + (plan.Targets.Count == 1 ? "" : "s") + ".";
                if (plan.Busy + plan.Incomplete > 0) note += " " + (plan.Busy + plan.Incomplete) + " will be skipped until ready.";
                return true;
            }
            // With no targets, the busy message wins over the syncing message. The "already has
            // all body parts" note appears only when both counts are zero.
            note = plan.Busy > 0 ? "Wait for sleeping, waking or movement-locked players to finish before repairing them."
                : plan.Incomplete > 0 ? "Wait until current player organ data finishes syncing." : "Every current player already has all body parts.";
            return false;
        }
        /// <summary>
        /// Only gathers facts; BodyRepairPolicy.Classify decides what they mean. Every flag starts
        /// false and is raised only by the checks below.
        /// </summary>
        BodyRepairProof Proof(OrganManager manager, NetworkConnectionToClient connection, PlayerProfile profile, PlayerOrgans organs) {
            var proof = new BodyRepairProof {
                CurrentConnection = LiveConnection(connection),
                Authenticated = connection != null && connection.isAuthenticated,
                Ready = connection != null && connection.isReady,
                OwnedSpawnedCharacter = CurrentOwned(connection, profile, organs),
                CurrentOrgans = false,
                ActiveCharacter = false,
                NativeReferencesReady = false,
                NativeDataBound = false,
                Sleeping = false,
                Waking = false,
                MovementLocked = false,
                LeftEye = false,
                RightEye = false,
                Body = false,
                Mouth = false
            };
            proof.CurrentOrgans = proof.OwnedSpawnedCharacter && organs != null && organs.isServer;
            proof.ActiveCharacter = organs != null && organs.isActiveAndEnabled && organs.gameObject.activeInHierarchy;
            // For a player who is not currently owned, references, data binding, organ flags and
            // busy flags all stay false.
            if (!proof.OwnedSpawnedCharacter) return proof;
            PlayerController controller = connection.identity.GetComponent<PlayerController>();
            proof.NativeReferencesReady = NativeReferences(connection.identity, profile, organs, controller);
            PlayerOrganData steam, current;
            proof.NativeDataBound = BoundData(manager, connection, profile, organs, out steam, out current);
            // The organ flags are copied from the steamId-keyed record only when BoundData has
            // shown both records agree; otherwise they stay false.
            if (proof.NativeDataBound) {
                proof.LeftEye = steam.leftEye;
                proof.RightEye = steam.rightEye;
                proof.Body = steam.body;
                proof.Mouth = steam.mouth;
            }
            NativeBusy state; if (controller != null && busy.TryGetValue(controller, out state)) {
                proof.Sleeping = state.Sleeping;
                // Waking stays true while Time.time is before WakeUntil. A non-finite Time.time,
                // or a WakeUntil of PositiveInfinity, keeps the player treated as waking.
                proof.Waking = !Finite(Time.time) || Time.time < state.WakeUntil;
                proof.MovementLocked = state.Locked;
            }
            // For the host's own player, the controller's private waking flag and IsLocked are
            // ORed in on top of the hook-tracked state.
            if (controller != null && controller.isLocalPlayer) {
                proof.Waking |= (bool)LocalWaking.GetValue(controller);
                proof.MovementLocked |= controller.IsLocked;
            }
            // A Bedded controller always counts as movement-locked, even when the hooks recorded
            // nothing.
            if (controller != null) proof.MovementLocked |= controller.State == PlayerController.PlayerState.Bedded;
            return proof;
        }
        /// <summary>
        /// True only when the model exists and sits somewhere under the identity's transform.
        /// </summary>
        static bool OwnModel(GameObject model, NetworkIdentity identity) { return model != null && model.transform.IsChildOf(identity.transform); }
        /// <summary>
        /// Needs a nonzero steamId and both records present: one keyed by steamId, one by
        /// connectionId. Both must reference this exact PlayerOrgans and agree on all four organ
        /// flags. The out values can be filled even when the result is false.
        /// </summary>
        static bool BoundData(OrganManager manager, NetworkConnectionToClient connection, PlayerProfile profile, PlayerOrgans organs, out PlayerOrganData steam, out PlayerOrganData current) {
            steam = null; current = null;
            var bySteam = manager == null ? null : SteamOrgans.GetValue(manager) as Dictionary<ulong, PlayerOrganData>; return bySteam != null && manager.OrganData != null &&
                profile != null && profile.steamId != 0uL && connection != null && bySteam.TryGetValue(profile.steamId, out steam) && steam != null &&
                manager.OrganData.TryGetValue(connection.connectionId, out current) && current != null &&
                object.ReferenceEquals(steam.organsReference, organs) && object.ReferenceEquals(current.organsReference, organs) &&
                steam.leftEye == current.leftEye && steam.rightEye == current.rightEye && steam.body == current.body && steam.mouth == current.mouth;
        }
        /// <summary>
        /// Null counts as not whole; every one of the four organ flags must be true.
        /// </summary>
        static bool Whole(PlayerOrganData data) { return data != null && data.leftEye && data.rightEye && data.body && data.mouth; }
        static bool Finite(float number) { return !float.IsNaN(number) && !float.IsInfinity(number); }
        /// <summary>
        /// The connection must be live, authenticated and ready. Its identity must be spawned under
        /// its own netId and point back to this connection. profile and organs must be the exact
        /// components on that identity, and steamId must be nonzero.
        /// </summary>
        static bool CurrentOwned(NetworkConnectionToClient connection, PlayerProfile profile, PlayerOrgans organs) {
            return LiveConnection(connection) && connection.isAuthenticated && connection.isReady &&
                connection.identity != null && connection.identity.netId != 0u && connection.identity.isServer &&
                profile != null && profile.steamId != 0uL && organs != null && object.ReferenceEquals(connection.identity.connectionToClient, connection) &&
                NetworkServer.spawned.TryGetValue(connection.identity.netId, out NetworkIdentity spawned) && object.ReferenceEquals(spawned, connection.identity) &&
                object.ReferenceEquals(profile.netIdentity, connection.identity) && object.ReferenceEquals(organs.netIdentity, connection.identity) &&
                object.ReferenceEquals(connection.identity.GetComponent<PlayerProfile>(), profile) &&
                object.ReferenceEquals(connection.identity.GetComponent<PlayerOrgans>(), organs);
        }
        /// <summary>
        /// Compares by reference against the server's table, so a stale connection object whose id
        /// was reused fails.
        /// </summary>
        static bool LiveConnection(NetworkConnectionToClient connection) { return connection != null && NetworkServer.connections.TryGetValue(connection.connectionId, out NetworkConnectionToClient live) && object.ReferenceEquals(live, connection); }
        static bool ExactParty(List<NetworkConnectionToClient> party, NetworkConnectionToClient host) {
            // The party must hold 1 to 32 members, match the server's connection count and include
            // the host. Example: 4 server connections but a 3-member party returns false.
            if (party == null || party.Count < 1 || party.Count > 32 || party.Count != NetworkServer.connections.Count || !party.Contains(host)) return false;
            var ids = new HashSet<int>(); var steams = new HashSet<ulong>();
            foreach (NetworkConnectionToClient connection in party) {
                // A duplicate connectionId or steamId rejects the whole party.
                if (!LiveConnection(connection) || connection.identity == null || !ids.Add(connection.connectionId)) return false;
                PlayerProfile profile = connection.identity.GetComponent<PlayerProfile>();
                if (!CurrentOwned(connection, profile, connection.identity.GetComponent<PlayerOrgans>()) || !steams.Add(profile.steamId)) return false;
            }
            return true;
        }
        /// <summary>
        /// Every party member's connectionId must be in the game's scene-ready set, and the
        /// expected-player count must be positive.
        /// </summary>
        static bool NativeSceneReady(GameManager manager, List<NetworkConnectionToClient> party) {
            var ready = SceneReady.GetValue(manager) as HashSet<int>;
            if ((int)ExpectedPlayers.GetValue(manager) <= 0 || ready == null || ready.Count < party.Count) return false;
            foreach (NetworkConnectionToClient connection in party) if (!ready.Contains(connection.connectionId)) return false;
            return true;
        }
        /// <summary>
        /// Destroyed machines are removed first, so they do not use up cap slots. A duplicate is
        /// ignored. A new machine beyond 32 is not tracked and sets the overflow flag.
        /// </summary>
        internal void RegisterMachine(BodyShreddingMachine machine) {
            if (disposed || machine == null) return;
            for (int i = machines.Count - 1; i >= 0; i--) if (machines[i] == null) machines.RemoveAt(i);
            if (machines.Contains(machine)) return;
            if (machines.Count >= 32) { trackingOverflow = true; return; }
            machines.Add(machine);
        }
        /// <summary>
        /// Clears all tracked state. This is the only place trackingOverflow is reset.
        /// </summary>
        internal void NativeServerStopped() { machines.Clear(); busy.Clear(); trackingOverflow = false; }
        /// <summary>
        /// Iterates backwards so RemoveAt does not skip entries. Inactive machines and machines not
        /// on the server never count as processing.
        /// </summary>
        bool RemovalBusy() {
            for (int i = machines.Count - 1; i >= 0; i--) {
                if (machines[i] == null) machines.RemoveAt(i);
                else if (machines[i].isServer && machines[i].gameObject.activeInHierarchy && (bool)Processing.GetValue(machines[i])) return true;
            }
            return false;
        }
        /// <summary>
        /// Only the lock flag is updated; sleeping and wake timing are left as they were.
        /// </summary>
        internal void NativeLock(PlayerController controller, bool locked) { NativeBusy state = BusyState(controller); if (state != null) state.Locked = locked; }
        /// <summary>
        /// Being put to bed marks the player both sleeping and locked.
        /// </summary>
        internal void NativeBed(PlayerController controller) { NativeBusy state = BusyState(controller); if (state != null) { state.Sleeping = true; state.Locked = true; } }
        internal void NativeWake(PlayerController controller) {
            // Example: waking at Time.time 100 keeps the player treated as waking until 103.25.
            // When Time.time is non-finite, the wait never ends.
            NativeBusy state = BusyState(controller); if (state != null) { state.Sleeping = false; state.Locked = false; state.WakeUntil = Finite(Time.time) ? Time.time + 3.25f : float.PositiveInfinity; }
        }
        /// <summary>
        /// Returns null when disposed, when no server is active, or when the controller is null;
        /// the hook's update is then dropped. A new entry past 64 is refused and sets
        /// trackingOverflow. Destroyed keys are purged first so they do not fill the cap.
        /// </summary>
        NativeBusy BusyState(PlayerController controller) {
            if (disposed || !NetworkServer.active || controller == null) return null;
            NativeBusy state;
            if (busy.TryGetValue(controller, out state)) return state;
            var remove = new List<PlayerController>();
            foreach (KeyValuePair<PlayerController, NativeBusy> pair in busy) if (pair.Key == null) remove.Add(pair.Key);
            foreach (PlayerController controllerKey in remove) busy.Remove(controllerKey);
            if (busy.Count >= 64) { trackingOverflow = true; return null; }
            state = new NativeBusy(); busy.Add(controller, state); return state;
        }
        /// <summary>
        /// Removes busy entries whose controller is destroyed or no longer belongs to any party
        /// connection.
        /// </summary>
        void Prune(List<NetworkConnectionToClient> party) {
            var active = new HashSet<PlayerController>();
            foreach (NetworkConnectionToClient connection in party) { PlayerController controller = connection.identity.GetComponent<PlayerController>(); if (controller != null) active.Add(controller); }
            var remove = new List<PlayerController>();
            foreach (KeyValuePair<PlayerController, NativeBusy> pair in busy) if (pair.Key == null || !active.Contains(pair.Key)) remove.Add(pair.Key);
            foreach (PlayerController controller in remove) busy.Remove(controller);
        }
        /// <summary>
        /// An exception from the guard is logged once and treated as "not allowed".
        /// </summary>
        bool FeaturesEnabled() { if (disposed) return false; try { return canUse(); } catch (Exception error) { Report("body repair guard", error); return false; } }
        /// <summary>
        /// Exceptions from the logger are swallowed, so logging can never break a repair.
        /// </summary>
        void Write(string message) { if (log != null) try { log(message); } catch { } }
        /// <summary>
        /// Logs the innermost exception's message, once per distinct operation name.
        /// </summary>
        void Report(string operation, Exception error) { if (errors.Count < 8 && errors.Add(operation)) Write("Native " + operation + " held: " + error.GetBaseException().Message); }
        /// <summary>
        /// Also requires every patched or invoked method to exist with the exact parameter types
        /// used here. Otherwise the Harmony targets and the repair call could not be trusted to
        /// bind.
        /// </summary>
        static bool NativeApiAvailable() {
            return ManagerInstance != null && ManagerInstance.IsStatic && OrganInstance != null && OrganInstance.IsStatic &&
                Transitioning != null && SceneReady != null && ExpectedPlayers != null && SteamOrgans != null &&
                LeftModel != null && RightModel != null && BodyModel != null && MouthModel != null &&
                OrganController != null && OrganProfile != null && OrganRigidbody != null && OrganDrag != null &&
                OrganSettings != null && OrganEyesUI != null && LocalWaking != null && Processing != null &&
                AccessTools.Method(typeof(OrganManager), "SetOrganDataBySteamId", new[] { typeof(ulong), typeof(bool), typeof(bool), typeof(bool), typeof(bool) }) != null &&
                AccessTools.Method(typeof(PlayerController), "ServerLock", new[] { typeof(bool) }) != null &&
                AccessTools.Method(typeof(PlayerController), "ServerWakeUp", Type.EmptyTypes) != null &&
                AccessTools.Method(typeof(SpawnBoxPlayerRagdollTrigger), "AssignPlayer", new[] { typeof(PlayerController) }) != null &&
                AccessTools.Method(typeof(BodyShreddingMachine), "OnStartClient", Type.EmptyTypes) != null &&
                AccessTools.Method(typeof(CustomNetworkManager), "OnStopServer", Type.EmptyTypes) != null;
        }
        /// <summary>
        /// Runs without a game session. It checks the reflected API and that Classify returns
        /// Eligible for a fully bound proof missing only the body. It also checks that CanStart
        /// rejects the given flag combination. It throws on any mismatch.
        /// </summary>
        public static string SelfTest() {
            if (!NativeApiAvailable()) throw new InvalidOperationException("Native body repair API shape changed.");
            var proof = new BodyRepairProof { CurrentConnection = true, Authenticated = true, Ready = true, OwnedSpawnedCharacter = true, CurrentOrgans = true, ActiveCharacter = true, NativeReferencesReady = true, NativeDataBound = true, LeftEye = true, RightEye = true, Mouth = true, Body = false };
            if (BodyRepairPolicy.Classify(proof) != BodyRepairDisposition.Eligible || BodyRepairPolicy.CanStart(true, false, true, true, true, true, false, false)) throw new InvalidOperationException("Body repair policy failed.");
            return "PASS: native scoped body repair API and host/missing-body policy (offline)";
        }
        /// <summary>
        /// Safe to call twice. Active is cleared only if it still refers to this instance.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; machines.Clear(); busy.Clear(); if (object.ReferenceEquals(Active, this)) Active = null; }
        /// <summary>
        /// Result of one planning pass. Whole, Busy and Incomplete count players left out of
        /// Targets.
        /// </summary>
        sealed class Plan {
            public OrganManager Manager; public readonly List<Target> Targets = new List<Target>();
            public int Whole; public int Busy; public int Incomplete;
        }
        sealed class Target {
            public NetworkConnectionToClient Connection; public PlayerProfile Profile; public PlayerOrgans Organs;
        }
        /// <summary>
        /// Hook-observed state for one controller. WakeUntil is a Time.time value in seconds.
        /// </summary>
        sealed class NativeBusy { public bool Sleeping; public bool Locked; public float WakeUntil; }
    }
}
