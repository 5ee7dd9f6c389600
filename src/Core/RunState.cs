/*
 * Holds the saved data for one run: small records for one play result, a choice, per-player and
 * per-game tallies and cooldowns, the large RunState aggregate that contains them, and an
 * immutable id/name/description triple. None of these types has behavior beyond field initializers
 * and one constructor, so any rule about how fields change lives in code that uses them. The
 * initializers set the starting state of a new instance. Most collections start empty, most
 * counters start at zero, and several markers start at negative sentinels.
 */
using System;
using System.Collections.Generic;

namespace ChaosNight.Core
{
    [Serializable]
    public sealed class ResultInput
    {
        public long Sequence;
        public ulong Player;
        public int Game;
        public double BetRatio;
        public double PayoutRatio;
        public double BalanceRatio;
        /// <summary>
        /// Defaults to -1, which in two's complement has every bit set, so a mask that is never
        /// assigned reads as all bits set.
        /// </summary>
        public int EffectsMask = -1;
        /// <summary>
        /// Starts at -1 rather than 0, so an unassigned value differs from the zero default that
        /// Game gets.
        /// </summary>
        public int FeaturedGameAtStart = -1;
    }
    [Serializable]
    public sealed class Choice
    {
        public string Id;
        public string Name;
        public string Description;
        public string Kind;
    }
    [Serializable]
    public sealed class PlayerProgress
    {
        public ulong Id;
        public int Plays;
        public int Wins;
        public double Profit;
    }
    [Serializable]
    public sealed class GameProgress
    {
        public int Id;
        public int Plays;
        public int Wins;
        public double Profit;
    }
    [Serializable]
    public sealed class Cooldown
    {
        public string Id;
        public int Round;
    }
    /// <summary>
    /// Every list and array field is initialized to an empty instance instead of null. A newly
    /// constructed RunState can therefore be iterated or appended to at once.
    /// </summary>
    [Serializable]
    public sealed class RunState
    {
        public string RunId;
        public int Version = 1;
        public uint RandomState;
        public Rules ActiveRules;
        public int Round;
        /// <summary>
        /// Day and Floor start at -1 while Chapter starts at 1, so a fresh state has a chapter but
        /// no day or floor yet.
        /// </summary>
        public int Day = -1;
        public int Floor = -1;
        public int Chapter = 1;
        public bool DayOpen;
        public bool DayEnded;
        public bool DayEnabled;
        public bool BetItAllUsed;
        /// <summary>
        /// Starts at -1, the same as Day, so before either is assigned this value equals the
        /// current Day.
        /// </summary>
        public int BetItAllConsumedDay = -1;
        public int ChoiceRound;
        public int PendingPerkDrafts;
        /// <summary>
        /// Zero-length arrays rather than null, matching the empty-list defaults below.
        /// </summary>
        public ulong[] Players = new ulong[0];
        public int[] AvailableGames = new int[0];
        /// <summary>
        /// The field has the same name as its element type, which C# allows.
        /// </summary>
        public List<PlayerProgress> PlayerProgress = new List<PlayerProgress>();
        public List<GameProgress> GameProgress = new List<GameProgress>();
        /// <summary>
        /// Ids, names and descriptions are three independent lists. Nothing in this class keeps
        /// their lengths or order in step.
        /// </summary>
        public List<string> ModifierIds = new List<string>();
        public List<string> ModifierNames = new List<string>();
        public List<string> ModifierDescriptions = new List<string>();
        public List<string> ModifierDeck = new List<string>();
        public List<string> ContractDeck = new List<string>();
        public List<Cooldown> ModifierCooldowns = new List<Cooldown>();
        public List<string> PerkIds = new List<string>();
        public List<string> PerkNames = new List<string>();
        public List<string> PerkDescriptions = new List<string>();
        public List<Choice> Choices = new List<Choice>();
        /// <summary>
        /// The contract text fields start as empty strings, not null, so string operations on a
        /// fresh state do not need null checks.
        /// </summary>
        public string ContractId = "";
        public string ContractName = "";
        public string ContractDescription = "";
        public string ContractProgress = "";
        /// <summary>
        /// Both factors start at 1, the multiplicative identity, so scaling by them leaves values
        /// unchanged until they are set.
        /// </summary>
        public double QuotaFactor = 1d;
        public double ClosingTimeFactor = 1d;
        public double ContractTarget;
        public bool ContractCompleted;
        public int ContractFeaturedGame;
        public double CashAwarded;
        public int DeliveryVersion;
        public bool LegacyCash;
        public double CashDelivered;
        public int NegativeVersion;
        public uint NegativeRandomState;
        public bool NegativeDayChosen;
        public int NegativeScheduleVersion;
        public uint NegativeDayRandomState;
        public double NegativeDaySeconds;
        public double NegativeElapsedSeconds;
        public bool NegativesResolved;
        public List<NegativeProgress> Negatives = new List<NegativeProgress>();
        public List<string> NegativeDeck = new List<string>();
        public List<Cooldown> NegativeCooldowns = new List<Cooldown>();
        public double PenaltyReserved;
        public double PenaltyDelivered;
        public double NpcCashReserved;
        public double NpcCashDelivered;
        public List<Reward> PendingCashRewards = new List<Reward>();
        public List<Reward> CashReceipts = new List<Reward>();
        public List<Reward> PendingPenaltyRewards = new List<Reward>();
        public List<Reward> PenaltyReceipts = new List<Reward>();
        public List<string> KilledNpcKeys = new List<string>();
        public int TicketsAwarded;
        public double NativeProfit;
        public double NativeLosses;
        public double PeakBalance;
        public double LowBalance;
        public double LastBalance;
        public bool BalanceKnown;
        public double Purchases;
        public int QualifyingPlays;
        public int SmallStakePlays;
        public double SmallStakeProfit;
        public int HighRollerPlays;
        public int WinningStreak;
        public int BestDayStreak;
        public bool HadSetback;
        public bool ComebackCompleted;
        public bool RelayCompleted;
        public bool VarietyCompleted;
        public bool StreakCompleted;
        public bool RiskDividendCompleted;
        public bool SafetyFundUsed;
        public bool RescueUsed;
        public int FeaturedGame;
        public int RotationPlays;
        public bool JackpotChecked;
        public bool GoldenPayoutPending;
        /// <summary>
        /// Starts at -100 while Round starts at 0, so a fresh state records no jackpot in any round
        /// reached so far.
        /// </summary>
        public int LastJackpotRound = -100;
        /// <summary>
        /// These chapter markers start at -1 and Chapter starts at 1, so none of them equals the
        /// current chapter in a fresh state.
        /// </summary>
        public int WildcardChapter = -1;
        public int SecondOpinionChapter = -1;
        public int SecondDrawChapter = -1;
        public int HouseCreditChapter = -1;
        public long LastSequence;
        public long AwardSequence;
        public List<string> RewardIds = new List<string>();
        public List<string> AppliedRewardIds = new List<string>();
        public List<string> DiscoveredModifiers = new List<string>();
        public List<string> DiscoveredJackpots = new List<string>();
        public List<string> CompletedContractIds = new List<string>();
        public List<string> Medals = new List<string>();
        public int DaysSurvived;
        public int ContractsCompleted;
        public int JackpotsFound;
        public int BestRunStreak;
        public double BiggestRecoveryRatio;
        public List<string> RecentEvents = new List<string>();
        /// <summary>
        /// An empty string, not null, until a preview is assigned.
        /// </summary>
        public string NextModifierPreview = "";
    }
    /// <summary>
    /// Unlike the classes above, this one has no Serializable attribute. Its readonly fields are
    /// set once in the constructor and cannot change afterward, and the constructor accepts null
    /// arguments without checking them.
    /// </summary>
    public sealed class Definition
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string Description;
        public Definition(string id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }
    }
}
