/*
 * Turns a RunState into the player-facing text for a casino run's Chaos Night layer: modifiers,
 * cash-risk tasks, bonus goals, perks, jackpot choices and run summaries. Several of these have
 * both a long panel form and a compact HUD form. Amounts are passed around as ratios and printed
 * through formatters the caller supplies for cash, game names and tickets; when a formatter is
 * null, fixed fallback wording is used instead. No method writes to the state. Shared helpers
 * compute the bonus cap, the bonus cash left, the ticket limits and the receipt lookups, so both
 * forms show the same figures. GetCompactHudBounds and CompactHudLines size the compact panel and
 * trim the text that goes into it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ChaosNight.Core {
    public static class ChaosPresentation {
        /// <summary>
        /// Where the compact HUD panel sits, in canvas units. The default value, all zeros with
        /// Visible false, is what GetCompactHudBounds returns for unusable input.
        /// </summary>
        public struct HudBounds {
            public double X;
            public double Y;
            public double Width;
            public double MaximumHeight;
            public bool Visible;
        }

        /// <summary>
        /// Places the panel at fixed fractions of the canvas. It pushes the panel below the native
        /// upgrades panel when that panel's bottom edge is given. Example: on a 1920x1080 canvas
        /// with no native panel, X is 21.12, Y is 328.32, Width is 320.64 and MaximumHeight is
        /// 501.12, so the panel is visible. If the native panel ends at 600, Y becomes 608 and the
        /// height shrinks to 221.44, which is below 260, so the panel is hidden.
        /// </summary>
        public static HudBounds GetCompactHudBounds(double canvasWidth,
                double canvasHeight, double nativeUpgradesBottom = -1.0) {
            HudBounds bounds = new HudBounds();
            // NaN, infinite or non-positive canvas sizes, or a non-finite native bottom, return
            // the all-zero bounds. Callers therefore see Visible false rather than a NaN
            // rectangle.
            if (double.IsNaN(canvasWidth) || double.IsInfinity(canvasWidth) ||
                    canvasWidth <= 0.0 || double.IsNaN(canvasHeight) ||
                    double.IsInfinity(canvasHeight) || canvasHeight <= 0.0 ||
                    double.IsNaN(nativeUpgradesBottom) ||
                    double.IsInfinity(nativeUpgradesBottom)) {
                return bounds;
            }
            // With this ratio, the 180-unit minimum width below is only reached on canvases about
            // 1078 units wide or wider.
            const double panelWidthRatio = 0.167d;
            bounds.X = canvasWidth * 0.011d;
            bounds.Y = canvasHeight * 0.304d;
            bounds.Width = canvasWidth * panelWidthRatio;
            const double hudBottomRatio = 0.768d;
            double availableBottom = canvasHeight * hudBottomRatio;
            // A negative value, including the default -1, means there is no native panel to avoid.
            // Otherwise the HUD starts 8 units below that panel's bottom edge.
            if (nativeUpgradesBottom >= 0) {
                bounds.Y = Math.Max(bounds.Y, nativeUpgradesBottom + 8.0);
            }
            // Without a push, the two limits are equal, because 0.304 plus 0.464 is 0.768. A push
            // moves Y down, and the second term then becomes the smaller one, so the panel never
            // extends past the 0.768 line.
            bounds.MaximumHeight = Math.Min(canvasHeight * 0.464d,
                availableBottom - bounds.Y);
            // The panel is hidden rather than drawn cramped. It needs at least 180 width and 260
            // height and must fit inside the canvas on the right. The height rule alone needs a
            // canvas at least about 561 tall.
            bounds.Visible = bounds.Width >= 180.0 &&
                bounds.MaximumHeight >= 260.0 &&
                bounds.X + bounds.Width <= canvasWidth && bounds.Y >= 0.0;
            return bounds;
        }

        /// <summary>
        /// Reduces free text to at most three non-blank lines for the compact HUD. Each line is
        /// shortened in the middle so that its head and tail stay readable. Null or empty input
        /// gives an empty string.
        /// </summary>
        public static string CompactHudLines(string value,
                int charactersPerLine, int maximumLines) {
            if (string.IsNullOrEmpty(value)) return "";
            // Out-of-range arguments are clamped instead of rejected: a width of 5 becomes 16, and
            // 500 becomes 160.
            charactersPerLine = Math.Max(16, Math.Min(160, charactersPerLine));
            maximumLines = Math.Max(1, Math.Min(3, maximumLines));
            // Carriage returns are removed first, so Windows line endings split the same way as
            // plain newlines.
            string[] source = value.Replace("\r", "").Split('\n');
            List<string> lines = new List<string>();
            // Blank lines do not count toward maximumLines. The loop stops as soon as enough
            // non-empty lines are collected, and later text is dropped without any marker.
            for (int index = 0; index < source.Length &&
                    lines.Count < maximumLines; index++) {
                string line = source[index].Trim();
                if (line.Length == 0) continue;
                if (line.Length > charactersPerLine) {
                    int endLength = (charactersPerLine - 3) / 2;
                    int frontLength = charactersPerLine - 3 - endLength;
                    int split = line.Length - endLength;
                    // Trimming keeps `frontLength` characters from the front and `endLength` from the end. If
                    // the front cut would leave a high surrogate without its pair, it moves back
                    // one character so no half pair is emitted. Example: at 16 characters per
                    // line, endLength is 6 and frontLength is 7, so a 30-character line becomes its first 7
                    // characters, "...", and its last 6.
                    if (frontLength > 0 && char.IsHighSurrogate(line[frontLength - 1])) frontLength--;
                    // If the tail would start on the second half of a surrogate pair, the tail
                    // start moves forward one character. Both surrogate adjustments can only
                    // shorten the result, so it never exceeds charactersPerLine.
                    if (split < line.Length && char.IsLowSurrogate(line[split]))
                        split++;
                    line = line.Substring(0, frontLength) + "..." +
                        line.Substring(split);
                }
                lines.Add(line);
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Converts a ratio of the day's starting tickets into a whole ticket count, rounded down,
        /// with the singular or plural word. Zero or negative tickets, and NaN, infinite or
        /// non-positive ratios, all give "0 tickets".
        /// </summary>
        public static string FormatTicketAmount(long startingTickets,
                double ratio) {
            if (startingTickets <= 0 || double.IsNaN(ratio) ||
                    double.IsInfinity(ratio) || ratio <= 0) {
                return "0 tickets";
            }
            double exact = startingTickets * ratio;
            double nearest = Math.Round(exact);
            // Products that land within one ten-millionth of a whole number snap to it first. A
            // value such as 28.9999999999 from floating-point error therefore shows 29 and is not
            // floored to 28. By contrast, 10 tickets at 0.35 gives 3.5, which is too far from 4 to
            // snap, and shows "3 tickets".
            if (Math.Abs(exact - nearest) <= 0.0000001) exact = nearest;
            exact = Math.Floor(exact);
            return exact.ToString("0", CultureInfo.InvariantCulture) + (exact == 1 ? " ticket" : " tickets");
        }
        /// <summary>
        /// Long panel text for all of today's modifiers, one block per id in ModifierIds order,
        /// separated by a blank line. Each block comes from Modifier.
        /// </summary>
        public static string Modifiers(RunState s, Func<double, string> cash,
                Func<int, string> game = null, Func<double, string> tickets = null) {
            if (s == null || s.ModifierIds == null || s.ModifierIds.Count == 0) return "No modifiers today.";
            List<string> lines = new List<string>();
            foreach (string id in s.ModifierIds) lines.Add(Modifier(s, id, cash, game, tickets));
            return string.Join("\n\n", lines.ToArray());
        }
        /// <summary>
        /// Long panel text for each cash-risk task. Each entry shows the task name, the objective
        /// and the progress, followed by its outcome or its deadline and the amount at stake. Null
        /// task entries are skipped. If every entry is null, the result is empty.
        /// </summary>
        public static string Negatives(RunState s, Func<double, string> cash, Func<int, string> game = null) {
            if (s == null || s.Negatives == null || s.Negatives.Count == 0) return "";
            List<string> lines = new List<string>();
            // The penalty severity scales the daily loss cap: severity 1 halves it, 3 multiplies
            // it by 1.5, and any other value, or no rules, leaves it unchanged. RiskLimits and
            // HudRisk repeat this same scaling.
            double riskScale = s.ActiveRules != null && s.ActiveRules.PenaltySeverity == 1
                ? 0.5d : s.ActiveRules != null && s.ActiveRules.PenaltySeverity == 3 ? 1.5d : 1d;
            // The budget still open for penalties is the scaled cap minus what is already
            // reserved, never below zero. Example: a 0.35 cap at severity 1 is 0.175; with 0.1
            // reserved, 0.075 is left.
            double maximumRisk = Cap(s) * riskScale, remaining = Math.Max(0, maximumRisk - s.PenaltyReserved);
            foreach (NegativeProgress task in s.Negatives) {
                if (task == null) continue;
                // A "timed_" prefix is removed so that timed and untimed variants of a task share
                // the same wording. The raw id is kept for the name lookup.
                string rawId = task.Id ?? "", id = rawId.StartsWith("timed_", StringComparison.Ordinal) ? rawId.Substring(6) : rawId;
                // Required is at least 1, and progress is clamped into 0..required. A count of 7
                // against 5 shows 5/5, and a negative count shows 0.
                int required = Math.Max(1, task.Required), progress = Math.Min(required, Math.Max(0, task.Count));
                string objective, pace;
                switch (id) {
                    // A roster of one or none reads as a solo game count. A larger roster reads as
                    // every starting player finishing one game.
                    case "participation": int players = task.Roster == null ? 0 : task.Roster.Length;
                        objective = players <= 1 ? "Finish " + required +
                            " casino games." :
                            "All " + players + " starting players finish 1 casino game each.";
                        pace = (players <= 1 ? "Games: " : "Players: ") + progress + "/" + required; break;
                    case "variety": objective = "Play " + required + " different game types."; pace = "Game types: " + progress + "/" + required; break;
                    case "net_profit": objective = "Make " + Money(cash, task.ProfitTarget) + " casino profit after losses."; pace = "Profit: " + Money(cash, task.Profit) + "/" + Money(cash, task.ProfitTarget); break;
                    case "six_plays": objective = "Finish " + required + " casino games as a crew."; pace = "Games: " + progress + "/" + required; break;
                    default: objective = string.IsNullOrEmpty(task.Description) ? "Finish this task." : task.Description; pace = "Progress: " + progress + "/" + required; break;
                }
                StringBuilder line = new StringBuilder();
                // The task's own name wins. Otherwise the name is looked up in the negative
                // modifier definitions by the raw id, with the "timed_" prefix still attached.
                line.Append(string.IsNullOrEmpty(task.Name) ? Name(Engine.NegativeModifiers, rawId) : task.Name);
                line.Append("\n").Append(objective).Append("\n").Append(pace);
                // Completion is checked before failure, so a task flagged as both reads as
                // complete.
                if (task.Completed) line.Append("\nComplete. No cash lost.");
                else if (task.Failed) line.Append("\n").Append(PenaltyOutcome(s, task, cash));
                else {
                    // Untimed tasks run to day end. Timed tasks with unusable clock values get a
                    // neutral message instead of a countdown. A deadline of zero or less means the
                    // timer has not started yet.
                    if (!task.Timed) line.Append("\nDeadline: day end");
                    else if (!Finite(task.DeadlineSeconds) || !Finite(task.RemainingSeconds) || task.RemainingSeconds < 0) line.Append("\nDeadline: time remaining unavailable");
                    else if (task.DeadlineSeconds <= 0) line.Append("\nDeadline: starts with the casino clock");
                    else line.Append("\nDeadline: ").Append(Countdown(task.RemainingSeconds)).Append(" left");
                    // The loss shown is the task's own risk ratio, limited to the penalty budget
                    // still open. It can therefore be smaller than the task's nominal risk.
                    line.Append("\nMiss it: lose up to ").Append(Money(cash, Math.Min(Math.Max(0, task.RiskRatio), remaining))).Append(" shared cash.");
                }
                lines.Add(line.ToString());
            }
            return lines.Count == 0 ? "" : string.Join("\n\n", lines.ToArray());
        }
        /// <summary>
        /// One-line explanation of the risk tasks with today's scaled loss cap. Unlike Negatives,
        /// it shows the whole scaled cap, not the part still unreserved.
        /// </summary>
        public static string RiskLimits(RunState s, Func<double, string> cash) {
            if (s == null || s.Negatives == null || s.Negatives.Count == 0) return "";
            double riskScale = s.ActiveRules != null && s.ActiveRules.PenaltySeverity == 1 ? 0.5d : s.ActiveRules != null && s.ActiveRules.PenaltySeverity == 3 ? 1.5d : 1d;
            return "Finish these tasks to protect shared cash; they pay no bonus. Today's loss cap: " + Money(cash, Cap(s) * riskScale) + ". Shared cash cannot fall below $0.";
        }
        /// <summary>
        /// The compact status reports unresolved tasks first. Missed tasks appear only once no task
        /// is pending, and "Cash safe" only when there are neither. Null entries are ignored.
        /// </summary>
        public static string NegativeHud(RunState s) {
            if (s == null || s.Negatives == null || s.Negatives.Count == 0) return "";
            int active = 0, lost = 0;
            foreach (NegativeProgress task in s.Negatives) {
                if (task == null) continue;
                if (task.Failed) lost++;
                else if (!task.Completed) active++;
            }
            if (active > 0) return "Cash at risk: " + active + (active == 1 ? " task left" : " tasks left") + " | Tab details";
            if (lost > 0) return "Cash at risk: " + lost + (lost == 1 ? " task missed" : " tasks missed") + " | Tab details";
            return "Cash safe: all risk tasks done";
        }
        /// <summary>
        /// Compact one-line-per-modifier form of Modifiers, each line prefixed with the modifier's
        /// name. Ids without a case here fall back to "Tab for details".
        /// </summary>
        public static string HudModifiers(RunState s, Func<double, string> cash,
                Func<int, string> game = null, Func<double, string> tickets = null) {
            if (s == null || s.ModifierIds == null || s.ModifierIds.Count == 0) return "No modifiers today.";
            List<string> lines = new List<string>();
            foreach (string id in s.ModifierIds) {
                string line;
                switch (id) {
                    case "house_match": line = "+20% profit; target " + Money(cash, s.QuotaFactor); break;
                    case "closing_time": line = "20% less time; target " + Money(cash, s.QuotaFactor); break;
                    case "pressure_cooker": line = "Target " + Money(cash, s.QuotaFactor) + "; " + TicketReward(s, 1); break;
                    case "breather": line = "Lower target: " + Money(cash, s.QuotaFactor); break;
                    case "hot_table": line = ShortGame(game, s.FeaturedGame) + ": +25% profit"; break;
                    // Once Variety Show is complete, the count is shown as full, whatever the
                    // per-game records say. Before that, the won game types are capped at the
                    // available count, which itself is at most 3.
                    case "variety_show": line = "Win game types: " + (s.VarietyCompleted ? AvailableCount(s) : Math.Min(AvailableCount(s), GameCount(s, true))) + "/" + AvailableCount(s) + "; " + HudObjectiveCash(s, s.VarietyCompleted, 0.06, "Variety Show complete", cash); break;
                    case "crew_relay": line = HudCrewProgress(s, false) + "; " + HudObjectiveCash(s, s.RelayCompleted, 0.05, "Crew Relay complete", cash); break;
                    case "risk_dividend": line = "Bets " + Money(cash, 0.03) + "+: " + (s.RiskDividendCompleted ? 3 : Math.Min(3, s.HighRollerPlays)) + "/3; " + (s.RiskDividendCompleted ? "complete" : TicketReward(s, 1)); break;
                    case "lucky_rotation": line = ShortGame(game, s.FeaturedGame) + ": +20% profit"; break;
                    case "rebate_night": line = "10% of losses back; " + HudCash(s, Remaining(s), cash); break;
                    // Three stages. A completed comeback shows its payment. After a setback it
                    // shows how much is still to win back, which is the lowest balance plus 0.1
                    // minus the last balance: a low of 0.8 and a last of 0.85 leaves 0.05. Before
                    // any setback it shows the trigger.
                    case "comeback_night": line = s.ComebackCompleted ? HudObjectiveCash(s, true, 0.06, "Comeback Night complete", cash) : s.HadSetback ? "Win back " + Money(cash, Math.Max(0, s.LowBalance + 0.1 - s.LastBalance)) + "; " + HudCash(s, 0.06, cash) : "Cash drops " + Money(cash, 0.1) + ": win it back"; break;
                    case "streak_night": line = "Win streak: " + (s.StreakCompleted ? 3 : Math.Min(3, s.WinningStreak)) + "/3; " + HudObjectiveCash(s, s.StreakCompleted, 0.05, "Streak Night complete", cash); break;
                    case "ticket_rush": line = "Meet target; " + TicketReward(s, 2); break;
                    // Without a ticket formatter, purchases show as a percentage: 0.2 becomes
                    // "20%", shown against the 35% budget text.
                    case "frugal_friends": line = "Shop " + (tickets == null ? (s.Purchases * 100d).ToString("0.#", CultureInfo.InvariantCulture) + "%" : tickets(s.Purchases)) + "/" + TicketBudget(tickets) + "; meet target"; break;
                    case "plain_luck": line = "Perks paused; meet target for a new perk"; break;
                    case "double_trouble": line = "Meet target; " + TicketReward(s, 1); break;
                    case "bet_it_all": line = s.BetItAllUsed ? "Crew all-in used today" : "1 crew all-in available: all shared cash"; break;
                    default: line = "Tab for details"; break;
                }
                lines.Add(Name(Engine.Modifiers, id) + ": " + line);
            }
            return string.Join("\n", lines.ToArray());
        }
        /// <summary>
        /// True only while a Chaos day is open and enabled and at least one non-null task is
        /// neither completed nor failed. A null state, a closed day, a disabled day or no task list
        /// all give false.
        /// </summary>
        public static bool HasUnresolvedRisk(RunState s) {
            if (s == null || !s.DayOpen || !s.DayEnabled || s.Negatives == null) return false;
            foreach (NegativeProgress task in s.Negatives)
                if (task != null && !task.Completed && !task.Failed) return true;
            return false;
        }
        /// <summary>
        /// Compact one-line-per-task form of Negatives, using the same severity scaling and the
        /// same order of completed, failed, pending.
        /// </summary>
        public static string HudRisk(RunState s, Func<double, string> cash) {
            if (s == null || s.Negatives == null || s.Negatives.Count == 0)
                return "No cash-risk task today.";
            List<string> lines = new List<string>();
            double riskScale = s.ActiveRules != null && s.ActiveRules.PenaltySeverity == 1
                ? 0.5d : s.ActiveRules != null && s.ActiveRules.PenaltySeverity == 3
                ? 1.5d : 1d;
            // This is the same unreserved budget as in Negatives. A pending task's "lose up to"
            // amount never exceeds it.
            double maximumReserve = Math.Max(0, Cap(s) * riskScale - s.PenaltyReserved);
            foreach (NegativeProgress task in s.Negatives) {
                if (task == null) continue;
                string progress = HudRiskProgress(task, cash);
                if (task.Completed) { lines.Add(progress + "; cash safe"); continue; }
                if (task.Failed) { lines.Add(progress + "; " + HudPenaltyOutcome(s, task, cash)); continue; }
                string deadline = !task.Timed ? "by day end" :
                    !Finite(task.DeadlineSeconds) || !Finite(task.RemainingSeconds) ||
                        task.RemainingSeconds < 0 ? "time remaining unavailable" :
                    task.DeadlineSeconds <= 0 ? "starts with casino clock" :
                    Countdown(task.RemainingSeconds) + " left";
                lines.Add(progress + "; lose up to " +
                    Money(cash, Math.Min(Math.Max(0, task.RiskRatio), maximumReserve)) +
                    "; " + deadline);
            }
            // When the list exists but every entry is null, the empty-day message is returned
            // instead of an empty string.
            return lines.Count == 0 ? "No cash-risk task today." : string.Join("\n", lines.ToArray());
        }
        /// <summary>
        /// Compact two-line form of the bonus goal: the name and progress, then the reward or the
        /// payment outcome.
        /// </summary>
        public static string HudGoal(RunState s, Func<double, string> cash,
                Func<int, string> game = null, Func<double, string> tickets = null) {
            if (s == null || string.IsNullOrEmpty(s.ContractId))
                return "No bonus goal today.";
            string name = Name(Engine.Contracts, s.ContractId);
            // A completed goal reports what was actually paid or queued, matched by the "<name>
            // complete" description, not the promised amount.
            if (s.ContractCompleted)
                return name + ": complete\n" + HudObjectiveCash(s, true, ContractCash(s), name + " complete", cash);
            string progress, reward;
            switch (s.ContractId) {
                case "casino_tour": progress = "Play game types: " + Math.Min(AvailableCount(s), GameCount(s, false)) + "/" + AvailableCount(s); break;
                case "everybody_in": progress = HudCrewProgress(s, false); break;
                case "profit_ladder": progress = "Profit: " + Money(cash, s.NativeProfit) + "/" + Money(cash, s.ContractTarget); break;
                case "recovery_crew": progress = s.ComebackCompleted ? "Recovery complete" : !s.HadSetback ? "Cash drops " + Money(cash, 0.1) + ": win it back" : "Win back " + Money(cash, Math.Max(0, s.LowBalance + 0.1 - s.LastBalance)) + " more"; break;
                // Spending more than 0.35 of starting tickets fails Budget Night at once. Clean
                // Run below fails the same way once a rescue is used. In both cases no reward line
                // is shown.
                case "budget_night": if (s.Purchases > 0.35) return name + ": shop budget exceeded\nMissed today.";
                    progress = "Shop " + (tickets != null ? tickets(s.Purchases) : (s.Purchases * 100d).ToString("0.#", CultureInfo.InvariantCulture) + "%") + "/" + TicketBudget(tickets) + "; meet target"; break;
                case "small_stakes": progress = "Profit: " + Money(cash, s.SmallStakeProfit) + "/" + Money(cash, s.ContractTarget * 0.5) + "; bets " + Money(cash, 0.01) + " or less"; break;
                case "high_roller": progress = Math.Min(3, s.HighRollerPlays) + "/3 bets of " + Money(cash, 0.03) + "+"; break;
                case "team_streak": progress = "Best win streak: " + Math.Min(3, s.BestDayStreak) + "/3"; break;
                case "clean_run": if (s.RescueUsed) return name + ": rebate or rescue used\nMissed today.";
                    progress = "No rebates or rescues; meet target"; break;
                case "featured_game": progress = ShortGame(game, s.ContractFeaturedGame) + ": " + Money(cash, FeaturedProfit(s)) + "/" + Money(cash, s.ContractTarget * 0.5) + " profit"; break;
                // Strong Finish's target is 1 plus half the contract target. A target of 0.4 needs
                // a profit of 1.2.
                case "strong_finish": progress = "Profit: " + Money(cash, s.NativeProfit) + "/" + Money(cash, 1d + s.ContractTarget * 0.5); break;
                case "balanced_crew": progress = HudCrewProgress(s, true); break;
                default: progress = "Tab for goal details"; break;
            }
            // The reward is the chapter's contract cash, limited by the bonus cash left. Only High
            // Roller adds a ticket reward to it.
            reward = HudCash(s, ContractCash(s), cash);
            if (s.ContractId == "high_roller") reward += "; " + TicketReward(s, 1);
            return name + ": " + progress + "\n" + reward;
        }
        /// <summary>
        /// Short progress label for one risk task, using the same prefix stripping and clamping as
        /// Negatives.
        /// </summary>
        static string HudRiskProgress(NegativeProgress task, Func<double, string> cash) {
            string rawId = task.Id ?? "";
            string id = rawId.StartsWith("timed_", StringComparison.Ordinal)
                ? rawId.Substring(6) : rawId;
            int required = Math.Max(1, task.Required);
            int progress = Math.Min(required, Math.Max(0, task.Count));
            switch (id) {
                case "participation":
                    int players = task.Roster == null ? 0 : task.Roster.Length;
                    if (players > 1) return "Everyone plays: " + progress + "/" + required;
                    return "Finish games: " + progress + "/" + required;
                case "variety":
                    return "Different games: " + progress + "/" + required;
                case "net_profit":
                    return "Profit: " + Money(cash, task.Profit) + "/" +
                        Money(cash, task.ProfitTarget);
                case "six_plays":
                    return "Crew games: " + progress + "/" + required;
                default: break;
            }
            return "Task progress: " + progress + "/" + required;
        }

        /// <summary>
        /// The task's penalty id is looked up in the settled receipts first, then in the pending
        /// queue, and the first match wins. An id that is in neither list is reported as having no
        /// confirmed deduction.
        /// </summary>
        static string HudPenaltyOutcome(RunState s, NegativeProgress task,
                Func<double, string> cash) {
            if (!string.IsNullOrEmpty(task.PenaltyId)) {
                if (s.PenaltyReceipts != null)
                    foreach (Reward r in s.PenaltyReceipts)
                        if (r.Id == task.PenaltyId)
                            return "missed, " + Money(cash, r.Amount) + " deducted";
                if (s.PendingPenaltyRewards != null)
                    foreach (Reward r in s.PendingPenaltyRewards)
                        if (r.Id == task.PenaltyId)
                            return "missed, up to " + Money(cash, r.Amount) +
                                " deduction pending";
                return "missed, no confirmed deduction";
            }
            // An empty penalty id is reported as the loss budget having run out.
            return "missed, no loss budget left";
        }
        /// <summary>
        /// Below 1e-12 of remaining bonus cash counts as none, so floating-point leftovers do not
        /// show as a tiny reward. Otherwise the amount is clamped into the range from 0 to the
        /// remaining cash.
        /// </summary>
        static string HudCash(RunState s, double amount, Func<double, string> cash) {
            return Remaining(s) <= 1e-12 ? "bonus cap reached"
                : "up to " + Money(cash, Math.Min(Math.Max(0, amount), Remaining(s)));
        }
        /// <summary>
        /// For an unfinished objective, shows the possible cash. For a finished one, it totals
        /// today's paid and pending rewards whose description matches exactly, so the description
        /// must equal the text used when the reward was created.
        /// </summary>
        static string HudObjectiveCash(RunState s, bool complete, double amount,
                string description, Func<double, string> cash) {
            if (!complete) return HudCash(s, amount, cash);
            double paid = 0, pending = 0; bool receipt = false;
            if (s.CashReceipts != null)
                foreach (Reward r in s.CashReceipts)
                    if (r.Round == s.Round && r.Day == s.Day &&
                            r.Description == description) {
                        paid += r.Amount; receipt = true;
                    }
            if (s.PendingCashRewards != null)
                foreach (Reward r in s.PendingCashRewards)
                    if (r.Round == s.Round && r.Day == s.Day &&
                            r.Description == description) {
                        pending += r.Amount; receipt = true;
                    }
            // No matching receipt means nothing was paid. For states that carry legacy cash, it
            // means the detailed receipt is not kept.
            if (!receipt) return s.LegacyCash ? "done; older receipt unavailable"
                : "done; no cash payment";
            // A match whose amounts are all zero leaves both parts empty, so the result can be an
            // empty string.
            return (paid > 0 ? Money(cash, paid) + " paid" : "") +
                (pending > 0 ? (paid > 0 ? "; " : "") + Money(cash, pending) + " pending" : "");
        }
        /// <summary>
        /// Compact form of CrewProgress. Each starting player is matched against the first progress
        /// entry with the same id. A player with no entry counts as not met.
        /// </summary>
        static string HudCrewProgress(RunState s, bool wins) {
            int players = s.Players == null ? 0 : s.Players.Length, met = 0;
            if (s.Players != null && s.PlayerProgress != null)
                foreach (ulong id in s.Players)
                    foreach (PlayerProgress p in s.PlayerProgress)
                        if (p.Id == id) {
                            // A solo crew gets a personal count instead, toward 2 wins or 3 games,
                            // capped at the target.
                            if (players == 1)
                                return (wins ? "Wins: " : "Games: ") + Math.Min(wins ? 2 : 3,
                                    wins ? p.Wins : p.Plays) + "/" + (wins ? 2 : 3);
                            // The win variant needs at most two winners. The denominator below is
                            // therefore capped at 2, while "met" can still count past it.
                            if (wins ? p.Wins > 0 : p.Plays > 0) met++;
                            break;
                        }
            return "Players: " + met + "/" +
                (wins ? Math.Min(2, players) : players) + (wins ? " won" : " played");
        }

        /// <summary>
        /// Game name for the HUD, with line breaks flattened to spaces. Names over 24 characters
        /// keep 21 characters plus "...", which totals 24. An empty name becomes "Featured game".
        /// </summary>
        static string ShortGame(Func<int, string> game, int id) {
            string name = Game(game, id);
            if (string.IsNullOrEmpty(name)) return "Featured game";
            name = name.Replace('\n', ' ').Replace('\r', ' ');
            return name.Length <= 24 ? name : name.Substring(0, 21) + "...";
        }

        /// <summary>
        /// Formats seconds as minutes:seconds. Fractions round up, so 125.3 becomes 126, shown as
        /// "2:06", and 0.2 shows "0:01" rather than "0:00". Bad input counts as zero, and values
        /// are capped at 86400 seconds, shown as "1440:00".
        /// </summary>
        static string Countdown(double seconds) {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                seconds = 0;
            int whole = (int)Math.Min(86400, Math.Ceiling(seconds));
            int minutes = whole / 60;
            return minutes.ToString(CultureInfo.InvariantCulture) + ":" +
                (whole % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Long-form counterpart of HudPenaltyOutcome, with the same lookup order: settled
        /// receipts, then pending, then neither.
        /// </summary>
        static string PenaltyOutcome(RunState s, NegativeProgress task,
                Func<double, string> cash) {
            if (!string.IsNullOrEmpty(task.PenaltyId)) {
                if (s.PenaltyReceipts != null)
                    foreach (Reward r in s.PenaltyReceipts)
                        if (r.Id == task.PenaltyId)
                            return "Missed. Lost " + Money(cash, r.Amount) + " shared cash.";
                if (s.PendingPenaltyRewards != null)
                    foreach (Reward r in s.PendingPenaltyRewards)
                        if (r.Id == task.PenaltyId)
                            return "Missed. Loss pending: up to " + Money(cash, r.Amount) + ".";
                return "Missed. No confirmed cash loss.";
            }
            return "Missed. No cash lost; today's loss cap was reached.";
        }

        /// <summary>
        /// Long panel text for today's bonus goal: the name, the goal, the progress and the reward.
        /// A completed goal shows its payments instead, and a missed goal shows only its progress.
        /// </summary>
        public static string Contract(RunState s, Func<double, string> cash,
                Func<int, string> game = null, Func<double, string> tickets = null) {
            if (s == null || string.IsNullOrEmpty(s.ContractId)) return "No bonus goal today.";
            string goal = ContractGoal(s, s.ContractId, cash, game, tickets);
            // Everybody In and Crew Relay can be active on the same day. The goal text then points
            // at Crew Relay instead of repeating the crew objective.
            bool sharedGoal = s.ContractId == "everybody_in" && Active(s, "crew_relay");
            if (s.ContractCompleted) {
                string result = CompletedCash(s, Name(Engine.Contracts, s.ContractId) + " complete", cash);
                // The optional lookup returns an empty string when House Credit paid nothing
                // today, so its line is left out instead of reporting a missing payment.
                string credit = CompletedCash(s, "House Credit", cash, true);
                return Name(Engine.Contracts, s.ContractId) + "\nComplete.\n" + result +
                    (credit.Length == 0 ? "" : "\nHouse Credit: " + credit);
            }
            string reward = CashReward(s, ContractCash(s), cash);
            if (s.ContractId == "high_roller") reward += "; " + TicketReward(s, 1);
            // House Credit is shown only when the perk is usable, meaning owned and not paused by
            // Plain Luck, and not yet used this chapter. Its extra is whatever bonus cash the
            // contract leaves, at most 0.04. Example: with 0.08 remaining and 0.06 contract cash,
            // the extra is 0.02.
            if (Perk(s, "house_credit") && s.HouseCreditChapter != s.Chapter) {
                double credit = Math.Min(0.04,
                    Math.Max(0, Remaining(s) - Math.Min(ContractCash(s), Remaining(s))));
                reward += credit > 0.000000000001 ? "\nHouse Credit: up to " +
                    Money(cash, credit) + " extra" : "\nHouse Credit: no bonus cash left";
            }
            string progress = ContractProgress(s, cash, tickets);
            if (sharedGoal) goal = "Same task as Crew Relay; both rewards count.";
            // These two failures are known before day end, so the reward line is replaced by
            // "Missed today."
            if ((s.ContractId == "budget_night" && s.Purchases > 0.35) ||
                    (s.ContractId == "clean_run" && s.RescueUsed)) {
                return Name(Engine.Contracts, s.ContractId) + "\n" + progress + "\nMissed today.";
            }
            return Name(Engine.Contracts, s.ContractId) + "\n" + goal + "\n" + progress + "\nReward: " + reward;
        }


        /// <summary>
        /// The day gate decides between the two texts. Otherwise the hint is fixed except for the
        /// minimum stake, which goes through the cash formatter.
        /// </summary>
        public static string ActionHint(RunState s, Func<double, string> cash, Func<int, string> game = null, Func<double, string> tickets = null) {
            if (s == null || !s.DayOpen || !s.DayEnabled) return "Bonuses start with the next casino day.";
            return "Bet at least " + Money(cash, Engine.MinimumStake) + " (or the table minimum, if higher) and finish the game. Wins, losses and ties count.\nFree or refunded games don't count. A win pays more than you bet. Profit is winnings minus bets; Chaos bonuses don't count.";
        }
        /// <summary>
        /// One block per owned perk: the name, the description with current numbers, and the
        /// status. With no perks, it shows how many days remain until the first choice, assuming 4
        /// when there is no state.
        /// </summary>
        public static string Perks(RunState s, Func<double, string> cash, Func<int, string> game = null, Func<double, string> tickets = null) {
            if (s == null || s.PerkIds == null || s.PerkIds.Count == 0)
                return "Survive " + (s == null ? 4 : ChapterLength(s)) + " casino days to choose your first perk.";
            List<string> lines = new List<string>();
            foreach (string id in s.PerkIds) lines.Add(Name(Engine.Perks, id) + "\n" + PerkDescription(s, id, cash) + "\n" + PerkStatus(s, id));
            return string.Join("\n\n", lines.ToArray());
        }
        /// <summary>
        /// One text block per pending crew choice: the title, the kind and the detail. Null choices
        /// are skipped, and a null state or choice list gives an empty array.
        /// </summary>
        public static string[] Choices(RunState s, Func<double, string> cash, Func<int, string> game = null, Func<double, string> tickets = null) {
            List<string> lines = new List<string>();
            if (s != null && s.Choices != null) foreach (Choice c in s.Choices) if (c != null) {
                string detail;
                if (c.Kind == "perk") detail = PerkDescription(s, c.Id, cash);
                else if (c.Kind == "contract") detail = ContractGoal(s, c.Id, cash, game, tickets) + " Reward: " + CashReward(s, ContractCash(s), cash) + (c.Id == "high_roller" ? "; " + TicketReward(s, 1) : "");
                else if (c.Id == "vault_cash") detail = CashReward(s, 0.2, cash) + ".";
                else if (c.Id == "vault_tickets") detail = TicketCount(s, 3) <= 0
                    ? "Today's ticket limit has been reached. No tickets available."
                    : "Up to " + TicketsLabel(TicketCount(s, 3), true) + ".";
                else detail = "Choose another crew perk.";
                // With three or more perks owned, a new perk is shown as replacing the first one
                // in PerkIds.
                if (c.Kind == "perk" && s.PerkIds != null && s.PerkIds.Count >= 3)
                    detail += " Replaces " + Name(Engine.Perks, s.PerkIds[0]) + ".";
                // Any kind other than "perk" or "contract" is labelled a jackpot reward.
                string kind = c.Kind == "perk" ? "Crew perk" : c.Kind == "contract" ? "Bonus goal" : "Jackpot reward";
                lines.Add((string.IsNullOrEmpty(c.Name) ? "Crew choice" : c.Name) + "\n" + kind + "\n" + detail);
            }
            return lines.ToArray();
        }
        /// <summary>
        /// Run overview: the cash target, the bonus cap and bonus cash left, payments, pending
        /// jackpots, the next modifier preview and the run totals. paidCashRatio defaults to NaN,
        /// and any NaN, infinite or negative value leaves out the "Bonuses paid" line.
        /// </summary>
        public static string Summary(RunState s, Func<double, string> cash, Func<int, string> game = null, Func<double, string> tickets = null, double paidCashRatio = double.NaN) {
            if (s == null || s.Round < 1) return "Start a casino day for your first modifiers and goals.";
            StringBuilder text = new StringBuilder();
            text.Append("Cash target: ").Append(Money(cash, s.QuotaFactor));
            // A target within 1e-9 of 1 counts as unchanged, so floating-point noise does not hide
            // the marker.
            if (Math.Abs(s.QuotaFactor - 1) < 0.000000001) text.Append(" (unchanged)");
            text.Append("\nDaily bonus cap: ").Append(Money(cash, Cap(s)));
            text.Append("\nBonus cash left: ").Append(Money(cash, Remaining(s)));
            // Legacy states show only a note, even when a paid ratio is passed.
            if (s.LegacyCash) text.Append("\nOlder cash rewards have no detailed receipts.");
            else if (!double.IsNaN(paidCashRatio) && !double.IsInfinity(paidCashRatio) && paidCashRatio >= 0)
                text.Append("\nBonuses paid: ").Append(Money(cash, paidCashRatio));
            // Counts the pending cash rewards for the current round and day. Queued rewards from
            // other days do not count.
            int waiting = 0;
            if (s.PendingCashRewards != null)
                foreach (Reward pending in s.PendingCashRewards)
                    if (pending.Round == s.Round && pending.Day == s.Day) waiting++;
            if (waiting > 0) text.Append("\nPayments pending: ").Append(waiting);
            text.Append("\nThe cap only limits Chaos bonus cash. Casino winnings have no Chaos cap.");
            if (s.GoldenPayoutPending) text.Append("\nGolden Payout: the crew's next new winning bet gets matching profit, ").Append(CashReward(s, 0.2, cash)).Append(". Expires at day end.");
            if (!string.IsNullOrEmpty(s.NextModifierPreview)) text.Append("\nNext modifier: ").Append(s.NextModifierPreview);
            text.Append("\nThis run: ").Append(s.DaysSurvived).Append(" days survived, ").Append(s.ContractsCompleted).Append(" goals completed, ").Append(s.JackpotsFound).Append(" jackpots.");
            return text.ToString();
        }
        /// <summary>
        /// Describes one jackpot by id. An unknown id gives a generic line.
        /// </summary>
        public static string Jackpot(RunState s, string id, Func<double, string> cash) {
            switch (id) {
                case "vault": return "Choose " + CashReward(s, 0.2, cash) + ", " + TicketReward(s, 3) + ", or a new perk.";
                case "golden_payout": return "The crew's next new winning bet gets matching profit: " + CashReward(s, 0.2, cash) + ". Expires at day end.";
                // Half of today's casino losses, still limited by the bonus cash left through
                // CashReward.
                case "house_refund": return "Get half of today's casino losses back: " + CashReward(s, s.NativeLosses * 0.5, cash) + ".";
                case "lucky_shipment": return "Choose another crew perk.";
                // Debt Relief lowers the target by up to 0.1 but not below 0.65. A target of 0.7
                // drops by 0.05, and a target of 0.6 drops by nothing.
                case "debt_relief": return "Cash target drops by " + Money(cash, Math.Min(0.1, Math.Max(0, s.QuotaFactor - 0.65))) + "; never below " + Money(cash, 0.65) + ".";
            }
            return "Jackpot available.";
        }
        /// <summary>
        /// A shorter form of Summary's run totals, without any cash figures except a pending Golden
        /// Payout.
        /// </summary>
        public static string RunHistory(RunState s, Func<double, string> cash) {
            if (s == null || s.Round < 1) return "Start a casino day to begin this run.";
            string text = "Days survived: " + s.DaysSurvived + "\nBonus goals completed: " + s.ContractsCompleted + "\nJackpots found: " + s.JackpotsFound;
            if (s.GoldenPayoutPending) text += "\nGolden Payout: " + Jackpot(s, "golden_payout", cash);
            if (!string.IsNullOrEmpty(s.NextModifierPreview)) text += "\nNext modifier: " + s.NextModifierPreview;
            return text;
        }
        /// <summary>
        /// Long description of one modifier, prefixed with its name. An id not listed here reads
        /// "Modifier active."
        /// </summary>
        static string Modifier(RunState s, string id, Func<double, string> cash, Func<int, string> game, Func<double, string> tickets) {
            string text;
            switch (id) {
                case "house_match": text = "Earn 20% extra on casino profit.\nCash target: " + Money(cash, s.QuotaFactor) + "\nBonus left: " + CashReward(s, Remaining(s), cash); break;
                case "closing_time": text = "20% less time to hit a lower cash target.\nCash target: " + Money(cash, s.QuotaFactor); break;
                case "pressure_cooker": text = "Beat today's higher cash target: " + Money(cash, s.QuotaFactor) + ".\nReward at day end: " + TicketReward(s, 1); break;
                case "breather": text = "Reach today's lower cash target: " + Money(cash, s.QuotaFactor) + "."; break;
                case "hot_table": text = "Win at " + Game(game, s.FeaturedGame) + " for 25% extra profit.\nBonus left: " + CashReward(s, Remaining(s), cash); break;
                case "variety_show": text = "Win on " + AvailableCount(s) + " different game types.\nGame types won: " + (s.VarietyCompleted ? AvailableCount(s) : Math.Min(AvailableCount(s), GameCount(s, true))) + "/" + AvailableCount(s) + "\n" + Complete(s.VarietyCompleted, s, 0.06, cash, "Variety Show complete"); break;
                case "crew_relay": text = CrewGoal(s, false) + "\n" + CrewProgress(s, false) + "\n" + Complete(s.RelayCompleted, s, 0.05, cash, "Crew Relay complete"); break;
                case "risk_dividend": text = "Finish 3 casino games with bets of " + Money(cash, 0.03) + " or more each.\nGames: " + (s.RiskDividendCompleted ? 3 : Math.Min(3, s.HighRollerPlays)) + "/3\n" + (s.RiskDividendCompleted ? "Complete. See today's ticket total." : "Reward: " + TicketReward(s, 1)); break;
                case "lucky_rotation": text = "Win at " + Game(game, s.FeaturedGame) + " for 20% extra profit.\nFeatured game changes after 4 finished games.\nBonus left: " + CashReward(s, Remaining(s), cash); break;
                case "rebate_night": text = "Get 10% of casino losses back.\nBonus left: " + CashReward(s, Remaining(s), cash); break;
                // Comeback Night counts as complete only when the flag is set and the run's
                // once-per-day "comeback" reward id is recorded.
                case "comeback_night": text = Recovery(s, cash) + ".\n" + RecoveryProgress(s, cash) + "\n" + Complete(s.ComebackCompleted && HasOnce(s, "comeback"), s, 0.06, cash, "Comeback Night complete"); break;
                case "streak_night": text = "Win 3 crew games in a row.\nWin streak: " + (s.StreakCompleted ? 3 : Math.Min(3, s.WinningStreak)) + "/3\n" + Complete(s.StreakCompleted, s, 0.05, cash, "Streak Night complete"); break;
                case "ticket_rush": text = "Meet today's cash target: " + Money(cash, s.QuotaFactor) + ".\nReward at day end: " + TicketReward(s, 2); break;
                // The 0.35 budget is a fraction of the day's starting tickets. Going over it turns
                // the reward line into a miss straight away.
                case "frugal_friends": text = "Meet today's target. Spend at most " + TicketBudget(tickets) + " in the shop.\n" + Spend(s, tickets) + "\n" + (s.Purchases <= 0.35 ? "Reward at day end: " + CashReward(s, 0.05, cash) : "Missed today; shop budget exceeded."); break;
                case "plain_luck": text = "Perks paused today. Meet the cash target for a new perk choice."; break;
                case "double_trouble": text = "An extra modifier today. Meet the cash target for " + TicketReward(s, 1) + "."; break;
                case "bet_it_all": text = s.BetItAllUsed ? "Crew all-in used today. Choose a smaller bet.\nRefunds and same-day retries don't restore it." : "Once today, bet all shared cash on one casino game.\nOne use for the whole crew. Smaller bets save it. Refunds and same-day retries don't restore it. No extra cash bonus."; break;
                default: text = "Modifier active."; break;
            }
            return Name(Engine.Modifiers, id) + "\n" + text;
        }
        /// <summary>
        /// The goal sentence for a contract id. Choices uses this for offered contracts as well as
        /// for today's contract, so it takes the id as a parameter rather than reading ContractId.
        /// </summary>
        static string ContractGoal(RunState s, string id, Func<double, string> cash, Func<int, string> game, Func<double, string> tickets) {
            switch (id) {
                case "casino_tour": return "Play " + AvailableCount(s) + " different game types.";
                case "everybody_in": return CrewGoal(s, false);
                case "profit_ladder": return "Make " + Money(cash, s.ContractTarget) + " casino profit after losses.";
                case "recovery_crew": return Recovery(s, cash) + ".";
                case "budget_night": return "Meet today's cash target. Spend at most " + TicketBudget(tickets) + " in the shop.";
                case "small_stakes": return "Make " + Money(cash, s.ContractTarget * 0.5) + " profit after losses. Bet " + Money(cash, 0.01) + " or less each time.";
                case "high_roller": return "Finish 3 casino games with bets of " + Money(cash, 0.03) + " or more each.";
                case "team_streak": return "Win 3 crew games in a row.";
                case "clean_run": return "Meet today's target without using Rebate Night, Safety Fund, House Refund or Debt Relief.";
                case "featured_game": return "Make " + Money(cash, s.ContractTarget * 0.5) + " profit after losses at " + Game(game, s.ContractFeaturedGame) + ".";
                case "strong_finish": return "Make " + Money(cash, 1d + s.ContractTarget * 0.5) + " casino profit after losses.";
                case "balanced_crew": return CrewGoal(s, true);
            }
            return "Complete today's bonus goal.";
        }
        /// <summary>
        /// Progress line for today's contract, using the same targets as ContractGoal: for example,
        /// half the contract target for Small Stakes and Featured Game.
        /// </summary>
        static string ContractProgress(RunState s, Func<double, string> cash, Func<double, string> tickets) {
            switch (s.ContractId) {
                case "casino_tour": return "Game types: " + Math.Min(AvailableCount(s), GameCount(s, false)) + "/" + AvailableCount(s);
                case "everybody_in": return CrewProgress(s, false);
                case "profit_ladder": return "Profit: " + Money(cash, s.NativeProfit) + "/" + Money(cash, s.ContractTarget);
                case "recovery_crew": return RecoveryProgress(s, cash);
                // While still within budget, the text reminds players that the goal is judged at
                // day end.
                case "budget_night": return Spend(s, tickets) + (s.Purchases <= 0.35 ? "; finish the day" : "");
                case "small_stakes": return "Small-bet profit: " + Money(cash, s.SmallStakeProfit) + "/" + Money(cash, s.ContractTarget * 0.5);
                case "high_roller": return "Games: " + Math.Min(3, s.HighRollerPlays) + "/3";
                case "team_streak": return "Best win streak: " + Math.Min(3, s.BestDayStreak) + "/3";
                case "clean_run": return s.RescueUsed ? "Rebate or rescue used." : "No rebates or rescues used; finish the day";
                case "featured_game": return "Profit: " + Money(cash, FeaturedProfit(s)) + "/" + Money(cash, s.ContractTarget * 0.5);
                case "strong_finish": return "Profit: " + Money(cash, s.NativeProfit) + "/" + Money(cash, 1d + s.ContractTarget * 0.5);
                case "balanced_crew": return CrewProgress(s, true);
            }
            return "Goal in progress";
        }
        /// <summary>
        /// Perk descriptions with the current chapter length and today's capped cash amounts filled
        /// in.
        /// </summary>
        static string PerkDescription(RunState s, string id, Func<double, string> cash) {
            switch (id) {
                case "scout": return "See the next day's modifier before that day starts.";
                case "wildcard": return "Change today's modifiers before anyone bets. Once per " + ChapterLength(s) + "-day chapter; Closing Time stays locked.";
                case "second_opinion": return "Change today's bonus goal before anyone bets. Once per " + ChapterLength(s) + "-day chapter.";
                case "house_credit": return "Your first completed goal per " + ChapterLength(s) + "-day chapter adds " + CashReward(s, 0.04, cash) + ".";
                case "safety_fund": return "Get 15% of the crew's first casino loss back each day. Maximum: " + CashReward(s, Remaining(s), cash) + ".";
                // Team Dividend's figure is the base contract cash times 1.25, limited to the
                // bonus cash left.
                case "team_dividend": return "Bonus goals pay 25% more. Today's reward: " + CashReward(s, BaseContractCash(s) * 1.25, cash) + ".";
                case "second_draw": return "Get different offers when choosing a crew perk. Once per " + ChapterLength(s) + "-day chapter.";
                case "negotiator": return "Choose between 2 bonus goals before betting. Available at each " + ChapterLength(s) + "-day chapter start.";
            }
            return "Crew perk active.";
        }
        /// <summary>
        /// Plain Luck and a disabled day take priority over every perk's own status. They are
        /// checked first so no perk claims to be ready while it is paused.
        /// </summary>
        static string PerkStatus(RunState s, string id) {
            if (Active(s, "plain_luck")) return "Paused today by Plain Luck.";
            if (!s.DayEnabled) return "Active when Chaos Night is enabled.";
            switch (id) {
                case "scout": return string.IsNullOrEmpty(s.NextModifierPreview) ? "Next modifier: waiting for the next day." : "Next modifier: " + s.NextModifierPreview;
                case "wildcard": return RerollStatus(s, s.WildcardChapter == s.Chapter);
                case "second_opinion": return s.SecondOpinionChapter == s.Chapter ? "Used this chapter; available next chapter."
                    : string.IsNullOrEmpty(s.ContractId) ? "No bonus goal to change today." : RerollStatus(s, false);
                case "house_credit": return s.HouseCreditChapter == s.Chapter ? "Used this chapter; available next chapter." : "Ready for your first completed goal this chapter.";
                case "safety_fund": return s.SafetyFundUsed ? "Used today; available next casino day." : "Ready for the crew's first casino loss today.";
                // Second Draw is ready only while a perk choice is on offer. Choices of other
                // kinds do not count.
                case "second_draw": if (s.SecondDrawChapter == s.Chapter) return "Used this chapter; available next chapter.";
                    if (s.Choices != null) foreach (Choice c in s.Choices) if (c != null && c.Kind == "perk") return "Ready to change these perk offers.";
                    return "Available when a crew perk choice opens.";
                case "negotiator": return "Choose a bonus goal at each chapter start.";
            }
            return "Active for the whole crew.";
        }
        /// <summary>
        /// Rerolls are allowed only before the first qualifying play of an open day. Once betting
        /// starts, the perk waits for the next day.
        /// </summary>
        static string RerollStatus(RunState s, bool used) {
            if (used) return "Used this chapter; available next chapter.";
            if (!s.DayOpen) return "Available before betting on the next casino day.";
            return s.QualifyingPlays <= 0 ? "Ready before anyone bets today." : "Betting has started; wait for the next casino day.";
        }
        /// <summary>
        /// Before completion it shows the reward that can still be earned. After completion it
        /// shows what was actually paid or queued.
        /// </summary>
        static string Complete(bool completed, RunState s, double amount, Func<double, string> cash, string description) { return completed ? "Complete. " + CompletedCash(s, description, cash) : "Reward: " + CashReward(s, amount, cash); }
        /// <summary>
        /// Totals today's paid and pending cash rewards whose description matches exactly. With
        /// optional set, a missing receipt yields an empty string so the caller can skip the line.
        /// </summary>
        static string CompletedCash(RunState s, string description, Func<double, string> cash, bool optional = false) {
            double paid = 0, pending = 0; bool receipt = false;
            if (s.CashReceipts != null)
                foreach (Reward r in s.CashReceipts)
                    if (r.Round == s.Round && r.Day == s.Day && r.Description == description) { paid += r.Amount; receipt = true; }
            if (s.PendingCashRewards != null)
                foreach (Reward r in s.PendingCashRewards)
                    if (r.Round == s.Round && r.Day == s.Day && r.Description == description) { pending += r.Amount; receipt = true; }
            if (optional && !receipt) return "";
            // With no receipt, the reason depends on the state. Legacy cash means no details are
            // kept. A receipt list at its maximum size may have dropped older entries. Otherwise
            // the cap or the payment queue blocked the payment.
            if (!receipt) return s.LegacyCash ? "Older payment; detailed receipt unavailable."
                : s.CashReceipts != null && s.CashReceipts.Count >= Engine.MaximumCashReceipts
                ? "No payment pending. Older receipts may be unavailable."
                : "No cash payment; daily bonus cap or payment queue was full.";
            string text = paid > 0 ? "Paid: " + Money(cash, paid) + " shared cash." : "";
            if (pending > 0) text += (text.Length > 0 ? " " : "") + "Payment pending: " + Money(cash, pending) + " shared cash.";
            return text;
        }
        /// <summary>
        /// Same clamping as HudCash, with the long-form wording.
        /// </summary>
        static string CashReward(RunState s, double amount, Func<double, string> cash) { return Remaining(s) <= 1e-12 ? "daily bonus cap reached" : "up to " + Money(cash, Math.Min(Math.Max(0, amount), Remaining(s))) + " shared cash"; }
        /// <summary>
        /// The daily bonus cap as a ratio; 0.35 applies when no rules are loaded.
        /// </summary>
        static double Cap(RunState s) { return s.ActiveRules != null ? s.ActiveRules.MaxBonusQuotaFraction : 0.35; }
        /// <summary>
        /// Cash already awarded today is subtracted from the cap, and the result never goes below
        /// zero.
        /// </summary>
        static double Remaining(RunState s) { return Math.Max(0, Cap(s) - s.CashAwarded); }
        /// <summary>
        /// Contract cash grows by 0.01 per chapter after the first and stops growing after four
        /// steps: chapter 1 pays 0.06, chapter 3 pays 0.08, and chapter 5 and later pay 0.10.
        /// </summary>
        static double BaseContractCash(RunState s) { return 0.06 + 0.01 * Math.Min(4, Math.Max(0, s.Chapter - 1)); }
        /// <summary>
        /// Team Dividend adds 25%, so 0.10 becomes 0.125. Callers then limit it to the bonus cash
        /// left.
        /// </summary>
        static double ContractCash(RunState s) { return BaseContractCash(s) * (Perk(s, "team_dividend") ? 1.25 : 1); }
        static bool Active(RunState s, string id) { return s.ModifierIds != null && s.ModifierIds.Contains(id); }
        /// <summary>
        /// Owning a perk is not enough, because Plain Luck turns every perk off for the day.
        /// </summary>
        static bool Perk(RunState s, string id) { return s.PerkIds != null && s.PerkIds.Contains(id) && !Active(s, "plain_luck"); }
        static int ChapterLength(RunState s) { return s.ActiveRules != null ? s.ActiveRules.ChapterRounds : 4; }
        /// <summary>
        /// Tickets that can still be granted today: the request, limited to the daily maximum minus
        /// tickets already awarded. The maximum is 3 without rules. Example: 3 requested with 2 of
        /// 3 already awarded gives 1.
        /// </summary>
        static int TicketCount(RunState s, int amount) { return Math.Min(amount, Math.Max(0, (s.ActiveRules == null ? 3 : s.ActiveRules.MaxTicketsPerDay) - s.TicketsAwarded)); }
        /// <summary>
        /// The shop budget is 0.35 of the day's starting tickets. The formatter gets that ratio,
        /// and without one the percentage is written out.
        /// </summary>
        static string TicketBudget(Func<double, string> tickets) { return tickets != null
            ? tickets(0.35)
            : "35% of today's starting tickets"; }
        /// <summary>
        /// Shows spending against the budget and marks it when over. This uses the same 0.35 limit
        /// as Budget Night and Frugal Friends.
        /// </summary>
        static string Spend(RunState s, Func<double, string> tickets) { return "Shop: " + (tickets == null ? (s.Purchases * 100d).ToString("0.#", CultureInfo.InvariantCulture) + "% of starting tickets" : tickets(s.Purchases)) + "/" + TicketBudget(tickets) + (s.Purchases > 0.35 ? " (over budget)" : ""); }
        /// <summary>
        /// Zero tickets left reads as the cap being reached, not as "up to 0 tickets".
        /// </summary>
        static string TicketReward(RunState s, int amount) { int award = TicketCount(s, amount); return award > 0 ? "up to " + TicketsLabel(award, false) : "daily ticket cap reached"; }
        static string TicketsLabel(int amount, bool shared) { return amount + (shared ? " shared " : " ") + (amount == 1 ? "ticket" : "tickets"); }
        /// <summary>
        /// Without a cash formatter, a ratio prints as a percentage of the original cash target:
        /// 0.35 becomes "35% of the original cash target".
        /// </summary>
        static string Money(Func<double, string> cash, double ratio) { return cash != null ? cash(ratio) : (ratio * 100d).ToString("0.#", CultureInfo.InvariantCulture) + "% of the original cash target"; }
        static string Game(Func<int, string> game, int id) { return game != null ? game(id) : "the featured casino game"; }
        /// <summary>
        /// Returns the first definition whose id matches. An unmatched id reads "Bonus".
        /// </summary>
        static string Name(Definition[] definitions, string id) { foreach (Definition d in definitions) if (d.Id == id) return d.Name; return "Bonus"; }
        /// <summary>
        /// Goals that depend on game variety never ask for more than 3 game types, even when more
        /// games are available.
        /// </summary>
        static int AvailableCount(RunState s) { return Math.Min(3, s.AvailableGames == null ? 0 : s.AvailableGames.Length); }
        /// <summary>
        /// Counts game types with at least one win or at least one play, depending on the flag.
        /// </summary>
        static int GameCount(RunState s, bool wins) { int count = 0; if (s.GameProgress != null) foreach (GameProgress game in s.GameProgress) if (wins ? game.Wins > 0 : game.Plays > 0) count++; return count; }
        /// <summary>
        /// Profit of the first progress entry for the contract's featured game, or 0 if it has not
        /// been played.
        /// </summary>
        static double FeaturedProfit(RunState s) { if (s.GameProgress != null) foreach (GameProgress game in s.GameProgress) if (game.Id == s.ContractFeaturedGame) return game.Profit; return 0; }
        /// <summary>
        /// The reward id has the form run id, "/d" and the round, then "/once/" and the key. For a
        /// run "r1" in round 2, it is "r1/d2/once/comeback".
        /// </summary>
        static bool HasOnce(RunState s, string key) { return s.RewardIds != null && s.RewardIds.Contains(s.RunId + "/d" + s.Round + "/once/" + key); }
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Solo crews get fixed targets of 3 games or 2 wins. Larger crews need every starting
        /// player to play, or two different winners.
        /// </summary>
        static string CrewGoal(RunState s, bool wins) { int players = s.Players == null ? 0 : s.Players.Length; if (players <= 1) return wins ? "Win 2 casino games." : "Finish 3 casino games."; return wins ? Math.Min(2, players) + " different players win 1 casino game each." : "All " + players + " starting players finish 1 casino game each."; }
        /// <summary>
        /// Same counting as HudCrewProgress, used by the long panel forms.
        /// </summary>
        static string CrewProgress(RunState s, bool wins) {
            int players = s.Players == null ? 0 : s.Players.Length, met = 0;
            if (s.Players != null && s.PlayerProgress != null)
                foreach (ulong id in s.Players)
                    foreach (PlayerProgress p in s.PlayerProgress)
                        if (p.Id == id) {
                            if (players == 1)
                                return (wins ? "Wins: " : "Games: ") + Math.Min(wins ? 2 : 3, wins ? p.Wins : p.Plays) + "/" + (wins ? 2 : 3);
                            if (wins ? p.Wins > 0 : p.Plays > 0) met++; break;
                        }
            return "Players: " + met + "/" + (wins ? Math.Min(2, players) : players) + (wins ? " won" : " played");
        }
        /// <summary>
        /// The recovery rule: a drop of 0.1 of the target, then a win back of 0.1 from the lowest
        /// point.
        /// </summary>
        static string Recovery(RunState s, Func<double, string> cash) { return "After shared cash drops by " + Money(cash, 0.1) + ", win back " + Money(cash, 0.1) + " from its lowest point"; }
        /// <summary>
        /// The win-back still needed is the low point plus 0.1 minus the current balance, never
        /// below zero.
        /// </summary>
        static string RecoveryProgress(RunState s, Func<double, string> cash) { if (!s.ComebackCompleted) return s.HadSetback ? "Win back " + Money(cash, Math.Max(0, s.LowBalance + 0.1 - s.LastBalance)) + " more" : "Waiting for a " + Money(cash, 0.1) + " cash drop"; return "Recovery complete"; }
    }
}
