/*
 * Serializable UI state plus small helpers that decide whether and how full a progress bar draws,
 * how far a panel shrinks to fit the screen, and how a block of task text splits into title,
 * action and details.
 */
using System;

namespace ChaosNight
{
    /// <summary>
    /// Fraction may arrive outside [0,1] or as NaN or infinity. The policy methods below hide or
    /// clamp such values.
    /// </summary>
    [Serializable]
    public sealed class UiProgress
    {
        public bool Available;
        public double Fraction;
        public string Caption;
        public bool Complete;
        public bool Failed;
    }

    internal static class UiProgressPolicy
    {
        /// <summary>
        /// Null, unavailable, NaN or infinite progress stays hidden.
        /// </summary>
        internal static bool IsVisible(UiProgress value)
        {
            return value != null && value.Available && !double.IsNaN(value.Fraction) && !double.IsInfinity(value.Fraction);
        }

        /// <summary>
        /// Clamps the fraction to [0,1]. For example, 1.4 becomes 1, -0.2 becomes 0, and hidden
        /// progress gives 0.
        /// </summary>
        internal static double Fill(UiProgress value)
        {
            return IsVisible(value) ? Math.Max(0, Math.Min(1, value.Fraction)) : 0;
        }

        /// <summary>
        /// Fits a 740 × 640 panel inside a 40-unit margin and never scales up. For width 600 and
        /// height 1000, 560/740 ≈ 0.757 wins over 960/640 = 1.5. Invalid sizes, or sizes of 40 or
        /// less, return 1.
        /// </summary>
        internal static double PanelScale(double width, double height)
        {
            const double preferredWidth = 740, preferredHeight = 640;
            if (double.IsNaN(width) || double.IsInfinity(width) || double.IsNaN(height) || double.IsInfinity(height)
                || width <= 40 || height <= 40) return 1;
            return Math.Min(1, Math.Min((width - 40) / preferredWidth, (height - 40) / preferredHeight));
        }
    }

    [Serializable]
    public sealed class UiState
    {
        public bool IsHost;
        public bool Enabled;
        public bool GameplayActive;
        public bool AllInEnabled;
        public bool AllInAvailable;
        public bool SessionReloading;
        public bool PoliceBailVisible;
        public bool PoliceBailCanContinue;
        public long PoliceBailRequestId;
        public long PoliceBailRevision;
        public int PoliceBailDay;
        public string PoliceBailFee;
        public string PoliceBailOriginal;
        public string PoliceBailRemaining;
        public string PoliceBailStatus;
        public ulong[] PoliceBailCrew;
        public ulong[] PoliceBailContinued;
        public ulong[] PoliceBailWaived;
        public string Status;
        public string Round;
        public string Modifiers;
        public string HudModifiers;
        public string HudRisk;
        public string HudGoal;
        public bool HudRiskActive;
        /// <summary>
        /// NegativesEnabled, PenaltySeverity and RiskDayPercent are the only fields with explicit
        /// defaults (true, 2 and 50). Every other field keeps its type's default until it is
        /// assigned.
        /// </summary>
        public bool NegativesEnabled = true;
        public string NegativeModifiers;
        public string RiskLimits;
        public int PenaltySeverity = 2;
        public string HudNegatives;
        public string Contract;
        public string Perks;
        public string Summary;
        public string ActionHint;
        public string RewardSummary;
        public string CashSummary;
        public UiProgress[] ModifierProgress;
        public UiProgress[] RiskProgress;
        public UiProgress GoalProgress;
        public UiProgress CashTargetProgress;
        public UiProgress BonusCapProgress;
        public string RerollModifierHint;
        public string RerollContractHint;
        public string RerollPerksHint;
        public string SettingsHint;
        public string[] Choices;
        public int Intensity;
        public float JackpotPercent;
        public float BonusCap;
        public float RiskDayPercent = 50;
        public bool ClosingTimeEnabled;
        public bool ContractsEnabled;
        public bool TimedNegativesEnabled;
        public bool ReducedMotion;
        public string Preset;
        public bool CanRerollModifier;
        public bool CanRerollContract;
        public bool CanRerollPerks;
        public bool VoteVisible;
        public bool VoteActive;
        public bool VoteClosed;
        public bool CanVote;
        public bool CanCancelVote;
        public bool CanRequestRestartVote;
        public bool CanStartFreshRun;
        public bool CanRepairAllBodies;
        public string BodyRepairHint;
        public int VoteYes;
        public int VoteNo;
        public int VotePlayers;
        public int VoteRequired;
        public int VoteId;
        public string VoteEpoch;
        public ulong[] VoteMembers;
        public ulong[] VoteVoters;
        public int FreshRunMinDay;
        public int FreshRunMaxDay;
        public string VoteStatus;
        public string VoteHint;
        public string RestartVoteHint;
        public string FreshRunHint;
        public string FreshRunDefaultDay;
        public string FreshRunDefaultMoney;
    }

    /// <summary>Parsed local task copy; malformed authored grammar stays title-only instead of reshaping it.</summary>
    internal sealed class TodayTaskCopy
    {
        internal readonly string Title;
        internal readonly string Action;
        internal readonly string Details;
        internal readonly bool HasBody;

        /// <summary>
        /// The first line becomes Title, the second Action, and the rest Details, newlines
        /// included. For example, "A\nB\nC\nD" gives "A", "B" and "C\nD". A record with no newline
        /// has HasBody false and empty Action and Details.
        /// </summary>
        private TodayTaskCopy(string record)
        {
            int first = record.IndexOf('\n');
            HasBody = first >= 0;
            Title = first < 0 ? record : record.Substring(0, first);
            if (first < 0) { Action = ""; Details = ""; return; }
            int second = record.IndexOf('\n', first + 1);
            Action = second < 0 ? record.Substring(first + 1) : record.Substring(first + 1, second - first - 1);
            Details = second < 0 ? "" : record.Substring(second + 1);
        }

        /// <summary>
        /// Null or empty input gives an empty array, as does input made only of newlines.
        /// </summary>
        internal static TodayTaskCopy[] Split(string source)
        {
            if (string.IsNullOrEmpty(source)) return new TodayTaskCopy[0];
            // Converts CRLF and lone CR to LF, then trims newlines from both ends so the
            // blank-line split sees only interior separators.
            string normalized = source.Replace("\r\n", "\n").Replace('\r', '\n').Trim('\n');
            if (normalized.Length == 0) return new TodayTaskCopy[0];
            // Splits on blank lines into at most 8 records, dropping empty ones. The eighth record
            // keeps all remaining text, including any further blank lines.
            string[] raw = normalized.Split(new[] { "\n\n" }, 8, StringSplitOptions.RemoveEmptyEntries);
            var result = new TodayTaskCopy[raw.Length];
            for (int i = 0; i < raw.Length; i++) result[i] = new TodayTaskCopy(raw[i]);
            return result;
        }
    }
}
