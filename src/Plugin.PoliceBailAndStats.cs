/*
 * Runs the police bail feature and the wager statistics ledgers for a networked casino game.
 * LoadPoliceBailCheckpoint or BeginPoliceBailFresh builds the day's journal state
 * (policeBailState) and binds a fresh PoliceBailCoordinator (policeBail) to a financial day key.
 * QueuePoliceBail reserves a plan and journals it. TickPoliceBail then waits until wagers settle,
 * records the incident as consumed and reloads the session from the day-start snapshot.
 * PoliceBailHomeReady and client continue messages advance the receipt, and each step is persisted
 * through PoliceBailChanged. The stats half keeps a lifetime ledger per local Steam ID and a run
 * ledger per save, and records successful gamble charges against them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using ChaosNight.Core;
using HarmonyLib;
using MoreMountains.Tools;
using Mirror;
using Newtonsoft.Json;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace ChaosNight
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
// PoliceBail
        private void LoadPoliceBailCheckpoint(ChaosCheckpoint checkpoint, SaveData data)
        {
            // Nothing loads without a chapter key, a game manager and save data; the bail day is
            // one past the native day count, so daysPassed 4 gives day 5.
            string key = PoliceChapterKey();
            GameManager game = GameManager.Instance;
            if (key == null || game == null || data == null) return;
            int day = game.daysPassed + 1;
            PoliceBailJournalState journaled = null;
            // The journal copy embedded in the checkpoint is only the first candidate; the live
            // journal below can replace it.
            if (checkpoint != null && !string.IsNullOrEmpty(checkpoint.PoliceBailJson))
                journaled = ChaosJson.Read<PoliceBailJournalState>(checkpoint.PoliceBailJson);
            // The live journal on disk is looked up by save name and seed, independently of the
            // checkpoint.
            PoliceBailJournalState live = policeBailJournal == null ? null
                : policeBailJournal.Load(data.saveName, data.seed);
            // A live journal that claims this day and chapter but fails validation throws rather
            // than silently falling back to the older checkpoint copy.
            if (live != null && live.Day == day && live.ChapterKey == key && !ValidPoliceBailState(live, data, day, key))
                throw new InvalidDataException("Same-day bail recovery journal is invalid.");
            // A valid live journal takes priority over the checkpoint's embedded copy.
            if (ValidPoliceBailState(live, data, day, key)) journaled = live;
            // Restoring a valid journal ends the load; otherwise a new state is built only if the
            // checkpoint carries a matching native baseline.
            if (ValidPoliceBailState(journaled, data, day, key)) { RestorePoliceBailState(journaled); return; }
            // The baseline is trusted only when checkpoint, save data, game manager and engine all
            // agree on the same day, that day is open and not ended, and a day-start snapshot text
            // exists.
            if (checkpoint != null && checkpoint.HasNativeBaseline && checkpoint.NativeDays == data.daysPassed
                && checkpoint.NativeDays == game.daysPassed && checkpoint.DayStartNativeDay == day
                && !string.IsNullOrEmpty(checkpoint.DayStartNativeJson)
                && engine != null && engine.State.DayOpen && !engine.State.DayEnded && engine.State.Day == day) {
                // Starting cash is rebuilt from the mantissa and exponent stored in the
                // checkpoint, and it must pass PoliceBailCash.Usable before anything is written.
                BigNumber money = new BigNumber(checkpoint.NativeStartBalanceMantissa,
                    checkpoint.NativeStartBalanceExponent);
                if (!PoliceBailCash.Usable(money)) throw new InvalidDataException(
                    "The paired original cash baseline is invalid.");
                // The restart snapshot must belong to the same save name and seed and hold the
                // previous day's count, so its daysPassed + 1 equals day.
                SaveData restart = JsonUtility.FromJson<SaveData>(checkpoint.DayStartNativeJson);
                if (restart == null || restart.saveName != data.saveName || restart.seed != data.seed
                    || restart.daysPassed + 1 != day) throw new InvalidDataException(
                    "The paired restart snapshot is not the current day.");
                // A new epoch per build makes the financial day key distinct even when save, day
                // and chapter repeat.
                string epoch = System.Guid.NewGuid().ToString("N");
                string financial = PoliceFinancialDayKey(data, day, key, epoch);
                // The restart snapshot text and its hash are stored together with the original
                // cash and its key, so a later restore can rebuild the day without the checkpoint.
                policeBailState = new PoliceBailJournalState {
                    SaveName = data.saveName, Seed = data.seed, Day = day, ChapterKey = key,
                    RunEpoch = epoch, FinancialDayKey = financial,
                    OriginalCashMantissa = money.Mantissa, OriginalCashExponent = money.Exponent,
                    OriginalCashKey = PoliceOriginalCashKey(financial, money),
                    RestartNativeJson = checkpoint.DayStartNativeJson,
                    RestartNativeHash = ChaosSave.Hash(checkpoint.DayStartNativeJson)
                };
                // The coordinator is replaced and bound before the journal is written, so the
                // first journal carries counters from a coordinator tied to this financial key.
                policeBail = new PoliceBailCoordinator();
                policeBail.BindDay(session, financial, Time.unscaledTime);
                WritePoliceBailJournal();
            }
        }

        /// <summary>
        /// Rebuilds the runtime bail state from a journal record; callers pass records that have
        /// already been validated or captured earlier.
        /// </summary>
        private void RestorePoliceBailState(PoliceBailJournalState value)
        {
            // The stored state is rebuilt from the serialized form instead of keeping the caller's
            // instance.
            policeBailState = ChaosJson.Read<PoliceBailJournalState>(ChaosJson.Write(value));
            // Only incidents tagged with the current generation survive; records from an earlier
            // generation are dropped both here and from the coordinator below.
            List<PoliceBailIncidentRecord> kept = new List<PoliceBailIncidentRecord>();
            foreach (PoliceBailIncidentRecord item in policeBailState.Incidents)
                if (item.Generation == policeBailGeneration) kept.Add(item);
            policeBailState.Incidents = kept.ToArray();
            // The journal's restart snapshot fills the day-start fields only when none is already
            // held.
            if (string.IsNullOrEmpty(dayStartNativeJson)) {
                dayStartNativeJson = value.RestartNativeJson;
                dayStartNativeDay = value.Day;
            }
            // Any previous plan is discarded; a counter pair rejected by RestoreCounters aborts
            // the whole restore.
            policeBail = new PoliceBailCoordinator();
            policeBailPlan = null;
            policeBail.BindDay(session, value.FinancialDayKey, Time.unscaledTime);
            if (!policeBail.RestoreCounters(value.LastRequestId, value.LastRevision))
                throw new InvalidDataException("Invalid bail request sequence.");
            // Committed incidents are replayed so the coordinator knows which incidents of this
            // generation were already used.
            foreach (PoliceBailIncidentRecord item in value.Incidents)
                if (item.Generation == policeBailGeneration)
                    policeBail.RestoreCommitted(item.Player, item.Incident, value.FinancialDayKey);
            PoliceBailSnapshot receipt = value.Receipt;
            policeBailResume = false;
            // Only in-progress phases are restored into a receipt; None, Cancelled or any other
            // phase leaves the plan null and resume off.
            if (receipt != null && (receipt.Phase == PoliceBailPhase.Reserved
                || receipt.Phase == PoliceBailPhase.AwaitingHome
                || receipt.Phase == PoliceBailPhase.WaitingForContinue
                || receipt.Phase == PoliceBailPhase.Held)) {
                if (!policeBail.RestoreReceipt(receipt, Time.unscaledTime, out policeBailPlan))
                    throw new InvalidDataException("Bail receipt recovery failed validation.");
                // Resume lets TickPoliceBail run the session reload again for a receipt recovered
                // in AwaitingHome; without it only a Reserved receipt reaches the reload.
                policeBailResume = receipt.Phase == PoliceBailPhase.Reserved
                    || receipt.Phase == PoliceBailPhase.AwaitingHome;
            }
        }

        private void WritePoliceBailJournal()
        {
            // Writing requires both a state and a journal; with either missing nothing is
            // persisted and events are not drained.
            if (policeBailState == null || policeBailJournal == null) return;
            PoliceBailSnapshot snapshot = policeBail.Snapshot();
            policeBailState.LastRequestId = policeBail.LastRequestId;
            policeBailState.LastRevision = policeBail.CurrentRevision;
            // None and Cancelled are stored as no receipt, so a reload sees no bail in progress.
            policeBailState.Receipt = snapshot.Phase == PoliceBailPhase.None
                || snapshot.Phase == PoliceBailPhase.Cancelled ? null : snapshot;
            policeBailJournal.Write(policeBailState);
            // Events are drained only after the write succeeds; a throwing write leaves them for
            // the caller to handle.
            policeBail.DrainEvents();
        }

        /// <summary>
        /// Returns null when bail may be requested, otherwise the message to show; checks run from
        /// network readiness, through game state, crew membership and journal readiness, to the
        /// restart vote.
        /// </summary>
        private string PoliceBailHold(ulong player)
        {
            if (!NetworkServer.active || !compatible || network == null || !network.ReadyForChaos
                || !string.IsNullOrEmpty(holdReason)) return "Bail is unavailable.";
            GameManager game = GameManager.Instance;
            SaveData data = GetSaveData();
            if (game == null || game.state != GameState.Casino || data == null
                || SaveManager.Instance == null || sessionResetActive || NativeTransitioning
                || PoliceBailBlocking) return "Wait for the current transition.";
            ulong[] voters;
            SessionIdentityStatus status;
            // The requesting player must be non-zero and among the currently connected voters.
            if (player == 0 || !TryConnectedVoters(out voters, out status)
                || Array.IndexOf(voters, player) < 0) return "The connected crew is not ready.";
            string key = PoliceChapterKey();
            // Bail needs a valid journal and a day-start snapshot for the current day, so a
            // session loaded mid-day without a baseline is refused until the next full day.
            if (key == null || !ValidPoliceBailState(policeBailState, data, game.daysPassed + 1, key)
                || dayStartNativeDay != game.daysPassed + 1 || string.IsNullOrEmpty(dayStartNativeJson))
                return "Original starting cash will be available from the next full casino day.";
            if (restartVote != null && (restartVote.State.Status == VoteStatus.Pending
                || restartVote.State.Status == VoteStatus.Passed))
                return "Finish the restart vote first.";
            return null;
        }

        public string PoliceBailQuote(ulong player)
        {
            // Any hold, or any exception while computing the fee, yields null, so the caller
            // cannot tell a refusal from a failure.
            try { return PoliceBailHold(player) == null
                ? MoneyFormatter.FormatWithDollar(PoliceBailCash.Fee(PoliceOriginalCash), false) : null; }
            catch (Exception exception) {
                Logger.LogWarning("Bail quote held: " + exception.GetType().Name);
                return null;
            }
        }

        public bool QueuePoliceBail(ulong player, int incident, string reason)
        {
            // Only the exact strings "Surrender" and "Arrest" are accepted, and the incident
            // number must be positive.
            PoliceBailReason kind;
            if (reason == "Surrender") kind = PoliceBailReason.Surrender;
            else if (reason == "Arrest") kind = PoliceBailReason.Arrest;
            else return false;
            // The committed-incident cap is checked before the crew is read.
            if (incident <= 0 || PoliceBailHold(player) != null || policeBailState.Incidents.Length >= PoliceBailCoordinator.MaximumCommittedIncidents)
                return false;
            ulong[] voters;
            SessionIdentityStatus status;
            if (!TryConnectedVoters(out voters, out status)) return false;
            PoliceBailPlan plan;
            // The plan is prepared against the original cash key and the voters connected right
            // now.
            if (!policeBail.TryPrepare(player, incident, kind, policeBailState.OriginalCashKey, voters,
                Time.unscaledTime, out plan)) return false;
            policeBailPlan = plan;
            // The current generation and day-start snapshot are stamped into the state before
            // journaling, so recovery ties the receipt to this run.
            policeBailState.ReceiptGeneration = policeBailGeneration;
            policeBailState.RestartNativeJson = dayStartNativeJson;
            policeBailState.RestartNativeHash = ChaosSave.Hash(dayStartNativeJson);
            // If the journal write throws, the request still counts only when a re-read shows this
            // exact request Reserved for this player, incident and generation.
            try { WritePoliceBailJournal(); }
            catch (Exception exception) {
                // A failed re-read leaves exact false, which holds bail instead of accepting it.
                bool exact = false;
                try {
                    PoliceBailJournalState reread = policeBailJournal.Load(policeBailState.SaveName,
                        policeBailState.Seed);
                    exact = reread != null && reread.OriginalCashKey == policeBailState.OriginalCashKey
                        && reread.Receipt != null && reread.Receipt.RequestId == plan.RequestId
                        && reread.Receipt.Player == player && reread.Receipt.Incident == incident
                        && reread.Receipt.Phase == PoliceBailPhase.Reserved
                        && reread.ReceiptGeneration == policeBailGeneration;
                } catch {}
                if (!exact) {
                    HoldPoliceBail("The bail request could not be verified. Starting cash has not been changed. "
                        + "A recovery receipt was retained.");
                    Logger.LogError("Bail request held: " + exception);
                    return false;
                }
                // WritePoliceBailJournal threw before its own drain, so the events are drained
                // here once the reservation is confirmed on disk.
                policeBail.DrainEvents();
                Logger.LogWarning("Bail reservation verified after a journal readback interruption: "
                    + exception.GetType().Name);
            }
            // Success updates the note and then refreshes state, clients, presentation and overlay
            // input in that order.
            sessionControlNote = "Bail accepted. Finish the current casino games to return to bed.";
            Changed();
            network.Broadcast();
            Present();
            RefreshOverlayInput();
            return true;
        }

        private void TickPoliceBail()
        {
            // Runs only on the server while the coordinator has an active receipt.
            if (!NetworkServer.active || policeBailState == null || !policeBail.Active) return;
            PoliceBailSnapshot current = policeBail.Snapshot();
            // Each receipt player is matched by Steam ID against live connections; each one
            // missing is waived, and each successful waiver is persisted at once.
            foreach (ulong player in current.Players) {
                bool connected = false;
                foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values) {
                    PlayerProfile profile = connection == null || connection.identity == null
                        ? null : connection.identity.GetComponent<PlayerProfile>();
                    if (profile != null && profile.steamId == player) { connected = true; break; }
                }
                if (!connected && policeBail.WaiveDisconnected(current.RequestId, player,
                    Time.unscaledTime)) PoliceBailChanged();
            }
            // Held and WaitingForContinue wait for other actions, and nothing advances during a
            // session reset.
            if (sessionResetActive || current.Phase == PoliceBailPhase.Held
                || current.Phase == PoliceBailPhase.WaitingForContinue) return;
            // Only a Reserved receipt, or an AwaitingHome receipt flagged for resume, reaches the
            // reload.
            if (current.Phase != PoliceBailPhase.Reserved && (!policeBailResume
                || current.Phase != PoliceBailPhase.AwaitingHome)) return;
            GameManager game = GameManager.Instance;
            SaveData data = GetSaveData();
            string key = PoliceChapterKey();
            if (game == null || data == null || key == null || NativeTransitioning
                || !network.ReadyForChaos) return;
            // A journal that no longer matches the current day holds bail instead of reloading the
            // wrong day.
            if (!ValidPoliceBailState(policeBailState, data, game.daysPassed + 1, key)) {
                HoldPoliceBail("Bail recovery does not match the current day.");
                return;
            }
            // The reset waits until no wager is pending and no casino game runs; later ticks
            // retry.
            if (HasPendingWagers || AnyCasinoGameRunning()) return;
            ulong[] voters;
            SessionIdentityStatus status;
            if (!TryConnectedVoters(out voters, out status)) return;
            try {
                // The restart save is prepared from the journal snapshot and original cash before
                // the receipt changes, so a failure here leaves it Reserved and held.
                SaveData restart = PoliceBailCash.Prepare(policeBailState.RestartNativeJson, data,
                    policeBailState.Day, PoliceOriginalCash);
                // Only a Reserved receipt is marked queued and its incident recorded; the journal
                // is written before the reload, so a recovery already treats the incident as used.
                if (current.Phase == PoliceBailPhase.Reserved) {
                    if (!policeBail.MarkRestartQueued(policeBailPlan, Time.unscaledTime))
                        throw new InvalidOperationException("Bail reset was already consumed.");
                    List<PoliceBailIncidentRecord> consumed = new List<PoliceBailIncidentRecord>(
                        policeBailState.Incidents);
                    consumed.Add(new PoliceBailIncidentRecord { Generation = policeBailGeneration,
                        Player = current.Player, Incident = current.Incident });
                    policeBailState.Incidents = consumed.ToArray();
                    WritePoliceBailJournal();
                }
                // Resume is cleared before the reload so a recovered AwaitingHome receipt is
                // reloaded once.
                policeBailResume = false;
                StartSessionReload(restart, false);
                sessionControlNote = "Bail paid. Returning everyone to bed on day "
                    + policeBailState.Day + ".";
                PoliceBailChanged();
            } catch (Exception exception) {
                // Any failure during preparation, marking or reload holds bail with a recovery
                // note and logs the exception.
                HoldPoliceBail("The bail reset could not finish. A recovery backup was retained.");
                Logger.LogError(exception);
            }
        }

        private void PoliceBailHomeReady()
        {
            // Advances the receipt once players are home, matched by request id and financial day
            // key; nothing happens without a plan.
            if (policeBailState == null || policeBailPlan == null) return;
            if (policeBail.MarkHomeReady(policeBailPlan.RequestId, policeBailState.FinancialDayKey,
                Time.unscaledTime)) PoliceBailChanged();
        }

        /// <summary>
        /// Confirms that the native save on disk carries a companion checkpoint whose bail JSON
        /// hashes equal to the current state; any gap or mismatch throws IOException, and no state
        /// means nothing to check.
        /// </summary>
        private void EnsurePoliceBailCheckpoint(SaveData data)
        {
            if (policeBailState == null) return;
            if (!string.IsNullOrEmpty(holdReason) || data == null)
                throw new IOException("The bail checkpoint could not be saved safely.");
            string path = NativePath(data.saveName);
            if (path == null || !File.Exists(path)) throw new IOException("The native bail save is unavailable.");
            string hold;
            ChaosCheckpoint checkpoint = saves.Load(data.saveName, File.ReadAllText(path), out hold);
            if (hold != null || checkpoint == null || string.IsNullOrEmpty(checkpoint.PoliceBailJson)
                || ChaosSave.Hash(checkpoint.PoliceBailJson) != ChaosSave.Hash(ChaosJson.Write(policeBailState)))
                throw new IOException("The exact native bail save and companion receipt did not match.");
        }

        /// <summary>
        /// Freezes an active plan and shows the note; a journal failure is only logged, so the hold
        /// still reaches the UI and clients.
        /// </summary>
        private void HoldPoliceBail(string note)
        {
            if (policeBailPlan != null) policeBail.Hold(policeBailPlan, Time.unscaledTime);
            sessionControlNote = note;
            try { WritePoliceBailJournal(); }
            catch (Exception exception) {
                Logger.LogError("Bail recovery journal unavailable: " + exception);
            }
            Changed();
            if (network != null) network.Broadcast();
            Present();
            RefreshOverlayInput();
        }

        /// <summary>
        /// Persists a receipt change to the journal and then the native checkpoint, recording the
        /// frame on which the receipt closed.
        /// </summary>
        private void PoliceBailChanged()
        {
            if (!policeBail.Active) policeBailClosedFrame = Time.frameCount;
            WritePoliceBailJournal();
            SaveCheckpoint(GetSaveData());
            // Once the receipt is closed and came from another generation, the coordinator is
            // rebuilt from the journal with only current-generation incidents.
            if (!policeBail.Active && policeBailState.ReceiptGeneration != policeBailGeneration) {
                policeBail = new PoliceBailCoordinator();
                policeBail.BindDay(session, policeBailState.FinancialDayKey, Time.unscaledTime);
                policeBail.RestoreCounters(policeBailState.LastRequestId, policeBailState.LastRevision);
                foreach (PoliceBailIncidentRecord item in policeBailState.Incidents)
                    if (item.Generation == policeBailGeneration)
                        policeBail.RestoreCommitted(item.Player, item.Incident, policeBailState.FinancialDayKey);
            }
            Changed();
            network.Broadcast();
            Present();
            RefreshOverlayInput();
        }

        private void ReceivePoliceBailContinue(NetworkConnectionToClient connection, ChaosNetwork.BailContinue request)
        {
            ulong player;
            // The player comes from the connection's identity proof, not the request, and
            // unresolved connections are ignored.
            if (!SessionIdentity.TryResolve(SessionPlayerProof(connection), out player)) return;
            if (policeBail.TryContinue(request.RequestId, player, request.Revision, Time.unscaledTime)) {
                // A persistence failure after an accepted continue holds bail rather than leaving
                // the change unsaved.
                try { PoliceBailChanged(); }
                catch (Exception exception) { HoldPoliceBail("Bail receipt persistence needs recovery."); Logger.LogError(exception); }
            }
        }

        /// <summary>
        /// Latches an E press for TickPoliceBailInput; E must be seen released after blocking
        /// starts, so a key already held down does not count.
        /// </summary>
        private void CapturePoliceBailContinue()
        {
            Keyboard keyboard = Keyboard.current;
            // Leaving the blocking state resets the release flag, so each new receipt needs a
            // fresh release.
            if (!PoliceBailBlocksInput) { policeBailKeyReleased = false; return; }
            if (keyboard == null) return;
            if (!keyboard.eKey.isPressed) policeBailKeyReleased = true;
            if (policeBailKeyReleased && keyboard.eKey.wasPressedThisFrame) policeBailELatched = true;
        }

        private void TickPoliceBailInput()
        {
            bool visible = PoliceBailReceiptVisible;
            // The visible-to-hidden edge records the frame on which the receipt closed.
            if (policeBailLastVisible && !visible) policeBailClosedFrame = Time.frameCount;
            policeBailLastVisible = visible;
            // The latch is consumed on every tick, even when the press is not acted on.
            bool pressed = policeBailELatched;
            policeBailELatched = false;
            if (!pressed || !visible || Time.unscaledTime < policeBailNextAck || network == null) return;
            UiState view = BuildView();
            ulong local = LocalPlayerId();
            // Only a crew member who has not yet continued sends a request, and only while
            // continuing is allowed.
            if (!view.PoliceBailCanContinue || view.PoliceBailCrew == null || Array.IndexOf(view.PoliceBailCrew, local) < 0
                || (view.PoliceBailContinued != null && Array.IndexOf(view.PoliceBailContinued, local) >= 0)) return;
            // Requests are throttled to one every 0.3 seconds of unscaled time.
            policeBailNextAck = Time.unscaledTime + 0.3f;
            network.RequestBailContinue(view.PoliceBailRequestId, view.PoliceBailRevision);
        }

        private void AddPoliceBailView(UiState view)
        {
            if (policeBailState == null || policeBail == null) return;
            PoliceBailSnapshot receipt = policeBail.Snapshot();
            // The receipt is visible for AwaitingHome, WaitingForContinue and Held; a Reserved
            // request stays hidden until players are sent home.
            view.PoliceBailVisible = receipt.Phase == PoliceBailPhase.AwaitingHome
                || receipt.Phase == PoliceBailPhase.WaitingForContinue
                || receipt.Phase == PoliceBailPhase.Held;
            view.PoliceBailCanContinue = receipt.Phase == PoliceBailPhase.WaitingForContinue;
            view.PoliceBailRequestId = receipt.RequestId;
            view.PoliceBailRevision = receipt.Revision;
            view.PoliceBailCrew = receipt.Players;
            view.PoliceBailContinued = receipt.ContinuedPlayers;
            view.PoliceBailWaived = receipt.WaivedPlayers;
            view.PoliceBailDay = policeBailState.Day;
            view.PoliceBailFee = MoneyFormatter.FormatWithDollar(PoliceBailCash.Fee(PoliceOriginalCash), false);
            view.PoliceBailOriginal = MoneyFormatter.FormatWithDollar(PoliceOriginalCash, false);
            view.PoliceBailRemaining = MoneyFormatter.FormatWithDollar(
                PoliceBailCash.Remaining(PoliceOriginalCash), false);
            // Held shows the current control note when set; otherwise the text depends on whether
            // continuing is allowed.
            view.PoliceBailStatus = receipt.Phase == PoliceBailPhase.Held
                ? (sessionControlNote ?? "Recovery backup retained. Ask the host to review the game log.")
                : (view.PoliceBailCanContinue
                    ? "You are back in bed. Press E to continue."
                    : "Returning everyone to bed...");
        }

        private static void ValidatePoliceBailView(UiState view)
        {
            if (!view.PoliceBailVisible) return;
            // A visible view needs positive ids, day at least 1, a crew of 1 to MaximumPlayers,
            // and non-null acknowledgement lists.
            if (view.PoliceBailRequestId <= 0 || view.PoliceBailRevision <= 0 || view.PoliceBailDay < 1
                || view.PoliceBailCrew == null || view.PoliceBailCrew.Length == 0
                || view.PoliceBailCrew.Length > PoliceBailCoordinator.MaximumPlayers || view.PoliceBailContinued == null
                || view.PoliceBailWaived == null) throw new InvalidDataException("Invalid bail receipt.");
            HashSet<ulong> crew = new HashSet<ulong>();
            foreach (ulong id in view.PoliceBailCrew)
                if (id == 0 || !crew.Add(id)) throw new InvalidDataException("Invalid bail crew.");
            // Continued and waived ids share one set, so each must be in the crew and no player
            // may appear in both, e.g. a player both continued and waived throws.
            HashSet<ulong> resolved = new HashSet<ulong>();
            foreach (ulong id in view.PoliceBailContinued)
                if (!crew.Contains(id) || !resolved.Add(id)) throw new InvalidDataException("Invalid bail acknowledgement.");
            foreach (ulong id in view.PoliceBailWaived)
                if (!crew.Contains(id) || !resolved.Add(id)) throw new InvalidDataException("Invalid bail disconnect receipt.");
            foreach (string value in new string[] { view.PoliceBailFee, view.PoliceBailOriginal,
                view.PoliceBailRemaining, view.PoliceBailStatus }) {
                // Each text must be non-null and at most 512 characters.
                if (value == null || value.Length > 512) throw new InvalidDataException("Invalid bail receipt wording.");
            }
        }

        /// <summary>
        /// Captures the bail state, resume flag and generation now and returns a delegate that puts
        /// them back later.
        /// </summary>
        private Action CapturePoliceBailRecovery()
        {
            string json = policeBailState == null ? null : ChaosJson.Write(policeBailState);
            bool resume = policeBailResume;
            string generation = policeBailGeneration;
            return delegate {
                policeBailGeneration = generation;
                // With no state captured, the run is reset, then the captured generation is
                // restored over the new one ResetPoliceBailRun made.
                if (json == null) {
                    ResetPoliceBailRun();
                    policeBailGeneration = generation;
                    return;
                }
                // Restore goes through RestorePoliceBailState, so only incidents of the restored
                // generation survive.
                RestorePoliceBailState(ChaosJson.Read<PoliceBailJournalState>(json));
                policeBailResume = resume;
            };
        }

        /// <summary>
        /// Starts a new run's bail record from a starting snapshot; it throws without a chapter key
        /// or when the snapshot text exceeds 65536 UTF-8 bytes.
        /// </summary>
        private void BeginPoliceBailFresh(SaveData snapshot)
        {
            string key = PoliceChapterKey();
            if (key == null) throw new InvalidOperationException("Level2 starting progress is not ready for a fresh run.");
            ResetPoliceBailRun();
            string json = JsonUtility.ToJson(snapshot, true);
            if (Encoding.UTF8.GetByteCount(json) > 65536)
                throw new InvalidDataException("Fresh starting progress exceeds its limit.");
            string epoch = System.Guid.NewGuid().ToString("N");
            int day = snapshot.daysPassed + 1;
            // Original cash is the snapshot's own money, and the day is one past its day count.
            BigNumber money = snapshot.GetMoney();
            string financial = PoliceFinancialDayKey(snapshot, day, key, epoch);
            policeBailState = new PoliceBailJournalState {
                SaveName = snapshot.saveName, Seed = snapshot.seed, Day = day, ChapterKey = key,
                RunEpoch = epoch, FinancialDayKey = financial,
                OriginalCashMantissa = money.Mantissa, OriginalCashExponent = money.Exponent,
                OriginalCashKey = PoliceOriginalCashKey(financial, money),
                RestartNativeJson = json, RestartNativeHash = ChaosSave.Hash(json)
            };
            // Binds the coordinator that ResetPoliceBailRun created above.
            policeBail.BindDay(session, financial, Time.unscaledTime);
            WritePoliceBailJournal();
        }

        /// <summary>
        /// Drops all bail state; the new generation makes incidents tagged earlier disappear on the
        /// next restore.
        /// </summary>
        private void ResetPoliceBailRun()
        {
            policeBail = new PoliceBailCoordinator();
            policeBailPlan = null;
            policeBailState = null;
            policeBailResume = false;
            policeBailGeneration = System.Guid.NewGuid().ToString("N");
        }

        private void DisposePoliceBail()
        {
            // Unhooks only if the input handler was subscribed, then clears the flag so a second
            // dispose does nothing.
            if (policeBailInputSubscribed) InputSystem.onAfterUpdate -= CapturePoliceBailContinue;
            policeBailInputSubscribed = false;
            if (network != null) network.BailContinueRequested -= ReceivePoliceBailContinue;
            if (policeBailHud != null) policeBailHud.Dispose();
        }

        private void InitializeStats()
        {
            // Artwork changes refresh the stats UI; the UI pulls statistics through RequestStats
            // and the artwork getters.
            statsArt = new ChaosStatsArt(null);
            statsArt.ArtworkChanged += ui.RefreshStatsArtwork;
            ui.ConfigureStats(RequestStats, statsArt.Get, statsArt.Source);
            network.StatsQueryReceived += ReceiveStatsQuery;
            network.StatsViewReceived += ReceiveStatsView;
            network.StatsPaidReceived += ReceiveStatsPaid;
            // The startup log includes the ledger self-test result.
            Logger.LogInfo("Stats: paid settled wagers; big win is payout >= 3x bet. Tracking starts with 0.5.0. "
                + StatsLedger.SelfTest());
        }

        private static ulong StatsLocalPlayer()
        {
            // Returns 0 when Steam is not initialized; callers treat 0 as no local player.
            return SteamManager.Initialized ? SteamUser.GetSteamID().m_SteamID : 0UL;
        }

        private static StatsAmount StatsCash(BigNumber amount)
        {
            return new StatsAmount(amount.Mantissa, amount.Exponent);
        }

        private string StatsDirectory
        {
            get { return Path.Combine(Paths.ConfigPath, "ChaosNight", "Stats"); }
        }

        /// <summary>
        /// Keeps one lifetime ledger per local Steam ID in lifetime-&lt;id&gt;.json and swaps it
        /// only when the owner changes.
        /// </summary>
        private void EnsureStatsLifetime()
        {
            ulong local = StatsLocalPlayer();
            if (local == 0) return;
            if (statsLifetime != null && statsLifetime.State.Owner == local) return;
            // Persistence is queued while the fields still point at the current ledger, before
            // they are replaced.
            QueueStatsPersistence();
            string path = Path.Combine(StatsDirectory, "lifetime-" + local.ToString(
                CultureInfo.InvariantCulture) + ".json");
            StatsStore store = new StatsStore(path);
            string error;
            // A load error is ignored and an empty ledger starts; the saved revision equals the
            // loaded one, so nothing is written yet.
            StatsState previous = store.Load(out error);
            StatsLedger ledger = new StatsLedger(local, "");
            if (previous != null) ledger.Restore(previous);
            statsLifetime = ledger;
            statsLifetimeStore = store;
            statsLifetimePath = path;
            statsLifetimeSaved = ledger.State.Revision;
        }

        private void EnsureStatsRun()
        {
            if (!NetworkServer.active) return;
            SaveData data = GetSaveData();
            ulong local = StatsLocalPlayer();
            if (data == null || string.IsNullOrEmpty(data.saveName) || local == 0) return;
            // The save key hashes the local ID and save name, so each player's saves map to
            // separate files.
            string saveKey = ChaosSave.Hash(local.ToString(CultureInfo.InvariantCulture) + ":" + data.saveName);
            if (statsRun != null && statsSaveKey == saveKey && !statsForceFresh) return;
            QueueStatsPersistence();
            StatsLedger cached;
            // A cached ledger is reused unless a fresh run is forced; the run is marked unsaved
            // with -1 and the index dirty so both are written again.
            if (!statsForceFresh && statsOpenRuns.TryGetValue(saveKey, out cached)) {
                statsRun = cached;
                statsRunPath = Path.Combine(StatsDirectory, "run-" + cached.State.RunId + ".json");
                statsRunStore = new StatsStore(statsRunPath);
                statsSaveKey = saveKey;
                statsRunSaved = -1;
                statsIndexPath = Path.Combine(StatsDirectory, "save-" + saveKey + ".json");
                statsIndexStore = new StatsStore(statsIndexPath);
                statsIndexDirty = true;
                statsWagers.Clear();
                return;
            }
            string indexPath = Path.Combine(StatsDirectory, "save-" + saveKey + ".json");
            StatsStore index = new StatsStore(indexPath);
            string error;
            // The index file maps the save key to a run id; forcing fresh skips it and creates a
            // new id.
            StatsState indexState = statsForceFresh ? null : index.Load(out error);
            string runId = indexState == null ? System.Guid.NewGuid().ToString("N") : indexState.RunId;
            // An index record must have owner 0, revision 0 and a 32-character lowercase hex run
            // id, otherwise it throws.
            if (indexState != null && (indexState.Owner != 0 || indexState.Revision != 0 || !ValidStatsRunId(runId)))
                throw new InvalidDataException("Invalid saved statistics run mapping.");
            string runPath = Path.Combine(StatsDirectory, "run-" + runId + ".json");
            StatsStore runStore = new StatsStore(runPath);
            StatsState runState = runStore.Load(out error);
            StatsLedger run = new StatsLedger(0, runId);
            if (runState != null) run.Restore(runState);
            // A new index mapping is queued at once; a busy queue throws before any field changes.
            if (indexState == null && !statsWriter.Enqueue(indexPath, index, new StatsLedger(0, runId).Snapshot()))
                throw new IOException("Statistics save queue is busy; wait and refresh.");
            statsRun = run;
            statsRunStore = runStore;
            statsRunPath = runPath;
            statsSaveKey = saveKey;
            statsIndexPath = indexPath;
            statsIndexStore = index;
            statsIndexDirty = false;
            // The cache holds at most 32 runs; adding a new key when full clears it entirely.
            if (statsOpenRuns.Count >= 32 && !statsOpenRuns.ContainsKey(saveKey)) statsOpenRuns.Clear();
            statsOpenRuns[saveKey] = run;
            statsRunSaved = run.State.Revision;
            statsForceFresh = false;
            statsWagers.Clear();
        }

        private static bool ValidStatsRunId(string id)
        {
            // Accepts exactly 32 characters of 0-9 or a-f, the shape of Guid.ToString("N").
            if (id == null || id.Length != 32) return false;
            foreach (char value in id)
                if ((value < '0' || value > '9') && (value < 'a' || value > 'f')) return false;
            return true;
        }

        private void StatsSafe(Action action)
        {
            // The error is cleared before each attempt; any exception sets the user message and
            // logs the base message instead of propagating.
            try { statsError = null; action(); }
            catch (Exception exception) {
                statsError = "Stats unavailable. Saved history was preserved; check the BepInEx log and try Refresh.";
                Logger.LogWarning("Stats: " + exception.GetBaseException().Message);
            }
        }

        private bool StatsTrackingReady(PlayerProfile profile)
        {
            if (!compatible || !NetworkServer.active || network == null || !network.ReadyForChaos
                || profile == null || sessionResetActive || NativeTransitioning) return false;
            NetworkConnectionToClient connection = profile.connectionToClient;
            ulong id;
            // The connection proof must resolve to the profile's Steam ID, and the connection's
            // identity must carry this exact profile instance.
            return SessionIdentity.TryResolve(SessionPlayerProof(connection), out id) && id == profile.steamId
                && connection.identity != null && ReferenceEquals(connection.identity.GetComponent<PlayerProfile>(),
                    profile);
        }

        private void ObserveStatsCharge(BigNumber amount, PlayerProfile profile, ChangeType kind, bool success)
        {
            // Only successful GAMBLE charges with a negative amount are recorded, while new wagers
            // are allowed and a bet context exists.
            if (!success || BlockNewWagers || kind != ChangeType.GAMBLE || amount >= BigNumber.Zero
                || BetContext == null || !StatsTrackingReady(profile)) return;
            StatsSafe(delegate {
                EnsureStatsRun();
                // The stake is the charge negated, so an amount of -50 records 50, keyed by
                // player, bet context instance and game type.
                if (statsRun != null) statsWagers.Add(profile.steamId, BetContext.GetInstanceID(),
                    (int)BetContext.GameType, StatsCash(-amount));
                // The nested guard lets a lifetime ledger failure report an error without undoing
                // the wager already recorded.
                StatsSafe(EnsureStatsLifetime);
            });
        }
    }
}
