/*
 * Runs the host-side session controls: a party vote that restarts the current casino day from its
 * start snapshot, and a host-only reset that replaces the run with a chosen day and shared cash.
 * Each request first passes SessionControlHold, which returns the first blocking reason as text.
 * Voter identity comes from one proof per Mirror connection, built from connection, identity and
 * profile state and resolved by SessionIdentity into a capped roster. CaptureRestartBaseline
 * stores the day-start JSON. A passed vote reaches TryFinishRestartVote, which calls
 * StartSessionReload; that writes a recovery backup, applies data and reloads Home.
 * TickSessionControls then waits for the new Home scene and writes pendingHomeRestore a second
 * time, sharing sessionResetActive, pendingHomeRestore and restartVote with the other methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using ChaosNight.Core;
using Mirror;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChaosNight
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reads the game manager and its transition flag through reflection fields. If the
        /// instance or either field cannot be read it reports true, so callers treat an unreadable
        /// state as a scene change in progress and hold back.
        /// </summary>
        bool NativeTransitioning
        {
            get
            {
                var manager = NativeManagerInstanceField == null
                    ? null : NativeManagerInstanceField.GetValue(null) as GameManager;
                return manager == null || NativeTransitionField == null
                    || (bool)NativeTransitionField.GetValue(manager);
            }
        }

        /// <summary>
        /// Collapses the roster attempt to null on any failure and drops the status.
        /// ReconcileVoteRoster and the tick's readiness checks read null as the party not being
        /// synced.
        /// </summary>
        ulong[] ConnectedVoters()
        {
            ulong[] players;
            SessionIdentityStatus ignored;
            return TryConnectedVoters(out players, out ignored) ? players : null;
        }

        /// <summary>
        /// Builds one proof per server connection and passes them to SessionIdentity.TryRoster
        /// under the same member cap. Once the count passes VoteCoordinator.MaximumMembers it stops
        /// early with TooManyPlayers. players is set to an empty array first, so the out value is
        /// not null on that early return.
        /// </summary>
        bool TryConnectedVoters(out ulong[] players, out SessionIdentityStatus status)
        {
            players = new ulong[0];
            status = SessionIdentityStatus.Ready;
            var proofs = new List<SessionPlayerIdentity>();
            foreach (var connection in NetworkServer.connections.Values)
            {
                proofs.Add(SessionPlayerProof(connection));
                if (proofs.Count > VoteCoordinator.MaximumMembers)
                {
                    status = SessionIdentityStatus.TooManyPlayers;
                    return false;
                }
            }
            return SessionIdentity.TryRoster(
                proofs, VoteCoordinator.MaximumMembers, out players, out status);
        }

        /// <summary>
        /// Gathers raw facts about one connection and leaves judging them to SessionIdentity. Each
        /// early return keeps the later fields at their defaults; a null connection, for example,
        /// yields a proof with only HasConnection false.
        /// </summary>
        static SessionPlayerIdentity SessionPlayerProof(NetworkConnectionToClient connection)
        {
            var proof = new SessionPlayerIdentity
            {
                HasConnection = connection != null
            };
            if (connection == null)
                return proof;
            NetworkConnectionToClient currentConnection;
            // The server table must still map this connection id to this very object, so a stale
            // connection object whose id now belongs to another client does not count as live.
            proof.LiveConnection = NetworkServer.active
                && NetworkServer.connections.TryGetValue(
                    connection.connectionId, out currentConnection)
                && ReferenceEquals(currentConnection, connection);
            proof.Authenticated = connection.isAuthenticated;
            proof.Ready = connection.isReady;

            var identity = connection.identity;
            proof.HasIdentity = identity != null;
            if (identity == null)
                return proof;
            // The identity must point back to this connection as its owner, and it must be the
            // object registered under its nonzero netId in the spawned table.
            proof.OwnsIdentity = ReferenceEquals(identity.connectionToClient, connection);
            NetworkIdentity spawned;
            proof.SpawnedIdentity = identity.netId != 0
                && NetworkServer.spawned.TryGetValue(identity.netId, out spawned)
                && ReferenceEquals(spawned, identity);

            var profile = identity.GetComponent<PlayerProfile>();
            proof.HasProfile = profile != null;
            if (profile == null)
                return proof;
            // The profile must be running on the server and attached to this same identity, or its
            // Steam ID is not tied to the connection.
            proof.ProfileOwnsIdentity = profile.isServer
                && ReferenceEquals(profile.netIdentity, identity);
            proof.ProfileSteamId = profile.steamId;
            proof.ProfileHasSynced = profile.hasSynced;
            proof.IsLocal = ReferenceEquals(connection, NetworkServer.localConnection);
            // For the host's own connection the client-side local player must be this identity.
            // The Steam user ID is read only when SteamManager is initialized; otherwise
            // LocalSteamId keeps its default.
            if (proof.IsLocal)
            {
                proof.LocalPlayerMatches = NetworkClient.isConnected
                    && NetworkClient.ready
                    && profile.isLocalPlayer
                    && ReferenceEquals(NetworkClient.localPlayer, identity);
                if (SteamManager.Initialized)
                    proof.LocalSteamId = SteamUser.GetSteamID().m_SteamID;
            }
            else
            {
                // For a remote guest the proof records whether the active transport is the
                // FizzySteamworks type, checking both its full type name and its assembly name,
                // together with the connection address that SessionIdentity can compare against
                // the profile.
                var transport = Transport.active;
                proof.SteamTransport = transport != null
                    && transport.GetType().FullName == "Mirror.FizzySteam.FizzySteamworks"
                    && transport.GetType().Assembly.GetName().Name
                        == "FizzySteamworks";
                proof.RemoteSteamAddress = connection.address;
            }
            return proof;
        }

        /// <summary>
        /// Returns the first reason that blocks a restart (restart true) or a fresh run (false), or
        /// null when the request may go ahead. The order sets which message is shown: a guest sees
        /// the host-only message even when no save is loaded. A restart needs the Casino state,
        /// while a fresh run also accepts Home. AddSessionControls calls this for every view build
        /// to enable buttons and fill hints.
        /// </summary>
        string SessionControlHold(bool restart)
        {
            if (!NetworkServer.active)
                return "Only the connected host can use this.";
            if (!compatible || network == null || !network.ReadyForChaos)
                return "Everyone must be connected with the same Chaos Night version.";
            if (sessionResetActive || NativeTransitioning)
                return "Wait for the current scene change to finish.";
            if (PoliceBailBlocking)
                return "Finish the shared bail restart first.";
            var manager = Extensions.NetworkSingleton<GameManager>.Instance;
            if (manager == null
                || Extensions.NetworkSingleton<SaveManager>.Instance == null
                || GetSaveData() == null)
                return "Load a saved run first.";
            if (restart && manager.state != GameState.Casino)
                return "Start a casino day first.";
            if (!restart && manager.state != GameState.Casino
                && manager.state != GameState.Home)
                return "Available in the house or during a casino day.";
            ulong[] ignoredPlayers;
            SessionIdentityStatus identityStatus;
            if (!TryConnectedVoters(out ignoredPlayers, out identityStatus))
                return SessionIdentity.HoldMessage(identityStatus);
            if (restart)
            {
                // The baseline is tagged with daysPassed + 1 when captured. With daysPassed 4 the
                // snapshot must carry tag 5 and non-empty JSON; a snapshot from an earlier day
                // fails here.
                if (dayStartNativeDay != manager.daysPassed + 1
                    || string.IsNullOrEmpty(dayStartNativeJson))
                    return "The restart snapshot is available from the next casino day. Older mid-day saves have no full snapshot.";
            }
            // Checked last, so a run that is not yet ready reports that problem before any open
            // wagers are mentioned.
            if (HasPendingWagers)
                return "Finish or cancel all current casino games first.";
            return null;
        }

        /// <summary>
        /// Serializes the live save and manager state into indented JSON and rejects anything over
        /// 65536 UTF-8 bytes. Only after that check are the JSON and its day tag stored, followed
        /// by the bail basis. Any failure clears both fields, so SessionControlHold reports that no
        /// snapshot exists rather than offering stale data. Nothing is captured while this instance
        /// is not the host, is incompatible or is mid-reset, so a reload never overwrites the
        /// baseline it restores.
        /// </summary>
        internal void CaptureRestartBaseline(GameManager manager)
        {
            if (!NetworkServer.active || !compatible || sessionResetActive)
                return;
            try
            {
                var snapshot = NativeSessionReset.CaptureLive(
                    Extensions.NetworkSingleton<SaveManager>.Instance, manager);
                var json = JsonUtility.ToJson(snapshot, true);
                if (System.Text.Encoding.UTF8.GetByteCount(json)
                    > 65536)
                    throw new InvalidDataException(
                        "Start-of-day snapshot exceeds 64 KiB.");
                dayStartNativeJson = json;
                dayStartNativeDay = manager.daysPassed + 1;
                RememberPoliceBailBasis(snapshot, manager);
            }
            catch (Exception error)
            {
                dayStartNativeJson = null;
                dayStartNativeDay = 0;
                Logger.LogWarning("Restart snapshot unavailable: "
                    + error.GetType().Name + ": " + error.Message);
            }
        }

        /// <summary>
        /// A host ID of 0 means the local player did not resolve, and the request is dropped
        /// without a note. A new coordinator is made whenever the stored one belongs to a different
        /// session epoch, so ballots never carry across sessions.
        /// </summary>
        void RequestRestartVote()
        {
            var hold = SessionControlHold(true);
            if (hold != null)
            {
                sessionControlNote = hold;
                Present();
                return;
            }
            var host = LocalPlayerId();
            if (host == 0)
                return;
            if (restartVote == null || restartVote.State.Epoch != session)
                restartVote = new VoteCoordinator(session, host);
            if (restartVote.Start(host, ConnectedVoters(),
                "Restart day " + dayStartNativeDay + "?"))
            {
                // Clearing resetWaitGames makes the next finish attempt rescan the scene for
                // running games. Clearing restartCompleted resets the status text for this vote.
                resetWaitGames = null;
                restartCompleted = false;
                sessionControlNote = null;
                Changed(); network.Broadcast(); Present();
            }
        }

        /// <summary>
        /// Only the host can cancel here; the coordinator decides whether the local player ID is
        /// allowed to. A successful cancel is broadcast so guests see the closed vote.
        /// </summary>
        void CancelRestartVote()
        {
            if (NetworkServer.active && restartVote != null
                && restartVote.Cancel(LocalPlayerId()))
            {
                sessionControlNote = "Restart vote cancelled. The day continues.";
                Changed(); network.Broadcast(); Present();
            }
        }

        /// <summary>
        /// CurrentVoteId &lt;= 0 means no vote is on screen. A guest checks eligibility against the
        /// last view it received and sends its guestSession epoch; the host casts directly with its
        /// own session epoch.
        /// </summary>
        void CastLocalVote(bool yes)
        {
            if (ui == null || ui.CurrentVoteId <= 0)
                return;
            if (!NetworkServer.active)
            {
                if (guestView != null && CanPlayerVote(guestView, LocalPlayerId()) && network != null)
                    network.GuestSendVote(ui.CurrentVoteId, guestSession, yes);
            }
            else
                CastVote(ui.CurrentVoteId, session, LocalPlayerId(), yes);
        }

        /// <summary>
        /// The voter ID comes from resolving the connection proof, not from the message, so a guest
        /// can vote only as the player its connection resolves to.
        /// </summary>
        void ReceiveVote(int id, string epoch, bool yes, NetworkConnectionToClient connection)
        {
            ulong player;
            if (!SessionIdentity.TryResolve(SessionPlayerProof(connection), out player))
                return;
            CastVote(id, epoch, player, yes);
        }

        void ReceiveAction(int action, int index, NetworkConnectionToClient connection)
        {
            ulong player;
            // As with votes, only a guest whose connection proof resolves may act.
            if (!SessionIdentity.TryResolve(SessionPlayerProof(connection), out player))
                return;
            OnAction(action, index);
        }

        /// <summary>
        /// The roster is reconciled before each ballot so that players who left or joined are
        /// reflected. If the roster cannot be resolved the ballot is dropped. Cast checks the epoch
        /// and vote id, and only an accepted ballot is broadcast and followed by a finish attempt.
        /// </summary>
        void CastVote(int id, string epoch, ulong player, bool yes)
        {
            if (!NetworkServer.active || sessionResetActive
                || restartVote == null || network == null || !network.ReadyForChaos)
                return;
            if (!ReconcileVoteRoster())
                return;
            if (!restartVote.Cast(epoch, id, player, yes))
                return;
            Changed(); network.Broadcast(); Present();
            TryFinishRestartVote();
        }

        /// <summary>
        /// Only a passed, unconsumed vote continues. The roster is reconciled a second time and the
        /// status rechecked because reconciling can change the outcome. A current hold is shown
        /// with the "Vote passed." prefix, and the vote stays pending consumption until a later
        /// tick.
        /// </summary>
        void TryFinishRestartVote()
        {
            if (restartVote == null
                || restartVote.State.Status != VoteStatus.Passed
                || restartVote.State.Consumed)
                return;
            if (!ReconcileVoteRoster()
                || restartVote.State.Status != VoteStatus.Passed)
                return;
            var hold = SessionControlHold(true);
            if (hold != null)
            {
                sessionControlNote = "Vote passed. " + hold; Changed();
                return;
            }
            // The list of game objects is found once per vote, since RequestRestartVote resets it,
            // and reused on later ticks. Destroyed entries compare equal to null and are skipped.
            if (resetWaitGames == null)
                resetWaitGames = UnityEngine.Object.FindObjectsByType<GameBase>(
                    FindObjectsSortMode.None);
            foreach (var game in resetWaitGames)
            {
                if (game != null && game.isPlaying)
                {
                    sessionControlNote = "Vote passed. Finish or cancel current casino games to restart.";
                    Changed();
                    return;
                }
            }
            try
            {
                // The snapshot must match the live run: the same saveName, and daysPassed + 1
                // equal to the stored day tag. A mismatch cancels the vote instead of restoring
                // another run's progress.
                var snapshot = JsonUtility.FromJson<SaveData>(dayStartNativeJson);
                var live = GetSaveData();
                if (snapshot == null || live == null
                    || snapshot.saveName != live.saveName
                    || snapshot.daysPassed + 1 != dayStartNativeDay)
                {
                    restartVote.Cancel(LocalPlayerId());
                    sessionControlNote = "Restart cancelled: the saved starting progress does not match this run.";
                    Changed(); return;
                }
                // The vote is marked consumed before the reload begins, so later ticks cannot
                // start a second reload. If consuming fails, the method returns and nothing is
                // reloaded.
                if (!restartVote.TryConsumePassed(session, restartVote.State.Id))
                    return;
                StartSessionReload(snapshot, false);
            }
            catch (Exception error)
            {
                sessionControlNote = "Restart could not finish: " + error.Message;
                Logger.LogError(error);
                Changed(); Present();
            }
        }

        /// <summary>
        /// Blocks new wagers during a reset, during a bail restart, and in the window between a
        /// vote passing and being consumed. In that window TryFinishRestartVote is waiting for
        /// running games to end, so no new game can start.
        /// </summary>
        internal bool BlockNewWagers
        {
            get
            {
                return sessionResetActive || PoliceBailBlocking
                    || (restartVote != null
                        && restartVote.State.Status == VoteStatus.Passed
                        && !restartVote.State.Consumed);
            }
        }

        /// <summary>
        /// Scans the scene afresh on every call, unlike the list cached in resetWaitGames for a
        /// vote.
        /// </summary>
        bool AnyCasinoGameRunning()
        {
            foreach (var game in UnityEngine.Object.FindObjectsByType<GameBase>(
                FindObjectsSortMode.None))
                if (game != null && game.isPlaying)
                    return true;
            return false;
        }

        /// <summary>
        /// lastRecoveryPath is cleared first so the catch below can tell whether StartSessionReload
        /// got as far as writing a backup. Checks run in this order: hold, open vote, day, cash,
        /// display range, running games. Each failure leaves a note and changes nothing.
        /// </summary>
        void OnFreshRun(string dayText, string moneyText)
        {
            lastRecoveryPath = null;
            var hold = SessionControlHold(false);
            if (hold != null)
            {
                sessionControlNote = hold; Present();
                return;
            }
            if (restartVote != null
                && (restartVote.State.Status == VoteStatus.Pending
                    || (restartVote.State.Status == VoteStatus.Passed
                        && !restartVote.State.Consumed)))
            {
                sessionControlNote = "Cancel the restart vote before replacing the run.";
                Present();
                return;
            }
            int day;
            if (!SessionInput.TryDay(dayText, out day))
            {
                sessionControlNote = "Enter a whole day from 1 to 9999.";
                Present();
                return;
            }
            double finiteAmount;
            long exponent;
            if (!SessionInput.TryCash(moneyText, out finiteAmount, out exponent))
            {
                sessionControlNote = "Enter cash such as 1000, 1.5K or 2M. Use a decimal point; zero is allowed.";
                Present();
                return;
            }
            // The parsed cash is rejected if converting it to double overflows to infinity, gives
            // NaN, or turns a positive amount into zero or less, because the game could not
            // display such a value.
            var money = new BigNumber(finiteAmount, exponent);
            var converted = money.ToDouble();
            if (double.IsInfinity(converted) || double.IsNaN(converted)
                || (finiteAmount > 0.0 && converted <= 0.0))
            {
                sessionControlNote = "That cash amount cannot be displayed safely by the game.";
                Present();
                return;
            }
            if (AnyCasinoGameRunning())
            {
                sessionControlNote = "Finish or cancel all current casino games first.";
                Present();
                return;
            }
            try
            {
                StartSessionReload(NativeSessionReset.PrepareFresh(
                    Extensions.NetworkSingleton<SaveManager>.Instance,
                    Extensions.NetworkSingleton<GameManager>.Instance,
                    day, money), true);
            }
            catch (Exception error)
            {
                // A non-null recovery path means StartSessionReload had already changed state
                // before it failed, so the message points to the backup instead of saying the run
                // is unchanged.
                sessionControlNote = lastRecoveryPath == null
                    ? "The run was not changed: " + error.Message
                    : "The reset could not finish. A recovery backup was retained.";
                Logger.LogWarning(error);
                Present();
            }
        }

        /// <summary>
        /// Recovery closures are captured before anything changes. The director closure is always
        /// captured; gun and bail closures are captured only for a fresh run and are no-ops
        /// otherwise. A retry rebuilds the engine from preDayEngineJson when it matches the current
        /// day. The recovery backup is written before any reset flag is set, so a failure there
        /// leaves the session untouched.
        /// </summary>
        void StartSessionReload(SaveData snapshot, bool fresh)
        {
            if (sessionResetActive)
                return;
            var saveManager = Extensions.NetworkSingleton<SaveManager>.Instance;
            var gameManager = Extensions.NetworkSingleton<GameManager>.Instance;
            var restoreDirector = CaptureDirectorRecovery();
            var restoreGun = fresh && gunReload != null
                ? gunReload.CaptureResetRecovery() : () => { };
            var saveBeforeFresh = GetSaveData();
            var restoreBail = fresh && policeBailJournal != null && saveBeforeFresh != null
                ? policeBailJournal.CaptureRecovery(saveBeforeFresh.saveName, saveBeforeFresh.seed)
                : () => { };
            Engine retryEngine = null;
            int retryConsumedDay;
            if (!fresh && HasMatchingRetrySnapshot(
                engine.State.Day, gameManager.daysPassed, preDayEngineJson))
            {
                // Retrying returns the run to the current day's pre-launch
                // engine. Begin a new history for that same day, and carry an
                // already-consumed all-in lock into the fresh engine.
                retryConsumedDay = engine.State.BetItAllConsumedDay
                    == engine.State.Day ? engine.State.Day : -1;
                retryEngine = new Engine(ReadRules());
                retryEngine.Restore(ChaosJson.Read<RunState>(preDayEngineJson));
                if (retryConsumedDay >= 0)
                    retryEngine.PreserveBetItAllUseForDay(retryConsumedDay);
            }
            var currentLive = NativeSessionReset.CaptureLive(saveManager, gameManager);
            var recovery = saves.CreateRecoveryBackup(currentLive.saveName,
                NativePath(currentLive.saveName), JsonUtility.ToJson(currentLive, true),
                Path.Combine(Paths.ConfigPath, "ChaosNight", "recovery"));
            lastRecoveryPath = recovery;
            // Marks the reset as running. The tick uses the stored connection, the old scene
            // handle and the start time to detect a lost host, a finished reload, a 240 second
            // timeout, and diagnostics starting 3 seconds in.
            sessionResetActive = true;
            resetHostConnection = NetworkServer.localConnection;
            previousHomeSceneHandle = (int)SceneManager.GetActiveScene().handle;
            resetStartedAt = Time.unscaledTime;
            nextResetDiagnostic = resetStartedAt + 3f;
            pendingHomeRestore = snapshot;
            sessionControlNote = fresh
                ? "Starting a fresh day " + (snapshot.daysPassed + 1)
                    + " with your chosen shared cash."
                : "Vote passed. Restoring day " + dayStartNativeDay
                    + " to its starting progress.";
            ui.CloseForSessionReload();
            RefreshOverlayInput();
            try
            {
                // A restart also resets in-memory day state: native target and duration, the
                // engine swapped in for a retry with its staged shop spend, the day flags, the
                // day's chaos cash, and open wagers.
                if (!fresh)
                {
                    RestoreNativeTarget(gameManager);
                    RestoreDuration(gameManager);
                    if (retryEngine != null)
                    {
                        engine = retryEngine;
                        stagedShopSpend = preDayShopSpend;
                    }
                    skippedNativeDay = -1;
                    inDay = false;
                    daySuspended = false;
                    nativeChaosCashDay = BigNumber.Zero;
                    wagers.Clear();
                }
                // The snapshot is written and checkpointed before ReloadHome starts the scene
                // load. TickSessionControls writes it again once the new Home scene is ready.
                NativeSessionReset.ApplyData(saveManager, snapshot, fresh);
                if (fresh && gunReload != null)
                    gunReload.StartFreshRun();
                if (fresh)
                    BeginPoliceBailFresh(snapshot);
                checkpointLoaded = true;
                lastSave = snapshot.saveName;
                holdReason = null;
                SaveCheckpoint(GetSaveData());
                EnsurePoliceBailCheckpoint(snapshot);
                Changed();
                network.Broadcast();
                Present();
                Logger.LogInfo("Session reset recovery backup: " + recovery);
                NativeSessionReset.ReloadHome(gameManager);
            }
            catch
            {
                // pendingHomeRestore is cleared first so the tick cannot apply a half-started
                // reset. The captured live data is then reapplied, and each recovery closure runs
                // in its own try so that one failure does not skip the others. The reset flag is
                // cleared, and the error is rethrown for the caller's message.
                pendingHomeRestore = null;
                try
                {
                    try
                    {
                        NativeSessionReset.ApplyData(saveManager, currentLive, false);
                    }
                    catch (Exception rollbackError)
                    {
                        Logger.LogError("Session reset rollback failed; recovery backup retained: " + rollbackError);
                    }
                }
                finally
                {
                    try { restoreDirector(); SaveCheckpoint(GetSaveData()); WritePoliceBailJournal(); }
                    catch (Exception directorError) { Logger.LogError("Director recovery failed; its backup was retained: " + directorError); }
                    try { restoreBail(); }
                    catch (Exception bailError) { Logger.LogError("Bail journal recovery failed; its backup was retained: " + bailError); }
                    try { restoreGun(); }
                    catch (Exception gunError) { Logger.LogError("Magazine recovery failed; its backup was retained: " + gunError); }
                    sessionResetActive = false;
                }
                throw;
            }
        }

        /// <summary>
        /// Has two modes. While a reset runs, it waits for the reloaded Home scene and then applies
        /// the final write. Otherwise it watches an open restart vote and cancels it or finishes
        /// it.
        /// </summary>
        void TickSessionControls()
        {
            if (sessionResetActive)
            {
                // The reset is dropped when hosting stops or the local connection object is
                // replaced, because the reload can no longer finish under this host.
                if (!NetworkServer.active || !ReferenceEquals(
                    resetHostConnection, NetworkServer.localConnection))
                {
                    sessionResetActive = false;
                    pendingHomeRestore = null;
                    return;
                }
                // Unscaled time is used so that pausing or a changed time scale does not stretch
                // the 240 second limit.
                if (Time.unscaledTime - resetStartedAt > 240f)
                {
                    sessionResetActive = false; pendingHomeRestore = null;
                    sessionControlNote = "The scene reload did not finish. A recovery backup was retained.";
                    if (PoliceBailBlocking)
                        HoldPoliceBail(sessionControlNote);
                    Changed();
                    return;
                }
                var saveManager = Extensions.NetworkSingleton<SaveManager>.Instance;
                var gameManager = Extensions.NetworkSingleton<GameManager>.Instance;
                // Logs the waiting state every 5 seconds, reading scene readiness by reflection
                // and falling back to 0 when the manager or a field is missing.
                if (Time.unscaledTime >= nextResetDiagnostic)
                {
                    nextResetDiagnostic = Time.unscaledTime + 5f;
                    var sceneReady = gameManager == null
                        || SceneReadyField == null
                        ? null : SceneReadyField.GetValue(gameManager) as HashSet<int>;
                    var sceneExpected = gameManager == null
                        || SceneExpectedField == null
                        ? 0 : (int)SceneExpectedField.GetValue(gameManager);
                    Logger.LogInfo("Session reset waiting: scene="
                        + SceneManager.GetActiveScene().name
                        + ", handle=" + SceneManager.GetActiveScene().handle
                        + ", nativeTransition=" + NativeTransitioning
                        + ", mirrorLoading=" + NetworkServer.isLoadingScene
                        + ", nativeLoaded=" + (saveManager != null && NativeLoadedField != null
                            && (bool)NativeLoadedField.GetValue(saveManager))
                        + ", sceneReady=" + (sceneReady == null ? 0 : sceneReady.Count)
                        + "/" + sceneExpected
                        + ", partySynced=" + (ConnectedVoters() != null) + ".");
                }
                if (pendingHomeRestore != null)
                {
                    var scene = SceneManager.GetActiveScene();
                    // The previous scene may still be active for an extra
                    // frame, so the final write requires the new Home scene
                    // and every native readiness gate to be current.
                    if (scene.name == "HomeScene"
                        && scene.handle != (SceneHandle)previousHomeSceneHandle
                        && gameManager != null && gameManager.state == GameState.Home
                        && !NativeTransitioning && saveManager != null
                        && NativeLoadedField != null
                        && (bool)NativeLoadedField.GetValue(saveManager)
                        && ConnectedVoters() != null
                        && NativeHomeInitialized(gameManager))
                    {
                        try
                        {
                            var settledNativeSave = GetSaveData();
                            // The settled native save must still match the pending restore;
                            // otherwise the throw sends control to the failure branch below.
                            if (!ChaosResetTicketBaseline.MatchesPendingRestore(
                                    settledNativeSave, pendingHomeRestore))
                                throw new InvalidOperationException(
                                    "The selected run changed while the reset was loading.");
                            // This second write of the same snapshot follows the scene reload; the
                            // first write happened before ReloadHome.
                            NativeSessionReset.ApplyData(saveManager, pendingHomeRestore, false);
                            checkpointLoaded = true;
                            lastSave = pendingHomeRestore.saveName;
                            nativeChaosCashDay = BigNumber.Zero;
                            inDay = false;
                            daySuspended = false;
                            SaveCheckpoint(GetSaveData());
                            EnsurePoliceBailCheckpoint(pendingHomeRestore);
                            Logger.LogInfo("Session reset completed after native Home readiness: day="
                                + (pendingHomeRestore.daysPassed + 1) + ", handle="
                                + SceneManager.GetActiveScene().handle + ".");
                            sessionControlNote = "Ready in bed on day " + (pendingHomeRestore.daysPassed + 1) + ".";
                            // restartCompleted is set only when a consumed vote led to this reset,
                            // which selects the "The day restarted" status text.
                            if (restartVote != null && restartVote.State.Consumed)
                                restartCompleted = true;
                            pendingHomeRestore = null;
                            sessionResetActive = false;
                            PoliceBailHomeReady();
                            Changed();
                            network.Broadcast();
                            Present();
                        }
                        catch (Exception error)
                        {
                            // A failed final write ends the reset without retrying. A blocking
                            // bail restart is held with the same note.
                            Logger.LogError(error);
                            sessionResetActive = false;
                            pendingHomeRestore = null;
                            sessionControlNote = "The final restore failed. A recovery backup was retained.";
                            if (PoliceBailBlocking)
                                HoldPoliceBail(sessionControlNote);
                            Changed();
                        }
                    }
                }
                return;
            }
            // Vote monitoring runs only on the host, and only for pending votes or passed votes
            // not yet consumed.
            if (!NetworkServer.active || restartVote == null || restartVote.State.Consumed)
                return;
            if (restartVote.State.Status != VoteStatus.Pending
                && restartVote.State.Status != VoteStatus.Passed)
                return;
            var manager = Extensions.NetworkSingleton<GameManager>.Instance;
            // A vote is tied to the current casino day, so leaving the casino day or entering a transition
            // cancels it.
            if (manager == null || manager.state != GameState.Casino || NativeTransitioning)
            {
                if (restartVote.Cancel(LocalPlayerId()))
                {
                    sessionControlNote = "Restart vote cancelled because the day changed.";
                    Changed();
                }
                return;
            }
            // While the network is not ready or the roster cannot be resolved, the vote waits
            // rather than being cancelled.
            if (network == null || !network.ReadyForChaos
                || !ReconcileVoteRoster()) return;
            TryFinishRestartVote();
        }

        /// <summary>
        /// Works on a UiState so a guest can check eligibility against the view it received. The
        /// player must be nonzero, listed as a member, and not yet among the voters.
        /// </summary>
        static bool CanPlayerVote(UiState view, ulong player)
        {
            return view != null && view.VoteActive && player != 0
                && view.VoteMembers != null && view.VoteVoters != null
                && Array.IndexOf(view.VoteMembers, player) >= 0
                && Array.IndexOf(view.VoteVoters, player) < 0;
        }

        /// <summary>
        /// Fills the view from the two holds and the vote state. An open vote, meaning pending or
        /// passed but unconsumed, disables both a new request and a fresh run. VoteRequired is a
        /// strict majority: 5 members give 3, 4 give 3, and 0 gives 0. The default fresh cash is
        /// suggested only to the host.
        /// </summary>
        void AddSessionControls(UiState view)
        {
            var restartHold = SessionControlHold(true);
            var freshHold = SessionControlHold(false);
            bool hasOpenVote = restartVote != null
                && (restartVote.State.Status == VoteStatus.Pending
                    || (restartVote.State.Status == VoteStatus.Passed
                        && !restartVote.State.Consumed));
            view.CanRequestRestartVote = restartHold == null && !hasOpenVote;
            view.CanCancelVote = hasOpenVote && !sessionResetActive;
            view.CanStartFreshRun = freshHold == null && !hasOpenVote;
            view.RestartVoteHint = hasOpenVote
                ? "A vote is open. Every eligible player chooses once; the host may cancel."
                : restartHold ?? "Ask everyone to restart today. More than half of the party must vote Yes.";
            view.FreshRunHint = freshHold ?? sessionControlNote
                ?? "Replaces the current run. A recovery backup is saved before anything changes.";
            view.FreshRunMinDay = 1;
            view.FreshRunMaxDay = NativeSessionReset.MaximumDay;
            view.FreshRunDefaultDay = "1";
            string recommendedCash;
            view.FreshRunDefaultMoney = view.IsHost
                && NativeSessionReset.TryRecommendedFreshCash(
                    Extensions.NetworkSingleton<SaveManager>.Instance, 1, out recommendedCash)
                    ? recommendedCash : "";
            // The member array is cloned, so the view never shares the coordinator's array.
            view.VoteMembers = restartVote == null ? new ulong[0] : (ulong[])restartVote.State.Members.Clone();
            var voters = new List<ulong>();
            if (restartVote != null)
                foreach (var vote in restartVote.State.Ballots)
                    voters.Add(vote.Player);
            view.VoteVoters = voters.ToArray();
            view.VotePlayers = view.VoteMembers.Length;
            view.VoteId = restartVote == null ? 0 : restartVote.State.Id;
            view.VoteEpoch = restartVote == null ? "" : restartVote.State.Epoch;
            view.VoteRequired = view.VotePlayers == 0 ? 0 : view.VotePlayers / 2 + 1;
            view.VoteYes = restartVote == null ? 0 : restartVote.YesCount;
            view.VoteNo = restartVote == null ? 0 : restartVote.NoCount;
            view.VoteActive = restartVote != null && restartVote.State.Status == VoteStatus.Pending;
            view.SessionReloading = sessionResetActive;
            view.VoteClosed = restartVote != null && (restartVote.State.Status == VoteStatus.Failed
                || restartVote.State.Status == VoteStatus.Cancelled
                || (restartVote.State.Status == VoteStatus.Passed && restartVote.State.Consumed));
            view.VoteVisible = restartVote != null && restartVote.State.Id > 0 && !sessionResetActive;
            // Pending shows the prompt. A passed vote shows done or not finished once consumed,
            // and waiting before that. Failed and cancelled votes each have their own text.
            view.VoteStatus = restartVote == null ? "" : restartVote.State.Status == VoteStatus.Pending
                ? restartVote.State.Prompt + "\nReturn to bed with the day's starting progress."
                : restartVote.State.Status == VoteStatus.Passed
                ? restartVote.State.Consumed
                    ? restartCompleted ? "Vote passed. The day restarted." : "Vote passed, but restart did not finish. The host can try a new vote."
                    : "Vote passed. Waiting for casino games to finish."
                : (restartVote.State.Status == VoteStatus.Failed ? "Restart vote failed. The day continues." : "Restart vote cancelled.");
            view.CanVote = CanPlayerVote(view, LocalPlayerId())
                && network != null && network.ReadyForChaos;
            view.VoteHint = "Votes are final. More than half must choose Yes.";
        }

        /// <summary>
        /// Rejects a vote view whose fields disagree. For example, 3 members must give VotePlayers
        /// 3 and VoteRequired 2, yes plus no must equal the voter count, and a positive vote id
        /// needs a 32-character epoch. Members must then be nonzero and unique, and voters must be
        /// unique members.
        /// </summary>
        static void ValidateVoteView(UiState view)
        {
            if (view.VoteMembers == null || view.VoteVoters == null
                || view.VoteMembers.Length > VoteCoordinator.MaximumMembers
                || view.VoteVoters.Length > view.VoteMembers.Length || view.VoteId < 0
                || view.VoteYes < 0 || view.VoteNo < 0
                || view.VotePlayers != view.VoteMembers.Length
                || view.VoteYes + view.VoteNo != view.VoteVoters.Length
                || view.VoteRequired != (view.VotePlayers == 0 ? 0 : view.VotePlayers / 2 + 1)
                || (view.VoteId > 0
                    && (string.IsNullOrEmpty(view.VoteEpoch)
                        || view.VoteEpoch.Length != 32))
                || (view.VoteActive && (view.VoteId <= 0 || view.VotePlayers == 0)))
                throw new InvalidDataException("Invalid restart-vote view.");
            var members = new HashSet<ulong>();
            var seen = new HashSet<ulong>();
            foreach (var player in view.VoteMembers)
            {
                if (player == 0 || !members.Add(player))
                    throw new InvalidDataException("Invalid voter roster.");
            }
            foreach (var player in view.VoteVoters)
            {
                if (!members.Contains(player) || !seen.Add(player))
                    throw new InvalidDataException("Invalid vote receipt.");
            }
        }

        /// <summary>
        /// Returns false when there is no vote or the roster cannot be resolved. Changed is raised
        /// only when the coordinator reports that membership changed.
        /// </summary>
        bool ReconcileVoteRoster()
        {
            if (restartVote == null)
                return false;
            var voters = ConnectedVoters();
            if (voters == null)
                return false;
            if (restartVote.ReconcileMembers(voters))
                Changed();
            return true;
        }

        /// <summary>
        /// Home counts as initialized once at least the expected number of scenes, never fewer than
        /// 1, report ready. Missing reflection fields count as not ready, so the reset keeps
        /// waiting until its timeout.
        /// </summary>
        static bool NativeHomeInitialized(GameManager manager)
        {
            if (SceneReadyField == null || SceneExpectedField == null)
                return false;
            var ready = SceneReadyField.GetValue(manager) as HashSet<int>;
            var expected = (int)SceneExpectedField.GetValue(manager);
            return expected >= 1
                && ready != null && ready.Count >= expected;
        }

        /// <summary>
        /// Returns null unless the game is in a casino day, the reward belongs to an earlier day,
        /// and the current day's snapshot exists. With daysPassed 4, a day-3 reward qualifies and a
        /// day-5 reward does not. The cash is added to the snapshot's money after an overflow check
        /// against BigNumber.MaxValue, and to that player's profit row. The result keeps the same
        /// 65536-byte limit as the baseline.
        /// </summary>
        string PrepareEarlierDayNativeRestart(
            Reward reward, BigNumber cash, GameManager manager)
        {
            if (manager == null || manager.state != GameState.Casino
                || reward.Day >= manager.daysPassed + 1
                || dayStartNativeDay != manager.daysPassed + 1
                || string.IsNullOrEmpty(dayStartNativeJson))
                return null;
            var data = JsonUtility.FromJson<SaveData>(dayStartNativeJson);
            if (data == null || data.GetMoney() > BigNumber.MaxValue - cash)
                throw new InvalidDataException(
                    "Earlier reward cannot fit the restart balance.");
            data.SetMoney(data.GetMoney() + cash);
            if (data.profitHistory == null)
                data.profitHistory = new List<ProfitHistorySaveData>();
            // Formatting with the invariant culture keeps the ID string identical to the stored
            // row IDs it is matched against.
            var steamId = reward.Player.ToString(CultureInfo.InvariantCulture);
            var row = data.profitHistory.Find(item => item.steamId == steamId);
            // A player with no profit row gets a new one, named from the resolved profile or else
            // "Player " plus the ID.
            if (row == null)
            {
                var profile = ResolveRewardPlayer(reward.Player);
                row = new ProfitHistorySaveData
                {
                    steamId = steamId,
                    playerName = profile == null ? "Player " + steamId : profile.playerName
                };
                data.profitHistory.Add(row);
            }
            var oldRecord = new BigNumber(row.profitAmountM, row.profitAmountE);
            var total = oldRecord + cash;
            total.WriteSave(out row.profitAmount, out row.profitAmountM, out row.profitAmountE);
            var result = JsonUtility.ToJson(data, true);
            if (System.Text.Encoding.UTF8.GetByteCount(result)
                > 65536)
                throw new InvalidDataException(
                    "Restart receipt exceeds its save limit.");
            return result;
        }
    }
}
