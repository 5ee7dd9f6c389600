/*
 * Runs a host-started yes/no majority vote among a sorted set of players, keeping everything in a
 * serializable VoteState. Start snapshots the members and bumps Id, Cast takes one ballot per
 * member when epoch and vote id match, and Disconnect and ReconcileMembers drop departed players
 * with their ballots. Evaluate recomputes the status after each of these changes. A passed vote
 * must be consumed once through TryConsumePassed before the host can start another, and consuming
 * freezes it against cancel and membership changes.
 */
using System;
using System.Collections.Generic;

namespace ChaosNight.Core
{
    [Serializable]
    public sealed class Ballot
    {
        public ulong Player;
        public bool Yes;
    }

    [Serializable]
    public sealed class VoteState
    {
        public int Id;
        public string Epoch = "";
        public ulong Host;
        public ulong[] Members = Array.Empty<ulong>();
        public List<Ballot> Ballots = new List<Ballot>();
        public string Prompt = "";
        public VoteStatus Status;
        public bool Consumed;
    }

    public sealed class VoteCoordinator
    {
        public const int MaximumMembers = 32;

        private readonly string epoch;
        private readonly ulong host;
        public readonly VoteState State;

        public VoteCoordinator(string sessionEpoch, ulong hostPlayer)
        {
            if (string.IsNullOrEmpty(sessionEpoch) || sessionEpoch.Length > 128 || hostPlayer == 0) throw new ArgumentException("A vote needs a bounded session epoch and known host.");
            epoch = sessionEpoch;
            host = hostPlayer;
            State = new VoteState { Epoch = epoch, Host = host };
        }

        /// <summary>
        /// Strict majority of current members: 5 members need 3, and 4 members also need 3.
        /// </summary>
        public int RequiredYes => State.Members.Length / 2 + 1;
        public int YesCount { get { int n = 0; foreach (Ballot b in State.Ballots) if (b.Yes) n++; return n; } }
        public int NoCount => State.Ballots.Count - YesCount;

        public bool Start(ulong initiator, ulong[] eligibleMembers, string prompt)
        {
            // A new vote cannot replace one that is pending or passed but unconsumed, and Id stops
            // at int.MaxValue instead of overflowing.
            if (initiator != host || State.Status == VoteStatus.Pending || (State.Status == VoteStatus.Passed && !State.Consumed) || State.Id == int.MaxValue) return false;
            var unique = new List<ulong>();
            if (eligibleMembers != null) foreach (ulong member in eligibleMembers)
                {
                    // Zero ids and duplicates are skipped; more than 32 distinct members rejects
                    // the whole start.
                    if (member == 0 || unique.Contains(member)) continue;
                    if (unique.Count >= MaximumMembers) return false;
                    unique.Add(member);
                }
            // The host must be a member; sorting fixes the member order.
            if (unique.Count == 0 || !unique.Contains(host)) return false;
            unique.Sort();

            // Bumping Id makes ballots and consume calls carrying the previous id fail Matches.
            State.Id++;
            State.Members = unique.ToArray();
            State.Ballots.Clear();
            State.Consumed = false;
            State.Prompt = prompt == null ? "" : (prompt.Length > 256 ? prompt.Substring(0, 256) : prompt);
            State.Status = VoteStatus.Pending;
            // With no ballots, every member could still vote yes, so this leaves the vote Pending.
            Evaluate();
            return true;
        }

        public bool Cast(string sessionEpoch, int voteId, ulong player, bool yes)
        {
            if (!Matches(sessionEpoch, voteId) || State.Status != VoteStatus.Pending || player == 0 ||
                Array.IndexOf(State.Members, player) < 0) return false;
            // A second Cast from the same player is refused, not treated as a change of vote.
            foreach (Ballot ballot in State.Ballots) if (ballot.Player == player) return false;
            State.Ballots.Add(new Ballot { Player = player, Yes = yes });
            Evaluate();
            return true;
        }

        public bool Disconnect(ulong player)
        {
            if (State.Consumed || (State.Status != VoteStatus.Pending && State.Status != VoteStatus.Passed) || player == 0 ||
                Array.IndexOf(State.Members, player) < 0) return false;
            var connected = new List<ulong>(State.Members);
            connected.Remove(player);
            return ReconcileMembers(connected.ToArray());
        }

        public bool ReconcileMembers(ulong[] connectedPlayers)
        {
            // Allowed while pending or passed but unconsumed, so a passed result can still change
            // until consumed.
            if (State.Consumed || (State.Status != VoteStatus.Pending && State.Status != VoteStatus.Passed) || connectedPlayers == null || connectedPlayers.Length > MaximumMembers) return false;
            var connected = new HashSet<ulong>(connectedPlayers);
            var members = new List<ulong>();
            foreach (ulong member in State.Members) if (connected.Contains(member)) members.Add(member);
            // No member departed, so state and ballots stay untouched and the caller sees false.
            if (members.Count == State.Members.Length) return false;
            State.Members = members.ToArray();
            // Departed players' ballots are removed so they no longer count toward yes or the
            // possible total.
            for (int i = State.Ballots.Count - 1; i >= 0; i--) if (!connected.Contains(State.Ballots[i].Player)) State.Ballots.RemoveAt(i);
            // Re-evaluation can move a Passed vote back; 4 members with 3 yes losing a yes voter
            // leaves 3 members needing 2 with 2 yes, still Passed.
            if (!connected.Contains(host)) State.Status = VoteStatus.Cancelled;
            else Evaluate();
            return true;
        }

        public bool Cancel(ulong initiator)
        {
            if (initiator != host || State.Consumed || (State.Status != VoteStatus.Pending && State.Status != VoteStatus.Passed)) return false;
            State.Status = VoteStatus.Cancelled;
            return true;
        }

        public bool TryConsumePassed(string sessionEpoch, int voteId)
        {
            // Succeeds once per passed vote; the flag then blocks Cancel, Disconnect and
            // ReconcileMembers and lets Start run again.
            if (!Matches(sessionEpoch, voteId) || State.Status != VoteStatus.Passed || State.Consumed) return false;
            State.Consumed = true;
            return true;
        }

        /// <summary>
        /// voteId &gt; 0 rejects calls made before the first Start, while Id is still 0.
        /// </summary>
        private bool Matches(string sessionEpoch, int voteId) => sessionEpoch == epoch && voteId == State.Id && voteId > 0;

        private void Evaluate()
        {
            if (State.Members.Length == 0) { State.Status = VoteStatus.Cancelled; return; }
            int yes = YesCount;
            // possibleYes assumes every member without a ballot votes yes; 5 members needing 3
            // with 1 yes and 3 no give 1 + 1 = 2, so the vote fails early, while 2 yes and 2 no
            // stay Pending.
            int possibleYes = yes + State.Members.Length - State.Ballots.Count;
            State.Status = yes >= RequiredYes ? VoteStatus.Passed : possibleYes < RequiredYes ? VoteStatus.Failed : VoteStatus.Pending;
        }
    }
}
