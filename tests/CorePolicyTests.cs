/*
 * Unit tests for the ChaosNight.Core rules: gun magazine timing, NPC panic timing and speech
 * bubbles, the round-travel checks and the countdown guard that wraps an enumerator. No engine
 * runs here; each test calls a policy method or a small object directly with chosen times and
 * flags and checks the result at the edges. The private Steps enumerator counts MoveNext and
 * Dispose calls and can throw on a chosen step, which lets the guard tests see how the guard
 * drives the wrapped enumerator and ends it. The culture test switches the current culture and
 * restores it in a finally block, so other tests keep their culture.
 */
using System;
using System.Globalization;
using System.Linq;
using ChaosNight;
using ChaosNight.Core;
using Xunit;

namespace ChaosNight.Tests
{
    public class CorePolicyTests
    {
        [Fact]
        public void GunReloadBlocksShotsAndRefillsOnlyWhenItsTimeIsUp()
        {
            var gun = new GunMagazine(2);
            gun.Bind(5);
            Assert.True(gun.Reserve(5, 0, 0.3));
            Assert.True(gun.BeginReload(5, 0.1));
            Assert.False(gun.TakeRoute(5, 0.1, 1));
            // While the reload runs, neither a route nor a new shot is accepted.
            Assert.False(gun.Reserve(5, 0.5, 0.3));
            // The reload began at 0.1 and is not done at 1.59 but is done at 1.61, so its length
            // is about 1.5 seconds, between 1.49 and 1.51.
            Assert.False(gun.CompleteReload(5, 1.59));
            Assert.True(gun.CompleteReload(5, 1.61));
            Assert.Equal(GunMagazine.Capacity, gun.Ammo);
            // With the magazine full after the refill, a new reload is refused.
            Assert.False(gun.BeginReload(5, 2));
            gun.Reserve(5, 2, 0.3);
            gun.BeginReload(5, 2.1);
            // Binding the gun to another id while a reload is running cancels the reload.
            gun.Bind(6);
            Assert.False(gun.Reloading);
        }

        [Fact]
        public void GunRoutesAreTakenOncePerShotInsideItsWindowAndNoneAfterRouteFour()
        {
            var gun = new GunMagazine(10);
            gun.Bind(5);
            gun.Reserve(5, 0, 0.3);
            // A route for id 6 is refused because the gun is bound to 5.
            Assert.False(gun.TakeRoute(6, 0.1, 1));
            Assert.True(gun.TakeRoute(5, 0.1, 1));
            // The first route of the shot reserved at 0 is accepted, and any further route for
            // that shot is refused, whether it is route 1 again, route 3 or route 2 late in the
            // window.
            Assert.False(gun.TakeRoute(5, 0.1, 1));
            Assert.False(gun.TakeRoute(5, 0.1, 3));
            Assert.False(gun.TakeRoute(5, 0.28, 2));
            // The shot at 0 reserved 0.3, so a new shot at 0.29 is refused and one at exactly 0.3
            // is accepted.
            Assert.False(gun.Reserve(5, 0.29, 0.3));
            Assert.True(gun.Reserve(5, 0.3, 0.3));
            Assert.True(gun.TakeRoute(5, 0.3, 4));
            // After route 4 has been taken in this shot, route 2 is refused.
            Assert.False(gun.TakeRoute(5, 0.3, 2));
        }

        /// <summary>
        /// Each call returns a fresh event, so a test that changes fields can start over by calling
        /// this again.
        /// </summary>
        static NpcPanicEvent Panic()
        {
            return new NpcPanicEvent { Sequence = 3, Victim = 9, DeathKey = "n1/f2/s5", StartedAt = 10, EndsAt = 22 };
        }

        [Fact]
        public void PanicIsActiveFromTwoSecondsEarlyUntilItsEndAndOnlyWhenValid()
        {
            NpcPanicEvent panic = Panic();
            // StartedAt is 10 and activity begins two seconds early: 7.9 is refused and 8 is
            // accepted.
            Assert.False(NpcPanicPolicy.Active(panic, 7.9));
            Assert.True(NpcPanicPolicy.Active(panic, 8));
            // The end is exclusive: at EndsAt 22 the panic is no longer active.
            Assert.False(NpcPanicPolicy.Active(panic, 22));
            // Changing only EndsAt to 22.5 makes the event fail validation, so it is inactive even
            // at 15.
            panic.EndsAt = 22.5;
            Assert.False(NpcPanicPolicy.Active(panic, 15));
            panic = Panic();
            // A DeathKey with a zero-padded middle part also fails validation.
            panic.DeathKey = "n1/f02/s5";
            Assert.False(NpcPanicPolicy.Active(panic, 15));
        }

        [Fact]
        public void PanicBubblesSpeakOneLineEarlyInTheirSlotAndNeverForTheVictim()
        {
            NpcPanicEvent panic = Panic();
            int spoken = 0;
            // Scans NPCs 1 to 20 in 0.05 second steps from 8, when activity starts, to 23, past
            // the end.
            for (uint npc = 1; npc <= 20; npc++)
                for (double now = 8; now < 23; now += 0.05)
                {
                    int line = NpcPanicPolicy.BubbleLine(panic, npc, now);
                    // The victim (9) never gets a line, and no NPC has one at or after EndsAt.
                    if (npc == panic.Victim || now >= panic.EndsAt) Assert.Equal(-1, line);
                    if (line < 0) continue;
                    spoken++;
                    Assert.InRange(line, 0, NpcPanicPolicy.Lines.Length - 1);
                    double start = NpcPanicPolicy.BubbleStartedAt(panic, npc, now);
                    // A bubble starts no earlier than 10.25, a quarter second after StartedAt, and
                    // never after the time it is asked for.
                    Assert.InRange(start, panic.StartedAt + 0.25, now);
                    Assert.True(now - start < NpcPanicPolicy.BubbleDuration);
                    // Asking just after the bubble's start gives the same line, so a bubble keeps
                    // one line for its whole duration.
                    Assert.Equal(line, NpcPanicPolicy.BubbleLine(panic, npc, start + 0.01));
                }
            Assert.True(spoken > 0);
        }

        [Fact]
        public void PanicBubblesOfOneNpcAreAtLeastOneIntervalApart()
        {
            // A last-spoken time of -1 lets the NPC speak at once.
            Assert.True(NpcPanicPolicy.CanSpeak(5, -1));
            Assert.True(NpcPanicPolicy.CanSpeak(5 + NpcPanicPolicy.BubbleInterval, 5));
            // 9.7 is refused after speaking at 5, so BubbleInterval is longer than 4.7.
            Assert.False(NpcPanicPolicy.CanSpeak(9.7, 5));
        }

        [Fact]
        public void PanicFleesOnlyToAReachableLevelSpotFartherFromTheThreat()
        {
            // Each false case changes one argument of this accepted call: 3.9 instead of 4, 1.3
            // instead of 1, 1.9 or 16.1 instead of 5, or false for the first flag.
            Assert.True(NpcPanicPolicy.SafeDestination(0, 1, 3, 4, 5, true, true));
            Assert.False(NpcPanicPolicy.SafeDestination(0, 1, 3, 3.9, 5, true, true));
            Assert.False(NpcPanicPolicy.SafeDestination(0, 1.3, 3, 4, 5, true, true));
            Assert.False(NpcPanicPolicy.SafeDestination(0, 1, 3, 4, 1.9, true, true));
            Assert.False(NpcPanicPolicy.SafeDestination(0, 1, 3, 4, 16.1, true, true));
            Assert.False(NpcPanicPolicy.SafeDestination(0, 1, 3, 4, 5, false, true));
        }

        [Fact]
        public void TravelSamePartyNeedsTheSameDistinctIdsIncludingTheHost()
        {
            // The same ids in another order pass; a changed id, a duplicate or a missing id fails.
            Assert.True(RoundTravelPolicy.SameParty(new[] { 0, 4, 2 }, new[] { 2, 0, 4 }, 0));
            Assert.False(RoundTravelPolicy.SameParty(new[] { 0, 4, 2 }, new[] { 2, 0, 5 }, 0));
            Assert.False(RoundTravelPolicy.SameParty(new[] { 0, 4, 2 }, new[] { 2, 0, 2 }, 0));
            Assert.False(RoundTravelPolicy.SameParty(new[] { 0, 4, 2 }, new[] { 2, 0 }, 0));
            // Both lists match here, but host id 0 is in neither, so the party is refused.
            Assert.False(RoundTravelPolicy.SameParty(new[] { 1, 4, 2 }, new[] { 2, 1, 4 }, 0));
        }

        [Fact]
        public void TravelReadyNeedsEveryCondition()
        {
            for (int off = -1; off < 8; off++)
            {
                // off = -1 leaves all eight flags true; every other pass sets exactly one flag, at
                // index off, to false.
                bool[] f = Enumerable.Range(0, 8).Select(i => i != off).ToArray();
                Assert.Equal(off < 0, RoundTravelPolicy.CanReady(f[0], f[1], f[2], f[3], f[4], f[5], f[6], f[7]));
            }
        }

        [Fact]
        public void TravelPhoneCallsOnceAndNeverWithDoorsOpen()
        {
            // The first five flags are true and the last two false; setting either of the last two
            // to true, or the fifth to false, refuses the call.
            Assert.True(RoundTravelPolicy.CanCallPhone(true, true, true, true, true, false, false));
            Assert.False(RoundTravelPolicy.CanCallPhone(true, true, true, true, true, true, false));
            Assert.False(RoundTravelPolicy.CanCallPhone(true, true, true, true, true, false, true));
            Assert.False(RoundTravelPolicy.CanCallPhone(true, true, true, true, false, false, false));
        }

        [Fact]
        public void TravelCountdownRecoversOnlyWhenOwnedAndNotTransitioning()
        {
            // Against this accepted call, a false sixth flag or a true eighth or ninth flag
            // refuses recovery.
            Assert.True(RoundTravelPolicy.CanRecoverCountdown(true, true, true, true, true, true, true, false, false));
            Assert.False(RoundTravelPolicy.CanRecoverCountdown(true, true, true, true, true, false, true, false, false));
            Assert.False(RoundTravelPolicy.CanRecoverCountdown(true, true, true, true, true, true, true, true, false));
            Assert.False(RoundTravelPolicy.CanRecoverCountdown(true, true, true, true, true, true, true, false, true));
            // The tolerance is between 0.000005 and 0.0001: 1.000005 counts as the same delay as
            // 1, but 1.0001 does not.
            Assert.True(RoundTravelPolicy.OwnsDelay(1.000005f, 1f));
            Assert.False(RoundTravelPolicy.OwnsDelay(1.0001f, 1f));
        }

        [Fact]
        public void TravelProgressionRecoversAtHomeOrWhileStillInteractable()
        {
            // The first flag is required, and then either the third or the fourth flag is enough.
            Assert.True(RoundTravelPolicy.CanRecoverProgression(true, true, true, false));
            Assert.True(RoundTravelPolicy.CanRecoverProgression(true, true, false, true));
            Assert.False(RoundTravelPolicy.CanRecoverProgression(true, true, false, false));
            Assert.False(RoundTravelPolicy.CanRecoverProgression(false, true, true, true));
        }

        sealed class Steps : System.Collections.IEnumerator, IDisposable
        {
            public int Count, Disposed, FailAt = -1;
            public object Current { get { return Count; } }
            /// <summary>
            /// Count is raised before the FailAt check, so FailAt 1 throws on the first call;
            /// otherwise steps 1 and 2 return true and the third call returns false. FailAt -1 is
            /// never reached.
            /// </summary>
            public bool MoveNext() { if (++Count == FailAt) throw new InvalidOperationException(); return Count <= 2; }
            public void Reset() { }
            public void Dispose() { Disposed++; }
        }

        [Fact]
        public void TravelGuardDefersAFirstStepRefusalOrErrorThenStopsOnceAndDisposes()
        {
            foreach (bool refused in new[] { true, false })
            {
                // FailAt 1 makes the very first native step throw; refused chooses whether the
                // guard's permission callback says no.
                var native = new Steps { FailAt = 1 }; int cancels = 0, failures = 0;
                var guard = new RoundTravelCountdownGuard(native, () => !refused, () => cancels++, e => failures++);
                // The first guard step reports success with a null Current and calls neither
                // callback, so the refusal or error is held back.
                Assert.True(guard.MoveNext());
                Assert.Null(guard.Current);
                Assert.Equal(0, cancels + failures);
                Assert.False(guard.MoveNext());
                // The held outcome is reported on the second step; a third call reports nothing
                // more.
                Assert.False(guard.MoveNext());
                // A refusal calls cancel once, an error calls the failure callback once, and the
                // native enumerator is disposed once in both cases.
                Assert.Equal(new[] { refused ? 1 : 0, refused ? 0 : 1, 1 }, new[] { cancels, failures, native.Disposed });
            }
        }

        [Fact]
        public void TravelGuardPassesStepsThroughAndReportsALaterErrorOnce()
        {
            // The first native step (Count 1) passes through, and the second throws.
            var native = new Steps { FailAt = 2 }; int cancels = 0; Exception failure = null;
            var guard = new RoundTravelCountdownGuard(native, () => true, () => cancels++, e => failure = e);
            Assert.True(guard.MoveNext());
            Assert.Equal(1, guard.Current);
            Assert.False(guard.MoveNext());
            Assert.False(guard.MoveNext());
            Assert.IsType<InvalidOperationException>(failure);
            // Count 2 shows the guard did not step the native enumerator again after the error;
            // cancel was never called.
            Assert.Equal(new[] { 0, 1, 2 }, new[] { cancels, native.Disposed, native.Count });
        }

        [Fact]
        public void TravelGuardEndsQuietlyWhenTheCountdownFinishes()
        {
            var native = new Steps(); int calls = 0;
            var guard = new RoundTravelCountdownGuard(native, () => true, () => calls++, e => calls++);
            while (guard.MoveNext()) { }
            // Count 3 is the two real steps plus the final false; the guard disposes once and
            // calls no callback.
            Assert.Equal(new[] { 0, 1, 3 }, new[] { calls, native.Disposed, native.Count });
        }

        [Fact]
        public void TravelIdleCountdownShowsOneDecimalOnlyForAPositiveDelay()
        {
            CultureInfo saved = CultureInfo.CurrentCulture;
            // The invariant culture makes the expected text use '.' as the decimal separator.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // 2.46 is rounded to one decimal, giving "2.5".
                Assert.Equal("2.5", RoundTravelPolicy.IdleCountdownText(2.46f));
                Assert.Null(RoundTravelPolicy.IdleCountdownText(0f));
                // Zero and NaN both give null, which hides the countdown.
                Assert.Null(RoundTravelPolicy.IdleCountdownText(float.NaN));
            }
            finally { CultureInfo.CurrentCulture = saved; }
        }
    }
}
