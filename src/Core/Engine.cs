/*
 * Runs a round-based modifier layer over casino wagering and keeps every piece of it in one
 * checkpointable RunState. BeginDay opens a round: it picks positive modifiers, a bonus contract
 * and, on some days, one paired negative task per modifier. Settle then folds each wager result
 * into counters and pays bonuses. EndDay, or TickNegatives when a timer runs out, resolves missed
 * tasks into shared losses. Cash and penalty rewards wait in pending ledgers until the host binds
 * native amounts and confirms delivery through MarkRewardApplied, BindPenalty and ConfirmPenalty.
 * Randomness comes from three xorshift states kept in State, so a restored checkpoint continues
 * the same sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ChaosNight.Core
{
    /// <summary>
    /// Every public call reads and mutates State in place; Restore swaps the whole object, so
    /// callers must not keep references to an earlier State across a restore.
    /// </summary>
    public sealed class Engine
    {
        /// <summary>
        /// Amounts in this class are ratios of the original target, which Percent renders as
        /// percentages (0.06 becomes "6%"); Settle drops any wager whose BetRatio is below this
        /// stake.
        /// </summary>
        public const double MinimumStake = 0.001;
        /// <summary>
        /// Sits above the modifier bits, which take bits 0 to 16 for the seventeen catalog entries,
        /// so the Golden Payout flag can share the effects mask without colliding.
        /// </summary>
        public const int GoldenPayoutBit = 1 << 30;
        /// <summary>
        /// Cash refuses a new allocation, and AwardNpcKill refuses a kill, when the split would
        /// push the pending cash queue past this size.
        /// </summary>
        public const int MaximumPendingCashRewards = 256;
        /// <summary>
        /// Confirmed cash receipts beyond this count are dropped oldest first by Trim in
        /// MarkRewardApplied.
        /// </summary>
        public const int MaximumCashReceipts = 64;
        /// <summary>
        /// Confirmed penalty receipts beyond this count are dropped oldest first by Trim in
        /// ConfirmPenalty.
        /// </summary>
        public const int MaximumPenaltyReceipts = 64;
        /// <summary>
        /// Caps both rewarded and unrewarded NPC deaths recorded in one round, and
        /// ValidateCashLedger rejects checkpoints above it.
        /// </summary>
        public const int MaximumNpcKillsPerDay = 512;
        /// <summary>
        /// The whole run, including decks, cooldowns, ledgers and random states, so saving and
        /// restoring it reproduces the engine exactly.
        /// </summary>
        public RunState State;
        /// <summary>
        /// Rules set here take effect only when the next BeginDay copies them into
        /// State.ActiveRules, so a change in mid-round does not alter the open round.
        /// </summary>
        private Rules pendingRules;
        /// <summary>
        /// Stamped as Actor on every reward Issue creates; it is set to the wagering or shooting
        /// player only while that call runs and reset to 0 so notices from other calls carry no
        /// actor.
        /// </summary>
        private ulong resultActor;

        public Engine(Rules rules)
        {
            pendingRules = Normalize(rules);
            // All three schema versions start at 1 so a fresh state counts as current and skips
            // the migrations in Restore.
            State = new RunState { DeliveryVersion = 1, NegativeVersion = 1, NegativeScheduleVersion = 1 };
        }

        public void SetRules(Rules rules)
        {
            pendingRules = Normalize(rules);
        }


        /// <summary>
        /// Validation runs in stages: scalar ranges first, then list repair, cash-delivery
        /// migration and ledger checks, content ids, rules, negative-task checks, and finally
        /// random-state repair. Any failure throws ArgumentException, but State has already been
        /// replaced by that point, so a caller that catches the exception holds a partly restored
        /// engine.
        /// </summary>
        public void Restore(RunState saved)
        {
            if (saved == null || saved.Version != 1) throw new ArgumentException("Unsupported Chaos checkpoint.");
            // QuotaFactor must lie in the range that ApplyFactors and Debt Relief can produce,
            // 0.65 to 1.50.
            if (saved.Round < 0 || saved.LastSequence < 0 || saved.AwardSequence < 0 || !Finite(saved.CashAwarded) || saved.CashAwarded < 0 || !Finite(saved.QuotaFactor) || saved.QuotaFactor < 0.65 || saved.QuotaFactor > 1.50) throw new ArgumentException("Invalid Chaos checkpoint.");
            double[] numbers = { saved.NativeProfit, saved.NativeLosses, saved.PeakBalance, saved.LowBalance, saved.LastBalance, saved.Purchases, saved.SmallStakeProfit, saved.ContractTarget, saved.BiggestRecoveryRatio };
            foreach (double number in numbers) if (!Finite(number)) throw new ArgumentException("Non-finite Chaos checkpoint value.");
            // ClosingTimeFactor is either 1 or the 0.80 set by Closing Time, hence the 0.80 to 1.0
            // window, and TicketsAwarded stays within the normalized daily ticket ceiling of 10.
            if (saved.NativeLosses < 0 || saved.Purchases < 0 || saved.TicketsAwarded < 0 || saved.TicketsAwarded > 10 || saved.QualifyingPlays < 0 || saved.HighRollerPlays < 0 || saved.ClosingTimeFactor < 0.80 || saved.ClosingTimeFactor > 1.0) throw new ArgumentException("Invalid Chaos checkpoint counters.");
            if (saved.BetItAllConsumedDay < -1) throw new ArgumentException("Invalid BET IT ALL consumption day.");
            // Older checkpoints set BetItAllUsed without a consumption day; the use is attributed
            // to the saved day so it is not handed back.
            if (saved.BetItAllUsed && saved.BetItAllConsumedDay < 0 && saved.Day >= 0) saved.BetItAllConsumedDay = saved.Day;
            State = saved;
            // BetItAllUsed is recomputed rather than trusted, so a flag left over from an earlier
            // day clears itself.
            State.BetItAllUsed = State.Day >= 0 && State.BetItAllConsumedDay == State.Day;
            // Must run before any list is read, because a checkpoint may carry nulls; it also
            // creates progress rows for players and games that lack them, which FindPlayer and
            // FindGame depend on.
            RepairLists();
            if (State.DeliveryVersion < 0 || State.DeliveryVersion > 1) throw new ArgumentException("Unsupported cash-delivery checkpoint.");
            // Version 0 had no per-payment ledger, so everything awarded is treated as already
            // delivered and LegacyCash switches the summary to its unattributed wording.
            if (State.DeliveryVersion == 0)
            {
                if (State.PendingCashRewards.Count != 0 || State.CashReceipts.Count != 0) throw new ArgumentException("Unversioned cash-delivery ledger.");
                State.CashDelivered = State.CashAwarded;
                State.LegacyCash = State.CashAwarded > 0;
                State.DeliveryVersion = 1;
            }
            ValidateCashLedger();
            // The limits are two modifiers, three perks and three open choices; KnownIds also
            // rejects duplicate ids.
            if (State.ModifierIds.Count > 2 || State.PerkIds.Count > 3 || State.Choices.Count > 3 || !KnownIds(State.ModifierIds, Modifiers) || !KnownIds(State.PerkIds, Perks) || (State.ContractId.Length > 0 && Find(Contracts, State.ContractId) == null)) throw new ArgumentException("Unknown or incompatible Chaos checkpoint content.");
            foreach (Choice choice in State.Choices)
                if (choice == null || ((choice.Kind != "perk" && choice.Kind != "contract" && choice.Kind != "vault") || (choice.Kind == "perk" && Find(Perks, choice.Id) == null) || (choice.Kind == "contract" && Find(Contracts, choice.Id) == null) || (choice.Kind == "vault" && choice.Id != "vault_cash" && choice.Id != "vault_tickets" && choice.Id != "vault_perk"))) throw new ArgumentException("Invalid Chaos checkpoint choice.");
            // Falls back to the constructor rules when the checkpoint has none, and must precede
            // ValidateNegatives, which reads the severity and cap from ActiveRules.
            State.ActiveRules = Normalize(State.ActiveRules ?? pendingRules);
            // Older schedules had no chosen-day flag; a day that already has negatives is taken as
            // a negative day so the count check in ValidateNegatives matches.
            if (State.NegativeScheduleVersion == 0) { State.NegativeDayChosen = State.Negatives.Count > 0; State.NegativeScheduleVersion = 1; }
            ValidateNegatives();
            // A zero state is kept only for a run that has not started, so BeginDay seeds it;
            // otherwise zero is replaced, because xorshift never leaves an all-zero state.
            if (State.Round == 0 && String.IsNullOrEmpty(State.RunId)) State.RandomState = 0;
            else if (State.RandomState == 0) State.RandomState = 0x6d2b79f5;
            SyncDescriptions();
            UpdateProgress();
        }
        /// <summary>
        /// Opens a round for a given day and floor and returns its notices and factor rewards.
        /// Calling it again with the same day and floor after the first round returns nothing, and
        /// an open previous round is closed first as if its quota failed.
        /// </summary>
        public List<Reward> BeginDay(int day, int floor, ulong[] players, int[] gameTypes, int worldSeed, double originalDuration = 300)
        {
            resultActor = 0;
            var awards = new List<Reward>();
            if (day < 0 || floor < 0) return awards;
            // The Round > 0 test lets the very first call through even when day and floor match
            // the default State values.
            if (State.Day == day && State.Floor == floor && State.Round > 0) return awards;
            // Implicitly ends a round the host never closed, treating the quota as missed.
            if (State.DayOpen) awards.AddRange(EndDay(quotaMet: false));
            // Penalties still pending, including those just produced by the implicit EndDay, are
            // marked applied and dropped; the RemoveAll then keeps those losses out of the
            // returned list, so a round closed this way never charges its missed tasks.
            CancelPendingPenalties();
            awards.RemoveAll(reward => reward.Kind == RewardKind.PenaltyCash);
            State.ActiveRules = Normalize(pendingRules);
            if (State.RandomState == 0)
            {
                // Seeded once per run from the configured seed, or the world seed when that is 0,
                // XORed with a fixed constant; the hex form becomes RunId, the prefix of every
                // reward id.
                State.RandomState = unchecked((uint)((State.ActiveRules.Seed == 0 ? worldSeed : State.ActiveRules.Seed) ^ (int)0x9e3779b9));
                if (State.RandomState == 0) State.RandomState = 0x6d2b79f5;
                State.RunId = State.RandomState.ToString("x8", CultureInfo.InvariantCulture);
            }
            State.Day = day;
            State.Floor = floor;
            State.Round++;
            // For example, with ChapterRounds 3, rounds 1 to 3 are chapter 1 and round 4 starts
            // chapter 2; ChapterRounds is at least 2 after Normalize, so the division is safe.
            State.Chapter = 1 + (State.Round - 1) / State.ActiveRules.ChapterRounds;
            State.DayOpen = true;
            State.DayEnded = false;
            State.DayEnabled = State.ActiveRules.Enabled;
            // A consumption preserved for this day through PreserveBetItAllUseForDay keeps the
            // privilege spent even after the state reset below.
            State.BetItAllUsed = State.BetItAllConsumedDay == day;
            // Unique drops zero player ids and negative game ids, removes duplicates and sorts, so
            // array positions are stable for the featured-game rotation.
            State.Players = Unique(players);
            State.AvailableGames = Unique(gameTypes);
            State.PlayerProgress.Clear();
            State.GameProgress.Clear();
            foreach (var id in State.Players) State.PlayerProgress.Add(new PlayerProgress { Id = id });
            foreach (int id in State.AvailableGames) State.GameProgress.Add(new GameProgress { Id = id });
            State.ModifierIds.Clear(); State.ModifierNames.Clear(); State.ModifierDescriptions.Clear();
            State.ContractId = ""; State.ContractName = ""; State.ContractDescription = ""; State.ContractProgress = ""; State.ContractCompleted = false;
            // Grows by 0.05 per chapter and stops at chapter 5: chapter 1 gives 0.30, chapter 3
            // gives 0.40, chapter 5 or later gives 0.50.
            State.ContractTarget = 0.30 + 0.05 * Math.Min(4, State.Chapter - 1);
            State.QuotaFactor = 1; State.ClosingTimeFactor = 1;
            State.NegativeVersion = 1;
            State.Negatives.Clear();
            State.NegativesResolved = false;
            State.NegativeScheduleVersion = 1;
            State.NegativeDayChosen = false;
            State.KilledNpcKeys.Clear();
            State.NpcCashReserved = 0; State.NpcCashDelivered = 0; State.NegativeElapsedSeconds = 0;
            State.PenaltyReserved = 0; State.PenaltyDelivered = 0;
            // Falls back to 300 seconds for a non-finite or non-positive duration and caps at one
            // day, the same bound ValidateNegatives enforces.
            State.NegativeDaySeconds = Finite(originalDuration) && originalDuration > 0 ? Math.Min(86400, originalDuration) : 300;
            State.CashAwarded = 0;
            State.CashDelivered = 0;
            State.LegacyCash = false;
            State.TicketsAwarded = 0;
            State.NativeProfit = 0; State.NativeLosses = 0; State.Purchases = 0;
            State.QualifyingPlays = 0;
            State.SmallStakePlays = 0; State.SmallStakeProfit = 0;
            State.HighRollerPlays = 0;
            State.WinningStreak = 0; State.BestDayStreak = 0;
            State.BalanceKnown = false; State.HadSetback = false; State.ComebackCompleted = false;
            State.RelayCompleted = false; State.VarietyCompleted = false; State.StreakCompleted = false;
            State.RiskDividendCompleted = false;
            State.SafetyFundUsed = false; State.RescueUsed = false;
            State.JackpotChecked = false; State.GoldenPayoutPending = false;
            State.RotationPlays = 0;
            // Perk drafts carry across rounds; contract and vault choices belong to one round and
            // are cleared.
            if (State.Choices.Count > 0 && State.Choices[0].Kind != "perk") State.Choices.Clear();
            // Drawn even on a disabled day, so the main random state advances whenever more than
            // one game is available.
            State.FeaturedGame = State.AvailableGames.Length == 0 ? -1 : State.AvailableGames[Next(State.AvailableGames.Length)];

            // A disabled round is still open, but Settle ignores results because DayEnabled is
            // false.
            if (!State.ActiveRules.Enabled)
            {
                State.DayEnabled = false;
                SyncDescriptions();
                return awards;
            }

            // Order matters: factors depend on the modifiers, the negative-day roll requires at
            // least one modifier, and SelectNegatives pairs one task with each modifier.
            SelectModifiers();
            ApplyFactors(awards);
            if (State.ActiveRules.ContractsEnabled && State.AvailableGames.Length > 0)
            {
                // At a chapter start with Negotiator, two contracts are offered instead of one
                // being drawn; if nobody chooses, the first wager in Settle locks in the first
                // offer.
                if (PerkActive("negotiator") && (State.Round - 1) % State.ActiveRules.ChapterRounds == 0 && State.Choices.Count == 0) OfferContractChoices();
                else SetContract(DrawContract());
            }
            ChooseNegativeDay();
            SelectNegatives(awards);
            SyncDescriptions();
            UpdateProgress();
            // SyncDescriptions has already filled ModifierNames, which this notice joins with " +
            // ".
            Issue(awards, RewardKind.Notice, 0, "Chaos round " + State.Round + ": " + String.Join(" + ", State.ModifierNames.ToArray()), 0);
            RefreshPreview();
            return awards;
        }

        /// <summary>
        /// Processes one finished wager and returns the rewards it earns. Results are accepted only
        /// once per sequence number, in increasing order, while an enabled round is open.
        /// </summary>
        public List<Reward> Settle(ResultInput input)
        {
            resultActor = 0;
            var awards = new List<Reward>();
            if (input == null || !State.DayOpen || !State.DayEnabled) return awards;
            // LastSequence advances before the validity check, so an invalid input still uses up
            // its sequence and cannot be resent with corrected values.
            if (input.Sequence <= State.LastSequence) return awards;
            State.LastSequence = input.Sequence;
            // Both bet and payout are capped at 1e100 so the running totals below stay finite.
            if (input.Sequence <= 0 || !Finite(input.BetRatio) || !Finite(input.PayoutRatio) || !Finite(input.BalanceRatio) || input.BetRatio < MinimumStake || input.PayoutRatio < 0 || input.BalanceRatio < 0 || input.BetRatio > 1e100 || input.PayoutRatio > 1e100 || !Contains(State.AvailableGames, input.Game) || !Contains(State.Players, input.Player)) return awards;
            resultActor = input.Player;
            // An EffectsMask of -1 means the current effects; a supplied mask can only narrow what
            // applies, because HasEffect also requires the modifier to be active now.
            int effects = input.EffectsMask == -1 ? GetEffectsMask() : input.EffectsMask;
            // A negative value means the current featured game; otherwise the caller's value
            // decides whether Hot Table and Lucky Rotation pay on this wager.
            int featuredAtStart = input.FeaturedGameAtStart < 0 ? State.FeaturedGame : input.FeaturedGameAtStart;
            // An unclaimed contract offer is settled by the first wager, which takes the first
            // option and closes the choice.
            if (State.Choices.Count > 0 && State.Choices[0].Kind == "contract")
            {
                string selectedContract = State.Choices[0].Id;
                State.Choices.Clear();
                SetContract(selectedContract);
            }
            // For example, a bet of 0.02 returning 0.05 gives net 0.03, gain 0.03 and loss 0; a
            // bet of 0.02 returning 0 gives gain 0 and loss 0.02.
            double nativeNet = input.PayoutRatio - input.BetRatio;
            double gain = Math.Max(0, nativeNet), loss = Math.Max(0, -nativeNet);
            State.QualifyingPlays++;
            // Clamped only from above; losses lower profit freely and are bounded by the capped
            // stake.
            State.NativeProfit = Math.Min(1e100, State.NativeProfit + nativeNet);
            State.NativeLosses = Math.Min(1e100, State.NativeLosses + loss);
            // Both lookups succeed because the input was checked against Players and
            // AvailableGames, and BeginDay or RepairLists created a row for each.
            var player = FindPlayer(input.Player);
            var game = FindGame(input.Game);
            player.Plays++; game.Plays++;
            player.Profit += nativeNet; game.Profit += nativeNet;
            // A break-even wager (gain exactly 0) resets the winning streak just as a loss does.
            if (gain > 0) { player.Wins++; game.Wins++; State.WinningStreak++; }
            else State.WinningStreak = 0;
            State.BestDayStreak = Math.Max(State.BestDayStreak, State.WinningStreak);
            State.BestRunStreak = Math.Max(State.BestRunStreak, State.WinningStreak);
            // Stakes up to 0.01 count as small and from 0.03 as high roller; a stake between them
            // counts as neither.
            if (input.BetRatio <= 0.01) { State.SmallStakePlays++; State.SmallStakeProfit += nativeNet; }
            if (input.BetRatio >= 0.03) State.HighRollerPlays++;
            TrackBalance(input.BalanceRatio, nativeNet);

            // These bonuses scale with gain, so on a losing wager Cash receives 0 and returns
            // without issuing anything.
            if (HasEffect("house_match", effects)) Cash(awards, gain * 0.20, "House Match", input.Player);
            if (HasEffect("hot_table", effects) && input.Game == featuredAtStart) Cash(awards, gain * 0.25, "Hot Table", input.Player);
            if (HasEffect("lucky_rotation", effects))
            {
                if (input.Game == featuredAtStart) Cash(awards, gain * 0.20, "Lucky Rotation", input.Player);
                State.RotationPlays++;
                // Every fourth Lucky Rotation wager advances the featured game to the next sorted
                // game, wrapping around: with games [2, 5, 7] and 5 featured, game 7 becomes
                // featured. A featured game missing from the list gives index -1, so the first
                // game is chosen.
                if (State.RotationPlays % 4 == 0 && State.AvailableGames.Length > 1)
                {
                    int currentIndex = Array.IndexOf(State.AvailableGames, State.FeaturedGame);
                    State.FeaturedGame = State.AvailableGames[(currentIndex + 1) % State.AvailableGames.Length];
                    Issue(awards, RewardKind.Notice, 0, "Lucky Rotation now features game " + State.FeaturedGame + ".", 0);
                }
            }
            // Taking a rebate counts as a rescue, which blocks the Clean Run contract and the Self
            // sufficient medal.
            if (HasEffect("rebate_night", effects) && loss > 0) { State.RescueUsed = true; Cash(awards, loss * 0.10, "Rebate Night", input.Player); }
            // Pays once per round, on the first losing wager, whatever its size.
            if (PerkActive("safety_fund") && !State.SafetyFundUsed && loss > 0) { State.SafetyFundUsed = true; State.RescueUsed = true; Cash(awards, loss * 0.15, "Safety Fund", input.Player); }

            // Counts games with at least one win, needing three, or every available game when
            // there are fewer.
            if (HasEffect("variety_show", effects) && !State.VarietyCompleted && GameCount(true) >= Math.Min(3, State.AvailableGames.Length)) { State.VarietyCompleted = true; Cash(awards, 0.06, "Variety Show complete", 0); }
            if (HasEffect("crew_relay", effects) && !State.RelayCompleted && CrewReady(false)) { State.RelayCompleted = true; Cash(awards, 0.05, "Crew Relay complete", 0); }
            if (HasEffect("risk_dividend", effects) && !State.RiskDividendCompleted && State.HighRollerPlays >= 3)
            {
                State.RiskDividendCompleted = true; Tickets(awards, 1, "Risk Dividend complete");
            }
            // ComebackCompleted stays true for the rest of the round, so CashOnce keys the bonus
            // per round to pay it once.
            if (HasEffect("comeback_night", effects) && State.ComebackCompleted) CashOnce(awards, "comeback", 0.06, "Comeback Night complete");
            if (HasEffect("streak_night", effects) && !State.StreakCompleted && State.WinningStreak >= 3) { State.StreakCompleted = true; Cash(awards, 0.05, "Streak Night complete", 0); }
            // Needs the pending flag and the Golden Payout bit in the supplied mask, so a wager
            // started before the jackpot does not use it; the payout matches the gain up to 0.20.
            if (State.GoldenPayoutPending && (effects & GoldenPayoutBit) != 0 && gain > 0)
            {
                State.GoldenPayoutPending = false;
                Cash(awards, Math.Min(0.20, gain), "Golden Payout", input.Player);
            }
            // Checked with quotaMet false, so Budget Night and Clean Run can complete only in
            // EndDay.
            if (ContractSatisfied(quotaMet: false)) CompleteContract(awards);
            AdvanceNegatives(input, nativeNet, awards);
            // The jackpot roll happens once per round, on the first wager that gets this far.
            CheckJackpot(awards);
            UpdateProgress();

            // Medals are run-wide and Discover adds each name once.
            if (State.BestRunStreak >= 5) Discover(State.Medals, "Five-win streak");
            if (GameCount(true) >= 3) Discover(State.Medals, "Casino explorer");
            resultActor = 0;
            return awards;
        }

        /// <summary>
        /// Adds shop spending as a quota ratio for Frugal Friends and Budget Night; ignored unless
        /// the round is open, enabled and purchases are supported.
        /// </summary>
        public void RecordPurchase(double quotaRatio)
        {
            if (State.DayOpen && State.DayEnabled && State.ActiveRules.PurchasesSupported && Finite(quotaRatio) && quotaRatio > 0) State.Purchases = Math.Min(1e100, State.Purchases + quotaRatio);
            UpdateProgress();
        }

        /// <summary>
        /// Drops a player from the round roster, keeping at least one, and recomputes participation
        /// tasks so the absent player cannot make them unfinishable. Their progress row stays, so
        /// earlier play still counts toward game and crew totals.
        /// </summary>
        public void WaivePlayer(ulong id)
        {
            if (!State.DayOpen || State.Players.Length <= 1) return;
            var remainingPlayers = new List<ulong>(State.Players);
            remainingPlayers.Remove(id);
            State.Players = remainingPlayers.ToArray();
            foreach (NegativeProgress progress in State.Negatives)
            {
                // The six characters removed are the "timed_" prefix, giving the shared goal id.
                string baseId = progress.Timed ? progress.Id.Substring(6) : progress.Id;
                // Tasks where the waived player already took part are left unchanged, since their
                // entry already counts.
                if (baseId != "participation" || progress.Completed || progress.Failed || !Contains(progress.Roster, id) || progress.Participants.Contains(id)) continue;
                var roster = new List<ulong>(progress.Roster);
                roster.Remove(id);
                if (roster.Count == 0) continue;
                progress.Roster = roster.ToArray();
                // For example, with roster [A, B, C] where only A has played, waiving B leaves
                // roster [A, C], Required 2 and Count 1; waiving down to one player switches to
                // the solo rule of three plays.
                progress.Required = roster.Count == 1 ? 3 : roster.Count;
                progress.Count = roster.Count == 1 ? Math.Min(3, FindPlayer(roster[0]).Plays) : progress.Participants.Count;
                // A waiver can complete a task; Completer 0 together with WaivedCompletion is the
                // one form of completion without a completing player that ValidateNegatives
                // accepts.
                if (progress.Count >= progress.Required)
                {
                    progress.Completed = true;
                    progress.Completer = 0;
                    progress.WaivedCompletion = true;
                }
            }
            UpdateProgress();
        }

        /// <summary>
        /// Closes the open round, resolving negative tasks first and then paying quota-based
        /// rewards. quotaMet is supplied by the host; a round that is already closed returns
        /// nothing.
        /// </summary>
        public List<Reward> EndDay(bool quotaMet)
        {
            resultActor = 0;
            var awards = new List<Reward>();
            if (!State.DayOpen || State.DayEnded) return awards;
            // Resolution runs even on a disabled round, where it returns nothing because
            // ResolveNegativesAtDayEnd checks DayEnabled.
            awards.AddRange(ResolveNegativesAtDayEnd());
            if (State.DayEnabled)
            {
                if (ContractSatisfied(quotaMet)) CompleteContract(awards);
                if (quotaMet)
                {
                    State.DaysSurvived++;
                    if (Active("pressure_cooker")) Tickets(awards, 1, "Pressure Cooker complete");
                    if (Active("ticket_rush")) Tickets(awards, 2, "Ticket Rush complete");
                    if (Active("double_trouble")) Tickets(awards, 1, "Double Trouble complete");
                    if (Active("frugal_friends") && State.Purchases <= 0.35) Cash(awards, 0.05, "Frugal Friends complete", 0);
                    if (Active("plain_luck")) State.PendingPerkDrafts++;
                    // A perk draft is queued at the last round of each chapter, but only when the
                    // quota was met.
                    if (State.Round % State.ActiveRules.ChapterRounds == 0) State.PendingPerkDrafts++;
                    if (State.ComebackCompleted) Discover(State.Medals, "Recovery crew");
                    // Needs no bonus cash from this engine and no rescue for the whole round.
                    if (State.CashAwarded == 0 && !State.RescueUsed) Discover(State.Medals, "Self sufficient");
                }
                // Unused contract or vault choices expire here; perk drafts remain open into later
                // rounds.
                if (State.Choices.Count > 0 && State.Choices[0].Kind != "perk")
                {
                    State.Choices.Clear();
                    Issue(awards, RewardKind.Notice, 0, "Unclaimed round choices expired.", 0);
                }
                if (State.GoldenPayoutPending) Issue(awards, RewardKind.Notice, 0, "Unused Golden Payout expired at the round boundary.", 0);
                State.GoldenPayoutPending = false;
                // Runs after the choice list may have been cleared, so a queued draft can open
                // now.
                MaybeOfferPerks();
                Issue(awards, RewardKind.Notice, 0, "Round recap: " + State.QualifyingPlays + " wagers; " + Percent(State.NativeProfit) + " native profit; " + (State.ContractCompleted ? "contract completed" : "contract incomplete") + ".", 0);
            }
            // Set for disabled rounds too, so a second EndDay or a BeginDay on the same round does
            // nothing more.
            State.DayOpen = false; State.DayEnded = true;
            RefreshPreview();
            return awards;
        }

        /// <summary>
        /// Applies the chosen option by index and clears the whole choice list, so the other
        /// options are forfeited.
        /// </summary>
        public List<Reward> Choose(int optionIndex)
        {
            resultActor = 0;
            var awards = new List<Reward>();
            if (optionIndex < 0 || optionIndex >= State.Choices.Count) return awards;
            Choice choice = State.Choices[optionIndex];
            // Vault and contract choices are valid only while the round they were offered in is
            // still open, and a contract only before the first wager; perk choices can be taken at
            // any time.
            if ((choice.Kind != "perk" && (!State.DayOpen || State.ChoiceRound != State.Round)) || (choice.Kind == "contract" && State.QualifyingPlays > 0)) return awards;
            State.Choices.Clear();
            if (choice.Kind == "vault")
            {
                if (choice.Id == "vault_cash") Cash(awards, 0.20, "Vault cash grant", 0);
                else if (choice.Id == "vault_tickets") Tickets(awards, 3, "Vault ticket shipment");
                else State.PendingPerkDrafts++;
            }
            else if (choice.Kind == "perk")
            {
                if (!State.PerkIds.Contains(choice.Id))
                {
                    // With three perks already held, the oldest is replaced, as the description
                    // built in OfferPerks states.
                    if (State.PerkIds.Count >= 3) State.PerkIds.RemoveAt(0);
                    State.PerkIds.Add(choice.Id);
                }
                Issue(awards, RewardKind.Notice, 0, choice.Name + " added to the crew build.", 0);
            }
            else if (choice.Kind == "contract") SetContract(choice.Id);
            SyncDescriptions();
            // Opens the next queued perk draft now that the list is empty.
            MaybeOfferPerks();
            UpdateProgress();
            RefreshPreview();
            return awards;
        }

        /// <summary>
        /// Redraws the round's modifiers once per chapter with the Wildcard perk, before any wager,
        /// reserved penalty, negative-task resolution or BET IT ALL use.
        /// </summary>
        public List<Reward> RerollModifier()
        {
            var awards = new List<Reward>();
            if (!State.DayOpen || State.BetItAllUsed || State.QualifyingPlays > 0 || State.PenaltyReserved > 0 || State.NegativesResolved) return awards;
            if (!PerkActive("wildcard") || State.WildcardChapter == State.Chapter) return awards;
            // Closing Time has already shortened the round through ClosingTimeFactor, which
            // ApplyFactors never resets, so it cannot be rerolled away.
            if (Active("closing_time"))
            {
                Issue(awards, RewardKind.Notice, 0, "Closing Time is locked after the clock reduction.", 0);
                return awards;
            }
            State.WildcardChapter = State.Chapter;
            // Cooldown entries written for the discarded modifiers remain, so they stay off the
            // draw for the next rounds.
            State.ModifierIds.Clear();
            SelectModifiersWithoutClosingTime();
            ApplyFactors(awards);
            // SelectNegatives re-pairs tasks with the new modifiers, but ChooseNegativeDay is not
            // rerun, so whether the round has negative tasks stays as first rolled.
            SelectNegatives(awards);
            SyncDescriptions(); UpdateProgress(); RefreshPreview();
            Issue(awards, RewardKind.Notice, 0, "Wildcard selected " + String.Join(" + ", State.ModifierNames.ToArray()) + ".", 0);
            return awards;
        }

        /// <summary>
        /// Draws a replacement contract once per chapter with Second Opinion, before any wager,
        /// when a contract is set.
        /// </summary>
        public List<Reward> RerollContract()
        {
            var awards = new List<Reward>();
            if (!State.DayOpen || State.QualifyingPlays > 0 || !PerkActive("second_opinion") || State.SecondOpinionChapter == State.Chapter || State.ContractId.Length == 0) return awards;
            State.SecondOpinionChapter = State.Chapter;
            string previous = State.ContractId;
            string next = DrawContract();
            // One redraw avoids repeating the current contract; a deck refill can still produce it
            // again.
            if (next == previous) next = DrawContract();
            SetContract(next); UpdateProgress();
            Issue(awards, RewardKind.Notice, 0, "Second Opinion selected " + State.ContractName + ".", 0);
            return awards;
        }

        /// <summary>
        /// Replaces an open perk draft once per chapter with Second Draw; other choice kinds cannot
        /// be rerolled.
        /// </summary>
        public List<Reward> RerollPerks()
        {
            var awards = new List<Reward>();
            if (!PerkActive("second_draw") || State.SecondDrawChapter == State.Chapter || State.Choices.Count == 0 || State.Choices[0].Kind != "perk") return awards;
            State.SecondDrawChapter = State.Chapter;
            State.Choices.Clear(); OfferPerks();
            Issue(awards, RewardKind.Notice, 0, "Second Draw refreshed the perk choices.", 0);
            return awards;
        }

        /// <summary>
        /// Sets one bit per active modifier at its catalog index: House Match (index 0) and Hot
        /// Table (index 4) give 1 + 16 = 17, plus GoldenPayoutBit while a Golden Payout waits.
        /// </summary>
        public int GetEffectsMask()
        {
            int mask = 0;
            for (int index = 0; index < Modifiers.Length; index++) if (Active(Modifiers[index].Id)) mask |= 1 << index;
            if (State.GoldenPayoutPending) mask |= GoldenPayoutBit;
            return mask;
        }
        public int GetFeaturedGame() { return State.FeaturedGame; }
        /// <summary>
        /// The privilege exists only on an enabled open round with players and games and BET IT ALL
        /// active, and is usable once per day.
        /// </summary>
        public bool CanBetItAll()
        {
            return State.DayOpen && !State.DayEnded && State.DayEnabled && State.Players.Length > 0 && State.AvailableGames.Length > 0 && Active("bet_it_all") && !State.BetItAllUsed;
        }
        /// <summary>
        /// Consumes the privilege and records the day, so a later Restore or BeginDay for that same
        /// day keeps it spent.
        /// </summary>
        public bool TryConsumeBetItAll()
        {
            if (!CanBetItAll()) return false;
            State.BetItAllUsed = true;
            State.BetItAllConsumedDay = State.Day;
            return true;
        }

        /// <summary>
        /// Math.Max keeps the consumption day from moving backward, so an older day cannot un-spend
        /// a later use.
        /// </summary>
        public void PreserveBetItAllUseForDay(int day)
        {
            if (day < 0) throw new ArgumentOutOfRangeException("day");
            State.BetItAllConsumedDay = Math.Max(State.BetItAllConsumedDay, day);
            State.BetItAllUsed = State.Day >= 0 && State.BetItAllConsumedDay == State.Day;
        }

        /// <summary>
        /// Advances the round clock for timed negative tasks and fails each one whose remaining
        /// time reaches zero, returning the resulting penalties.
        /// </summary>
        public List<Reward> TickNegatives(double elapsedSeconds)
        {
            var awards = new List<Reward>();
            if (!State.DayOpen || !State.DayEnabled || State.NegativesResolved || !Finite(elapsedSeconds) || elapsedSeconds <= 0) return awards;
            // The elapsed total is capped at one day, matching the bound ValidateNegatives applies
            // on restore.
            State.NegativeElapsedSeconds = Math.Min(86400, State.NegativeElapsedSeconds + Math.Min(86400, elapsedSeconds));
            foreach (NegativeProgress progress in State.Negatives)
            {
                if (!progress.Timed || progress.Completed || progress.Failed) continue;
                // The subtraction is limited to what remains, so RemainingSeconds reaches exactly
                // 0 and the equality test below fires.
                progress.RemainingSeconds = Math.Max(0, progress.RemainingSeconds - Math.Min(elapsedSeconds, progress.RemainingSeconds));
                if (progress.RemainingSeconds == 0) FailNegative(progress, awards);
            }
            return awards;
        }

        /// <summary>
        /// Fails every task still open; NegativesResolved ensures this happens once per round and
        /// stops further progress and ticks.
        /// </summary>
        public List<Reward> ResolveNegativesAtDayEnd()
        {
            var awards = new List<Reward>();
            if (!State.DayOpen || !State.DayEnabled || State.NegativesResolved) return awards;
            State.NegativesResolved = true;
            foreach (NegativeProgress progress in State.Negatives)
                if (!progress.Completed && !progress.Failed) FailNegative(progress, awards);
            return awards;
        }

        /// <summary>
        /// Searches only penalties not yet confirmed; confirmed ones are in PenaltyReceipts.
        /// </summary>
        public Reward FindPendingPenalty(string id)
        {
            if (String.IsNullOrEmpty(id)) return null;
            foreach (Reward reward in State.PendingPenaltyRewards)
                if (reward.Id == id) return reward;
            return null;
        }

        /// <summary>
        /// Attaches the native amount, as mantissa and exponent, to a pending current-round
        /// penalty. Binding again with the same values returns true and with different values
        /// returns false, so a retried bind is harmless but a changed amount is refused.
        /// </summary>
        public bool BindPenalty(string id, double mantissa, long exponent)
        {
            Reward reward = FindPendingPenalty(id);
            if (reward == null || reward.Round != State.Round || reward.Day != State.Day || !Finite(mantissa) || mantissa <= 0 || mantissa > 1e100 || exponent < -1000000 || exponent > 1000000) return false;
            if (reward.CashBound) return reward.CashMantissa == mantissa && reward.CashExponent == exponent;
            reward.CashMantissa = mantissa;
            reward.CashExponent = exponent;
            reward.CashBound = true;
            return true;
        }
        /// <summary>
        /// Records how much was actually removed for a bound penalty, which may be less than
        /// reserved. Unknown or already applied ids return silently; an inconsistent amount throws.
        /// </summary>
        public void ConfirmPenalty(string id, double actualRemovedRatio)
        {
            Reward reward = FindPendingPenalty(id);
            if (reward == null || !State.RewardIds.Contains(id) || State.AppliedRewardIds.Contains(id)) return;
            if (reward.Round != State.Round || reward.Day != State.Day || !reward.CashBound || !Finite(actualRemovedRatio) || actualRemovedRatio < 0 || actualRemovedRatio > reward.ReservedAmount + 1e-9) throw new ArgumentException("Invalid confirmed penalty amount.");
            // A removal of 0 clears the bound native value, which ValidatePenaltyReward requires
            // for zero-amount receipts.
            if (actualRemovedRatio == 0) { reward.CashMantissa = 0; reward.CashExponent = 0; }
            else if (!ValidBoundCash(reward)) throw new ArgumentException("Invalid confirmed native penalty amount.");
            reward.Amount = Math.Min(reward.ReservedAmount, actualRemovedRatio);
            State.PendingPenaltyRewards.Remove(reward);
            State.PenaltyReceipts.Add(reward);
            Trim(State.PenaltyReceipts, MaximumPenaltyReceipts);
            // Delivered is kept within Reserved, and the id joins AppliedRewardIds so a later
            // confirm or MarkRewardApplied does nothing.
            State.PenaltyDelivered = Math.Min(State.PenaltyReserved, State.PenaltyDelivered + reward.Amount);
            Discover(State.AppliedRewardIds, id);
            Trim(State.AppliedRewardIds, 2048);
        }

        /// <summary>
        /// Marks every pending penalty as applied without delivering it and empties the queue, so
        /// none can be bound or confirmed later.
        /// </summary>
        private void CancelPendingPenalties()
        {
            foreach (Reward reward in State.PendingPenaltyRewards) Discover(State.AppliedRewardIds, reward.Id);
            State.PendingPenaltyRewards.Clear();
            Trim(State.AppliedRewardIds, 2048);
        }

        /// <summary>
        /// Builds one negative task per positive modifier on a chosen negative day and gives each a
        /// share of the round's risk budget.
        /// </summary>
        private void SelectNegatives(List<Reward> output)
        {
            State.Negatives.Clear();
            // These conditions match the expected-count check in ValidateNegatives; changing one
            // requires changing the other.
            if (!State.DayEnabled || !State.ActiveRules.NegativesEnabled || !State.NegativeDayChosen || State.Players.Length == 0 || State.Players.Length > 32 || State.AvailableGames.Length == 0) return;
            // Derived once from the main state with a fixed mask, giving a separate stream so
            // negative draws do not shift modifier or jackpot draws.
            if (State.NegativeRandomState == 0) State.NegativeRandomState = unchecked(State.RandomState ^ 0xa3c59ac3u);
            double[] budgets = new double[State.ModifierIds.Count];
            double weightedRisk = 0;
            int continuousCount = 0;
            // Fixed-risk modifiers take their set amount and continuous ones split what is left.
            // With a 0.35 cap, Breather plus House Match gives Breather 0.15 and House Match 0.20.
            for (int index = 0; index < budgets.Length; index++)
            {
                if (ContinuousBudget(State.ModifierIds[index])) { continuousCount++; continue; }
                budgets[index] = FixedRisk(State.ModifierIds[index]);
                weightedRisk += budgets[index];
            }
            double maxBonus = State.ActiveRules.MaxBonusQuotaFraction;
            // When fixed risks exceed the cap they are scaled down in proportion: with a 0.10 cap,
            // Variety Show 0.06 and Crew Relay 0.05 become about 0.0545 and 0.0455.
            if (weightedRisk > maxBonus && weightedRisk > 0) for (int index = 0; index < budgets.Length; index++) budgets[index] *= maxBonus / weightedRisk;
            double remainingBudget = Math.Max(0, maxBonus - weightedRisk);
            for (int index = 0; index < budgets.Length; index++) if (ContinuousBudget(State.ModifierIds[index])) budgets[index] = continuousCount == 0 ? 0 : remainingBudget / continuousCount;
            for (int index = 0; index < budgets.Length; index++)
            {
                string id = DrawNegative();
                Definition definition = Find(NegativeModifiers, id);
                // An empty draw stops selection here, leaving fewer tasks than modifiers.
                if (definition == null) return;
                string pairedModifierId = State.ModifierIds[index];
                bool timed = id.StartsWith("timed_", StringComparison.Ordinal);
                string baseId = timed ? id.Substring(6) : id;
                var progress = new NegativeProgress
                {
                    Id = id, Name = definition.Name, Description = definition.Description, PairedModifierId = pairedModifierId,
                    RiskBasis = ContinuousBudget(pairedModifierId) ? "Share of the paired modifier's potential daily cash budget" : FixedRiskBasis(pairedModifierId), BaseRiskRatio = budgets[index], RiskRatio = budgets[index] * SeverityScale(), Timed = timed, Required = baseId == "participation" ? (State.Players.Length == 1 ? 3 : State.Players.Length) : (baseId == "variety" ? 2 : (baseId == "six_plays" ? 6 : 1)),
                    ProfitTarget = baseId == "net_profit" ? 0.03 : 0, Roster = (ulong[])State.Players.Clone(), PenaltyId = ""
                };
                // Timed tasks get 60% of the possibly shortened round: 300 seconds with Closing
                // Time gives 300 × 0.80 × 0.60 = 144 seconds.
                progress.DeadlineSeconds = timed ? State.NegativeDaySeconds * State.ClosingTimeFactor * 0.60 : 0;
                // Time already elapsed is subtracted, so tasks selected late by a reroll start
                // with less time.
                progress.RemainingSeconds = timed ? Math.Max(0, progress.DeadlineSeconds - State.NegativeElapsedSeconds) : 0;
                State.Negatives.Add(progress);
                bool updatedCooldown = false;
                // The cooldown records the round each task was last used; DrawNegative avoids
                // tasks used this round or the previous one.
                foreach (Cooldown item in State.NegativeCooldowns) if (item.Id == id) { item.Round = State.Round; updatedCooldown = true; break; }
                if (!updatedCooldown) State.NegativeCooldowns.Add(new Cooldown { Id = id, Round = State.Round });
                // A timed task created after its deadline has passed fails at once.
                if (timed && progress.RemainingSeconds == 0) FailNegative(progress, output);
            }
        }


        /// <summary>
        /// Rolls whether this round has negative tasks, using its own random state so the roll does
        /// not shift other draws.
        /// </summary>
        private void ChooseNegativeDay()
        {
            State.NegativeDayChosen = false;
            if (!State.DayEnabled || !State.ActiveRules.NegativesEnabled || State.Players.Length == 0 || State.Players.Length > 32 || State.AvailableGames.Length == 0 || State.ModifierIds.Count == 0) return;
            double percent = State.ActiveRules.NegativeDayPercent;
            if (percent <= 0) return;
            // Percentages of 100 or more skip the roll and leave that random state unchanged.
            if (percent >= 100) { State.NegativeDayChosen = true; return; }
            uint x = State.NegativeDayRandomState;
            if (x == 0) x = unchecked(State.RandomState ^ 0x735a2d97u);
            if (x == 0) x = 0x6d2b79f5u;
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            State.NegativeDayRandomState = x == 0 ? 0x6d2b79f5u : x;
            // Compares against hundredths of a percent: a 50 percent setting chooses the day when
            // the value modulo 10000 is below 5000.
            State.NegativeDayChosen = (State.NegativeDayRandomState % 10000u) < percent * 100;
        }
        /// <summary>
        /// Reserves a small cash reward for the shooter of a newly killed NPC. It bypasses Cash, so
        /// it is neither limited by MaxBonusQuotaFraction nor counted in CashAwarded, and it is
        /// tracked in the separate NPC counters instead.
        /// </summary>
        public List<Reward> AwardNpcKill(string npcKey, ulong shooter, double displayedQuotaFactor)
        {
            var awards = new List<Reward>();
            if (!State.DayOpen || !State.DayEnabled || State.DayEnded || shooter == 0 || !ValidNpcKey(npcKey) || State.KilledNpcKeys.Contains(npcKey) || State.KilledNpcKeys.Count >= MaximumNpcKillsPerDay || State.PendingCashRewards.Count >= MaximumPendingCashRewards) return awards;
            // A factor of 1.0 yields 0.01 of the target per kill and 1.50 yields 0.015.
            if (!Finite(displayedQuotaFactor) || displayedQuotaFactor < 0.50 || displayedQuotaFactor > 1.50) return awards;
            double amount = displayedQuotaFactor * 0.01;
            State.KilledNpcKeys.Add(npcKey);
            State.NpcCashReserved += amount;
            resultActor = shooter;
            Issue(awards, RewardKind.Cash, amount, "NPC eliminated", shooter);
            // Both flags are set on the reward just issued, which is the last entry of the list.
            awards[awards.Count - 1].NpcKill = true;
            awards[awards.Count - 1].TaskCompleted = true;
            resultActor = 0;
            return awards;
        }
        /// <summary>
        /// Records a death without paying, so a later AwardNpcKill for the same key is refused.
        /// </summary>
        public bool RecordNpcDeath(string npcKey)
        {
            if (!State.DayOpen || !State.DayEnabled || State.DayEnded || !ValidNpcKey(npcKey) || State.KilledNpcKeys.Contains(npcKey) || State.KilledNpcKeys.Count >= MaximumNpcKillsPerDay) return false;
            State.KilledNpcKeys.Add(npcKey);
            return true;
        }
        /// <summary>
        /// Accepts only the canonical form "n1/f&lt;floor&gt;/s&lt;serial&gt;" within the
        /// NpcCombatPolicy bounds and at most 16 characters. NumberStyles.None rejects signs and
        /// spaces, and the final round-trip comparison rejects leading zeros: "n1/f2/s15" passes
        /// while "n1/f02/s15" fails.
        /// </summary>
        private static bool ValidNpcKey(string key)
        {
            if (String.IsNullOrEmpty(key) || key.Length > 16 || !key.StartsWith("n1/f", StringComparison.Ordinal)) return false;
            int separator = key.IndexOf("/s", 4, StringComparison.Ordinal);
            int floor; int serial;
            // A separator before index 5 means the floor digits are empty.
            if (separator < 5 || !Int32.TryParse(key.Substring(4, separator - 4), NumberStyles.None, CultureInfo.InvariantCulture, out floor) || !Int32.TryParse(key.Substring(separator + 2), NumberStyles.None, CultureInfo.InvariantCulture, out serial) || floor < 1 || floor > NpcCombatPolicy.MaximumFloors || serial < 0 || serial >= NpcCombatPolicy.MaximumNpcs) return false;
            return key == "n1/f" + floor.ToString(CultureInfo.InvariantCulture) + "/s" + serial.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Severity 1 halves the risk, 3 raises it by half, and 2 leaves it unchanged; Normalize
        /// keeps the setting in that range.
        /// </summary>
        private double SeverityScale()
        {
            return State.ActiveRules.PenaltySeverity == 1 ? 0.50 : (State.ActiveRules.PenaltySeverity == 3 ? 1.50 : 1.0);
        }
        /// <summary>
        /// These modifiers pay in proportion to play and have no set amount, so they share the
        /// budget left after fixed risks.
        /// </summary>
        private static bool ContinuousBudget(string id)
        {
            return id == "house_match" || id == "hot_table" || id == "lucky_rotation" || id == "rebate_night";
        }
        /// <summary>
        /// Breather and Closing Time match their quota reductions (15% and 20%); others default to
        /// 0.05.
        /// </summary>
        private static double FixedRisk(string id)
        {
            if (id == "variety_show" || id == "comeback_night") return 0.06;
            if (id == "breather") return 0.15;
            if (id == "closing_time") return 0.20;
            return 0.05;
        }
        /// <summary>
        /// Explanatory text stored with each task to say what its risk amount is based on.
        /// </summary>
        private static string FixedRiskBasis(string id)
        {
            if (id == "bet_it_all") return "5% of the original target as a reference for the one-use all-in privilege; this is not a cash reward";
            if (id == "crew_relay" || id == "streak_night" || id == "frugal_friends" || id == "variety_show" || id == "comeback_night") return "Matches the paired modifier's fixed cash grant";
            if (id == "breather" || id == "closing_time") return "Matches the paired modifier's original-target reduction";
            return "5% of the original target as a reference for a ticket or perk benefit; this is not an exchange rate";
        }

        /// <summary>
        /// Timed variants require timed negatives to be enabled, and the variety goal requires at
        /// least two games.
        /// </summary>
        private bool EligibleNegative(string id)
        {
            if (Find(NegativeModifiers, id) == null) return false;
            bool timed = id.StartsWith("timed_", StringComparison.Ordinal);
            if (timed && !State.ActiveRules.TimedNegativesEnabled) return false;
            string baseId = timed ? id.Substring(6) : id;
            return baseId != "variety" || State.AvailableGames.Length >= 2;
        }
        /// <summary>
        /// Takes the first eligible deck entry that is not already selected and was not used this
        /// round or the previous one, refilling the deck once if none qualifies. If both passes
        /// fail, it falls back to the entry used longest ago regardless of cooldown, and returns ""
        /// when nothing is eligible.
        /// </summary>
        private string DrawNegative()
        {
            if (State.NegativeDeck.Count == 0) RefillNegatives();
            for (int attempt = 0; attempt < 2; attempt++)
            {
                for (int index = 0; index < State.NegativeDeck.Count; index++)
                {
                    string candidate = State.NegativeDeck[index];
                    // LastNegative returns -100 for tasks never used, so they always pass the
                    // cooldown test.
                    if (!EligibleNegative(candidate) || SelectedNegative(candidate) || State.Round - LastNegative(candidate) <= 1) continue;
                    State.NegativeDeck.RemoveAt(index);
                    return candidate;
                }
                RefillNegatives();
            }
            string fallback = ""; int oldest = Int32.MaxValue;
            foreach (string id in State.NegativeDeck)
            {
                if (!EligibleNegative(id) || SelectedNegative(id)) continue;
                if (LastNegative(id) < oldest) { fallback = id; oldest = LastNegative(id); }
            }
            // Removing "" when no fallback was found leaves the deck unchanged.
            State.NegativeDeck.Remove(fallback);
            return fallback;
        }
        private bool SelectedNegative(string id) { foreach (NegativeProgress item in State.Negatives) if (item.Id == id) return true; return false; }
        private int LastNegative(string id) { foreach (Cooldown item in State.NegativeCooldowns) if (item.Id == id) return item.Round; return -100; }
        /// <summary>
        /// Rebuilds the deck from every eligible task and shuffles it with Fisher–Yates on the
        /// negative-task random stream.
        /// </summary>
        private void RefillNegatives()
        {
            State.NegativeDeck.Clear();
            foreach (Definition definition in NegativeModifiers) if (EligibleNegative(definition.Id)) State.NegativeDeck.Add(definition.Id);
            for (int index = State.NegativeDeck.Count - 1; index > 0; index--)
            {
                int other = NextNegative(index + 1);
                string value = State.NegativeDeck[index]; State.NegativeDeck[index] = State.NegativeDeck[other]; State.NegativeDeck[other] = value;
            }
        }
        /// <summary>
        /// A 13/17/5 xorshift step; refill calls it only with counts of 2 or more, so no guard for
        /// small counts is needed.
        /// </summary>
        private int NextNegative(int count)
        {
            uint x = State.NegativeRandomState;
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            State.NegativeRandomState = x == 0 ? 0x6d2b79f5u : x;
            return (int)(State.NegativeRandomState % (uint)count);
        }
        /// <summary>
        /// Moves each open negative task forward with one accepted wager and completes those that
        /// reach their goal.
        /// </summary>
        private void AdvanceNegatives(ResultInput input, double net, List<Reward> output)
        {
            if (State.NegativesResolved) return;
            foreach (NegativeProgress progress in State.Negatives)
            {
                if (progress.Completed || progress.Failed) continue;
                string baseId = progress.Timed ? progress.Id.Substring(6) : progress.Id;
                if (baseId == "participation")
                {
                    // Solo rosters count plays up to Required; larger rosters count distinct
                    // participants, so repeat plays by one player do not add up.
                    if (Contains(progress.Roster, input.Player)) { if (!progress.Participants.Contains(input.Player)) progress.Participants.Add(input.Player); progress.Count = progress.Roster.Length == 1 ? Math.Min(progress.Required, progress.Count + 1) : progress.Participants.Count; }
                }
                else if (baseId == "variety")
                {
                    if (!progress.Games.Contains(input.Game)) progress.Games.Add(input.Game);
                    progress.Count = Math.Min(progress.Required, progress.Games.Count);
                }
                else if (baseId == "six_plays") progress.Count = Math.Min(progress.Required, progress.Count + 1);
                else if (baseId == "net_profit") { progress.Profit = Math.Max(-1e100, Math.Min(1e100, progress.Profit + net)); progress.Count = progress.Profit + 1e-12 >= progress.ProfitTarget ? 1 : 0; }
                if (progress.Count >= progress.Required)
                {
                    // The wager's player is recorded as completer; ValidateNegatives checks that
                    // this player is on the task roster.
                    progress.Completed = true; progress.Completer = input.Player;
                    Issue(output, RewardKind.Notice, 0, progress.Name + " complete; its shared cash loss was avoided.", 0);
                    output[output.Count - 1].TaskCompleted = true;
                }
            }
        }
        /// <summary>
        /// Marks a task failed and reserves a shared loss for it, never past the round's total
        /// penalty cap.
        /// </summary>
        private void FailNegative(NegativeProgress task, List<Reward> output)
        {
            if (task.Completed || task.Failed) return;
            task.Failed = true;
            double cap = State.ActiveRules.MaxBonusQuotaFraction * SeverityScale();
            // The loss is limited to the cap still unused: with a 0.35 cap, 0.30 already reserved
            // and a task risk of 0.20, only 0.05 is charged.
            double amount = Math.Min(task.RiskRatio, Math.Max(0, cap - State.PenaltyReserved));
            if (amount <= 1e-12)
            {
                Issue(output, RewardKind.Notice, 0, task.Name + " missed; no cash remained at risk.", 0);
                return;
            }
            State.PenaltyReserved += amount;
            Issue(output, RewardKind.PenaltyCash, amount, task.Name + " missed", 0);
            Reward reward = output[output.Count - 1];
            // Actor is cleared because the loss is shared; ValidatePenaltyReward rejects penalties
            // that carry an actor or player.
            reward.Actor = 0; reward.ReservedAmount = amount; task.PenaltyId = reward.Id;
        }
        /// <summary>
        /// Acknowledges delivery of a reward. Penalty ids are ignored here because ConfirmPenalty
        /// handles them, cash must be bound first, and notices and tickets are just recorded as
        /// applied.
        /// </summary>
        public void MarkRewardApplied(string id)
        {
            if (String.IsNullOrEmpty(id) || !State.RewardIds.Contains(id) || State.AppliedRewardIds.Contains(id)) return;
            if (FindPendingPenalty(id) != null) return;
            foreach (Reward receipt in State.PenaltyReceipts) if (receipt.Id == id) return;
            foreach (Reward receipt in State.CashReceipts) if (receipt.Id == id) return;
            Reward reward = null;
            foreach (Reward item in State.PendingCashRewards) if (item.Id == id) { reward = item; break; }
            if (reward != null && (!reward.CashBound || !ValidBoundCash(reward))) return;
            // Only cash from the current round and day raises the delivered counters, which are
            // kept within their reserved totals; cash from earlier rounds moves to receipts
            // without changing them.
            if (reward != null) { State.PendingCashRewards.Remove(reward); State.CashReceipts.Add(reward); Trim(State.CashReceipts, MaximumCashReceipts); if (reward.Round == State.Round && reward.Day == State.Day) { if (reward.NpcKill) State.NpcCashDelivered = Math.Min(State.NpcCashReserved, State.NpcCashDelivered + reward.Amount); else State.CashDelivered = Math.Min(State.CashAwarded, State.CashDelivered + reward.Amount); } }
            Discover(State.AppliedRewardIds, id);
            Trim(State.AppliedRewardIds, 2048);
        }

        /// <summary>
        /// Renders the round's state as multi-line text; a disabled round stops after the header.
        /// </summary>
        public string BuildSummary()
        {
            var text = new StringBuilder();
            text.Append("Chaos Night | Round ").Append(State.Round).Append(" | Chapter ").Append(State.Chapter);
            if (!State.DayEnabled) { text.Append("\nChaos is disabled for this round."); return text.ToString(); }
            for (int index = 0; index < State.ModifierNames.Count; index++)
                text.Append("\n").Append(State.ModifierNames[index]).Append(": ").Append(State.ModifierDescriptions[index]);
            if (State.ModifierIds.Contains("hot_table") || State.ModifierIds.Contains("lucky_rotation")) text.Append("\nFeatured game: ").Append(State.FeaturedGame);
            // Falls back to a 0.35 cap when ActiveRules is missing.
            text.Append("\nTarget: ").Append(Percent(State.QuotaFactor)).Append(" of original | Bonus budget reserved: ").Append(Percent(State.CashAwarded)).Append(" / ").Append(Percent(State.ActiveRules == null ? 0.35 : State.ActiveRules.MaxBonusQuotaFraction));
            text.Append("\nCash delivery: ").Append(Percent(State.CashDelivered)).Append(State.LegacyCash ? " legacy shared cash; attribution unavailable" : " confirmed; ").Append(State.PendingCashRewards.Count).Append(" payments waiting");
            if (!String.IsNullOrEmpty(State.ContractName)) text.Append("\n").Append(State.ContractName).Append(": ").Append(State.ContractDescription).Append("\n").Append(State.ContractProgress);
            if (State.PerkNames.Count > 0) text.Append("\nCrew perks: ").Append(String.Join(", ", State.PerkNames.ToArray()));
            if (State.NextModifierPreview.Length > 0) text.Append("\nScout preview: ").Append(State.NextModifierPreview);
            if (State.GoldenPayoutPending) text.Append("\nGolden Payout: waiting for the next qualifying profitable wager.");
            for (int index = 0; index < State.Choices.Count; index++) text.Append("\nChoice ").Append(index + 1).Append(": ").Append(State.Choices[index].Name).Append(" — ").Append(State.Choices[index].Description);
            text.Append("\nRun: ").Append(State.DaysSurvived).Append(" rounds survived, ").Append(State.ContractsCompleted).Append(" contracts, ").Append(State.JackpotsFound).Append(" jackpots.");
            return text.ToString();
        }

        private void SelectModifiers() { SelectModifiers(false); }
        private void SelectModifiersWithoutClosingTime() { SelectModifiers(true); }
        /// <summary>
        /// Draws one modifier and sometimes a compatible second. Double Trouble always brings a
        /// second; otherwise it takes intensity 7 or more, chapter 3 or later and a 35 percent
        /// roll, and the roll, like the random state it advances, happens only when both other
        /// conditions hold.
        /// </summary>
        private void SelectModifiers(bool excludeClosing)
        {
            string first = DrawModifier(excludeClosing, "");
            if (first.Length == 0) return;
            AddModifier(first);
            bool second = first == "double_trouble" || (State.ActiveRules.Intensity >= 7 && State.Chapter >= 3 && Next(100) < 35);
            if (second)
            {
                string next = DrawModifier(excludeClosing, first);
                if (next.Length > 0) AddModifier(next);
            }
        }
        /// <summary>
        /// Prefers deck entries that are eligible, compatible with the companion and off cooldown.
        /// When no modifier in the whole catalog meets those tests, cooldown is ignored and the
        /// first compatible entry is taken, so a small pool still yields a modifier; "" means
        /// nothing fits even after refills.
        /// </summary>
        private string DrawModifier(bool excludeClosing, string companion)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (State.ModifierDeck.Count == 0) RefillModifiers();
                for (int index = 0; index < State.ModifierDeck.Count; index++)
                {
                    string candidate = State.ModifierDeck[index];
                    if (!EligibleModifier(candidate) || (excludeClosing && candidate == "closing_time") || !Compatible(candidate, companion)) continue;
                    int last = LastModifier(candidate);
                    // Round - last > 2 means the modifier was last used at least three rounds ago:
                    // one used in round 4 is available again in round 7.
                    if (State.Round - last > 2 || !HasAlternative(companion, excludeClosing))
                    {
                        State.ModifierDeck.RemoveAt(index);
                        return candidate;
                    }
                }
                if (HasAlternative(companion, excludeClosing)) RefillModifiers();
                else
                {
                    for (int index = 0; index < State.ModifierDeck.Count; index++)
                    {
                        string candidate = State.ModifierDeck[index];
                        if (!EligibleModifier(candidate) || (excludeClosing && candidate == "closing_time") || !Compatible(candidate, companion)) continue;
                        State.ModifierDeck.RemoveAt(index);
                        return candidate;
                    }
                    RefillModifiers();
                }
            }
            return "";
        }
        /// <summary>
        /// Scans the catalog rather than the deck, so it reports whether any modifier could qualify
        /// after a refill.
        /// </summary>
        private bool HasAlternative(string companion, bool excludeClosing)
        {
            foreach (Definition definition in Modifiers)
                if (EligibleModifier(definition.Id) && !(excludeClosing && definition.Id == "closing_time") && Compatible(definition.Id, companion) && State.Round - LastModifier(definition.Id) > 2) return true;
            return false;
        }
        /// <summary>
        /// DisabledModifiers is a comma list matched case-insensitively after trimming; with no
        /// games, only modifiers that need no wagers remain eligible.
        /// </summary>
        private bool EligibleModifier(string id)
        {
            if (Find(Modifiers, id) == null) return false;
            if (id == "closing_time" && !State.ActiveRules.ClosingTimeEnabled) return false;
            if (id == "frugal_friends" && !State.ActiveRules.PurchasesSupported) return false;
            if (State.AvailableGames.Length == 0 && id != "closing_time" && id != "pressure_cooker" && id != "breather" && id != "ticket_rush" && id != "plain_luck") return false;
            string[] disabled = State.ActiveRules.DisabledModifiers.Split(',');
            foreach (string item in disabled) if (String.Equals(item.Trim(), id, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
        /// <summary>
        /// Decides whether two modifiers may share a round; an empty companion always fits and a
        /// modifier never pairs with itself.
        /// </summary>
        public static bool Compatible(string a, string b)
        {
            if (String.IsNullOrEmpty(b)) return true;
            if (a == b) return false;
            // Double Trouble pairs only with mild modifiers, and no two quota-changing modifiers
            // may share a round, so at most one of them changes the target.
            if (a == "double_trouble") return MildModifier(b);
            if (b == "double_trouble") return MildModifier(a);
            if (QuotaModifier(a) && QuotaModifier(b)) return false;
            if (a == "hot_table" && b == "lucky_rotation" || b == "hot_table" && a == "lucky_rotation") return false;
            if (a == "plain_luck" && b == "double_trouble" || b == "plain_luck" && a == "double_trouble") return false;
            return true;
        }
        private static bool MildModifier(string id) { return id == "hot_table" || id == "variety_show" || id == "crew_relay" || id == "risk_dividend" || id == "streak_night" || id == "ticket_rush" || id == "frugal_friends"; }
        private static bool QuotaModifier(string id) { return id == "house_match" || id == "closing_time" || id == "pressure_cooker" || id == "breather"; }
        /// <summary>
        /// Records the modifier as drawn this round, both in discovered modifiers and in its
        /// cooldown entry.
        /// </summary>
        private void AddModifier(string id)
        {
            State.ModifierIds.Add(id);
            Discover(State.DiscoveredModifiers, id);
            bool updated = false;
            foreach (Cooldown cooldown in State.ModifierCooldowns) if (cooldown.Id == id) { cooldown.Round = State.Round; updated = true; break; }
            if (!updated) State.ModifierCooldowns.Add(new Cooldown { Id = id, Round = State.Round });
        }
        private int LastModifier(string id) { foreach (Cooldown cooldown in State.ModifierCooldowns) if (cooldown.Id == id) return cooldown.Round; return -100; }
        private void RefillModifiers()
        {
            State.ModifierDeck.Clear();
            foreach (Definition definition in Modifiers) if (EligibleModifier(definition.Id)) State.ModifierDeck.Add(definition.Id);
            Shuffle(State.ModifierDeck);
        }
        /// <summary>
        /// Sets the quota factor from the single quota-changing modifier, if any. Pressure Cooker
        /// rises with intensity and chapter: intensity 5 in chapter 2 gives 1.10 + 0.015 × 6 =
        /// 1.19, and the term stops growing at 10, which gives 1.25.
        /// </summary>
        private void ApplyFactors(List<Reward> output)
        {
            double factor = 1;
            if (Active("house_match")) factor = 1.10;
            if (Active("pressure_cooker")) factor = 1.10 + 0.015 * Math.Min(10, State.ActiveRules.Intensity + Math.Min(4, State.Chapter - 1));
            if (Active("breather")) factor = 0.85;
            if (Active("closing_time")) factor = 0.80;
            State.QuotaFactor = factor;
            Issue(output, RewardKind.QuotaFactor, factor, "Chaos target set to " + Percent(factor) + " of the original target.", 0);
            // Applied once per round; BeginDay resets ClosingTimeFactor to 1, and a reroll cannot
            // apply it again.
            if (Active("closing_time") && State.ClosingTimeFactor == 1)
            {
                State.ClosingTimeFactor = 0.80;
                Issue(output, RewardKind.ClosingTimeFactor, 0.80, "Closing Time: 20% shorter round, paired with 20% lower original target.", 0);
            }
        }
        /// <summary>
        /// Refills and shuffles the deck when empty, leaving Budget Night out when purchases are
        /// not supported; the skip inside the loop also covers a deck built under different rules.
        /// </summary>
        private string DrawContract()
        {
            if (State.ContractDeck.Count == 0)
            {
                foreach (Definition definition in Contracts) if (definition.Id != "budget_night" || State.ActiveRules.PurchasesSupported) State.ContractDeck.Add(definition.Id);
                Shuffle(State.ContractDeck);
            }
            for (int index = 0; index < State.ContractDeck.Count; index++)
            {
                string candidate = State.ContractDeck[index];
                if (candidate == "budget_night" && !State.ActiveRules.PurchasesSupported) continue;
                State.ContractDeck.RemoveAt(index);
                return candidate;
            }
            return "";
        }
        /// <summary>
        /// An unknown id clears the contract, and the featured game is fixed at this moment for the
        /// Featured Game contract even if Lucky Rotation moves it later.
        /// </summary>
        private void SetContract(string id)
        {
            Definition definition = Find(Contracts, id);
            State.ContractId = definition == null ? "" : definition.Id;
            State.ContractName = definition == null ? "" : definition.Name;
            State.ContractDescription = definition == null ? "" : definition.Description;
            State.ContractCompleted = false;
            State.ContractFeaturedGame = State.FeaturedGame;
            UpdateProgress();
        }
        /// <summary>
        /// Tests the current contract's goal from the round counters; a completed or empty contract
        /// reports false, so it cannot pay twice.
        /// </summary>
        private bool ContractSatisfied(bool quotaMet)
        {
            if (State.ContractCompleted || State.ContractId.Length == 0) return false;
            switch (State.ContractId)
            {
                case "casino_tour": return GameCount(false) >= Math.Min(3, State.AvailableGames.Length);
                case "everybody_in": return CrewReady(false);
                case "profit_ladder": return State.NativeProfit >= State.ContractTarget;
                case "recovery_crew": return State.ComebackCompleted;
                case "budget_night": return quotaMet && State.Purchases <= 0.35;
                case "small_stakes": return State.SmallStakeProfit >= State.ContractTarget * 0.50;
                case "high_roller": return State.HighRollerPlays >= 3;
                case "team_streak": return State.BestDayStreak >= 3;
                case "clean_run": return quotaMet && !State.RescueUsed;
                case "featured_game": return FeaturedProfit() >= State.ContractTarget * 0.50;
                // Needs native profit of a full target plus half the contract target: 1.15 in
                // chapter 1.
                case "strong_finish": return State.NativeProfit >= 1.0 + State.ContractTarget * 0.50;
                case "balanced_crew": return CrewReady(true);
            }
            return false;
        }
        /// <summary>
        /// Pays 0.06 plus 0.01 per chapter after the first, up to 0.10: chapter 3 pays 0.08, or
        /// 0.10 with Team Dividend. House Credit adds 0.04 once per chapter.
        /// </summary>
        private void CompleteContract(List<Reward> output)
        {
            if (State.ContractCompleted) return;
            State.ContractCompleted = true; State.ContractsCompleted++;
            Discover(State.CompletedContractIds, State.ContractId);
            double amount = 0.06 + 0.01 * Math.Min(4, State.Chapter - 1);
            if (PerkActive("team_dividend")) amount *= 1.25;
            Cash(output, amount, State.ContractName + " complete", 0);
            if (State.ContractId == "high_roller") Tickets(output, 1, "High Roller contract ticket");
            if (PerkActive("house_credit") && State.HouseCreditChapter != State.Chapter) { State.HouseCreditChapter = State.Chapter; Cash(output, 0.04, "House Credit", 0); }
            Issue(output, RewardKind.Notice, 0, State.ContractName + " completed.", 0);
        }
        /// <summary>
        /// Follows the post-wager balance to detect a drop of at least 0.10 from the peak and a
        /// later climb of 0.10 above the low.
        /// </summary>
        private void TrackBalance(double balance, double nativeNet)
        {
            if (!State.BalanceKnown)
            {
                // The first report rebuilds the pre-wager balance as a peak: a balance of 0.50
                // after a net of -0.12 gives peak 0.62, so the setback is recorded at once, and a
                // later balance of 0.60 completes the comeback.
                State.PeakBalance = Math.Max(0, balance - nativeNet);
                State.LowBalance = balance;
                State.BalanceKnown = true;
            }
            State.PeakBalance = Math.Max(State.PeakBalance, balance);
            State.LowBalance = Math.Min(State.LowBalance, balance);
            if (State.PeakBalance - balance >= 0.10) State.HadSetback = true;
            if (State.HadSetback && balance >= State.LowBalance + 0.10)
            {
                State.ComebackCompleted = true;
                State.BiggestRecoveryRatio = Math.Max(State.BiggestRecoveryRatio, balance - State.LowBalance);
            }
            State.LastBalance = balance;
        }
        /// <summary>
        /// Rolls for a jackpot once per round, at most once every four rounds. JackpotPercent 3
        /// means a draw below 300 out of 10000.
        /// </summary>
        private void CheckJackpot(List<Reward> output)
        {
            if (State.JackpotChecked) return;
            State.JackpotChecked = true;
            if (State.Round - State.LastJackpotRound < 4 || State.ActiveRules.JackpotPercent <= 0) return;
            if (Next(10000) >= State.ActiveRules.JackpotPercent * 100) return;
            var choices = new List<string> { "vault", "golden_payout", "lucky_shipment", "debt_relief" };
            // House Refund is offered only when there are losses to refund.
            if (State.NativeLosses > 0) choices.Add("house_refund");
            string id = choices[Next(choices.Count)];
            State.LastJackpotRound = State.Round; State.JackpotsFound++;
            Discover(State.DiscoveredJackpots, id);
            Definition definition = Find(Jackpots, id);
            Issue(output, RewardKind.Notice, 0, "JACKPOT: " + definition.Name + ". " + definition.Description, 0);
            if (id == "vault")
            {
                // Vault options open only when no choice is pending; otherwise the jackpot becomes
                // a queued perk draft.
                if (State.Choices.Count == 0)
                {
                    State.ChoiceRound = State.Round;
                    State.Choices.Add(new Choice { Id = "vault_cash", Name = "Shared cash", Kind = "vault", Description = "Up to 20% of the original target, within the remaining shared cash cap." });
                    State.Choices.Add(new Choice { Id = "vault_tickets", Name = "Ticket shipment", Kind = "vault", Description = "Up to three tickets, within the remaining daily ticket cap." });
                    State.Choices.Add(new Choice { Id = "vault_perk", Name = "Crew perk", Kind = "vault", Description = "Open an additional perk draft." });
                }
                else
                {
                    State.PendingPerkDrafts++;
                    Issue(output, RewardKind.Notice, 0, "The vault queued a perk shipment behind the open choice.", 0);
                }
            }
            else if (id == "golden_payout") State.GoldenPayoutPending = true;
            else if (id == "house_refund") { State.RescueUsed = true; Cash(output, State.NativeLosses * 0.50, "House Refund", 0); }
            else if (id == "lucky_shipment") { State.PendingPerkDrafts++; MaybeOfferPerks(); }
            else if (id == "debt_relief") { State.RescueUsed = true; State.QuotaFactor = Math.Max(0.65, State.QuotaFactor - 0.10); Issue(output, RewardKind.QuotaFactor, State.QuotaFactor, "Debt Relief lowered the original-target factor to " + Percent(State.QuotaFactor) + ".", 0); }
        }
        /// <summary>
        /// Offers two contracts for this round only; an empty draw adds no option.
        /// </summary>
        private void OfferContractChoices()
        {
            State.ChoiceRound = State.Round;
            for (int offer = 0; offer < 2; offer++)
            {
                string id = DrawContract();
                Definition definition = Find(Contracts, id);
                if (definition != null) State.Choices.Add(new Choice { Id = id, Name = definition.Name, Description = definition.Description, Kind = "contract" });
            }
        }
        /// <summary>
        /// Opens one queued draft only when no choice is open, so drafts queue up and open one
        /// after another.
        /// </summary>
        private void MaybeOfferPerks()
        {
            if (State.Choices.Count == 0 && State.PendingPerkDrafts > 0) { State.PendingPerkDrafts--; OfferPerks(); }
        }
        /// <summary>
        /// Offers up to three perks not already held, in shuffled order.
        /// </summary>
        private void OfferPerks()
        {
            var unused = new List<string>();
            foreach (Definition definition in Perks) if (!State.PerkIds.Contains(definition.Id)) unused.Add(definition.Id);
            Shuffle(unused);
            State.ChoiceRound = State.Round;
            for (int index = 0; index < Math.Min(3, unused.Count); index++)
            {
                Definition definition = Find(Perks, unused[index]);
                string description = definition.Description;
                if (State.PerkIds.Count >= 3) description += " Replaces the oldest perk: " + Find(Perks, State.PerkIds[0]).Name + ".";
                State.Choices.Add(new Choice { Id = definition.Id, Name = definition.Name, Description = description, Kind = "perk" });
            }
        }
        /// <summary>
        /// Plain Luck suspends every perk for the round, and perks do nothing on disabled rounds.
        /// </summary>
        private bool PerkActive(string id) { return State.DayEnabled && State.PerkIds.Contains(id) && !Active("plain_luck"); }
        private bool Active(string id) { return State.ModifierIds.Contains(id); }
        /// <summary>
        /// Requires the modifier to be active now and its catalog-index bit to be set in the given
        /// mask.
        /// </summary>
        private bool HasEffect(string id, int mask)
        {
            for (int index = 0; index < Modifiers.Length; index++) if (Modifiers[index].Id == id) return Active(id) && (mask & (1 << index)) != 0;
            return false;
        }
        /// <summary>
        /// Solo crews need 3 plays or 2 wins; larger crews need everyone to play, or any two
        /// players to win.
        /// </summary>
        private bool CrewReady(bool wins)
        {
            if (State.Players.Length == 0) return false;
            if (State.Players.Length == 1)
            {
                var solo = FindPlayer(State.Players[0]); return wins ? solo.Wins >= 2 : solo.Plays >= 3;
            }
            int completed = 0;
            foreach (ulong id in State.Players) { var player = FindPlayer(id); if (wins ? player.Wins > 0 : player.Plays > 0) completed++; }
            return wins ? completed >= Math.Min(2, State.Players.Length) : completed == State.Players.Length;
        }
        private int GameCount(bool wins)
        {
            int count = 0;
            foreach (GameProgress game in State.GameProgress) if (wins ? game.Wins > 0 : game.Plays > 0) count++;
            return count;
        }
        private double FeaturedProfit() { foreach (GameProgress game in State.GameProgress) if (game.Id == State.ContractFeaturedGame) return game.Profit; return 0; }
        /// <summary>
        /// Throws for an id without a progress row; callers pass only roster members, and rows
        /// exist for all of them.
        /// </summary>
        private PlayerProgress FindPlayer(ulong id) { foreach (PlayerProgress player in State.PlayerProgress) if (player.Id == id) return player; throw new InvalidOperationException("Unknown player."); }
        private GameProgress FindGame(int id) { foreach (GameProgress game in State.GameProgress) if (game.Id == id) return game; throw new InvalidOperationException("Unknown game."); }
        /// <summary>
        /// Clamps the amount to the bonus budget left, then splits it evenly between the named
        /// player or the whole roster, with the last share taking the remainder. 0.05 across three
        /// players gives about 0.0167 each, and the third share absorbs the rounding.
        /// </summary>
        private void Cash(List<Reward> output, double amount, string description, ulong player = 0)
        {
            if (!Finite(amount) || amount <= 0) return;
            amount = Math.Min(amount, Math.Max(0, State.ActiveRules.MaxBonusQuotaFraction - State.CashAwarded));
            if (amount <= 1e-12) return;
            ulong[] recipients = player == 0 ? State.Players : new[] { player };
            if (recipients == null || recipients.Length == 0 || (player != 0 && !Contains(State.Players, player))) return;
            // The whole payment is refused when its shares would overflow the pending queue, so a
            // payment is never split partly delivered.
            if (recipients.Length > MaximumPendingCashRewards - State.PendingCashRewards.Count) { Issue(output, RewardKind.Notice, 0, "Cash payment queue is full; no new cash was allocated.", 0); return; }
            State.CashAwarded += amount;
            double share = amount / recipients.Length;
            double used = 0;
            for (int index = 0; index < recipients.Length; index++)
            {
                double value = index == recipients.Length - 1 ? Math.Max(0, amount - used) : share;
                used += value;
                Issue(output, RewardKind.Cash, value, description, recipients[index]);
            }
        }
        /// <summary>
        /// The id is fixed per run, round and key, so repeated calls in one round pay once.
        /// </summary>
        private void CashOnce(List<Reward> output, string key, double amount, string description)
        {
            string id = State.RunId + "/d" + State.Round + "/once/" + key;
            if (State.RewardIds.Contains(id)) return;
            State.RewardIds.Add(id);
            Cash(output, amount, description);
        }
        /// <summary>
        /// Limited by the daily ticket ceiling, so a reward near the limit pays fewer tickets or
        /// none.
        /// </summary>
        private void Tickets(List<Reward> output, int amount, string description)
        {
            amount = Math.Min(amount, State.ActiveRules.MaxTicketsPerDay - State.TicketsAwarded);
            if (amount <= 0) return;
            State.TicketsAwarded += amount;
            Issue(output, RewardKind.Tickets, amount, description);
        }
        /// <summary>
        /// Creates a reward with a unique id of the form RunId/d&lt;round&gt;/a&lt;sequence&gt;,
        /// registers it, queues cash and penalties for delivery and appends it to the output.
        /// Descriptions containing " complete" are flagged as task completions.
        /// </summary>
        private void Issue(List<Reward> output, RewardKind kind, double amount, string description, ulong player = 0)
        {
            string id = State.RunId + "/d" + State.Round + "/a" + (++State.AwardSequence);
            var reward = new Reward { Id = id, Kind = kind, Amount = amount, Description = description, Player = player, Day = State.Day, Round = State.Round, Actor = resultActor, TaskCompleted = description != null && description.IndexOf(" complete", StringComparison.Ordinal) >= 0 };
            State.RewardIds.Add(id);
            // Native-owned money must survive queue housekeeping until a concrete receipt confirms delivery.
            if (kind == RewardKind.Cash) State.PendingCashRewards.Add(reward);
            if (kind == RewardKind.PenaltyCash) State.PendingPenaltyRewards.Add(reward);
            // Runs after the new reward has joined its ledger, so the new id counts as owned and
            // is not retired.
            TrimRewardIds();
            output.Add(reward);
            // Only notices are kept as recent events, the latest 32.
            if (kind == RewardKind.Notice) { State.RecentEvents.Add(description); Trim(State.RecentEvents, 32); }
        }
        /// <summary>
        /// Retires the oldest ids not held by any cash or penalty ledger until at most 2048 remain;
        /// if every id is held, it throws instead of losing a delivery record.
        /// </summary>
        private void TrimRewardIds()
        {
            while (State.RewardIds.Count > 2048)
            {
                int retire = -1;
                for (int index = 0; index < State.RewardIds.Count; index++)
                {
                    string id = State.RewardIds[index];
                    bool owned = false;
                    foreach (Reward item in State.PendingCashRewards) if (item.Id == id) { owned = true; break; }
                    if (!owned) foreach (Reward item in State.CashReceipts) if (item.Id == id) { owned = true; break; }
                    if (!owned) foreach (Reward item in State.PendingPenaltyRewards) if (item.Id == id) { owned = true; break; }
                    if (!owned) foreach (Reward item in State.PenaltyReceipts) if (item.Id == id) { owned = true; break; }
                    if (!owned) { retire = index; break; }
                }
                if (retire < 0) throw new InvalidOperationException("Cash receipt history exceeded its bounded capacity.");
                State.RewardIds.RemoveAt(retire);
            }
        }
        /// <summary>
        /// A bound native amount needs a positive finite mantissa up to 1e100 and an exponent
        /// within ±1,000,000, the same limits BindPenalty enforces.
        /// </summary>
        private static bool ValidBoundCash(Reward reward) { return Finite(reward.CashMantissa) && reward.CashMantissa > 0 && reward.CashMantissa <= 1e100 && reward.CashExponent >= -1000000 && reward.CashExponent <= 1000000; }
        /// <summary>
        /// Checks that the cash counters, NPC keys and pending and confirmed cash form a consistent
        /// ledger before the checkpoint is accepted.
        /// </summary>
        private void ValidateCashLedger()
        {
            if (!Finite(State.CashDelivered) || State.CashDelivered < 0 || State.CashDelivered > State.CashAwarded + 1e-9 || !Finite(State.NpcCashReserved) || !Finite(State.NpcCashDelivered) || State.NpcCashReserved < 0 || State.NpcCashDelivered < 0 || State.NpcCashReserved > 38.40 + 1e-9 || State.NpcCashDelivered > State.NpcCashReserved + 1e-9 || State.KilledNpcKeys.Count > MaximumNpcKillsPerDay || State.PendingCashRewards.Count > MaximumPendingCashRewards || State.CashReceipts.Count > MaximumCashReceipts) throw new ArgumentException("Invalid cash-delivery checkpoint counters.");
            var kills = new HashSet<string>();
            foreach (string key in State.KilledNpcKeys) if (!ValidNpcKey(key) || !kills.Add(key)) throw new ArgumentException("Invalid NPC kill checkpoint keys.");
            var ids = new HashSet<string>();
            double pending = 0, pendingNpc = 0;
            foreach (Reward reward in State.PendingCashRewards)
            {
                ValidateCashReward(reward, ids);
                if (State.AppliedRewardIds.Contains(reward.Id)) throw new ArgumentException("Cash is both pending and applied.");
                // Only current-round cash counts against this round's reserved totals; older
                // pending cash is still validated but not summed.
                if (reward.Round == State.Round && reward.Day == State.Day) { if (reward.NpcKill) pendingNpc += reward.Amount; else pending += reward.Amount; }
            }
            foreach (Reward reward in State.CashReceipts) { ValidateCashReward(reward, ids); if (!reward.CashBound || !ValidBoundCash(reward)) throw new ArgumentException("Unbound confirmed cash receipt."); }
            if (pending + State.CashDelivered > State.CashAwarded + 1e-9) throw new ArgumentException("Cash pending and delivered exceeds its reserved grant.");
            if (pendingNpc + State.NpcCashDelivered > State.NpcCashReserved + 1e-9) throw new ArgumentException("NPC cash pending and delivered exceeds its reserved grant.");
        }
        /// <summary>
        /// Each cash reward must be unique, registered, addressed to a real player, at most 1.0,
        /// and from a round and day no later than the current ones; unbound cash must carry no
        /// native value.
        /// </summary>
        private void ValidateCashReward(Reward reward, HashSet<string> seen)
        {
            if (reward == null || String.IsNullOrEmpty(reward.Id) || !seen.Add(reward.Id) || !State.RewardIds.Contains(reward.Id) || reward.Kind != RewardKind.Cash || reward.Player == 0 || !Finite(reward.Amount) || reward.Amount <= 0 || reward.Amount > 1.0 || reward.Round < 1 || reward.Round > State.Round || reward.Day < 0 || reward.Day > State.Day || (reward.CashBound && !ValidBoundCash(reward) || (!reward.CashBound && (reward.CashMantissa != 0 || reward.CashExponent != 0)))) throw new ArgumentException("Invalid cash reward payload or recipient.");
        }
        /// <summary>
        /// Reapplies on a restored state the rules that SelectNegatives, AdvanceNegatives and
        /// FailNegative follow, so the checkpoint matches what this engine could have produced.
        /// </summary>
        private void ValidateNegatives()
        {
            if (State.NegativeVersion < 0 || State.NegativeVersion > 1) throw new ArgumentException("Unsupported negative-task checkpoint.");
            if (State.NegativeScheduleVersion < 0 || State.NegativeScheduleVersion > 1) throw new ArgumentException("Unsupported negative-day schedule.");
            // The version 0 form is accepted only when it holds no negative-task or penalty data
            // at all.
            if (State.NegativeVersion == 0) { if (State.Negatives.Count != 0 || State.PendingPenaltyRewards.Count != 0 || State.PenaltyReceipts.Count != 0 || State.PenaltyReserved != 0 || State.PenaltyDelivered != 0) throw new ArgumentException("Unversioned negative-task ledger."); return; }
            double scale = State.ActiveRules.MaxBonusQuotaFraction * SeverityScale();
            if (!Finite(State.NegativeDaySeconds) || State.NegativeDaySeconds < 0 || State.NegativeDaySeconds > 86400 || !Finite(State.NegativeElapsedSeconds) || State.NegativeElapsedSeconds < 0 || State.NegativeElapsedSeconds > 86400 || !Finite(State.PenaltyReserved) || !Finite(State.PenaltyDelivered) || State.PenaltyDelivered < 0 || State.PenaltyReserved < 0 || State.PenaltyReserved > scale + 1e-9 || State.PenaltyDelivered > State.PenaltyReserved + 1e-9 || State.Negatives.Count > 2 || State.PendingPenaltyRewards.Count > 2 || State.PenaltyReceipts.Count > MaximumPenaltyReceipts || State.NegativeCooldowns.Count > NegativeModifiers.Length || State.NegativeDeck.Count > NegativeModifiers.Length || !KnownIds(State.NegativeDeck, NegativeModifiers)) throw new ArgumentException("Invalid negative-task checkpoint counters.");
            // A round has one task per modifier exactly when SelectNegatives would have created
            // them.
            int expectedNegatives = State.DayEnabled && State.ActiveRules.NegativesEnabled && State.NegativeDayChosen && State.Players.Length > 0 && State.Players.Length <= 32 && State.AvailableGames.Length > 0 ? State.ModifierIds.Count : 0;
            if (State.Negatives.Count != expectedNegatives) throw new ArgumentException("Negative tasks do not match their positive daily modifiers.");
            var ids = new HashSet<string>(); var pairedIds = new HashSet<string>(); double total = 0;
            foreach (NegativeProgress progress in State.Negatives)
            {
                // 51840 is 86400 × 0.60, the longest deadline; a timed deadline must match the
                // round length times the closing factor times 0.60.
                if (progress == null || Find(NegativeModifiers, progress.Id) == null || !ids.Add(progress.Id) || !pairedIds.Add(progress.PairedModifierId) || !State.ModifierIds.Contains(progress.PairedModifierId) || progress.Required < 1 || progress.Required > 32 || progress.Count < 0 || progress.Count > progress.Required || (progress.Completed && progress.Failed) || progress.Participants == null || progress.Games == null || progress.Roster == null || progress.Roster.Length < 1 || progress.Roster.Length > 32 || progress.Participants.Count > 32 || progress.Games.Count > 32 || progress.Name == null || progress.Description == null || progress.RiskBasis == null || !Finite(progress.Profit) || Math.Abs(progress.Profit) > 1e100 || !Finite(progress.ProfitTarget) || progress.ProfitTarget < 0 || progress.ProfitTarget > 1 || !Finite(progress.RiskRatio) || !Finite(progress.BaseRiskRatio) || progress.BaseRiskRatio < 0 || progress.RiskRatio < 0 || Math.Abs(progress.RiskRatio - progress.BaseRiskRatio * SeverityScale()) > 1e-9 || !Finite(progress.DeadlineSeconds) || !Finite(progress.RemainingSeconds) || progress.DeadlineSeconds < 0 || progress.DeadlineSeconds > 51840 || progress.RemainingSeconds < 0 || progress.RemainingSeconds > progress.DeadlineSeconds || progress.Timed != progress.Id.StartsWith("timed_", StringComparison.Ordinal) || (progress.Timed && !State.ActiveRules.TimedNegativesEnabled) || (!progress.Timed && (progress.DeadlineSeconds != 0 || progress.RemainingSeconds != 0)) || (progress.Timed && progress.DeadlineSeconds <= 0) || (progress.Timed && Math.Abs(progress.DeadlineSeconds - State.NegativeDaySeconds * State.ClosingTimeFactor * 0.60) > 1e-9) || (progress.Completed && (progress.Count < progress.Required || (progress.Completer == 0 && !progress.WaivedCompletion) || (progress.Completer != 0 && !Contains(progress.Roster, progress.Completer)))) || (progress.WaivedCompletion && (!progress.Completed || progress.Completer != 0 || (progress.Timed ? progress.Id.Substring(6) : progress.Id) != "participation")) || (!progress.Completed && progress.Completer != 0) || (State.NegativesResolved && !progress.Completed && !progress.Failed)) throw new ArgumentException("Invalid negative-task progress or deadline.");
                var roster = new HashSet<ulong>(); foreach (ulong player in progress.Roster) { if (player == 0 || !roster.Add(player)) throw new ArgumentException("Invalid starting negative-task roster."); }
                var participants = new HashSet<ulong>(); foreach (ulong player in progress.Participants) { if (!roster.Contains(player) || !participants.Add(player)) throw new ArgumentException("Invalid negative-task participants."); }
                var games = new HashSet<int>(); foreach (int game in progress.Games) { if (!Contains(State.AvailableGames, game) || !games.Add(game)) throw new ArgumentException("Invalid negative-task games."); }
                string baseId = progress.Timed ? progress.Id.Substring(6) : progress.Id;
                int required = baseId == "participation" ? (progress.Roster.Length == 1 ? 3 : progress.Roster.Length) : (baseId == "variety" ? 2 : (baseId == "six_plays" ? 6 : 1));
                // Goal values are recomputed from the roster and id and must match those stored,
                // and a task that reached its goal must be marked complete.
                if (progress.Required != required || progress.ProfitTarget != (baseId == "net_profit" ? 0.03 : 0) || (progress.Count >= progress.Required && !progress.Completed) || (progress.Timed && progress.RemainingSeconds == 0 && !progress.Completed && !progress.Failed) || (baseId == "participation" && progress.Roster.Length > 1 && progress.Count != progress.Participants.Count) || (baseId == "variety" && progress.Count != Math.Min(progress.Required, progress.Games.Count))) throw new ArgumentException("Negative-task counters do not match their goal.");
                if (!String.IsNullOrEmpty(progress.PenaltyId) && (!progress.Failed || !State.RewardIds.Contains(progress.PenaltyId))) throw new ArgumentException("Invalid negative-task penalty reference.");
                total += progress.RiskRatio;
            }
            // The tasks' total risk cannot exceed the round cap of MaxBonusQuotaFraction times
            // severity.
            if (total > scale + 1e-9) throw new ArgumentException("Negative tasks exceed their matched daily risk cap.");
            var cool = new HashSet<string>(); foreach (Cooldown cooldown in State.NegativeCooldowns) { if (cooldown == null || Find(NegativeModifiers, cooldown.Id) == null || !cool.Add(cooldown.Id) || cooldown.Round < 1 || cooldown.Round > State.Round) throw new ArgumentException("Invalid negative-task cooldown."); }
            var penaltyIds = new HashSet<string>();
            double pendingPenalty = 0, receiptPenalty = 0, reservedPenalty = 0;
            foreach (Reward reward in State.PendingPenaltyRewards) { ValidatePenaltyReward(reward, penaltyIds, false); if (reward.Round != State.Round || reward.Day != State.Day || State.AppliedRewardIds.Contains(reward.Id)) throw new ArgumentException("Stale or already applied pending penalty."); pendingPenalty += reward.Amount; reservedPenalty += reward.ReservedAmount; }
            foreach (Reward reward in State.PenaltyReceipts) { ValidatePenaltyReward(reward, penaltyIds, true); if (reward.Round == State.Round && reward.Day == State.Day) { receiptPenalty += reward.Amount; reservedPenalty += reward.ReservedAmount; } }
            // Pending plus delivered penalties must stay within Reserved, current receipts must
            // sum to Delivered, and reserved amounts must sum to PenaltyReserved.
            if (pendingPenalty + State.PenaltyDelivered > State.PenaltyReserved + 1e-9 || Math.Abs(receiptPenalty - State.PenaltyDelivered) > 1e-9 || Math.Abs(reservedPenalty - State.PenaltyReserved) > 1e-9) throw new ArgumentException("Penalty delivery exceeds its reserved loss.");
            foreach (NegativeProgress progress in State.Negatives)
            {
                // A failed task with real risk must point to its loss; failures at zero risk issue
                // only a notice and have none.
                if (String.IsNullOrEmpty(progress.PenaltyId)) { if (progress.Failed && progress.RiskRatio > 1e-12) throw new ArgumentException("Failed negative task lacks its current-day loss receipt."); }
                else if (!penaltyIds.Contains(progress.PenaltyId)) throw new ArgumentException("Negative task references an unknown loss receipt.");
            }
        }
        /// <summary>
        /// Reserved amounts are at most 1.50, the largest cap (1.00 × severity 1.50). Pending
        /// penalties keep their full reserved amount, and receipts must be bound.
        /// </summary>
        private void ValidatePenaltyReward(Reward reward, HashSet<string> ids, bool receipt)
        {
            if (reward == null || String.IsNullOrEmpty(reward.Id) || !ids.Add(reward.Id) || !State.RewardIds.Contains(reward.Id) || reward.Kind != RewardKind.PenaltyCash || reward.Player != 0 || reward.Actor != 0 || reward.Round < 1 || reward.Round > State.Round || reward.Day < 0 || reward.Day > State.Day || !Finite(reward.Amount) || !Finite(reward.ReservedAmount) || reward.ReservedAmount <= 0 || reward.ReservedAmount > 1.50 || reward.Amount < 0 || reward.Amount > reward.ReservedAmount + 1e-9 || (!receipt && reward.Amount != reward.ReservedAmount) || (receipt && !reward.CashBound) || (reward.CashBound && ((reward.Amount == 0 && (reward.CashMantissa != 0 || reward.CashExponent != 0)) || (reward.Amount > 0 && !ValidBoundCash(reward)))) || (!reward.CashBound && (reward.CashMantissa != 0 || reward.CashExponent != 0))) throw new ArgumentException("Invalid penalty payment or receipt.");
        }
        /// <summary>
        /// Rebuilds the contract's progress text from the round counters; it is called after every
        /// change that can move a contract.
        /// </summary>
        private void UpdateProgress()
        {
            if (State.ContractId.Length == 0) { State.ContractProgress = ""; return; }
            if (State.ContractCompleted) { State.ContractProgress = "Completed"; return; }
            switch (State.ContractId)
            {
                case "casino_tour": State.ContractProgress = GameCount(false) + "/" + Math.Min(3, State.AvailableGames.Length) + " game types"; break;
                case "everybody_in": State.ContractProgress = CrewText(false); break;
                // Shows thirds of the target reached: with target 0.30 and profit 0.21, floor(0.21
                // / 0.10) gives 2/3.
                case "profit_ladder": State.ContractProgress = "Profit checkpoints: " + Math.Min(3, (int)Math.Floor(Math.Max(0, State.NativeProfit) / (State.ContractTarget / 3))) + "/3; " + Percent(State.NativeProfit) + "/" + Percent(State.ContractTarget) + " of the cash target"; break;
                case "recovery_crew": State.ContractProgress = State.ComebackCompleted ? "Recovery complete" : (!State.HadSetback ? "Waiting for a cash drop" : "Win back 10% of the cash target from the lowest point"); break;
                case "budget_night": State.ContractProgress = "Shop: " + Percent(State.Purchases) + "/35% of starting tickets; finish the day"; break;
                case "small_stakes": State.ContractProgress = "Small-bet profit: " + Percent(State.SmallStakeProfit) + "/" + Percent(State.ContractTarget * 0.5) + " of the cash target"; break;
                case "high_roller": State.ContractProgress = Math.Min(3, State.HighRollerPlays) + "/3 larger bets finished"; break;
                case "team_streak": State.ContractProgress = Math.Min(3, State.BestDayStreak) + "/3 wins in a row"; break;
                case "clean_run": State.ContractProgress = State.RescueUsed ? "Rebate or rescue used; missed today" : "Finish the day without rebates or rescues"; break;
                case "featured_game": State.ContractProgress = "Game " + State.ContractFeaturedGame + ": " + Percent(FeaturedProfit()) + "/" + Percent(State.ContractTarget * 0.5); break;
                case "strong_finish": State.ContractProgress = "Casino profit: " + Percent(State.NativeProfit) + "/" + Percent(1 + State.ContractTarget * 0.5) + " of the cash target"; break;
                case "balanced_crew": State.ContractProgress = CrewText(true); break;
            }
        }
        /// <summary>
        /// Uses the same thresholds as CrewReady so the text and the completion check agree.
        /// </summary>
        private string CrewText(bool wins)
        {
            if (State.Players.Length == 1)
            {
                var player = FindPlayer(State.Players[0]);
                return wins ? Math.Min(2, player.Wins) + "/2 solo wins" : Math.Min(3, player.Plays) + "/3 solo games";
            }
            int count = 0;
            foreach (ulong id in State.Players) { var player = FindPlayer(id); if (wins ? player.Wins > 0 : player.Plays > 0) count++; }
            return count + "/" + (wins ? Math.Min(2, State.Players.Length) : State.Players.Length) + " crew participants";
        }
        /// <summary>
        /// Rebuilds the name and description lists from the ids, skipping unknown ids, so the lists
        /// stay in step with the ids.
        /// </summary>
        private void SyncDescriptions()
        {
            State.ModifierNames.Clear(); State.ModifierDescriptions.Clear();
            foreach (string id in State.ModifierIds) { Definition definition = Find(Modifiers, id); if (definition != null) { State.ModifierNames.Add(definition.Name); State.ModifierDescriptions.Add(definition.Description); } }
            State.PerkNames.Clear(); State.PerkDescriptions.Clear();
            foreach (string id in State.PerkIds) { Definition definition = Find(Perks, id); if (definition != null) { State.PerkNames.Add(definition.Name); State.PerkDescriptions.Add(definition.Description); } }
        }
        /// <summary>
        /// With Scout, names the first deck entry that is eligible and off cooldown for the next
        /// round; compatibility and a possible reshuffle are not considered.
        /// </summary>
        private void RefreshPreview()
        {
            State.NextModifierPreview = "";
            if (!PerkActive("scout")) return;
            foreach (string id in State.ModifierDeck) if (EligibleModifier(id) && State.Round + 1 - LastModifier(id) > 2) { State.NextModifierPreview = Find(Modifiers, id).Name; break; }
            if (State.NextModifierPreview.Length == 0) State.NextModifierPreview = "The pool reshuffles at the next round.";
        }
        /// <summary>
        /// A 13/17/5 xorshift step on the main state; counts of 1 or less return 0 without
        /// advancing, so single-option draws do not use up randomness.
        /// </summary>
        private int Next(int count)
        {
            if (count <= 1) return 0;
            uint x = State.RandomState;
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            State.RandomState = x == 0 ? 0x6d2b79f5u : x;
            return (int)(State.RandomState % (uint)count);
        }
        /// <summary>
        /// Fisher–Yates shuffle on the main random stream; it advances the state once per element
        /// after the first.
        /// </summary>
        private void Shuffle(List<string> list)
        {
            for (int index = list.Count - 1; index > 0; index--)
            {
                int other = Next(index + 1);
                string value = list[index]; list[index] = list[other]; list[other] = value;
            }
        }
        private static Definition Find(Definition[] catalog, string id)
        {
            foreach (Definition definition in catalog) if (definition.Id == id) return definition;
            return null;
        }
        /// <summary>
        /// Rejects unknown ids and duplicates.
        /// </summary>
        private static bool KnownIds(List<string> ids, Definition[] catalog)
        {
            var seen = new List<string>();
            foreach (string id in ids)
            {
                if (Find(catalog, id) == null || seen.Contains(id)) return false;
                seen.Add(id);
            }
            return true;
        }
        private static void Discover(List<string> list, string id) { if (!list.Contains(id)) list.Add(id); }
        /// <summary>
        /// Removes from the front, so the oldest entries go first.
        /// </summary>
        private static void Trim<T>(List<T> list, int maximum) { if (list.Count > maximum) list.RemoveRange(0, list.Count - maximum); }
        private static bool Finite(double n) { return !Double.IsNaN(n) && !Double.IsInfinity(n); }
        /// <summary>
        /// Keeps at most one decimal: 0.355 becomes "35.5%" and 0.3456 becomes "34.6%".
        /// </summary>
        private static string Percent(double n) { return (n * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%"; }
        private static bool Contains(int[] list, int n) { return Array.IndexOf(list, n) >= 0; }
        private static bool Contains(ulong[] list, ulong n) { return Array.IndexOf(list, n) >= 0; }
        /// <summary>
        /// Drops negative ids, removes duplicates and sorts; null input gives an empty array.
        /// </summary>
        private static int[] Unique(int[] source)
        {
            var values = new List<int>();
            if (source != null) foreach (int value in source) if (value >= 0 && !values.Contains(value)) values.Add(value);
            values.Sort();
            return values.ToArray();
        }
        /// <summary>
        /// Drops zero ids, which the code uses to mean "no player", then removes duplicates and
        /// sorts.
        /// </summary>
        private static ulong[] Unique(ulong[] source)
        {
            var values = new List<ulong>();
            if (source != null) foreach (ulong value in source) if (value != 0 && !values.Contains(value)) values.Add(value);
            values.Sort();
            return values.ToArray();
        }

        /// <summary>
        /// Copies rules into a new object with every setting clamped to its supported range;
        /// non-finite numbers take the defaults 3, 0.35 and 50, and null input uses a default
        /// Rules.
        /// </summary>
        private static Rules Normalize(Rules source)
        {
            source = source ?? new Rules();
            return new Rules
            {
                Enabled = source.Enabled,
                Intensity = Math.Max(1, Math.Min(10, source.Intensity)),
                JackpotPercent = Finite(source.JackpotPercent) ? Math.Max(0, Math.Min(25, source.JackpotPercent)) : 3,
                ContractsEnabled = source.ContractsEnabled,
                ClosingTimeEnabled = source.ClosingTimeEnabled,
                MaxBonusQuotaFraction = Finite(source.MaxBonusQuotaFraction) ? Math.Max(0, Math.Min(1.00, source.MaxBonusQuotaFraction)) : 0.35,
                Seed = source.Seed,
                DisabledModifiers = source.DisabledModifiers ?? "",
                PurchasesSupported = source.PurchasesSupported,
                MaxTicketsPerDay = Math.Max(0, Math.Min(10, source.MaxTicketsPerDay)),
                ChapterRounds = Math.Max(2, Math.Min(12, source.ChapterRounds)),
                NegativesEnabled = source.NegativesEnabled,
                NegativeDayPercent = Finite(source.NegativeDayPercent) ? Math.Max(0, Math.Min(100, source.NegativeDayPercent)) : 50,
                TimedNegativesEnabled = source.TimedNegativesEnabled,
                PenaltySeverity = Math.Max(1, Math.Min(3, source.PenaltySeverity))
            };
        }
        /// <summary>
        /// Replaces null collections from a checkpoint with empty ones, and adds progress rows for
        /// any roster player or game that has none.
        /// </summary>
        private void RepairLists()
        {
            if (State.Players == null) State.Players = new ulong[0];
            if (State.AvailableGames == null) State.AvailableGames = new int[0];
            if (State.PlayerProgress == null) State.PlayerProgress = new List<PlayerProgress>();
            if (State.GameProgress == null) State.GameProgress = new List<GameProgress>();
            if (State.ModifierIds == null) State.ModifierIds = new List<string>();
            if (State.ModifierNames == null) State.ModifierNames = new List<string>();
            if (State.ModifierDescriptions == null) State.ModifierDescriptions = new List<string>();
            if (State.ModifierDeck == null) State.ModifierDeck = new List<string>();
            if (State.ContractDeck == null) State.ContractDeck = new List<string>();
            if (State.ModifierCooldowns == null) State.ModifierCooldowns = new List<Cooldown>();
            if (State.PerkIds == null) State.PerkIds = new List<string>();
            if (State.PerkNames == null) State.PerkNames = new List<string>();
            if (State.PerkDescriptions == null) State.PerkDescriptions = new List<string>();
            if (State.Choices == null) State.Choices = new List<Choice>();
            if (State.RewardIds == null) State.RewardIds = new List<string>();
            if (State.AppliedRewardIds == null) State.AppliedRewardIds = new List<string>();
            if (State.PendingCashRewards == null) State.PendingCashRewards = new List<Reward>();
            if (State.KilledNpcKeys == null) State.KilledNpcKeys = new List<string>();
            if (State.CashReceipts == null) State.CashReceipts = new List<Reward>();
            if (State.Negatives == null) State.Negatives = new List<NegativeProgress>();
            if (State.NegativeDeck == null) State.NegativeDeck = new List<string>();
            if (State.NegativeCooldowns == null) State.NegativeCooldowns = new List<Cooldown>();
            if (State.PendingPenaltyRewards == null) State.PendingPenaltyRewards = new List<Reward>();
            if (State.PenaltyReceipts == null) State.PenaltyReceipts = new List<Reward>();
            if (State.DiscoveredModifiers == null) State.DiscoveredModifiers = new List<string>();
            if (State.DiscoveredJackpots == null) State.DiscoveredJackpots = new List<string>();
            if (State.CompletedContractIds == null) State.CompletedContractIds = new List<string>();
            if (State.Medals == null) State.Medals = new List<string>();
            if (State.RecentEvents == null) State.RecentEvents = new List<string>();
            if (State.ContractId == null) State.ContractId = "";
            if (State.NextModifierPreview == null) State.NextModifierPreview = "";
            foreach (ulong player in State.Players)
            {
                bool found = false;
                foreach (PlayerProgress existing in State.PlayerProgress) if (existing.Id == player) found = true;
                if (!found) State.PlayerProgress.Add(new PlayerProgress { Id = player });
            }
            foreach (int game in State.AvailableGames)
            {
                bool found = false;
                foreach (GameProgress existing in State.GameProgress) if (existing.Id == game) found = true;
                if (!found) State.GameProgress.Add(new GameProgress { Id = game });
            }
        }

        /// <summary>
        /// Catalog order sets each modifier's bit in GetEffectsMask and HasEffect, so reordering
        /// entries changes the meaning of masks already issued.
        /// </summary>
        public static readonly Definition[] Modifiers =
        {
            new Definition("house_match", "House Match", "Earn 20% extra on casino profit. Today's cash target is 10% higher."),
            new Definition("closing_time", "Closing Time", "20% less time, 20% less cash to earn."),
            new Definition("pressure_cooker", "Pressure Cooker", "Beat today's higher cash target for 1 ticket."),
            new Definition("breather", "Breather", "An easier day: 15% less cash to earn."),
            new Definition("hot_table", "Hot Table", "Win at the featured game for 25% extra profit."),
            new Definition("variety_show", "Variety Show", "Win on 3 different game types, or all available types if fewer."),
            new Definition("crew_relay", "Crew Relay", "Everyone finishes 1 casino game. Playing solo? Finish 3."),
            new Definition("risk_dividend", "Risk Dividend", "Finish 3 larger bets for 1 ticket. The menu shows the minimum bet."),
            new Definition("lucky_rotation", "Lucky Rotation", "Win at the featured game for 20% extra profit. It changes after 4 finished games."),
            new Definition("rebate_night", "Rebate Night", "Get 10% of casino losses back."),
            new Definition("comeback_night", "Comeback Night", "After shared cash drops, win it back for a bonus. The menu shows the amount."),
            new Definition("streak_night", "Streak Night", "Win 3 crew games in a row for a cash bonus."),
            new Definition("ticket_rush", "Ticket Rush", "Meet today's cash target for 2 tickets."),
            new Definition("frugal_friends", "Frugal Friends", "Meet today's target without overspending in the shop. The menu shows your ticket budget."),
            new Definition("plain_luck", "Plain Luck", "Perks paused today. Meet the cash target for a new perk choice."),
            new Definition("double_trouble", "Double Trouble", "An extra modifier today. Meet the cash target for 1 extra ticket."),
            new Definition("bet_it_all", "BET IT ALL", "Bet all shared cash on one casino game. One use for the crew today; refunds don't restore it.")
        };

        /// <summary>
        /// Every id here needs a case in ContractSatisfied and UpdateProgress; without one a
        /// contract can never complete and shows no progress.
        /// </summary>
        public static readonly Definition[] Contracts =
        {
            new Definition("casino_tour", "Casino Tour", "Play 3 different game types, or all available types if fewer."),
            new Definition("everybody_in", "Everybody In", "Everyone finishes 1 casino game. Playing solo? Finish 3."),
            new Definition("profit_ladder", "Profit Ladder", "Make today's casino profit goal after losses."),
            new Definition("recovery_crew", "Recovery Crew", "After shared cash drops, win it back."),
            new Definition("budget_night", "Budget Night", "Meet today's target and stay within the shop ticket budget."),
            new Definition("small_stakes", "Small Stakes", "Make casino profit with small bets. The menu shows the bet limit."),
            new Definition("high_roller", "High Roller", "Finish 3 larger bets. The menu shows the minimum bet."),
            new Definition("team_streak", "Team Streak", "Win 3 crew games in a row."),
            new Definition("clean_run", "Clean Run", "Meet today's target without rebates, Safety Fund, House Refund or Debt Relief."),
            new Definition("featured_game", "Featured Game", "Make today's profit goal at the featured game."),
            new Definition("strong_finish", "Strong Finish", "Beat a bigger casino profit goal after losses."),
            new Definition("balanced_crew", "Balanced Crew", "2 different players each win a game. Playing solo? Win 2.")
        };

        public static readonly Definition[] Perks =
        {
            new Definition("scout", "Scout", "See the next day's modifier."),
            new Definition("wildcard", "Wildcard", "Reroll today's modifiers before betting. Once per chapter; Closing Time stays locked."),
            new Definition("second_opinion", "Second Opinion", "Reroll today's bonus goal before betting. Once per chapter."),
            new Definition("house_credit", "House Credit", "Your first completed goal each chapter gets an extra cash bonus."),
            new Definition("safety_fund", "Safety Fund", "Get 15% of the crew's first casino loss back each day."),
            new Definition("team_dividend", "Team Dividend", "Bonus goals pay 25% more cash."),
            new Definition("second_draw", "Second Draw", "Reroll an open perk choice once per chapter."),
            new Definition("negotiator", "Negotiator", "Choose between 2 bonus goals before betting at each chapter start.")
        };

        /// <summary>
        /// Ids must match those listed in CheckJackpot, which uses the Find result without a null
        /// check.
        /// </summary>
        public static readonly Definition[] Jackpots =
        {
            new Definition("vault", "The Vault Opens", "Choose cash, up to 3 tickets, or a new perk."),
            new Definition("golden_payout", "Golden Payout", "The crew's next new winning bet gets matching profit, within today's bonus cap."),
            new Definition("house_refund", "House Refund", "Get half of today's casino losses back."),
            new Definition("lucky_shipment", "Lucky Shipment", "Choose another crew perk."),
            new Definition("debt_relief", "Debt Relief", "Less cash to earn today. The menu shows the new target.")
        };

        /// <summary>
        /// A "timed_" prefix marks a timed variant of the goal named after the prefix, and every
        /// code path that reads a goal strips it before comparing.
        /// </summary>
        public static readonly Definition[] NegativeModifiers =
        {
            new Definition("participation", "Everybody Plays", "Everyone finishes 1 game before day end. Playing solo? Finish 3."),
            new Definition("variety", "Change Tables", "Play 2 different game types before day end."),
            new Definition("net_profit", "Earn Your Keep", "Make the casino profit goal before day end. The menu shows the amount."),
            new Definition("six_plays", "Keep Playing", "Finish 6 casino games as a crew before day end."),
            new Definition("timed_participation", "Early Participation", "Everyone finishes 1 game before the timer runs out. Playing solo? Finish 3."),
            new Definition("timed_variety", "Early Table Tour", "Play 2 different game types before the timer runs out."),
            new Definition("timed_net_profit", "Early Profit", "Make the casino profit goal before the timer runs out."),
            new Definition("timed_six_plays", "Early Six", "Finish 6 casino games as a crew before the timer runs out.")
        };
    }
}
