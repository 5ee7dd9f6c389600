/*
 * Serializable data holders for session settings, rewards and negative-challenge progress. They
 * hold no logic, so their field defaults are the only behaviour here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
namespace ChaosNight.Core {
    [Serializable] public sealed class Rules {
        /// <summary>
        /// These defaults apply whenever a Rules object is created without loaded values.
        /// </summary>
        public bool Enabled = true; public int Intensity = 4; public double JackpotPercent = 3;
        public bool ContractsEnabled = true; public bool ClosingTimeEnabled = true; public double MaxBonusQuotaFraction = .35; public string DisabledModifiers = ""; public int MaxTicketsPerDay = 3; public int ChapterRounds = 4;
        /// <summary>
        /// Seed defaults to 0. PurchasesSupported and TimedNegativesEnabled default to false.
        /// </summary>
        public bool NegativesEnabled = true; public double NegativeDayPercent = 50; public int PenaltySeverity = 2; public int Seed; public bool PurchasesSupported; public bool TimedNegativesEnabled;
    }
    [Serializable] public sealed class Reward {
        public string Id; public RewardKind Kind; public double Amount; public string Description; public ulong Player; public int Day; public int Round;
        public double CashMantissa; public long CashExponent; public bool CashBound;
        public ulong Actor; public string ActorName; public bool TaskCompleted; public bool NpcKill; public double ReservedAmount;
    }
    [Serializable] public sealed class NegativeProgress {
        public string Id, Name, Description, PairedModifierId, RiskBasis, PenaltyId;
        public int Required, Count;
        public double ProfitTarget, Profit, BaseRiskRatio, RiskRatio;
        public double DeadlineSeconds, RemainingSeconds;
        public bool Timed, Completed, Failed, WaivedCompletion;
        /// <summary>
        /// Roster, Participants and Games start empty rather than null, so a new record can be
        /// iterated straight away.
        /// </summary>
        public ulong[] Roster = new ulong[0];
        public List<ulong> Participants = new List<ulong>();
        public List<int> Games = new List<int>();
        public ulong Completer;
    }
}
