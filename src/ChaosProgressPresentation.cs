/*
 * Turns a RunState snapshot into UiProgress bars and captions for the day's modifiers, its
 * negative tasks and its contract goal. Modifiers, Risks and Goal choose a builder for each string
 * id. The builders Count, Money, Recovery, Crew, Target and BonusCap all end in Measure, which
 * clamps the fraction and leaves a bar unavailable when its inputs are unusable. Amounts go
 * through the caller's cash formatter, or are shown as percentages when that formatter is null.
 * Nothing is kept between calls, so every result is rebuilt from the state passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ChaosNight.Core;

namespace ChaosNight
{
    internal static class ChaosProgressPresentation
    {
        /// <summary>
        /// Leaves Available false when current or target is NaN or infinite, or when target is zero
        /// or negative, so the caller shows only the caption. Otherwise the fraction is
        /// current/target clamped to [0,1] and forced to 1 when complete. For example, 3 of 4 gives
        /// 0.75, 5 of 4 gives 1 and -2 of 4 gives 0.
        /// </summary>
        internal static UiProgress Measure(double current, double target, string caption, bool complete = false,
                                           bool failed = false)
        {
            if (!Finite(current) || !Finite(target) || target <= 0d)
                return new UiProgress { Caption = caption ?? "", Complete = complete, Failed = failed };
            return new UiProgress
            {
                Available = true,
                Fraction = complete ? 1d : Math.Max(0d, Math.Min(1d, current / target)),
                Caption = caption ?? "",
                Complete = complete,
                Failed = failed
            };
        }

        /// <summary>
        /// Adds one entry for each modifier id in list order, so duplicate ids give duplicate
        /// entries and unknown ids get a plain "Active today" caption. The result therefore has the
        /// same length as ModifierIds. A null state or a null id list gives an empty array. The
        /// balance is read only by the shared cash target group.
        /// </summary>
        internal static UiProgress[] Modifiers(RunState state, double balance, Func<double, string> cash)
        {
            if (state == null || state.ModifierIds == null)
                return new UiProgress[0];
            var result = new List<UiProgress>();
            foreach (string id in state.ModifierIds)
                switch (id)
                {
                    // Counts game types with at least one win, against a target of at most three
                    // available games.
                    case "variety_show":
                        result.Add(Count(GameCount(state, true), GameTarget(state), "game types won",
                            state.VarietyCompleted));
                        break;
                    case "crew_relay":
                        result.Add(Crew(state, false, state.RelayCompleted));
                        break;
                    case "risk_dividend":
                        result.Add(Count(state.HighRollerPlays, 3, "large bets finished",
                            state.RiskDividendCompleted));
                        break;
                    case "streak_night":
                        result.Add(Count(state.WinningStreak, 3, "wins in a row", state.StreakCompleted));
                        break;
                    case "comeback_night":
                        result.Add(Recovery(state, cash, state.ComebackCompleted));
                        break;
                    case "house_match":
                    // These three ids share the same bonus cash cap bar.
                    case "hot_table":
                    case "rebate_night":
                        result.Add(BonusCap(state, cash));
                        break;
                    case "lucky_rotation":
                        // With two or more games the count cycles through 0 to 3, so a
                        // RotationPlays of 9 shows "1 / 4". Negative counts are raised to 0 first
                        // so the remainder is never negative. One game or a missing game list gets
                        // a caption with no bar.
                        result.Add(state.AvailableGames != null && state.AvailableGames.Length > 1
                            ? Count(Math.Max(0, state.RotationPlays) % 4,
                                4, "games finished this rotation")
                            : new UiProgress
                            {
                                Caption = state.AvailableGames != null && state.AvailableGames.Length == 1
                                    ? "The only available game stays featured"
                                    : "Waiting for available casino games"
                            });
                        break;
                    case "bet_it_all":
                        result.Add(new UiProgress
                        {
                            Caption = state.BetItAllUsed
                                ? "Crew all-in used today"
                                : "1 shared all-in available today"
                        });
                        break;
                    case "closing_time":
                    case "pressure_cooker":
                    case "breather":
                    case "ticket_rush":
                    case "frugal_friends":
                    case "plain_luck":
                    case "double_trouble":
                        // Each of these ids shows the shared cash target. frugal_friends is also
                        // marked failed once Purchases is above 0.35, the same threshold
                        // budget_night uses in Goal.
                        var shortTarget = Target(state, balance, cash);
                        if (id == "frugal_friends" && state.Purchases > 0.35)
                            shortTarget.Failed = true;
                        result.Add(shortTarget);
                        break;
                    default:
                        result.Add(new UiProgress { Caption = "Active today" });
                        break;
                }
            return result.ToArray();
        }

        /// <summary>
        /// Builds one entry per non-null negative task. Count tasks with a Required of zero or
        /// less, and any unrecognised id, get "Progress unavailable" but keep their completed and
        /// failed flags.
        /// </summary>
        internal static UiProgress[] Risks(RunState state, Func<double, string> cash)
        {
            if (state == null || state.Negatives == null) return new UiProgress[0];
            var result = new List<UiProgress>();
            foreach (NegativeProgress task in state.Negatives)
            {
                if (task == null) continue;
                string id = task.Id ?? "";
                // Removes the six-character "timed_" prefix so timed and untimed versions share a
                // builder; for example "timed_variety" is handled as "variety".
                string baseId = id.StartsWith("timed_", StringComparison.Ordinal) ? id.Substring(6) : id;
                UiProgress progress;
                if (baseId == "net_profit")
                    progress = Money(task.Profit, task.ProfitTarget, cash, task.Completed, task.Failed);
                else if (baseId == "participation" || baseId == "variety" ||
                         baseId == "six_plays")
                    progress = task.Required <= 0
                        ? new UiProgress { Caption = "Progress unavailable", Complete = task.Completed,
                                           Failed = task.Failed }
                        : Count(task.Count, task.Required,
                            baseId == "participation" && task.Roster != null &&
                            task.Roster.Length > 1 ? "players finished a game"
                                : baseId == "variety" ? "game types played" : "games finished",
                            task.Completed, task.Failed);
                else
                    progress = new UiProgress { Caption = "Progress unavailable", Complete = task.Completed,
                                                Failed = task.Failed };
                // A completion waived after a player left replaces the whole caption. Tasks still
                // open get their deadline text appended. Finished or failed tasks keep their
                // caption unchanged.
                if (task.Completed && task.WaivedCompletion)
                    progress.Caption = "Completed after a player left";
                else if (!task.Completed && !task.Failed)
                    progress.Caption += " · " + Deadline(task);
                result.Add(progress);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Maps the contract id to a single bar; an empty or unknown id gives a default UiProgress.
        /// Some targets are derived from ContractTarget: small_stakes and featured_game use half of
        /// it, and strong_finish uses 1 plus half. So a ContractTarget of 0.4 gives 0.2 for the
        /// first two and 1.2 for strong_finish.
        /// </summary>
        internal static UiProgress Goal(RunState state, double balance, Func<double, string> cash)
        {
            if (state == null || string.IsNullOrEmpty(state.ContractId)) return new UiProgress();
            bool done = state.ContractCompleted;
            switch (state.ContractId)
            {
                case "casino_tour":
                    return Count(GameCount(state, false), GameTarget(state), "game types played", done);
                case "everybody_in":
                    return Crew(state, false, done);
                case "profit_ladder":
                    return Money(state.NativeProfit, state.ContractTarget, cash, done);
                case "recovery_crew":
                    return Recovery(state, cash, done);
                case "small_stakes":
                    return Money(state.SmallStakeProfit, state.ContractTarget *
                        0.5, cash, done);
                case "high_roller":
                    return Count(state.HighRollerPlays, 3,
                        "large bets finished", done);
                case "team_streak":
                    return Count(state.BestDayStreak, 3, "best win streak", done);
                case "featured_game":
                    return Money(FeaturedProfit(state), state.ContractTarget *
                        0.5, cash, done);
                case "strong_finish":
                    return Money(state.NativeProfit, 1d + state.ContractTarget *
                        0.5, cash, done);
                case "balanced_crew":
                    return Crew(state, true, done);
                case "budget_night":
                case "clean_run":
                    // Both ids show the shared cash target. budget_night fails when Purchases is
                    // above 0.35, and clean_run fails once RescueUsed is set. When done, the
                    // fraction and caption show success, but the Failed flag is still copied
                    // across.
                    var cleanTarget = Target(state, balance, cash);
                    cleanTarget.Complete = done;
                    cleanTarget.Failed = state.ContractId == "budget_night"
                        ? state.Purchases > 0.35 : state.RescueUsed;
                    if (done)
                    {
                        cleanTarget.Fraction = 1d;
                        cleanTarget.Caption = "Cash target reached";
                    }
                    else if (cleanTarget.Available && cleanTarget.Fraction >= 1d && !cleanTarget.Failed)
                    {
                        cleanTarget.Caption = "Cash target reached; finish the day";
                    }
                    return cleanTarget;
                default:
                    return new UiProgress();
            }
        }

        /// <summary>
        /// Compares the shared balance with QuotaFactor. A non-finite balance, or a quota that is
        /// non-finite, zero or negative, gives a waiting caption instead of a bar.
        /// </summary>
        internal static UiProgress Target(RunState state, double balance, Func<double, string> cash)
        {
            if (state == null) return new UiProgress();
            if (!Finite(balance) || !Finite(state.QuotaFactor) || state.QuotaFactor <= 0d)
                return new UiProgress { Caption = "Waiting for the shared cash balance" };
            return Measure(balance, state.QuotaFactor, Amount(cash, balance) + " / " +
                Amount(cash, state.QuotaFactor) + " shared cash");
        }

        /// <summary>
        /// Uses MaxBonusQuotaFraction from the active rules, or 0.35 when there are none. A
        /// negative or non-finite cap, or a non-finite award total, reports the total as
        /// unavailable. A zero cap is caught before Measure, which would otherwise show it only as
        /// unavailable rather than as bonus cash being turned off.
        /// </summary>
        internal static UiProgress BonusCap(RunState state, Func<double, string> cash)
        {
            if (state == null)
                return new UiProgress();
            double cap = state.ActiveRules == null
                ? 0.35
                : state.ActiveRules.MaxBonusQuotaFraction;
            if (!Finite(cap) || cap < 0d || !Finite(state.CashAwarded))
                return new UiProgress { Caption = "Bonus cash total unavailable" };
            if (cap == 0d) return new UiProgress { Caption = "Bonus cash is turned off today" };
            return Measure(state.CashAwarded, cap, Amount(cash, state.CashAwarded) + " / " +
                Amount(cash, cap) + " bonus cash used (includes pending payments)");
        }

        /// <summary>
        /// When done with a valid target, shows the target itself as reached, whatever the value
        /// is. Otherwise it measures value against target, and uses an "unavailable" caption when
        /// either is non-finite or the target is zero or less.
        /// </summary>
        private static UiProgress Money(double value, double target, Func<double, string> cash,
                                        bool done = false, bool failed = false)
        {
            if (done && Finite(target) && target > 0d)
                return Measure(target, target, Amount(cash, target) + " profit target reached", true, failed);
            return Measure(value, target, !Finite(value) || !Finite(target) || target <= 0d
                ? "Profit progress unavailable" : Amount(cash, value) + " / " + Amount(cash, target) +
                    " casino profit", done, failed);
        }

        /// <summary>
        /// The number shown is clamped to [0, target] and set to target once done. For example, 5
        /// plays against a target of 3 shows "3 / 3"; Measure clamps the fraction separately.
        /// </summary>
        private static UiProgress Count(int value, int target, string unit, bool done = false,
                                        bool failed = false)
        {
            if (target <= 0) return new UiProgress { Caption = "Progress unavailable", Complete = done,
                                                     Failed = failed };
            int shown = done ? target : Math.Max(0, Math.Min(target, value));
            return Measure(value, target, shown.ToString(CultureInfo.InvariantCulture) + " / " +
                target.ToString(CultureInfo.InvariantCulture) + " " + unit, done, failed);
        }

        /// <summary>
        /// Until a setback has been recorded and the balance is known, shows how recovery starts
        /// instead of progress. After that, progress is LastBalance minus LowBalance against a
        /// fixed 0.1. For example, a low of 0.3 and a last balance of 0.36 gives 0.06, which is a
        /// fraction of 0.6.
        /// </summary>
        private static UiProgress Recovery(RunState state, Func<double, string> cash, bool done)
        {
            if (!done && (!state.HadSetback || !state.BalanceKnown))
                return new UiProgress { Caption = "Starts after shared cash drops by " +
                    Amount(cash, 0.1) };
            if (done)
                return Measure(0.1, 0.1,
                    Amount(cash, 0.1) + " cash recovery reached", true);
            double recovered = state.LastBalance - state.LowBalance;
            return Measure(recovered, 0.1, !Finite(recovered)
                ? "Cash recovery unavailable" : Amount(cash, Math.Max(0d, recovered)) + " / " +
                    Amount(cash, 0.1) + " cash won back");
        }

        /// <summary>
        /// Counts players in Players whose matching PlayerProgress entry has a play, or a win when
        /// wins is true. The target is the crew size for plays and at most 2 for wins. A solo crew
        /// instead tracks that player's own totals against 3 games or 2 wins. Unless the goal is
        /// done, any player without an entry makes the method return a waiting caption.
        /// </summary>
        private static UiProgress Crew(RunState state, bool wins, bool done)
        {
            int size = state.Players == null ? 0 : state.Players.Length;
            if (size == 0 || state.PlayerProgress == null)
                return new UiProgress { Caption = "Waiting for crew progress", Complete = done };
            int count = 0;
            foreach (ulong id in state.Players)
            {
                bool found = false;
                foreach (PlayerProgress progress in state.PlayerProgress)
                {
                    if (progress == null || progress.Id != id) continue;
                    found = true;
                    if (size == 1) return Count(wins ? progress.Wins : progress.Plays, wins ?
                        2 : 3, wins
                            ? "solo wins" : "solo games", done);
                    if (wins ? progress.Wins > 0 : progress.Plays > 0) count++;
                    // Stops at the first matching entry, so duplicate entries for one player count
                    // only once.
                    break;
                }
                if (!found && !done)
                    return new UiProgress { Caption = "Waiting for crew progress" };
            }
            return Count(count, wins ? Math.Min(2, size) : size,
                wins ? "players won a game" : "players finished a game", done);
        }

        /// <summary>
        /// Caps the target at 3. With two available games it is 2; with none it is 0, which Count
        /// shows as unavailable.
        /// </summary>
        private static int GameTarget(RunState state)
        {
            return Math.Min(3, state.AvailableGames == null ? 0 :
                state.AvailableGames.Length);
        }

        /// <summary>
        /// Counts qualifying GameProgress entries, not distinct game ids.
        /// </summary>
        private static int GameCount(RunState state, bool wins)
        {
            int count = 0;
            if (state.GameProgress != null)
                foreach (GameProgress progress in state.GameProgress)
                    if (progress != null && (wins ? progress.Wins > 0 : progress.Plays > 0)) count++;
            return count;
        }

        /// <summary>
        /// Returns the profit of the first entry for the featured game, or 0 when no entry matches.
        /// </summary>
        private static double FeaturedProfit(RunState state)
        {
            if (state.GameProgress != null)
                foreach (GameProgress progress in state.GameProgress)
                    if (progress != null && progress.Id == state.ContractFeaturedGame)
                        return progress.Profit;
            return 0d;
        }

        /// <summary>
        /// Without a formatter the value is shown as a percentage with at most one decimal place.
        /// For example, 0.35 becomes "35%" and 0.1234 becomes "12.3%".
        /// </summary>
        private static string Amount(Func<double, string> cash, double value)
        {
            return cash != null ? cash(value) : (value * 100d).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Untimed tasks read "by day end". Timed ones round the remaining seconds up, cap them at
        /// 86400 and format them as minutes and seconds. For example, 125.2 seconds becomes 126 and
        /// reads "2:06 left". Minutes are never split into hours, so the cap reads "1440:00 left".
        /// </summary>
        private static string Deadline(NegativeProgress task)
        {
            if (!task.Timed) return "by day end";
            if (!Finite(task.DeadlineSeconds) || !Finite(task.RemainingSeconds) ||
                task.RemainingSeconds < 0d) return "time remaining unavailable";
            if (task.DeadlineSeconds <= 0d) return "timer starts with the casino clock";
            int remaining = (int)Math.Min(86400d,
                Math.Ceiling(task.RemainingSeconds));
            int minutes = remaining / 60;
            return minutes.ToString(CultureInfo.InvariantCulture) + ":" +
                (remaining % 60).ToString("00", CultureInfo.InvariantCulture) +
                " left";
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
