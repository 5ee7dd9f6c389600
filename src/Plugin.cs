/*
 * Connects the game's native features to shared gate predicates and manages the police bail basis
 * for each day. The features are round travel, NPC combat, the gun shop, reload, body repair, bed
 * wake, wardrobe, neckwear, the day-end overlay, the bet display and bet-it-all. Each feature gets
 * delegates such as NativeFeaturesAllowed and ReadyNativeParty, so it re-checks compatibility,
 * session reset, transitions, hold reasons and network readiness on every call. TickNativeFeatures
 * drives the per-frame work and sets a fault flag on any exception, which stops most additions.
 * Host-side paths resolve session identity, change engine state, then call Changed and save. The
 * police bail methods check a journaled day basis and either keep it, restore it, refuse it or
 * build a new one.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using ChaosNight.Core;
using Steamworks;
using UnityEngine.EventSystems;

namespace ChaosNight
{
    [BepInPlugin(Guid, "Chaos Night", Version)]
    [BepInProcess("Gamble With Your Friends.exe")]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        public const string Guid = "co.quasaza.gwyf.chaosnight";
        public const string Version = "0.6.4";
        public const string SupportedAssemblyHash = "f2147868930f1fc9df3489ef89339759f7eeb8a92c270bec094a4ece6dd2935b";

        ChaosRoundTravel roundTravel;
        ChaosNpcCombat npcCombat;
        ChaosGunShop gunShop;
        ChaosGunReload gunReload;
        ChaosBodyRepair bodyRepair;
        ChaosBedWake bedWake;
        ChaosWardrobe wardrobe;
        ChaosNeckwear neckwear;
        ChaosDayEndOverlay dayEndOverlay;
        ChaosBetDisplay betDisplay;
        ChaosAllIn allIn;
        /// <summary>
        /// Note from the most recent repair attempt, prepended to the availability hint when the
        /// view is built.
        /// </summary>
        string bodyRepairNote;
        /// <summary>
        /// Cached result of the last CanRepair call, so TickNativeFeatures only raises Changed when
        /// availability or its hint actually moves.
        /// </summary>
        bool bodyRepairAvailability;
        string bodyRepairAvailabilityHint;
        /// <summary>
        /// Once set, NativeFeaturesAllowed returns false and TickNativeFeatures skips everything
        /// except the day-end overlay.
        /// </summary>
        bool nativeFeatureFaulted;
        /// <summary>
        /// Last UpgradeUI handed to the UI, compared by reference so the binding is redone only
        /// when the native instance changes.
        /// </summary>
        UpgradeUI nativeUpgradePresentation;
        PoliceBailPlan policeBailPlan;
        PoliceBailJournalState policeBailState;
        PoliceBailJournal policeBailJournal;
        ChaosPoliceBailHud policeBailHud;
        bool policeBailResume;
        bool policeBailInputSubscribed;
        bool policeBailELatched;
        bool policeBailKeyReleased;
        bool policeBailLastVisible;
        float policeBailNextAck;
        StatsLedger statsLifetime;
        StatsLedger statsRun;
        StatsStore statsLifetimeStore;
        StatsStore statsRunStore;
        StatsStore statsIndexStore;
        string statsIndexPath;
        bool statsIndexDirty;
        string statsLifetimePath;
        string statsRunPath;
        string statsSaveKey;
        string statsError;
        long statsPaidSequence;
        bool statsForceFresh;
        float statsNextSave;
        internal static GameBase StatsResultContext;
        ChaosStatsArt statsArt;
        float lastNegativeTime;
        float nextNegativePresentation;
        internal static Plugin Instance;
        ConfigEntry<bool> chaosEnabled;
        ConfigEntry<bool> closing;
        ConfigEntry<bool> contracts;
        ConfigEntry<bool> reducedMotion;
        ConfigEntry<bool> negatives;
        ConfigEntry<bool> timedNegatives;
        ConfigEntry<bool> showHud;
        ConfigEntry<int> intensity;
        ConfigEntry<int> seed;
        ConfigEntry<int> penaltySeverity;
        ConfigEntry<float> jackpot;
        ConfigEntry<float> bonusCap;
        ConfigEntry<float> riskDayChance;
        ConfigEntry<string> excluded;
        Engine engine;
        ChaosNetwork network;
        ChaosUi ui;
        ChaosSave saves;
        Harmony harmony;
        UiState guestView;
        string guestSession;
        string guestNpcDayToken;
        string lastSave;
        string holdReason;
        string lastNetworkStatus;
        long revision;
        bool compatible;
        bool inDay;
        bool quotaChanged;
        bool inputWasBlocked;
        bool checkpointLoaded;
        bool daySuspended;
        bool wasHost;
        InputLayer previousLayer;
        BigNumber originalQuota;
        BigNumber adjustedQuota;
        BigNumber nativeChaosCashDay;
        float originalDuration;
        long stagedShopSpend;
        long preDayShopSpend;
        BigNumber nativeStartBalance;
        long nativeStartTickets;
        bool nativeBaselineLoaded;
        int merchantDepth;
        float nextStatusCheck;
        float nextBroadcast;
        bool broadcastPending;
        bool viewDirty;
        float nextView;
        string preDayEngineJson;
        long eventTicks;
        long eventCount;
        bool firstUpdate;
        internal static GameBase BetContext;
        VoteCoordinator restartVote;
        string dayStartNativeJson;
        string sessionControlNote;
        int dayStartNativeDay;
        bool sessionResetActive;
        SaveData pendingHomeRestore;
        int previousHomeSceneHandle;
        NetworkConnectionToClient resetHostConnection;
        float resetStartedAt;
        float nextResetDiagnostic;
        GameBase[] resetWaitGames;
        string lastRecoveryPath;
        bool restartCompleted;

        internal bool TimerReturnAllowed
        {
            get
            {
                // ReadyNativeParty returns non-null only on an active server where every
                // connection resolves to a session identity, so this also implies host-side play.
                return compatible && !sessionResetActive && !NativeTransitioning &&
                       !BlockNewWagers &&
                       network != null && network.ReadyForChaos && ReadyNativeParty() != null;
            }
        }

        internal void PrepareExpiredTimerItems(ElevatorManager elevator)
        {
            // Pruning is skipped entirely while incompatible, resetting or transitioning, or
            // before the gun shop exists.
            if (!compatible || sessionResetActive || NativeTransitioning || gunShop == null)
            {
                return;
            }
            gunShop.PruneDestroyedCasinoItems(elevator);
        }

        /// <summary>
        /// The strictest gate, given by delegate to round travel, NPC combat, the gun shop and body
        /// repair, so they re-evaluate it on every call. Any non-empty holdReason blocks it, as
        /// does a latched fault.
        /// </summary>
        bool NativeFeaturesAllowed()
        {
            return !nativeFeatureFaulted && compatible && network != null && network.ReadyForChaos &&
                   !sessionResetActive &&
                   !BlockNewWagers &&
                   string.IsNullOrEmpty(holdReason) &&
                   !NativeTransitioning;
        }

        /// <summary>
        /// Deliberately omits network readiness, so bed wake and wardrobe stay usable locally. It
        /// is closed while a bail receipt is showing and on the frame the receipt closed.
        /// </summary>
        bool LocalHomeFeaturesAllowed()
        {
            return compatible && !sessionResetActive && !NativeTransitioning &&
                   !PoliceBailBlocksInput;
        }

        /// <summary>
        /// All-or-nothing: a single connection that fails identity resolution makes the whole party
        /// null rather than partial. The list is sorted by connectionId for a stable order. For
        /// example, ids 3 and 1 that both resolve give [1, 3], but if id 3 fails the result is
        /// null. An empty server also yields null.
        /// </summary>
        List<NetworkConnectionToClient> ReadyNativeParty()
        {
            if (!NetworkServer.active || ConnectedVoters() == null)
            {
                return null;
            }
            List<NetworkConnectionToClient> ready = new List<NetworkConnectionToClient>();
            foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
            {
                ulong player;
                // Only the success of the resolution matters here; the resolved id is discarded.
                if (!SessionIdentity.TryResolve(SessionPlayerProof(connection), out player)) return null;
                ready.Add(connection);
            }
            ready.Sort((a, b) => a.connectionId.CompareTo(b.connectionId));
            return ready.Count == 0 ? null : ready;
        }

        /// <summary>
        /// Builds every native feature and logs each self-test. gunReload receives the current
        /// network reference and its gate dereferences network, so network must already be assigned
        /// when this runs.
        /// </summary>
        void InitializeNativeFeatures()
        {
            Action<string> nativeLog = (message) => Logger.LogInfo(message);
            betDisplay = new ChaosBetDisplay(() => compatible && !nativeFeatureFaulted && !sessionResetActive, nativeLog);
            Logger.LogInfo("Native bet display self-test: " + ChaosBetDisplay.SelfTest());
            allIn = new ChaosAllIn(AllInModifierEnabled, AllInPermissionAvailable, ConsumeAllInPermission,
                AuthenticAllInPlayer, nativeLog);
            Logger.LogInfo("BET IT ALL native self-test: " + ChaosAllIn.SelfTest());
            roundTravel = new ChaosRoundTravel(
                NativeFeaturesAllowed,
                ReadyNativeParty,
                () => !HasPendingWagers && !AnyCasinoGameRunning(),
                nativeLog);
            Logger.LogInfo("Native round travel self-test: " + ChaosRoundTravel.SelfTest());
            npcCombat = new ChaosNpcCombat(NativeFeaturesAllowed, AwardNpcKill, nativeLog,
                () => compatible, Changed);
            // Captured by the gun shop callbacks. Entering the merchant snapshots stagedShopSpend,
            // and the rollback callback restores it. For example, staged spend 40 becomes 45 after
            // a gun charge, and a rollback puts it back to 40.
            long shopSpendBeforeGunCharge = 0;
            gunShop = new ChaosGunShop(
                NativeFeaturesAllowed,
                ReadyNativeParty,
                (entered) =>
                {
                    if (entered)
                    {
                        shopSpendBeforeGunCharge = stagedShopSpend;
                        EnterMerchant();
                    }
                    else
                    {
                        LeaveMerchant();
                    }
                },
                nativeLog,
                () => { stagedShopSpend = shopSpendBeforeGunCharge; },
                () => compatible && !sessionResetActive && !NativeTransitioning,
                ConfirmGunPurchase);
            Logger.LogInfo("Native gun shop self-test: " + ChaosGunShop.SelfTest());
            // Reload is also held while police bail is active or the chaos UI wants world input.
            // Its save key is "saveName/seed", or null with no save.
            gunReload = new ChaosGunReload(network,
                () => compatible && !sessionResetActive && !PoliceBailBlocking && !NativeTransitioning && network.ReadyForChaos,
                () => reducedMotion.Value,
                () => ui != null && ui.WantsWorldInputBlocked,
                () => { SaveData data = GetSaveData(); return data == null ? null : data.saveName + "/" + data.seed; },
                Paths.ConfigPath,
                nativeLog);
            bodyRepair = new ChaosBodyRepair(NativeFeaturesAllowed, ReadyNativeParty, nativeLog);
            Logger.LogInfo("Native body repair self-test: " + ChaosBodyRepair.SelfTest());
            bedWake = new ChaosBedWake(LocalHomeFeaturesAllowed, nativeLog);
            Logger.LogInfo("Native bed wake self-test: " + ChaosBedWake.SelfTest());
            wardrobe = new ChaosWardrobe(LocalHomeFeaturesAllowed, nativeLog);
            neckwear = new ChaosNeckwear(() => compatible, nativeLog);
            dayEndOverlay = new ChaosDayEndOverlay(() => compatible && !sessionResetActive && !NativeTransitioning, nativeLog);
            BindCachedNativeUpgradePresentation();
        }

        /// <summary>
        /// The host reads the engine's day modifiers directly. A guest can only trust the
        /// GameplayActive and AllInEnabled flags mirrored in guestView.
        /// </summary>
        bool AllInModifierEnabled()
        {
            if (!NativeFeaturesAllowed()) return false;
            if (NetworkServer.active)
            {
                return CurrentNpcDayActive() && engine != null && engine.State.DayEnabled &&
                       engine.State.ModifierIds.Contains("bet_it_all");
            }
            return guestView != null && guestView.GameplayActive && guestView.AllInEnabled;
        }

        bool AllInPermissionAvailable()
        {
            if (!NativeFeaturesAllowed()) return false;
            if (NetworkServer.active)
            {
                // On the host, permission needs an active NPC day plus the engine's own
                // CanBetItAll check; the guest again uses the mirrored flag.
                return CurrentNpcDayActive() && engine != null && engine.CanBetItAll();
            }
            return guestView != null && guestView.GameplayActive && guestView.AllInAvailable;
        }

        bool ConsumeAllInPermission()
        {
            // Short-circuit order matters: AllInPermissionAvailable has already confirmed engine
            // is non-null on the host before TryConsumeBetItAll runs. A successful consume raises
            // Changed so guests see the permission spent.
            if (!NetworkServer.active || !AllInPermissionAvailable() || !engine.TryConsumeBetItAll()) return false;
            Changed();
            return true;
        }

        bool AuthenticAllInPlayer(PlayerProfile player)
        {
            ulong resolvedId;
            // A player counts only if its connection resolves to the same steamId the profile
            // claims and that connection's identity object carries this exact PlayerProfile
            // instance, which rejects a profile pointing at someone else's connection.
            return NetworkServer.active && player != null && player.isServer &&
                   SessionIdentity.TryResolve(SessionPlayerProof(player.connectionToClient), out resolvedId) &&
                   resolvedId == player.steamId &&
                   player.connectionToClient != null && player.connectionToClient.identity != null &&
                   ReferenceEquals(player.connectionToClient.identity.GetComponent<PlayerProfile>(), player);
        }

        void ConfirmGunPurchase(PlayerProfile buyer)
        {
            if (!NetworkServer.active || network == null || buyer == null || !buyer.isServer)
            {
                return;
            }
            // The name is trimmed to the network's byte limit for completion actors, and blank
            // names fall back to a generic label.
            string actor = DisplayText(buyer.playerName, ChaosNetwork.MaxCompletionActorBytes);
            if (string.IsNullOrWhiteSpace(actor))
            {
                actor = "A player";
            }
            network.BroadcastCompletion(new CompletionNotice
            {
                Task = "Gun ready for pickup",
                Actor = actor,
                Amount = "1 ticket",
                Penalty = false
            });
        }

        void AddBodyRepairControls(UiState view)
        {
            // If bodyRepair is null, CanRepair is never called, so this default note survives as
            // the hint.
            string note = "Start a compatible game to use player repairs.";
            // The availability and hint are cached here as well, so the next tick only reports
            // real changes.
            view.CanRepairAllBodies = bodyRepair != null && bodyRepair.CanRepair(out note);
            bodyRepairAvailability = view.CanRepairAllBodies;
            bodyRepairAvailabilityHint = note;
            // A stored repair result goes first, separated by a newline, for example "Repaired 2
            // players\n" followed by the current availability note.
            view.BodyRepairHint = string.IsNullOrEmpty(bodyRepairNote)
                ? note
                : bodyRepairNote + "\n" + note;
        }

        void RepairAllPlayerBodies()
        {
            // Repairs run on the host only; the result note is kept for the next view build and
            // Changed pushes it out.
            if (!NetworkServer.active || bodyRepair == null) return;
            string note;
            bodyRepair.TryRepair(out note);
            bodyRepairNote = note;
            Changed();
        }

        string CurrentNpcDayToken()
        {
            // Guests echo the token received from the host, or an empty string before one arrives.
            if (!NetworkServer.active) return guestNpcDayToken ?? "";
            if (engine != null && !string.IsNullOrEmpty(engine.State.RunId))
            {
                // Token format is session/RunId/Round/npcAttemptEpoch, so kills from an earlier
                // round or attempt carry a different token even within the same run.
                return session + "/" + engine.State.RunId + "/" + engine.State.Round + "/" + npcAttemptEpoch;
            }
            return "";
        }

        bool CurrentNpcDayActive()
        {
            if (!NetworkServer.active)
            {
                // A guest considers the NPC day active from mirrored state plus its own network
                // readiness; it has no engine authority.
                return NetworkClient.active && guestView != null && guestView.GameplayActive &&
                       network != null && network.ReadyForChaos && !sessionResetActive;
            }
            // The host also requires no hold reason and no suspension, so a held day stops both
            // kill awards and NPC combat ticks.
            return inDay && !daySuspended && engine != null && engine.State.DayOpen && engine.State.DayEnabled &&
                   !sessionResetActive && string.IsNullOrEmpty(holdReason);
        }

        void SyncLocalNpcDeaths()
        {
            if (npcCombat != null && NetworkServer.active && engine != null)
            {
                // Pushes the engine's authoritative kill keys with the day token and active flag
                // so local NPC combat can match deaths to the current day.
                npcCombat.SetAuthoritativeDeaths(CurrentNpcDayToken(), engine.State.KilledNpcKeys.ToArray(), CurrentNpcDayActive());
            }
        }

        void TickNativeFeatures()
        {
            // The overlay ticks before the fault check, so it keeps working after other native
            // additions have been latched off.
            if (dayEndOverlay != null)
            {
                dayEndOverlay.Tick();
            }
            if (nativeFeatureFaulted) return;
            try
            {
                if (roundTravel != null) roundTravel.Tick();
                if (gunShop != null) gunShop.Tick();
                if (neckwear != null) neckwear.Tick();
                if (NetworkServer.active && ui != null && ui.IsOpen && bodyRepair != null)
                {
                    string note;
                    bool available = bodyRepair.CanRepair(out note);
                    // Only raise Changed when availability or its hint differs, avoiding a view
                    // rebuild every frame while the UI is open.
                    if (available != bodyRepairAvailability || note != bodyRepairAvailabilityHint)
                    {
                        bodyRepairAvailability = available;
                        bodyRepairAvailabilityHint = note;
                        Changed();
                    }
                }
                SyncLocalNpcDeaths();
                if (npcCombat != null)
                {
                    // NPC combat is told it is active only in the scene named "CasinoScene" during
                    // an active NPC day; elsewhere it ticks inactive.
                    bool casinoPresence = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ==
                        "CasinoScene";
                    npcCombat.Tick(casinoPresence && CurrentNpcDayActive());
                }
                if (ui != null) ui.MaintainNativeChallengePresentation();
                BindCachedNativeUpgradePresentation();
            }
            catch (Exception ex)
            {
                // A single exception from any feature disables them all for the session and
                // releases the challenge presentation so the native UI is not left half-bound.
                nativeFeatureFaulted = true;
                Logger.LogWarning("Native additions held after an integration error: " + ex.GetBaseException().Message);
                if (ui != null) ui.ReleaseNativeChallengePresentation();
            }
        }

        internal void BindNativeChallenge(ChallengeManager manager)
        {
            if (ui == null || manager == null || nativeFeatureFaulted) return;
            // NativeChallengeParent is a reflected field; when it is null the challenge panel is
            // simply not re-parented.
            FieldInfo field = NativeChallengeParent;
            if (field != null)
            {
                ui.BindNativeChallengePresentation(field.GetValue(manager) as Transform);
            }
        }

        void BindCachedNativeUpgradePresentation()
        {
            // Reads the static UpgradeUI instance through reflection. A change to null also
            // counts, which clears the UI binding.
            UpgradeUI manager = NativeUpgradeInstance == null
                ? null : NativeUpgradeInstance.GetValue(null) as UpgradeUI;
            if (!ReferenceEquals(manager, nativeUpgradePresentation))
            {
                BindNativeUpgradePresentation(manager);
            }
        }

        internal void BindNativeUpgradePresentation(UpgradeUI manager)
        {
            // The manager is recorded even without a UI, so the reference check in
            // BindCachedNativeUpgradePresentation stays accurate.
            nativeUpgradePresentation = manager;
            if (ui == null) return;
            ui.BindNativeUpgradePresentation(manager == null || NativeUpgradeParent == null
                ? null
                : NativeUpgradeParent.GetValue(manager) as Transform);
        }

        internal bool AwardNpcKill(NetworkConnectionToClient shooter, string key)
        {
            GameManager manager = Extensions.NetworkSingleton<GameManager>.Instance;
            // Engine day is one ahead of the native daysPassed count; with daysPassed 4, only
            // engine day 5 accepts kills. originalQuota must be positive because it is the divisor
            // below.
            if (!NetworkServer.active || !NativeFeaturesAllowed() || !CurrentNpcDayActive() ||
                manager == null ||
                manager.state != GameState.Casino || !manager.HasDayStarted ||
                engine.State.Day != manager.daysPassed + 1 ||
                Extensions.NetworkSingleton<MoneyManager>.Instance == null ||
                originalQuota <= BigNumber.Zero)
            {
                return false;
            }

            ulong player;
            if (!SessionIdentity.TryResolve(SessionPlayerProof(shooter), out player))
            {
                return false;
            }
            // Rewards scale with the quota change this day: a quota raised from 1000 to 1500 gives
            // a factor of 1.5.
            double factor = (manager.currentQuota / originalQuota).ToDouble();
            bool accepted = false;
            // The kill is accepted if the engine returns rewards or RecordNpcDeath returns true.
            // Otherwise nothing is applied or saved, and the shooter is told it was refused.
            Safe(() =>
            {
                List<Reward> rewards = engine.AwardNpcKill(key, player, factor);
                if (rewards.Count == 0 && !engine.RecordNpcDeath(key))
                {
                    return;
                }
                accepted = true;
                if (rewards.Count > 0)
                {
                    Apply(rewards);
                }
                Changed();
                // A checkpoint follows every accepted kill, so a reload does not let the same NPC
                // be killed again.
                SaveCheckpoint(GetSaveData());
            });
            return accepted;
        }

        /// <summary>
        /// Throws InvalidDataException on the first bad field. The panic event must be valid, the
        /// key list non-null with at most 512 entries, and the token non-null with at most 128
        /// chars. Each key must be valid, unique and free of control or surrogate characters. A
        /// panic event must name a death in the list; keys ["a", "a"] fail on the duplicate.
        /// </summary>
        static void ValidateNpcSnapshot(ViewEnvelope envelope)
        {
            if (!ChaosNight.Core.NpcPanicPolicy.ValidEvent(envelope.NpcPanic))
            {
                throw new InvalidDataException("Invalid NPC panic snapshot.");
            }
            if (envelope.NpcKilledKeys == null || envelope.NpcKilledKeys.Length > 512 ||
                envelope.NpcDayToken == null || envelope.NpcDayToken.Length > 128)
            {
                throw new InvalidDataException("Invalid NPC death snapshot.");
            }
            HashSet<string> keys = new HashSet<string>();
            foreach (string key in envelope.NpcKilledKeys)
            {
                if (!NpcCombatPolicy.ValidKey(key) || !keys.Add(key))
                {
                    throw new InvalidDataException("Invalid NPC death key.");
                }
                foreach (char c in key)
                {
                    if (char.IsControl(c) || char.IsSurrogate(c)) throw new InvalidDataException("Invalid NPC death key text.");
                }
            }
            if (envelope.NpcPanic != null && !keys.Contains(envelope.NpcPanic.DeathKey))
            {
                throw new InvalidDataException("NPC panic requires a confirmed death.");
            }
        }

        /// <summary>
        /// Unity's immediate-mode GUI callback; only the reload HUD is drawn here.
        /// </summary>
        void OnGUI()
        {
            if (gunReload != null)
            {
                gunReload.DrawHud();
            }
        }

        bool PoliceBailBlocking
        {
            get { return policeBail != null && policeBail.Active; }
        }

        internal bool PoliceBailHoldsProgress
        {
            get { return NetworkServer.active && PoliceBailBlocking; }
        }

        public bool PoliceBailBlocksInput
        {
            // Input stays blocked on the exact frame recorded in policeBailClosedFrame as well, so
            // the press that closed the receipt does not also reach gameplay.
            get { return Time.frameCount == policeBailClosedFrame || PoliceBailReceiptVisible; }
        }

        bool PoliceBailReceiptVisible
        {
            get
            {
                // Guests rely on the host's mirrored visibility flag. The host derives it from the
                // coordinator phase, and the Reserved and Completed phases do not show the
                // receipt.
                if (!NetworkServer.active)
                {
                    return guestView != null && guestView.PoliceBailVisible;
                }
                if (policeBail == null) return false;
                PoliceBailPhase phase = policeBail.Snapshot().Phase;
                return phase == PoliceBailPhase.AwaitingHome ||
                       phase == PoliceBailPhase.WaitingForContinue ||
                       phase == PoliceBailPhase.Held;
            }
        }

        void InitializePoliceBail()
        {
            // Subscribes to network continue requests and to InputSystem's after-update hook; the
            // flag records that the input subscription exists.
            policeBailJournal = new PoliceBailJournal(Paths.ConfigPath);
            policeBailHud = new ChaosPoliceBailHud(transform);
            network.BailContinueRequested += ReceivePoliceBailContinue;
            InputSystem.onAfterUpdate += CapturePoliceBailContinue;
            policeBailInputSubscribed = true;
        }

        /// <summary>
        /// Returns "native" when the companion plugin is not loaded, and null when it is loaded but
        /// its public string property is missing, unreadable or malformed. Accepted values are
        /// "native" or exactly 64 lowercase hex chars. Any exception also yields null, which makes
        /// RememberPoliceBailBasis skip binding the day.
        /// </summary>
        static string PoliceChapterKey()
        {
            PluginInfo policePlugin;
            if (!Chainloader.PluginInfos.TryGetValue("co.quasaza.gwyf.level2casino", out policePlugin))
            {
                return "native";
            }
            try
            {
                if (policePlugin == null || policePlugin.Instance == null) return null;
                PropertyInfo property = policePlugin.Instance.GetType().GetProperty(
                    "PoliceBailChapterKey",
                    BindingFlags.Instance | BindingFlags.Public);
                if (property == null || property.PropertyType != typeof(string) || !property.CanRead || property.GetIndexParameters().Length != 0) return null;
                string key = property.GetValue(policePlugin.Instance, null) as string;
                if (key == "native") return key;
                if (key == null || key.Length != 64) return null;
                foreach (char nibble in key)
                {
                    if ((nibble < '0' || nibble > '9') && (nibble < 'a' || nibble > 'f')) return null;
                }
                return key;
            }
            catch
            {
                return null;
            }
        }

        static string PoliceFinancialDayKey(SaveData data, int day, string chapter, string epoch)
        {
            // Invariant culture keeps the hashed text independent of the system locale, so keys
            // match across machines.
            return ChaosSave.Hash(data.saveName + "/" + data.seed.ToString(CultureInfo.InvariantCulture) + "/" +
                day.ToString(CultureInfo.InvariantCulture) + "/" + chapter + "/" + epoch);
        }

        static string PoliceOriginalCashKey(string dayKey, BigNumber cash)
        {
            // The "R" round-trip format writes the mantissa exactly, so any change in the stored
            // cash gives a different key.
            return ChaosSave.Hash(dayKey + "/" + cash.Mantissa.ToString("R", CultureInfo.InvariantCulture) +
                "/" + cash.Exponent.ToString(CultureInfo.InvariantCulture));
        }

        BigNumber PoliceOriginalCash
        {
            get
            {
                return policeBailState == null
                    ? BigNumber.Zero
                    : new BigNumber(policeBailState.OriginalCashMantissa, policeBailState.OriginalCashExponent);
            }
        }

        /// <summary>
        /// Rejects a journal unless every field is consistent with the current save and day. Epochs
        /// must be 32 chars, matching the "N" GUID format. The financial and cash keys are
        /// recomputed and compared, the cash must be finite, non-negative and usable, and the
        /// stored restart JSON must be at most 64 KiB in UTF-8, match its hash and describe the
        /// same save one day earlier.
        /// </summary>
        bool ValidPoliceBailState(PoliceBailJournalState value, SaveData current, int day, string chapter)
        {
            if (value == null || current == null || value.Schema != 1 ||
                value.SaveName != current.saveName || value.Seed != current.seed ||
                value.Day != day || value.ChapterKey != chapter || string.IsNullOrEmpty(value.RunEpoch) ||
                value.RunEpoch.Length != 32 || value.FinancialDayKey !=
                PoliceFinancialDayKey(current, day, chapter, value.RunEpoch) ||
                value.Incidents == null || value.Incidents.Length > PoliceBailCoordinator.MaximumCommittedIncidents ||
                value.LastRequestId < 0L || value.LastRequestId >= long.MaxValue ||
                value.LastRevision < 0L || value.LastRevision >= long.MaxValue)
            {
                return false;
            }
            if (double.IsNaN(value.OriginalCashMantissa) || double.IsInfinity(value.OriginalCashMantissa) ||
                value.OriginalCashMantissa < 0.0)
            {
                return false;
            }
            BigNumber original = new BigNumber(value.OriginalCashMantissa, value.OriginalCashExponent);
            if (!PoliceBailCash.Usable(original) || value.OriginalCashKey !=
                PoliceOriginalCashKey(value.FinancialDayKey, original))
            {
                return false;
            }
            foreach (PoliceBailIncidentRecord incident in value.Incidents)
            {
                if (incident == null || incident.Player == 0UL || incident.Incident <= 0 ||
                    string.IsNullOrEmpty(incident.Generation) || incident.Generation.Length != 32)
                {
                    return false;
                }
            }
            if (string.IsNullOrEmpty(value.RestartNativeJson) ||
                Encoding.UTF8.GetByteCount(value.RestartNativeJson) > 64 * 1024 ||
                value.RestartNativeHash != ChaosSave.Hash(value.RestartNativeJson))
            {
                return false;
            }
            // The restart snapshot must parse and belong to this save, with daysPassed exactly one
            // below the bail day.
            SaveData native = JsonUtility.FromJson<SaveData>(value.RestartNativeJson);
            if (native == null || native.saveName != current.saveName || native.seed != current.seed ||
                native.daysPassed + 1 != day)
            {
                return false;
            }
            if (value.Receipt != null)
            {
                if (value.Receipt.FinancialDayKey != value.FinancialDayKey ||
                    value.Receipt.StartCashSnapshotKey != value.OriginalCashKey)
                {
                    return false;
                }
            }
            // Fee and remaining percentages are fixed at 10 and 90. Players must be unique,
            // non-zero and include the arrested player. Continued and waived sets are disjoint
            // subsets, and Completed needs everyone resolved. Players {A, B} with continued {A}
            // and waived {B} pass; waived {A, B} fails on A.
            if (value.Receipt != null)
            {
                PoliceBailSnapshot receipt = value.Receipt;
                if (receipt.RequestId <= 0L || receipt.RequestId >= long.MaxValue ||
                    receipt.Revision <= 0L || receipt.Revision >= long.MaxValue ||
                    receipt.Player == 0UL || receipt.Incident <= 0 ||
                    receipt.FeePercent != 10 ||
                    receipt.RemainingPercent != 90 ||
                    (receipt.Reason != PoliceBailReason.Arrest &&
                     receipt.Reason != PoliceBailReason.Surrender) ||
                    receipt.Players == null || receipt.Players.Length == 0 ||
                    receipt.Players.Length > PoliceBailCoordinator.MaximumPlayers || receipt.ContinuedPlayers == null ||
                    receipt.WaivedPlayers == null ||
                    (receipt.Phase != PoliceBailPhase.Reserved &&
                     receipt.Phase != PoliceBailPhase.AwaitingHome &&
                     receipt.Phase != PoliceBailPhase.WaitingForContinue &&
                     receipt.Phase != PoliceBailPhase.Completed &&
                     receipt.Phase != PoliceBailPhase.Held))
                {
                    return false;
                }
                HashSet<ulong> players = new HashSet<ulong>();
                foreach (ulong player in receipt.Players)
                {
                    if (player == 0UL || !players.Add(player)) return false;
                }
                if (!players.Contains(receipt.Player)) return false;
                HashSet<ulong> resolved = new HashSet<ulong>();
                foreach (ulong player in receipt.ContinuedPlayers)
                {
                    if (!players.Contains(player) || !resolved.Add(player)) return false;
                }
                foreach (ulong player in receipt.WaivedPlayers)
                {
                    if (!players.Contains(player) || !resolved.Add(player)) return false;
                }
                if (receipt.Phase == PoliceBailPhase.Completed && resolved.Count != players.Count)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Order matters. A valid in-memory state is kept as is. A journal for the same day and
        /// chapter that fails validation throws rather than recapturing original cash. A valid
        /// journal is restored. Otherwise a new basis is made from the starting money with a fresh
        /// epoch. dayStartNativeJson must be set first, since it is stored and hashed.
        /// </summary>
        void RememberPoliceBailBasis(SaveData starting, GameManager manager)
        {
            string chapter = PoliceChapterKey();
            if (starting == null || manager == null || chapter == null)
            {
                return;
            }
            int day = manager.daysPassed + 1;
            if (ValidPoliceBailState(policeBailState, starting, day, chapter))
            {
                return;
            }
            PoliceBailJournalState saved = policeBailJournal == null
                ? null
                : policeBailJournal.Load(starting.saveName, starting.seed);
            // A journal from another day or chapter is not an error; it falls through and is
            // replaced below.
            if (saved != null && saved.Day == day && saved.ChapterKey == chapter &&
                !ValidPoliceBailState(saved, starting, day, chapter))
            {
                throw new InvalidDataException(
                    "Same-day bail journal is invalid; original cash cannot be replaced.");
            }
            if (ValidPoliceBailState(saved, starting, day, chapter))
            {
                RestorePoliceBailState(saved);
                return;
            }
            BigNumber original = starting.GetMoney();
            if (!PoliceBailCash.Usable(original))
            {
                throw new InvalidDataException("Original day-start cash is unavailable.");
            }
            // Fully qualified because the Guid constant on this class hides the System.Guid type
            // here; "N" gives the 32-char epoch the validator requires.
            string epoch = System.Guid.NewGuid().ToString("N");
            string financial = PoliceFinancialDayKey(starting, day, chapter, epoch);
            policeBailState = new PoliceBailJournalState
            {
                SaveName = starting.saveName,
                Seed = starting.seed,
                Day = day,
                RunEpoch = epoch,
                ChapterKey = chapter,
                FinancialDayKey = financial,
                OriginalCashMantissa = original.Mantissa,
                OriginalCashExponent = original.Exponent,
                OriginalCashKey = PoliceOriginalCashKey(financial, original),
                RestartNativeJson = dayStartNativeJson,
                RestartNativeHash = ChaosSave.Hash(dayStartNativeJson)
            };
            // A new coordinator and a cleared plan and resume flag keep no bail state from a
            // previous day attached to the new financial key.
            policeBail = new PoliceBailCoordinator();
            policeBailPlan = null;
            policeBailResume = false;
            policeBail.BindDay(session, financial, Time.unscaledTime);
            // Persisting at once lets a restart on the same day restore this basis instead of
            // capturing a different starting cash.
            WritePoliceBailJournal();
        }
    }
}
