/*
 * Assembles the state the Chaos panel and police-bail HUD draw, ships it to guests as versioned
 * JSON snapshots, and keeps a Chaos checkpoint paired with the game's own save file. On the host,
 * BuildView derives every field from the engine's RunState and the config entries, and Changed
 * bumps the revision and raises the dirty and broadcast flags. MakeSnapshot wraps that view, and
 * guests accept it in ReceiveSnapshot only after schema, vote, bail and NPC checks. LoadCheckpoint
 * resets the run before restoring a checkpoint for the current save name, and SaveCheckpoint
 * writes one only on the server when the save file on disk matches the data being saved. Safe,
 * SuspendDay and OnDestroy put the game's target and duration back whenever Chaos stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using ChaosNight.Core;
using HarmonyLib;
using Mirror;
using MoreMountains;
using Newtonsoft.Json.Linq;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ChaosNight
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Produces the UiState handed to Present and MakeSnapshot. A guest returns its stored copy
        /// of the host's view. The host builds a new object on every call from engine state and
        /// config.
        /// </summary>
        private UiState BuildView()
        {
            // A guest never builds its own view. It shows the snapshot the host sent (a blank one
            // until the first arrives) and only works out locally whether this player may vote.
            if (NetworkClient.active && !NetworkServer.active)
            {
                // ReceiveSnapshot replaces guestView wholesale and sets it to null when a snapshot
                // is rejected. Creating a blank one here gives the guest something to draw. The
                // fields set below are rewritten on every call, so the host's IsHost,
                // ReducedMotion, Status and body-repair values never show on a guest.
                if (guestView == null) guestView = new UiState();
                guestView.IsHost = false;
                guestView.ReducedMotion = reducedMotion.Value;
                guestView.Status = network == null ? "Waiting for Chaos host" : network.Status;
                guestView.CanRepairAllBodies = false;
                guestView.BodyRepairHint = "Ask the host to repair everyone. Free; no reload.";
                // With no network layer, or one not ready, every gameplay field is blanked. This
                // stops a stale snapshot from still showing modifiers, progress bars or an open
                // vote while play is paused.
                if (network == null || !network.ReadyForChaos)
                {
                    guestView.GameplayActive = false;
                    guestView.Modifiers = "Paused. Everyone needs the same Chaos Night version.";
                    guestView.AllInAvailable = false;
                    guestView.AllInEnabled = false;
                    guestView.HudModifiers = "Bonuses paused";
                    guestView.Contract = "";
                    guestView.ActionHint = "";
                    guestView.NegativeModifiers = "Paused. No timer or new cash loss while waiting.";
                    guestView.RiskLimits = "";
                    guestView.HudNegatives = "";
                    guestView.HudRisk = "";
                    guestView.HudGoal = "";
                    guestView.HudRiskActive = false;
                    guestView.ModifierProgress = new UiProgress[0];
                    guestView.RiskProgress = new UiProgress[0];
                    guestView.GoalProgress = null;
                    guestView.CashTargetProgress = null;
                    guestView.BonusCapProgress = null;
                    guestView.RewardSummary = "No new rewards while bonuses are on hold.";
                    guestView.Choices = new string[0];
                    guestView.CanVote = false;
                    guestView.VoteVisible = false;
                }
                else guestView.CanVote = CanPlayerVote(guestView, LocalPlayerId());
                return guestView;
            }
            RunState s = engine == null ? null : engine.State;
            // A day counts as active only while the player is in a day, it is not suspended, and
            // no hold reason is set. Every gameplay field below is blank or placeholder text when
            // this is false.
            bool active = inDay && !daySuspended && string.IsNullOrEmpty(holdReason);
            Func<double, string> money = FormatQuotaCash;
            Func<int, string> gameName = StatsGameName;
            // The ticket formatter reads dayStartTickets when it is called, not when the lambda is
            // created.
            Func<double, string> tickets = ratio => ChaosPresentation.FormatTicketAmount(dayStartTickets, ratio);
            // cashRatio stays NaN outside an active day, before the original quota is known, or
            // with no MoneyManager. The progress builders below receive that NaN as it is.
            double cashRatio = active && originalQuota > BigNumber.Zero && MoneyManager.Instance != null
                ? Ratio(MoneyManager.Instance.balance) : double.NaN;
            // Action codes 2, 3 and 4 are the Wildcard, Second Opinion and Second Draw rerolls.
            // The returned hint strings also act as flags: CanReroll* below compare them to the
            // exact "Ready" wording, so any change to that text in RerollHint must be made here
            // too.
            string m = RerollHint(2), c = RerollHint(3), p = RerollHint(4);
            // Order of precedence: hold reason, then suspension, then an active day, then
            // disabled, then idle. For example, three players in an active day gives "3 players at
            // day start · Bonuses active".
            string status = holdReason
                ?? (daySuspended ? "Paused until next day. Check everyone's mod version."
                : active ? (s.Players.Length == 1 ? "Solo" : s.Players.Length + " players at day start") + " · Bonuses active"
                : !chaosEnabled.Value ? "Bonuses off next day."
                : "Ready for the next casino day.");
            // IsHost is also true when no client is running at all, that is, outside networked
            // play.
            UiState view = new UiState
            {
                IsHost = !NetworkClient.active || NetworkServer.active,
                Enabled = chaosEnabled.Value,
                GameplayActive = active,
                Status = status,
                AllInEnabled = active && s != null && s.DayEnabled && s.ModifierIds.Contains("bet_it_all"),
                AllInAvailable = active && engine != null && engine.CanBetItAll(),
                Round = s == null || s.Day < 1 ? "Next casino day" : "Day " + s.Day,
                HudModifiers = !active ? "Bonuses inactive" : ChaosPresentation.HudModifiers(s, money, gameName, tickets),
                HudRisk = active ? ChaosPresentation.HudRisk(s, money) : "",
                HudGoal = active ? ChaosPresentation.HudGoal(s, money, gameName, tickets) : "",
                HudRiskActive = active && ChaosPresentation.HasUnresolvedRisk(s),
                HudNegatives = active ? NegativeHud(s) : "",
                Modifiers = active ? ChaosPresentation.Modifiers(s, money, gameName, tickets) : "Today's modifiers appear when you enter the casino.",
                NegativeModifiers = active ? ChaosPresentation.Negatives(s, money, gameName) : "Risk tasks appear on some casino days.",
                RiskLimits = active ? ChaosPresentation.RiskLimits(s, money) : "",
                Contract = active ? ChaosPresentation.Contract(s, money, gameName, tickets) : "No active bonus goal.",
                ActionHint = active ? ChaosPresentation.ActionHint(s, money, gameName, tickets) : "",
                Perks = s == null ? "No team bonuses yet." : ChaosPresentation.Perks(s, money, gameName, tickets),
                Summary = s == null ? "Finish a casino day to start your run history." : ChaosPresentation.RunHistory(s, money),
                Choices = s == null || daySuspended ? new string[0] : ChaosPresentation.Choices(s, money, gameName, tickets),
                CashSummary = CashSummary(),
                RewardSummary = RewardSummary(),
                ModifierProgress = active ? ChaosProgressPresentation.Modifiers(s, cashRatio, money) : new UiProgress[0],
                RiskProgress = active ? ChaosProgressPresentation.Risks(s, money) : new UiProgress[0],
                GoalProgress = active ? ChaosProgressPresentation.Goal(s, cashRatio, money) : null,
                CashTargetProgress = active ? ChaosProgressPresentation.Target(s, cashRatio, money) : null,
                BonusCapProgress = active ? ChaosProgressPresentation.BonusCap(s, money) : null,
                RerollModifierHint = m,
                RerollContractHint = c,
                RerollPerksHint = p,
                SettingsHint = "Daily settings apply next day. Run controls below apply immediately. All cash is shared.",
                Intensity = intensity.Value,
                JackpotPercent = jackpot.Value,
                BonusCap = bonusCap.Value * 100f,
                ClosingTimeEnabled = closing.Value,
                ContractsEnabled = contracts.Value,
                ReducedMotion = reducedMotion.Value,
                Preset = CurrentPreset(),
                NegativesEnabled = negatives.Value,
                TimedNegativesEnabled = timedNegatives.Value,
                PenaltySeverity = penaltySeverity.Value,
                RiskDayPercent = riskDayChance.Value,
                CanRerollModifier = m == "Ready. Once per chapter, before betting.",
                CanRerollContract = c == "Ready. Once per chapter, before betting.",
                CanRerollPerks = p == "Ready. Refresh once per chapter."
            };
            // These run after the initializer so they can add or overwrite session, body-repair
            // and police-bail fields on the finished view.
            AddSessionControls(view);
            AddBodyRepairControls(view);
            AddPoliceBailView(view);
            return view;
        }
        // The native quota is a mutable scene object. Never read it from the
        // draw path; formatting cached original-quota fractions is deterministic.
        private string FormatQuotaCash(double ratio)
        {
            // Turns a fraction of the original quota into money text. For example, a $1,000 quota
            // and ratio .35 give $350. Until a quota is captured (zero or below), placeholder text
            // is returned instead.
            return originalQuota <= BigNumber.Zero ? "cash shown when the day starts" : MoneyFormatter.FormatWithDollar(originalQuota * ratio, false);
        }
        private string CashSummary()
        {
            if (engine == null || originalQuota <= BigNumber.Zero) return "Cash totals appear when you enter the casino.";
            RunState s = engine.State;
            // Without active rules, the cap falls back to the config slider value, which is also a
            // quota fraction.
            double cap = s.ActiveRules == null ? bonusCap.Value : s.ActiveRules.MaxBonusQuotaFraction;
            // nativeChaosCashDay is already an absolute amount, not a fraction, so it is formatted
            // directly instead of through FormatQuotaCash.
            return "Today's target: " + FormatQuotaCash(s.QuotaFactor)
                + (s.LegacyCash ? "\nEarlier bonuses: " : "\nChaos cash change: ") + MoneyFormatter.FormatWithDollar(nativeChaosCashDay, false)
                + "\nDaily casino-bonus cap: " + FormatQuotaCash(cap)
                + "\nRisk penalties paid: " + FormatQuotaCash(s.PenaltyDelivered)
                + "\nNPC cash earned: " + FormatQuotaCash(s.NpcCashDelivered) + " (1% of today's target per kill)"
                + "\nCasino winnings and NPC cash are outside the bonus cap.";
        }
        private string RewardSummary()
        {
            if (engine == null) return "No Chaos payments yet.";
            RunState s = engine.State;
            List<string> lines = new List<string>();
            if (s.LegacyCash) lines.Add("Older bonuses aren't itemized here and won't be paid twice.");
            // Shows only the last six cash receipts. With 10 receipts, indices 4 through 9 are
            // listed.
            for (int i = Math.Max(0, s.CashReceipts.Count - 6); i < s.CashReceipts.Count; i++)
            {
                // If a receipt's player can't be resolved, the raw player id is shown in place of
                // a name.
                Reward r = s.CashReceipts[i]; PlayerProfile p = ResolveRewardPlayer(r.Player);
                string n = p == null ? "Player " + r.Player : p.playerName;
                lines.Add("Paid " + MoneyFormatter.FormatWithDollar(new BigNumber(r.CashMantissa, r.CashExponent), false) + " · " + r.Description.Replace(" complete", "") + " · " + n + " (shared cash)");
            }
            foreach (Reward r in s.PendingCashRewards)
            {
                // Stops pending entries once the list holds 10 lines and adds one overflow line.
                // Legacy plus six receipts is at most 7 lines, so up to three pending entries
                // appear.
                if (lines.Count >= 10) { lines.Add("More payments waiting."); break; }
                PlayerProfile p = ResolveRewardPlayer(r.Player);
                // A CashBound reward already has a fixed cash amount. Otherwise Amount is a quota
                // fraction, formatted against the original quota.
                string amount = r.CashBound ? MoneyFormatter.FormatWithDollar(new BigNumber(r.CashMantissa, r.CashExponent), false) : FormatQuotaCash(r.Amount);
                lines.Add("Waiting: " + amount + " · " + (p == null ? "Player must reconnect." : "Waiting for room in the shared bankroll."));
            }
            // The last four penalties are always listed, even after the pending cut-off above.
            for (int i = Math.Max(0, s.PenaltyReceipts.Count - 4); i < s.PenaltyReceipts.Count; i++)
            {
                Reward r = s.PenaltyReceipts[i];
                lines.Add("Team lost " + MoneyFormatter.FormatWithDollar(new BigNumber(r.CashMantissa, r.CashExponent), false) + " · " + r.Description + " (shared cash)");
            }
            // The tiny tolerance absorbs floating-point error in the summed fractions. The .35
            // default matches the Standard preset's cap.
            if (s.ContractCompleted && s.CashAwarded >= (s.ActiveRules == null ? .35 : s.ActiveRules.MaxBonusQuotaFraction) - .000000000001)
                lines.Add("Bonus cap reached. Later goals pay no extra cash today.");
            return lines.Count == 0 ? "No payments yet. Earned cash appears in the top-right bankroll." : string.Join("\n", lines.ToArray());
        }
        /// <summary>
        /// Checks run in order and the first failure's text is returned. Only the final "Ready"
        /// strings enable the reroll buttons in BuildView.
        /// </summary>
        private string RerollHint(int action)
        {
            if (NetworkClient.active && !NetworkServer.active) return "Only the host can use this.";
            if (engine == null || !compatible || daySuspended || !string.IsNullOrEmpty(holdReason) || network == null || !network.ReadyForChaos) return "Waiting for an active day and matching mod versions.";
            RunState s = engine.State;
            // Only codes 2, 3 and 4 are passed in this file. Any other code is treated like 4 when
            // picking the required perk.
            string perkId = action == 3 ? "second_opinion" : action == 2 ? "wildcard" : "second_draw";
            string perkLabel = action == 3 ? "Second Opinion" : action == 2 ? "Wildcard" : "Second Draw";
            if (!s.PerkIds.Contains(perkId)) return "Requires " + perkLabel + ".";
            if (!s.DayEnabled || s.ModifierIds.Contains("plain_luck")) return "Perks are paused today.";
            // Second Draw is decided before the day-open and betting checks, so it can be used
            // between casino days. It needs a perk choice at the front of the list.
            if (action == 4)
            {
                if (s.SecondDrawChapter == s.Chapter) return "Used this chapter (" + s.ActiveRules.ChapterRounds + " days).";
                if (s.Choices.Count == 0 || s.Choices[0].Kind != "perk") return "Open a perk choice first.";
                return "Ready. Refresh once per chapter.";
            }
            if (!inDay || !s.DayOpen) return "Use when a casino day starts, before betting.";
            // Any qualifying play or any queued wager, even one not yet resolved, closes the
            // reroll window for the day.
            if (s.QualifyingPlays > 0 || HasPendingWagers) return "Betting started. Try next day.";
            // Each reroll records the chapter it was used in. A match with the current chapter
            // means it is spent until the chapter changes.
            if ((action == 2 ? s.WildcardChapter : s.SecondOpinionChapter) == s.Chapter) return "Used this chapter (" + s.ActiveRules.ChapterRounds + " days).";
            // Wildcard cannot swap out closing_time, because the shortened day is already running.
            if (action == 2 && s.ModifierIds.Contains("closing_time")) return "The shorter day has already started, so this rule cannot be replaced.";
            if (action == 3 && string.IsNullOrEmpty(s.ContractId)) return "There is no bonus goal to replace today.";
            return "Ready. Once per chapter, before betting.";
        }

        private void Present()
        {
            // The view is built once and the same object goes to both the panel and the bail HUD,
            // and either of them may be absent.
            UiState state = BuildView();
            if (ui != null) ui.Present(state);
            if (policeBailHud != null) policeBailHud.Present(state, LocalPlayerId());
        }

        private string CurrentPreset()
        {
            // Presets match on exact intensity and jackpot values, and on a cap within 0.0001 to
            // allow for float storage. For example, 7, 10 and .45 give Party, and anything else
            // gives Custom.
            if (intensity.Value == 5 && jackpot.Value == 3 && Math.Abs(bonusCap.Value - .35f) < .0001f) return "Standard";
            if (intensity.Value == 7 && jackpot.Value == 10 && Math.Abs(bonusCap.Value - .45f) < .0001f) return "Party";
            if (intensity.Value == 9 && jackpot.Value == 2 && Math.Abs(bonusCap.Value - .2f) < .0001f) return "Challenge";
            return "Custom";
        }
        /// <summary>
        /// True if any per-source wager queue still holds an entry.
        /// </summary>
        private bool HasPendingWagers { get { foreach (Queue<WagerStamp> q in wagers.Values) if (q.Count > 0) return true; return false; } }
        /// <summary>
        /// The revision increase is what lets guests drop snapshots older than the one they already
        /// hold.
        /// </summary>
        private void Changed() { revision++; viewDirty = true; broadcastPending = true; }
        private string MakeSnapshot()
        {
            // NPC deaths are synced first so the kill keys in the envelope match the current
            // state.
            SyncLocalNpcDeaths();
            return ChaosJson.Write(new ViewEnvelope
            {
                Session = session,
                Revision = revision,
                View = BuildView(),
                NpcDayToken = CurrentNpcDayToken(),
                NpcKilledKeys = npcCombat != null ? npcCombat.GetAuthoritativeDeathKeys() : engine == null ? new string[0] : engine.State.KilledNpcKeys.ToArray(),
                NpcPanic = npcCombat == null ? null : npcCombat.GetPanicEvent()
            });
        }
        private void ReceiveSnapshot(string json)
        {
            // The host makes snapshots and never applies them.
            if (NetworkServer.active) return;
            try
            {
                ViewEnvelope e = ChaosJson.Read<ViewEnvelope>(json);
                // Any schema problem throws. The catch below then drops the guest view, so the
                // guest shows a blank, paused view until a valid snapshot arrives.
                if (e == null || e.View == null || e.View.Choices == null || e.View.Choices.Length > 3 || e.Revision < 0 || string.IsNullOrEmpty(e.Session)) throw new InvalidDataException("Invalid Chaos snapshot schema.");
                ValidateVoteView(e.View);
                ValidatePoliceBailView(e.View);
                ValidateNpcSnapshot(e);
                // An open vote (VoteId above 0) must carry this snapshot's session as its epoch.
                if (e.View.VoteId > 0 && e.View.VoteEpoch != e.Session) throw new InvalidDataException("Mismatched vote session.");
                // Within the same session, older revisions are dropped silently and an equal
                // revision is re-applied. For example, holding 7, revision 5 is ignored and 7 is
                // accepted. A new session id accepts any revision.
                if (guestSession == e.Session && e.Revision < guestRevision) return;
                guestSession = e.Session; guestRevision = e.Revision; guestNpcDayToken = e.NpcDayToken;
                // Records the frame the bail overlay closed, so the input refresh below still runs
                // on that frame.
                if (guestView != null && guestView.PoliceBailVisible && !e.View.PoliceBailVisible) policeBailClosedFrame = Time.frameCount;
                guestView = e.View;
                // Panic is cleared whenever the host reports no active gameplay.
                if (npcCombat != null) npcCombat.SetAuthoritativeDeaths(e.NpcDayToken, e.NpcKilledKeys, guestView.GameplayActive);
                if (npcCombat != null) npcCombat.SetAuthoritativePanic(guestView.GameplayActive ? e.NpcPanic : null);
                Present(); if (allIn != null) allIn.RefreshLabels();
                // Overlay input is refreshed only while a reload or bail overlay is showing, or on
                // the frame the bail overlay closed.
                if (guestView.SessionReloading || guestView.PoliceBailVisible || Time.frameCount == policeBailClosedFrame) RefreshOverlayInput();
            }
            catch (Exception error) { guestView = null; guestNpcDayToken = null; throw new InvalidDataException("Rejected Chaos snapshot", error); }
        }
        /// <summary>
        /// Self-test. It round-trips a fresh engine state, a live snapshot, and a UiState with set
        /// fields through ChaosJson. It also reads a minimal JSON holding only Choices to confirm
        /// missing fields come back false or null. Finally it checks the live snapshot fits
        /// ChaosNetwork.MaxSnapshotBytes. Any mismatch throws.
        /// </summary>
        private void VerifySerialization()
        {
            Engine p = new Engine(ReadRules());
            p.BeginDay(1, 1, new ulong[] { 76561198000000001UL }, new[] { 0, 2, 11 }, 12345, 300);
            string json = ChaosJson.Write(p.State);
            RunState loaded = ChaosJson.Read<RunState>(json);
            if (loaded == null || loaded.Players == null || loaded.Players.Length != 1 || loaded.Players[0] != 76561198000000001UL || loaded.ModifierIds == null || loaded.ActiveRules == null)
                throw new InvalidOperationException("Core JSON roundtrip failed: " + json);
            // This calls MakeSnapshot, so it also runs SyncLocalNpcDeaths and BuildView on the
            // live plugin state.
            ViewEnvelope view = ChaosJson.Read<ViewEnvelope>(MakeSnapshot());
            if (view == null || view.View == null || view.View.Choices == null) throw new InvalidOperationException("UI snapshot JSON roundtrip failed.");
            UiState plain = new UiState { ActionHint = "Finish 3 casino games", RewardSummary = "Paid $72 · Everybody In · Player", AllInEnabled = true, AllInAvailable = true, CashSummary = "Extra cash paid today: $132 of $420", RerollModifierHint = "Unlock Wildcard first.", RerollContractHint = "Unlock Second Opinion first.", RerollPerksHint = "Choose a team bonus first.", SettingsHint = "Changes start next day.", Choices = new string[0] };
            UiState loadedPlain = ChaosJson.Read<UiState>(ChaosJson.Write(plain));
            UiState missing = ChaosJson.Read<UiState>("{\"Choices\":[]}");
            if (loadedPlain.ActionHint != plain.ActionHint || loadedPlain.RewardSummary != plain.RewardSummary || loadedPlain.CashSummary != plain.CashSummary || loadedPlain.SettingsHint != plain.SettingsHint || !loadedPlain.AllInEnabled || !loadedPlain.AllInAvailable || missing == null || missing.AllInEnabled || missing.AllInAvailable || loadedPlain.RerollModifierHint != plain.RerollModifierHint || loadedPlain.RerollContractHint != plain.RerollContractHint || loadedPlain.RerollPerksHint != plain.RerollPerksHint || missing.ActionHint != null || Encoding.UTF8.GetByteCount(MakeSnapshot()) > ChaosNetwork.MaxSnapshotBytes)
                throw new InvalidOperationException("Plain menu snapshot roundtrip/fallback/bounds failed.");
            // Expected floors: progression 0 allows 0 to 1, and progression 2 allows up to 3.
            // Endless mode caps progression 10 at 4. A negative floor is always rejected.
            if (!IsNativeUnlockedGameFloor(1, 0, false) || IsNativeUnlockedGameFloor(2, 0, false) || !IsNativeUnlockedGameFloor(3, 2, false) || IsNativeUnlockedGameFloor(4, 2, false) || !IsNativeUnlockedGameFloor(4, 10, true) || IsNativeUnlockedGameFloor(5, 10, true) || IsNativeUnlockedGameFloor(-1, 0, false))
                throw new InvalidOperationException("Native unlocked-game floor discovery regression failed.");
            VerifyAdapterInvariants();
            Logger.LogInfo("Core checkpoint, UI snapshot JSON, native floor, held-day/retry, duration and cancelled-wager self-tests: PASS");
        }
        private static void VerifyAdapterInvariants()
        {
            // Each check throws only if a listed case gives the wrong answer, including a zero
            // original and a NaN input.
            if (!IsOwnedClosingDuration(240f, 300f) || !IsOwnedClosingDuration(350f, 437.5f) || IsOwnedClosingDuration(240.2f, 300f) || IsOwnedClosingDuration(240f, 0f) || IsOwnedClosingDuration(float.NaN, 300f))
                throw new InvalidOperationException("Native Closing Time float-restoration regression failed.");
            if (!IsSkippedNativeDay(1, 0) || IsSkippedNativeDay(1, 1) || IsSkippedNativeDay(-1, 0) || !HasMatchingRetrySnapshot(1, 0, "before") || HasMatchingRetrySnapshot(1, 1, "before") || HasMatchingRetrySnapshot(0, 0, null))
                throw new InvalidOperationException("Held native-day and retry identity regression failed.");
            // Entries for source 11 sit both before and after 12. Removing 11 must drop both and
            // keep 12, and removing an unknown source must change nothing.
            var wagers = new Queue<WagerStamp>();
            wagers.Enqueue(new WagerStamp { SourceId = 11 });
            wagers.Enqueue(new WagerStamp { SourceId = 12 });
            wagers.Enqueue(new WagerStamp { SourceId = 11 });
            RemoveCancelledWagers(wagers, 11);
            if (wagers.Count != 1 || wagers.Peek().SourceId != 12) throw new InvalidOperationException("Cancelled source-table wager removal regression failed.");
            RemoveCancelledWagers(wagers, 999);
            if (wagers.Count != 1 || wagers.Peek().SourceId != 12) throw new InvalidOperationException("Other source-table wager preservation regression failed.");
        }
        private static bool IsNativeUnlockedGameFloor(int gameFloor, int progressionFloor, bool endlessMode)
        {
            // The apparent top floor is progression plus one, never below 1. It is computed as a
            // long, so progression int.MaxValue does not wrap. Example: progression 2 gives 3, so
            // floors 0 through 3 pass.
            long apparent = Math.Max(1L, progressionFloor + 1L);
            if (endlessMode) apparent = Math.Min(apparent, 4L);
            return gameFloor >= 0 && gameFloor <= apparent;
        }
        private string NativePath(string name)
        {
            // Names that are empty or contain any directory part are refused, so the path is
            // always a plain file inside the save directory.
            if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name) return null;
            // Uses the SaveManager's own directory through the reflected method when an instance
            // exists. Otherwise it falls back to a Saves folder under persistentDataPath.
            string directory = SaveManager.Instance == null
                ? Path.Combine(Application.persistentDataPath, "Saves")
                : (string)GetSaveDirectoryMethod.Invoke(SaveManager.Instance, null);
            return Path.Combine(directory, name + ".json");
        }
        private void LoadCheckpoint()
        {
            SaveManager manager = SaveManager.Instance; SaveData data = GetSaveData();
            if (manager == null || data == null) return;
            string name = data.saveName;
            // Restores only once per save name. ResetRun clears checkpointLoaded and lastSave, so
            // they are set right after it, not before.
            if (checkpointLoaded && name == lastSave) return;
            ResetRun(); checkpointLoaded = true; lastSave = name;
            string path = NativePath(name);
            // Once ResetRun has run, a missing native file or checkpoint simply leaves a fresh
            // run.
            if (path == null || !File.Exists(path)) return;
            string hold;
            ChaosCheckpoint checkpoint = saves.Load(name, File.ReadAllText(path), out hold);
            // A hold reason from the loader pauses Chaos and skips the restore, and that blocks
            // SaveCheckpoint until the next reset.
            if (hold != null) { holdReason = hold; Logger.LogWarning(hold); return; }
            if (checkpoint == null) return;
            engine.Restore(ChaosJson.Read<RunState>(checkpoint.EngineJson));
            originalQuota = new BigNumber(checkpoint.QuotaMantissa, checkpoint.QuotaExponent);
            // Checkpoints without a stored delivery basis recompute it as quota times the awarded
            // fraction. For example, $1,000 times .2 gives $200.
            nativeChaosCashDay = checkpoint.HasCashDeliveryBasis
                ? new BigNumber(checkpoint.CashDeliveryMantissa, checkpoint.CashDeliveryExponent)
                : originalQuota * engine.State.CashAwarded;
            adjustedQuota = new BigNumber(checkpoint.AdjustedQuotaMantissa, checkpoint.AdjustedQuotaExponent);
            quotaChanged = checkpoint.QuotaAdjusted; originalDuration = checkpoint.OriginalDuration; preDayEngineJson = checkpoint.PreDayEngineJson;
            dayStartNativeJson = checkpoint.DayStartNativeJson; dayStartNativeDay = checkpoint.DayStartNativeDay;
            LoadPoliceBailCheckpoint(checkpoint, data);
            // Clamps restored values to at least one day-start ticket and no negative shop spend.
            dayStartTickets = Math.Max(1, checkpoint.DayStartTickets);
            stagedShopSpend = Math.Max(0, checkpoint.StagedShopSpend); preDayShopSpend = Math.Max(0, checkpoint.PreDayShopSpend);
            daySuspended = checkpoint.DaySuspended;
            skippedNativeDay = checkpoint.SkippedNativeDay;
            nativeStartBalance = new BigNumber(checkpoint.NativeStartBalanceMantissa, checkpoint.NativeStartBalanceExponent);
            nativeStartTickets = checkpoint.NativeStartTickets;
            nativeBaselineLoaded = checkpoint.HasNativeBaseline;
            // The revision continues past the saved value. ResetRun above has already issued a new
            // session id.
            revision = checkpoint.Revision + 1;
            Logger.LogInfo("Restored paired Chaos checkpoint for " + name);
        }
        // Check the requested save name, the file on disk and its JSON hash before
        // committing our paired checkpoint.
        internal void SaveCheckpoint(SaveData data)
        {
            // Stats persistence is queued before any guard, so it also runs on guests and while
            // held.
            QueueStatsPersistence();
            if (!NetworkServer.active || engine == null || data == null || !string.IsNullOrEmpty(holdReason)) return;
            Safe(delegate {
                string path = NativePath(data.saveName); if (path == null || !File.Exists(path)) return;
                string json = File.ReadAllText(path);
                // Both are hashed: the file on disk and this SaveData serialized as JsonUtility
                // pretty JSON. If they differ, the file is not the save being written and no
                // checkpoint is made.
                if (ChaosSave.Hash(json) != ChaosSave.Hash(JsonUtility.ToJson(data, true))) return;
                saves.Write(new ChaosCheckpoint
                {
                    NativeSaveName = data.saveName,
                    NativeJson = json,
                    NativeHash = ChaosSave.Hash(json),
                    EngineJson = ChaosJson.Write(engine.State),
                    RulesJson = ChaosJson.Write(ReadRules()),
                    QuotaMantissa = originalQuota.Mantissa,
                    QuotaExponent = originalQuota.Exponent,
                    HasCashDeliveryBasis = true,
                    CashDeliveryMantissa = nativeChaosCashDay.Mantissa,
                    CashDeliveryExponent = nativeChaosCashDay.Exponent,
                    DayStartNativeJson = dayStartNativeJson,
                    DayStartNativeDay = dayStartNativeDay,
                    PoliceBailJson = policeBailState == null ? null : ChaosJson.Write(policeBailState),
                    AdjustedQuotaMantissa = adjustedQuota.Mantissa,
                    AdjustedQuotaExponent = adjustedQuota.Exponent,
                    QuotaAdjusted = quotaChanged,
                    OriginalDuration = originalDuration,
                    DaySuspended = daySuspended,
                    SkippedNativeDay = skippedNativeDay,
                    PreDayEngineJson = preDayEngineJson,
                    DayStartTickets = dayStartTickets,
                    StagedShopSpend = stagedShopSpend,
                    PreDayShopSpend = preDayShopSpend,
                    NativeDays = data.daysPassed,
                    NativeQuotas = data.successfulQuota,
                    Revision = revision,
                    HasNativeBaseline = MoneyManager.Instance != null && (inDay || (GameManager.Instance != null && IsSkippedNativeDay(skippedNativeDay, GameManager.Instance.daysPassed))),
                    NativeStartBalanceMantissa = MoneyManager.Instance == null ? 0 : MoneyManager.Instance.dayStartBalance.Mantissa,
                    NativeStartBalanceExponent = MoneyManager.Instance == null ? 0 : MoneyManager.Instance.dayStartBalance.Exponent,
                    NativeStartTickets = MoneyManager.Instance == null ? 0 : MoneyManager.Instance.dayStartTicketBalance
                });
            });
        }

        private void Safe(Action action)
        {
            // Exceptions are swallowed, not rethrown. Any failure sets a hold reason, ends the
            // day, restores the game's duration and target on the host, and redraws. The hold
            // stays until ResetRun clears it.
            try { action(); }
            catch (Exception error)
            {
                holdReason = "Chaos paused safely after an integration error. See BepInEx log.";
                Logger.LogError(error);
                inDay = false;
                if (NetworkServer.active && GameManager.Instance != null) { RestoreDuration(GameManager.Instance); RestoreNativeTarget(GameManager.Instance); }
                Present();
            }
        }
        private void ResetRun()
        {
            ReleaseStatsRun();
            restartVote = null;
            bodyRepairNote = null;
            ResetPoliceBailRun();
            // A new engine picks up the current rules. Anything restored afterwards by
            // LoadCheckpoint overwrites its state.
            engine = new Engine(ReadRules());
            inDay = false;
            daySuspended = false;
            quotaChanged = false;
            npcAttemptEpoch = System.Guid.NewGuid().ToString("N");
            if (npcCombat != null) npcCombat.ResetAuthoritativeDeaths();
            // -1 means no native day is marked as skipped.
            skippedNativeDay = -1;
            originalQuota = BigNumber.Zero;
            adjustedQuota = BigNumber.Zero;
            originalDuration = 0;
            nativeChaosCashDay = BigNumber.Zero;
            // Restarts the negative-event clock from now.
            lastNegativeTime = Time.time;
            nextNegativePresentation = 0;
            paidNotices.Clear();
            stagedShopSpend = 0;
            preDayShopSpend = 0;
            dayStartTickets = 1;
            // A newly loaded scene may deliberately reuse the same save name. Allow
            // its first authoritative SaveFile hook to restore the new native day.
            checkpointLoaded = false;
            lastSave = null;
            holdReason = null;
            wagers.Clear();
            rewardPlayers.Clear();
            guestView = null;
            guestSession = null;
            guestNpcDayToken = null;
            guestRevision = -1;
            // A new session id makes guests accept the next snapshot whatever its revision, and it
            // also invalidates votes from the old session.
            session = System.Guid.NewGuid().ToString("N");
            revision++;
            preDayEngineJson = null;
            dayStartNativeJson = null; dayStartNativeDay = 0;
            nativeBaselineLoaded = false;
            nativeStartBalance = BigNumber.Zero;
            nativeStartTickets = 0;
        }
        private void SuspendDay()
        {
            // Runs at most once per active day. A second call, or a call outside a day, does
            // nothing.
            if (!inDay || daySuspended) return;
            daySuspended = true;
            wagers.Clear();
            if (GameManager.Instance != null)
            {
                RestoreNativeTarget(GameManager.Instance);
                RestoreDuration(GameManager.Instance);
            }
            Logger.LogWarning("Chaos suspended until next day because lobby compatibility changed.");
            // Changed pushes the suspension to guests on the next broadcast.
            Changed();
        }
        private void OnDestroy()
        {
            DisposePoliceBail();
            DisposeStats();
            // The game's values are restored before the modules are disposed and Harmony is
            // unpatched.
            if (NetworkServer.active && GameManager.Instance != null)
            {
                RestoreDuration(GameManager.Instance);
                RestoreNativeTarget(GameManager.Instance);
            }
            // The input layer is handed back only if this plugin blocked it and UI input is still
            // the active layer.
            if (inputWasBlocked && InputEvents.ActiveLayer == InputLayer.UI_INPUT)
                InputEvents.ActiveLayer = previousLayer;
            if (roundTravel != null) roundTravel.Dispose();
            if (npcCombat != null) npcCombat.Dispose();
            if (gunShop != null) gunShop.Dispose();
            if (gunReload != null) gunReload.Dispose();
            if (bodyRepair != null) bodyRepair.Dispose();
            if (bedWake != null) bedWake.Dispose();
            if (wardrobe != null) wardrobe.Dispose();
            if (neckwear != null) neckwear.Dispose();
            if (dayEndOverlay != null) dayEndOverlay.Dispose();
            if (betDisplay != null) betDisplay.Dispose();
            if (allIn != null) allIn.Dispose();
            if (network != null) network.Dispose();
            if (ui != null) ui.Dispose();
            if (harmony != null) harmony.UnpatchSelf();
            Instance = null;
        }
        /// <summary>
        /// Escape is blocked while the bail overlay holds input or the panel asks for world input
        /// to be blocked.
        /// </summary>
        internal bool BlockEscape { get { return PoliceBailBlocksInput || (ui != null && ui.WantsWorldInputBlocked); } }
        internal void NativeResetLog(string message) { Logger.LogInfo(message); }

        private static ulong LocalPlayerId()
        {
            // Returns 0 when there is no local player or it has no PlayerProfile.
            if (NetworkClient.localPlayer == null) return 0UL;
            PlayerProfile profile = NetworkClient.localPlayer.GetComponent<PlayerProfile>();
            return profile == null ? 0UL : profile.steamId;
        }
    }
}
