/*
 * Drives VoteCoordinator and PoliceBailCoordinator through scripted call sequences with xUnit,
 * checking whether each call is accepted or refused and the state or snapshot after it. The vote
 * tests cover strict-majority counting, recounts when a voter leaves, and cancellation. The bail
 * tests start from Bound, which binds a first day, and walk a plan through prepare, restart,
 * home-ready, continue and completion; they also check cancellation and what a day change keeps or
 * clears. Each test builds its own coordinator, so no state passes between tests.
 */
using System.Linq;
using ChaosNight.Core;
using Xunit;

namespace ChaosNight.Tests
{
    public class CoreCoordinatorTests
    {
        [Fact]
        public void VotePassesAtStrictMajorityAndFailsOnceThatIsOutOfReach()
        {
            // With four voters a strict majority is three. Two yes votes leave the vote Pending,
            // voter 2's repeated cast is refused, and the third yes makes it Passed.
            var vote = new VoteCoordinator("e", 1);
            Assert.True(vote.Start(1, new ulong[] { 4, 3, 2, 1 }, "go"));
            int id = vote.State.Id;
            Assert.True(vote.Cast("e", id, 1, true));
            Assert.True(vote.Cast("e", id, 2, true));
            Assert.False(vote.Cast("e", id, 2, true));
            Assert.Equal(VoteStatus.Pending, vote.State.Status);
            Assert.True(vote.Cast("e", id, 3, true));
            Assert.Equal(VoteStatus.Passed, vote.State.Status);
            // A passed vote blocks a new Start until its result is consumed, and TryConsumePassed
            // succeeds only once for that id.
            Assert.False(vote.Start(1, new ulong[] { 1, 2 }, "next"));
            Assert.True(vote.TryConsumePassed("e", id));
            Assert.False(vote.TryConsumePassed("e", id));
            Assert.True(vote.Start(1, new ulong[] { 1, 2, 3, 4 }, "next"));
            // The earlier id is refused against the new vote. Two no votes out of four fail it at
            // once, because yes can then reach at most two, which is not more than half.
            Assert.False(vote.Cast("e", id, 2, false));
            Assert.True(vote.Cast("e", vote.State.Id, 2, false));
            Assert.True(vote.Cast("e", vote.State.Id, 3, false));
            Assert.Equal(VoteStatus.Failed, vote.State.Status);
        }

        [Fact]
        public void VoteRecountsWhenAMemberLeaves()
        {
            var vote = new VoteCoordinator("e", 1);
            vote.Start(1, new ulong[] { 1, 2, 3, 4 }, "go");
            vote.Cast("e", vote.State.Id, 1, true);
            vote.Cast("e", vote.State.Id, 2, true);
            vote.Cast("e", vote.State.Id, 3, false);
            Assert.Equal(VoteStatus.Pending, vote.State.Status);
            // Two yes and one no out of four stay Pending. When voter 4 leaves, two of three is a
            // majority, so the vote passes. When yes voter 2 then leaves, one yes of two remains,
            // and the status moves from Passed back to Failed.
            Assert.True(vote.Disconnect(4));
            Assert.Equal(VoteStatus.Passed, vote.State.Status);
            Assert.True(vote.Disconnect(2));
            Assert.Equal(VoteStatus.Failed, vote.State.Status);
        }

        [Fact]
        public void VoteIsCancelledOnlyByTheHostOrTheHostLeaving()
        {
            var vote = new VoteCoordinator("e", 1);
            vote.Start(1, new ulong[] { 1, 2, 3 }, "go");
            // Player 2's Cancel is refused, while player 1, the first argument to Start, can
            // cancel. Casts after a cancel are refused, and a later vote is cancelled when player
            // 1 disconnects.
            Assert.False(vote.Cancel(2));
            Assert.True(vote.Cancel(1));
            Assert.Equal(VoteStatus.Cancelled, vote.State.Status);
            Assert.False(vote.Cast("e", vote.State.Id, 2, true));
            vote.Start(1, new ulong[] { 1, 2, 3 }, "again");
            Assert.True(vote.Disconnect(1));
            Assert.Equal(VoteStatus.Cancelled, vote.State.Status);
        }

        /// <summary>
        /// Binds the first day so plans can be prepared. Later BindDay calls in these tests change
        /// either the first or the second of these two strings.
        /// </summary>
        static PoliceBailCoordinator Bound()
        {
            var bail = new PoliceBailCoordinator();
            bail.BindDay("t1", "m1", 0);
            return bail;
        }

        [Fact]
        public void BailRunsItsPhasesInOrderAndCommitsTheIncident()
        {
            var bail = Bound();
            PoliceBailPlan plan;
            Assert.True(bail.TryPrepare(7, 1, PoliceBailReason.Arrest, "cash", new ulong[] { 7, 8 }, 1, out plan));
            // Home-ready is refused before the restart is queued. Queuing the restart is what
            // records incident (7, 1) as committed.
            Assert.False(bail.MarkHomeReady(plan.RequestId, "m1", 2));
            Assert.True(bail.MarkRestartQueued(plan, 2));
            Assert.True(bail.WasCommitted(7, 1));
            // A home-ready naming "m2" instead of the bound "m1" is refused.
            Assert.False(bail.MarkHomeReady(plan.RequestId, "m2", 3));
            Assert.True(bail.MarkHomeReady(plan.RequestId, "m1", 3));
            long receipt = bail.CurrentRevision;
            // TryContinue needs the revision that is current after home-ready, so one less is
            // refused. Player 8 has not continued, so the phase waits until 8 is waived as
            // disconnected; that completes the plan and leaves the coordinator inactive.
            Assert.False(bail.TryContinue(plan.RequestId, 7, receipt - 1, 4));
            Assert.True(bail.TryContinue(plan.RequestId, 7, receipt, 4));
            Assert.Equal(PoliceBailPhase.WaitingForContinue, bail.Snapshot().Phase);
            Assert.True(bail.WaiveDisconnected(plan.RequestId, 8, 5));
            Assert.Equal(PoliceBailPhase.Completed, bail.Snapshot().Phase);
            Assert.False(bail.Active);
            Assert.Equal(new[] { PoliceBailEventType.Prepared, PoliceBailEventType.RestartQueued, PoliceBailEventType.HomeReady, PoliceBailEventType.PlayerContinued, PoliceBailEventType.Completed }, bail.DrainEvents().Select(e => e.Type));
            // Once committed, the same (7, 1) pair cannot be prepared again, but incident 2 can.
            Assert.False(bail.TryPrepare(7, 1, PoliceBailReason.Arrest, "cash", new ulong[] { 7 }, 6, out plan));
            Assert.True(bail.TryPrepare(7, 2, PoliceBailReason.Arrest, "cash", new ulong[] { 7 }, 6, out plan));
        }

        [Fact]
        public void BailCancelsOnlyBeforeCommit()
        {
            var bail = Bound();
            PoliceBailPlan plan;
            bail.TryPrepare(7, 1, PoliceBailReason.Surrender, "cash", new ulong[] { 7 }, 1, out plan);
            // A plan whose restart is not yet queued can be cancelled, is not recorded as
            // committed, and its pair can be prepared afresh. Once MarkRestartQueued has run,
            // cancel is refused and the phase stays AwaitingHome.
            Assert.True(bail.CancelBeforeCommit(plan, 2));
            Assert.Equal(PoliceBailPhase.Cancelled, bail.Snapshot().Phase);
            Assert.False(bail.WasCommitted(7, 1));
            Assert.False(bail.MarkRestartQueued(plan, 3));
            Assert.True(bail.TryPrepare(7, 1, PoliceBailReason.Surrender, "cash", new ulong[] { 7 }, 4, out plan));
            bail.MarkRestartQueued(plan, 5);
            Assert.False(bail.CancelBeforeCommit(plan, 6));
            Assert.Equal(PoliceBailPhase.AwaitingHome, bail.Snapshot().Phase);
        }

        [Fact]
        public void BailDayChangesCancelReservedThenClearEverythingOnANewMoneyDay()
        {
            var bail = Bound();
            PoliceBailPlan plan;
            bail.TryPrepare(7, 1, PoliceBailReason.Arrest, "cash", new ulong[] { 7 }, 1, out plan);
            // Changing only the first BindDay argument cancels a plan that was merely prepared. A
            // plan put on Hold survives the change and still blocks preparing incident 2 for 7.
            Assert.True(bail.BindDay("t2", "m1", 2));
            Assert.Equal(PoliceBailPhase.Cancelled, bail.Snapshot().Phase);
            bail.TryPrepare(7, 1, PoliceBailReason.Arrest, "cash", new ulong[] { 7 }, 3, out plan);
            Assert.True(bail.Hold(plan, 4));
            Assert.True(bail.BindDay("t3", "m1", 5));
            Assert.Equal(PoliceBailPhase.Held, bail.Snapshot().Phase);
            Assert.False(bail.TryPrepare(7, 2, PoliceBailReason.Arrest, "cash", new ulong[] { 7 }, 6, out plan));
            bail.DrainEvents();
            // Changing the second argument clears everything: no plan is active, no commit record
            // remains, and exactly one Cancelled event follows the drained earlier ones.
            Assert.True(bail.BindDay("t4", "m2", 7));
            Assert.False(bail.Active);
            Assert.False(bail.WasCommitted(7, 1));
            Assert.Equal(PoliceBailEventType.Cancelled, Assert.Single(bail.DrainEvents()).Type);
        }
    }
}
