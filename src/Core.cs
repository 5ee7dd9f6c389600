/*
 * Tracks one police bail request at a time as a state machine, plus the incidents already
 * committed for the current money day. A caller binds the day with BindDay, gets a plan from
 * TryPrepare and moves it through MarkRestartQueued, MarkHomeReady and per-player TryContinue or
 * WaiveDisconnected until TryFinish marks it Completed; CancelBeforeCommit and Hold leave that
 * path. Transitions bump one shared revision counter, and most queue an event for DrainEvents.
 * Snapshot and the Restore methods let a saved request be rebuilt. Each call that takes a time
 * rejects one earlier than the last accepted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ChaosNight
{
    public enum BodyRepairDisposition
    {
        Eligible,
        InvalidIdentity,
        NotReady,
        IncompleteSetup,
        AlreadyWhole,
        TemporarilyBusy
    }
}

namespace ChaosNight.Core
{
    public enum SessionIdentityStatus
    {
        Ready,
        ConnectionMissing,
        ConnectionReplaced,
        NotAuthenticated,
        NotReady,
        IdentityMissing,
        IdentityOwnershipMismatch,
        IdentityNotSpawned,
        ProfileMissing,
        ProfileIdentityMismatch,
        ProfileSteamIdMissing,
        LocalPlayerMismatch,
        LocalProfileNotSynced,
        LocalSteamIdMissing,
        SteamIdMismatch,
        UnsupportedTransport,
        SteamPeerMissing,
        NoPlayers,
        TooManyPlayers,
        DuplicateSteamId,
        HostMissing,
        MultipleHosts
    }

    public enum RewardKind
    {
        Cash,
        Tickets,
        QuotaFactor,
        ClosingTimeFactor,
        Notice,
        PenaltyCash
    }

    public enum VoteStatus
    {
        Idle,
        Pending,
        Passed,
        Failed,
        Cancelled
    }

    /// <summary>
    /// Starts at 1, so a default zero is not a valid reason; ValidReason accepts only these two
    /// members.
    /// </summary>
    public enum PoliceBailReason
    {
        Arrest = 1,
        Surrender = 2
    }

    /// <summary>
    /// Reserved, AwaitingHome, WaitingForContinue and Held count as in progress. No transition
    /// leaves Held, so only a money-day change in BindDay clears it.
    /// </summary>
    public enum PoliceBailPhase
    {
        None,
        Reserved,
        AwaitingHome,
        WaitingForContinue,
        Completed,
        Cancelled,
        Held
    }

    /// <summary>
    /// WaiveDisconnected queues no event; when the queue overflows, Queue turns any requested type
    /// into Held.
    /// </summary>
    public enum PoliceBailEventType
    {
        Prepared,
        RestartQueued,
        HomeReady,
        PlayerContinued,
        Completed,
        Cancelled,
        Held
    }

    /// <summary>
    /// Strings and arrays start empty, not null. The coordinator's live copy leaves the player
    /// arrays empty; only Snapshot() fills them, sorted.
    /// </summary>
    [Serializable]
    public sealed class PoliceBailSnapshot
    {
        public long RequestId;
        public long Revision;
        public ulong Player;
        public int Incident;
        public PoliceBailReason Reason;
        public PoliceBailPhase Phase;
        public string DayToken = "";
        public string FinancialDayKey = "";
        public string StartCashSnapshotKey = "";
        public ulong[] Players = new ulong[0];
        public ulong[] ContinuedPlayers = new ulong[0];
        public ulong[] WaivedPlayers = new ulong[0];
        public int FeePercent;
        public int RemainingPercent;
    }

    /// <summary>
    /// Player is 0 for cancellations raised by BindDay; Revision is the value after the change.
    /// </summary>
    public sealed class PoliceBailEvent
    {
        public PoliceBailEventType Type;
        public long RequestId;
        public long Revision;
        public ulong Player;
        public string FinancialDayKey;
    }

    /// <summary>
    /// Immutable handle from TryPrepare or RestoreReceipt; FeePercent and RemainingPercent are
    /// always 10 and 90, as the constructor never copies them.
    /// </summary>
    public sealed class PoliceBailPlan
    {
        public readonly long RequestId;
        public readonly ulong Player;
        public readonly int Incident;
        public readonly PoliceBailReason Reason;
        public readonly string DayToken;
        public readonly string FinancialDayKey;
        public readonly string StartCashSnapshotKey;
        public readonly int FeePercent = 10;
        public readonly int RemainingPercent = 90;

        internal PoliceBailPlan(PoliceBailSnapshot value)
        {
            RequestId = value.RequestId;
            Player = value.Player;
            Incident = value.Incident;
            Reason = value.Reason;
            DayToken = value.DayToken;
            FinancialDayKey = value.FinancialDayKey;
            StartCashSnapshotKey = value.StartCashSnapshotKey;
        }
    }

    // Small pure state machine. It owns only serializable facts.
    public sealed class PoliceBailCoordinator
    {
        /// <summary>
        /// Caps on roster size, on committed incidents per money day, and on queued events before
        /// Queue forces a Hold.
        /// </summary>
        public const int MaximumPlayers = 6;
        public const int MaximumCommittedIncidents = 256;
        public const int MaximumEvents = 1024;

        PoliceBailSnapshot state = new PoliceBailSnapshot();
        /// <summary>
        /// IncidentKey strings for incidents that passed the restart step or were held; TryPrepare
        /// refuses these, and only a money-day change empties the set.
        /// </summary>
        readonly HashSet<string> committed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Roster of the current request; continued and waived stay disjoint subsets of it.
        /// </summary>
        readonly HashSet<ulong> players = new HashSet<ulong>();
        readonly HashSet<ulong> continued = new HashSet<ulong>();
        readonly HashSet<ulong> waived = new HashSet<ulong>();
        readonly List<PoliceBailEvent> events = new List<PoliceBailEvent>();
        /// <summary>
        /// Null until the first successful BindDay, which TryPrepare and RestoreCommitted require.
        /// </summary>
        string dayToken;
        string financialDayKey;
        double lastTime;
        /// <summary>
        /// Last issued request id, pre-incremented so ids start at 1; restores only raise it.
        /// </summary>
        long nextRequest;
        /// <summary>
        /// Never reset, not even on a money-day change, so revisions keep rising across requests.
        /// </summary>
        long revision;
        /// <summary>
        /// Revision at HomeReady; TryContinue rejects anything older. Reset to 0 by prepare, by a
        /// money-day change, and by restores outside WaitingForContinue.
        /// </summary>
        long receiptRevision;
        /// <summary>
        /// Cleared on cancel or completion, which makes Current reject every earlier plan.
        /// </summary>
        PoliceBailPlan currentPlan;

        /// <summary>
        /// Also true while Held, so a held request blocks TryPrepare and the restore methods.
        /// </summary>
        public bool Active { get { return InProgress(state.Phase); } }
        public int CommittedCount { get { return committed.Count; } }
        public long LastRequestId { get { return nextRequest; } }
        public long CurrentRevision { get { return revision; } }
        public string FinancialDayKey { get { return financialDayKey ?? ""; } }

        /// <summary>
        /// A new money day cancels any in-progress request, Held included, and wipes committed
        /// incidents, sets and state; a new token on the same money day cancels only a Reserved
        /// request. Example: after binding A/M1, binding B/M1 while Reserved cancels the request,
        /// while binding B/M2 clears everything.
        /// </summary>
        public bool BindDay(string token, string moneyDay, double now)
        {
            if (!ValidText(token, 128) || !ValidText(moneyDay, 128) || !AcceptTime(now)) return false;
            if (financialDayKey != null && financialDayKey != moneyDay)
            {
                if (InProgress(state.Phase))
                {
                    state.Phase = PoliceBailPhase.Cancelled;
                    currentPlan = null;
                    Changed();
                    Queue(PoliceBailEventType.Cancelled, 0);
                }
                committed.Clear();
                players.Clear();
                continued.Clear();
                waived.Clear();
                // The fresh snapshot resets Phase to None, but nextRequest and revision carry on.
                state = new PoliceBailSnapshot();
                receiptRevision = 0;
            }
            else if (dayToken != null && dayToken != token && state.Phase == PoliceBailPhase.Reserved)
            {
                state.Phase = PoliceBailPhase.Cancelled;
                currentPlan = null;
                Changed();
                Queue(PoliceBailEventType.Cancelled, 0);
            }
            dayToken = token;
            financialDayKey = moneyDay;
            return true;
        }

        public bool WasCommitted(ulong player, int incident)
        {
            return player != 0 && incident > 0 && committed.Contains(IncidentKey(player, incident));
        }

        public bool TryPrepare(ulong player, int incident, PoliceBailReason reason,
            string startCashSnapshotKey, ulong[] crew, double now, out PoliceBailPlan plan)
        {
            plan = null;
            HashSet<ulong> roster;
            // Besides the roster checks, this refuses a duplicate incident, a full committed set,
            // an exhausted id space, or more than 992 queued events, which keeps 32 slots for this
            // request. AcceptTime is last in the chain, so a refused call never moves lastTime.
            if (dayToken == null || player == 0 || incident <= 0 || !ValidReason(reason) ||
                !ValidText(startCashSnapshotKey, 128) || !Roster(crew, out roster) ||
                !roster.Contains(player) || InProgress(state.Phase) || WasCommitted(player, incident) ||
                committed.Count >= MaximumCommittedIncidents || nextRequest == long.MaxValue ||
                events.Count > MaximumEvents - 32 || !AcceptTime(now)) return false;
            // Live sets change only after every check has passed.
            players.Clear(); foreach (ulong value in roster) players.Add(value);
            continued.Clear(); waived.Clear(); receiptRevision = 0;
            state = new PoliceBailSnapshot
            {
                RequestId = ++nextRequest, Player = player, Incident = incident, Reason = reason,
                DayToken = dayToken, FinancialDayKey = financialDayKey,
                StartCashSnapshotKey = startCashSnapshotKey, Phase = PoliceBailPhase.Reserved,
                FeePercent = 10, RemainingPercent = 90
            };
            Changed();
            // The caller must hand this exact object back to MarkRestartQueued, CancelBeforeCommit
            // or Hold.
            currentPlan = new PoliceBailPlan(state);
            plan = currentPlan;
            Queue(PoliceBailEventType.Prepared, player);
            return true;
        }

        public bool MarkRestartQueued(PoliceBailPlan plan, double now)
        {
            if (!Current(plan) || state.Phase != PoliceBailPhase.Reserved || !AcceptTime(now)) return false;
            // From here the incident can never be prepared again this money day.
            committed.Add(IncidentKey(plan.Player, plan.Incident));
            state.Phase = PoliceBailPhase.AwaitingHome;
            Changed();
            Queue(PoliceBailEventType.RestartQueued, plan.Player);
            return true;
        }

        public bool MarkHomeReady(long requestId, string moneyDay, double now)
        {
            // Takes the request id instead of the plan; the money day must match both the bound
            // day and the request's own.
            if (requestId <= 0 || requestId != state.RequestId || state.Phase != PoliceBailPhase.AwaitingHome ||
                moneyDay != financialDayKey || moneyDay != state.FinancialDayKey || !AcceptTime(now)) return false;
            state.Phase = PoliceBailPhase.WaitingForContinue;
            Changed();
            // Read after Changed, so the receipt equals the HomeReady revision: revision 7 here
            // means TryContinue needs 7 or later.
            receiptRevision = state.Revision;
            Queue(PoliceBailEventType.HomeReady, state.Player);
            // Players waived while awaiting home may already cover the roster, which completes the
            // request at once.
            TryFinish();
            return true;
        }

        public bool TryContinue(long requestId, ulong player, long expectedRevision, double now)
        {
            // With receipt 7 and current revision 9, an expectedRevision of 7 to 9 passes; 6
            // (taken before home was ready) and 10 fail. Each player counts once.
            if (requestId <= 0 || state.RequestId != requestId || state.Phase != PoliceBailPhase.WaitingForContinue ||
                !players.Contains(player) || continued.Contains(player) || waived.Contains(player) ||
                expectedRevision < receiptRevision || expectedRevision > state.Revision || !AcceptTime(now)) return false;
            continued.Add(player);
            Changed();
            Queue(PoliceBailEventType.PlayerContinued, player);
            TryFinish();
            return true;
        }

        public bool WaiveDisconnected(long requestId, ulong player, double now)
        {
            if (requestId <= 0 || state.RequestId != requestId ||
                (state.Phase != PoliceBailPhase.AwaitingHome &&
                state.Phase != PoliceBailPhase.WaitingForContinue) || !players.Contains(player) ||
                waived.Contains(player) || continued.Contains(player) || !AcceptTime(now)) return false;
            // Allowed before home is ready too; it queues no event, and TryFinish waits for
            // WaitingForContinue.
            waived.Add(player);
            Changed();
            TryFinish();
            return true;
        }

        public bool CancelBeforeCommit(PoliceBailPlan plan, double now)
        {
            // Only while Reserved, so nothing was committed and the same incident may be prepared
            // again.
            if (!Current(plan) || state.Phase != PoliceBailPhase.Reserved || !AcceptTime(now)) return false;
            currentPlan = null;
            state.Phase = PoliceBailPhase.Cancelled;
            Changed();
            Queue(PoliceBailEventType.Cancelled, state.Player);
            return true;
        }

        public bool Hold(PoliceBailPlan plan, double now)
        {
            // Works from any in-progress phase, Held included, and keeps currentPlan.
            if (!Current(plan) || !InProgress(state.Phase) || !AcceptTime(now)) return false;
            committed.Add(IncidentKey(plan.Player, plan.Incident));
            state.Phase = PoliceBailPhase.Held;
            Changed();
            Queue(PoliceBailEventType.Held, state.Player);
            return true;
        }

        public PoliceBailSnapshot Snapshot()
        {
            // New ascending arrays make the copy independent of later changes and give it a
            // deterministic order.
            return new PoliceBailSnapshot
            {
                RequestId = state.RequestId, Revision = state.Revision, Player = state.Player,
                Incident = state.Incident, Reason = state.Reason, DayToken = state.DayToken,
                FinancialDayKey = state.FinancialDayKey, StartCashSnapshotKey = state.StartCashSnapshotKey,
                Phase = state.Phase, Players = Sorted(players), ContinuedPlayers = Sorted(continued),
                WaivedPlayers = Sorted(waived), FeePercent = state.FeePercent,
                RemainingPercent = state.RemainingPercent
            };
        }

        public PoliceBailEvent[] DrainEvents()
        {
            // Emptying the queue frees room under MaximumEvents.
            var result = events.ToArray();
            events.Clear();
            return result;
        }

        public bool RestoreCounters(long requestId, long stateRevision)
        {
            // Only while idle; counters rise to the saved values but never fall.
            if (Active || requestId < 0 || requestId >= long.MaxValue ||
                stateRevision < 0 || stateRevision >= long.MaxValue) return false;
            nextRequest = Math.Max(nextRequest, requestId);
            revision = Math.Max(revision, stateRevision);
            return true;
        }

        public bool RestoreReceipt(PoliceBailSnapshot saved, double now, out PoliceBailPlan plan)
        {
            plan = null;
            HashSet<ulong> roster;
            // The saved money day must equal the bound one, the split must be 10/90, and the phase
            // must be an in-progress one.
            if (Active || saved == null || saved.RequestId <= 0 || saved.RequestId == long.MaxValue ||
                saved.Revision <= 0 || saved.Revision == long.MaxValue || saved.Player == 0 ||
                saved.Incident <= 0 || !ValidReason(saved.Reason) || !ValidText(saved.StartCashSnapshotKey, 128) ||
                saved.FinancialDayKey != financialDayKey || !Roster(saved.Players, out roster) || !roster.Contains(saved.Player) ||
                saved.FeePercent != 10 || saved.RemainingPercent != 90 ||
                (saved.Phase != PoliceBailPhase.Reserved && saved.Phase != PoliceBailPhase.AwaitingHome &&
                 saved.Phase != PoliceBailPhase.WaitingForContinue && saved.Phase != PoliceBailPhase.Held) ||
                saved.ContinuedPlayers == null || saved.WaivedPlayers == null || !AcceptTime(now)) return false;
            var cont = new HashSet<ulong>(); var waive = new HashSet<ulong>();
            foreach (var player in saved.ContinuedPlayers)
            {
                if (!roster.Contains(player) || !cont.Add(player)) return false;
            }
            foreach (var player in saved.WaivedPlayers)
            {
                // Waived players must be in the roster, unique and not continued.
                if (!roster.Contains(player) || cont.Contains(player) || !waive.Add(player)) return false;
            }
            // Continued players are allowed only in WaitingForContinue.
            if (saved.Phase != PoliceBailPhase.WaitingForContinue && cont.Count != 0) return false;
            players.Clear(); foreach (var player in roster) players.Add(player);
            continued.Clear(); foreach (var player in cont) continued.Add(player);
            waived.Clear(); foreach (var player in waive) waived.Add(player);
            nextRequest = Math.Max(nextRequest, saved.RequestId);
            revision = Math.Max(revision, saved.Revision);
            // Uses the bound day token, not the saved one; there is no revision bump and no event.
            state = new PoliceBailSnapshot
            {
                RequestId = saved.RequestId, Revision = saved.Revision, Player = saved.Player,
                Incident = saved.Incident, Reason = saved.Reason, DayToken = dayToken,
                FinancialDayKey = financialDayKey, StartCashSnapshotKey = saved.StartCashSnapshotKey,
                Phase = saved.Phase, FeePercent = 10, RemainingPercent = 90
            };
            // Continues must then present at least the saved revision.
            receiptRevision = saved.Phase == PoliceBailPhase.WaitingForContinue ? saved.Revision : 0;
            currentPlan = new PoliceBailPlan(state);
            plan = currentPlan;
            // Past Reserved the restart step already ran, so the incident is committed again.
            if (saved.Phase != PoliceBailPhase.Reserved) committed.Add(IncidentKey(saved.Player, saved.Incident));
            return true;
        }

        public bool RestoreCommitted(ulong player, int incident, string moneyDay)
        {
            if (dayToken == null || moneyDay != financialDayKey || player == 0 || incident <= 0 || Active) return false;
            string key = IncidentKey(player, incident);
            if (committed.Contains(key)) return true;
            // A known key returns true even at the cap; a new key needs room below 256.
            return committed.Count < MaximumCommittedIncidents && committed.Add(key);
        }

        void TryFinish()
        {
            // A roster of {1,2,3} with continued {1} and waived {3} waits for player 2.
            if (state.Phase != PoliceBailPhase.WaitingForContinue) return;
            foreach (ulong player in players)
                if (!continued.Contains(player) && !waived.Contains(player)) return;
            state.Phase = PoliceBailPhase.Completed;
            currentPlan = null;
            Changed();
            Queue(PoliceBailEventType.Completed, state.Player);
        }

        bool Current(PoliceBailPlan plan)
        {
            // Requires the exact object handed out, not an equal copy, and a bound day whose money
            // key still matches.
            return plan != null && ReferenceEquals(plan, currentPlan) && plan.RequestId == state.RequestId &&
                plan.FinancialDayKey == financialDayKey && dayToken != null;
        }

        void Changed() { state.Revision = ++revision; }

        void Queue(PoliceBailEventType type, ulong player)
        {
            // On a full queue the request is forced into Held, its incident is committed,
            // undrained events are dropped and this event is recast as Held, so the queue then
            // holds just that Held event.
            if (events.Count >= MaximumEvents)
            {
                if (state.Player != 0 && state.Incident > 0) committed.Add(IncidentKey(state.Player, state.Incident));
                state.Phase = PoliceBailPhase.Held;
                Changed();
                events.Clear();
                type = PoliceBailEventType.Held;
            }
            events.Add(new PoliceBailEvent { Type = type, RequestId = state.RequestId, Revision = state.Revision,
                Player = player, FinancialDayKey = state.FinancialDayKey });
        }

        static ulong[] Sorted(HashSet<ulong> values)
        {
            var result = new ulong[values.Count];
            values.CopyTo(result);
            Array.Sort(result);
            return result;
        }

        static string IncidentKey(ulong player, int incident)
        {
            // Player 42 with incident 3 gives "42:3"; invariant culture keeps keys stable across
            // locales.
            return player.ToString(CultureInfo.InvariantCulture) + ":" + incident.ToString(CultureInfo.InvariantCulture);
        }
        bool AcceptTime(double now)
        {
            // Equal times pass; a refused time leaves lastTime unchanged.
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0 || now > 1e12 || now < lastTime) return false;
            lastTime = now; return true;
        }
        static bool ValidText(string value, int limit)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > limit) return false;
            // Refusing surrogate halves rejects characters outside the Basic Multilingual Plane.
            foreach (char c in value) if (char.IsControl(c) || char.IsSurrogate(c)) return false;
            return true;
        }
        static bool ValidReason(PoliceBailReason reason)
        {
            return reason == PoliceBailReason.Arrest || reason == PoliceBailReason.Surrender;
        }
        static bool InProgress(PoliceBailPhase phase)
        {
            return phase == PoliceBailPhase.Reserved || phase == PoliceBailPhase.AwaitingHome ||
                phase == PoliceBailPhase.WaitingForContinue || phase == PoliceBailPhase.Held;
        }
        static bool Roster(ulong[] source, out HashSet<ulong> values)
        {
            values = new HashSet<ulong>();
            // Requires 1 to 6 distinct nonzero ids; on failure values may hold a partial set,
            // which callers discard.
            if (source == null || source.Length == 0 || source.Length > MaximumPlayers) return false;
            foreach (ulong player in source)
                if (player == 0 || !values.Add(player)) return false;
            return true;
        }
    }
}
