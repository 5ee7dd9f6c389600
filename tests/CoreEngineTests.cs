/*
 * Exercises Engine against fixed rule sets with xUnit, checking the rewards each call returns and
 * the RunState it leaves. Only builds Rules with a single drawable modifier. Started opens day 0
 * for players 1 and 2 with games 3 and 4, and Win builds one result for game 3; most tests begin
 * from these. The tests cover opening and closing days, settling results, goal cash, the perk
 * draft, wildcard rerolls, bet-it-all, timed negatives, NPC kill cash, and Restore's check of
 * pending cash. Some tests round-trip RunState through Newtonsoft.Json to act as a saved and
 * reloaded run.
 */
using System;
using System.Linq;
using ChaosNight.Core;
using Newtonsoft.Json;
using Xunit;

namespace ChaosNight.Tests
{
    public class CoreEngineTests
    {
        /// <summary>
        /// These are the day's players and games. Player 9, used below, is outside this list.
        /// </summary>
        static readonly ulong[] Players = { 1, 2 };
        static readonly int[] Games = { 3, 4 };

        // Rules that leave exactly one modifier to draw, with no jackpots, contracts or negatives.
        static Rules Only(string modifier)
        {
            return new Rules
            {
                Seed = 7, JackpotPercent = 0, ContractsEnabled = false, NegativesEnabled = false, PurchasesSupported = true,
                DisabledModifiers = String.Join(",", Engine.Modifiers.Select(d => d.Id).Where(id => id != modifier))
            };
        }

        /// <summary>
        /// Every engine returned here already has day 0 open, so settle, purchase and end-of-day
        /// calls can follow at once.
        /// </summary>
        static Engine Started(Rules rules)
        {
            var engine = new Engine(rules);
            engine.BeginDay(0, 1, Players, Games, 1);
            return engine;
        }

        /// <summary>
        /// Only Sequence and Player vary between calls. Sending an already settled Sequence again
        /// is how the replay case is built.
        /// </summary>
        static ResultInput Win(long sequence, ulong player)
        {
            return new ResultInput { Sequence = sequence, Player = player, Game = 3, BetRatio = 0.1, PayoutRatio = 0.6, BalanceRatio = 1 };
        }

        [Fact]
        public void BeginDayStartsOneRoundPerDayAndClosesAnOpenDayAsAMiss()
        {
            var engine = new Engine(Only("breather"));
            // With breather as the only modifier, opening day 0 yields a QuotaFactor of 0.85.
            // Opening day 0 a second time returns nothing and leaves Round at 1.
            Assert.Contains(engine.BeginDay(0, 1, Players, Games, 1), r => r.Kind == RewardKind.QuotaFactor && r.Amount == 0.85);
            Assert.Empty(engine.BeginDay(0, 1, Players, Games, 1));
            Assert.Equal(1, engine.State.Round);
            // Opening day 1 while day 0 is still open closes day 0 as a miss: a recap notice is
            // returned, Round becomes 2, and DaysSurvived stays 0.
            var next = engine.BeginDay(1, 1, Players, Games, 1);
            Assert.Contains(next, r => r.Kind == RewardKind.Notice && r.Description.StartsWith("Round recap"));
            Assert.Equal(2, engine.State.Round);
            Assert.Equal(0, engine.State.DaysSurvived);
            Assert.True(engine.State.DayOpen);
        }

        [Fact]
        public void SettlePaysTheModifierBonusOnceAndDropsReplaysAndStrangers()
        {
            var engine = Started(Only("house_match"));
            // Player 2's win under house_match yields exactly one Cash reward, of 0.10, for that
            // player.
            var cash = Assert.Single(engine.Settle(Win(1, 2)), r => r.Kind == RewardKind.Cash);
            Assert.Equal(0.10, cash.Amount, 9);
            Assert.Equal(2UL, cash.Player);
            // The same Sequence again and a player outside the day's list both give nothing, so
            // only one play counts as qualifying.
            Assert.Empty(engine.Settle(Win(1, 2)));
            Assert.Empty(engine.Settle(Win(2, 9)));
            Assert.Equal(1, engine.State.QualifyingPlays);
        }

        [Fact]
        public void EndDayPaysGoalCashOnlyWhenTheQuotaIsMetAndWithinTheBonusCap()
        {
            Rules rules = Only("frugal_friends");
            // With the cap set to 0.03, goal cash goes to both players and their rewards total
            // exactly 0.03.
            rules.MaxBonusQuotaFraction = 0.03;
            var engine = Started(rules);
            var paid = engine.EndDay(true).Where(r => r.Kind == RewardKind.Cash).ToList();
            Assert.Equal(Players, paid.Select(r => r.Player).OrderBy(p => p).ToArray());
            Assert.Equal(0.03, paid.Sum(r => r.Amount), 9);
            Assert.Equal(1, engine.State.DaysSurvived);
            Assert.False(engine.State.DayOpen);
            // A second EndDay finds the day closed and returns nothing. A missed goal pays no
            // cash, and neither does a met goal after a 0.4 purchase has been recorded.
            Assert.Empty(engine.EndDay(true));
            Assert.DoesNotContain(Started(rules).EndDay(false), r => r.Kind == RewardKind.Cash);
            var spender = Started(rules);
            spender.RecordPurchase(0.4);
            Assert.DoesNotContain(spender.EndDay(true), r => r.Kind == RewardKind.Cash);
        }

        [Fact]
        public void ChooseTakesTheOfferedPerkFromTheChapterEndDraft()
        {
            Rules rules = Only("breather");
            // With two rounds to a chapter, the draft of three choices appears only after the
            // second day ends.
            rules.ChapterRounds = 2;
            var engine = Started(rules);
            engine.EndDay(true);
            Assert.Empty(engine.State.Choices);
            engine.BeginDay(1, 1, Players, Games, 1);
            engine.EndDay(true);
            Assert.Equal(3, engine.State.Choices.Count);
            // Index 3 is past the three choices and returns nothing. Index 1 moves the middle
            // choice into PerkIds and empties the draft.
            Assert.Empty(engine.Choose(3));
            string picked = engine.State.Choices[1].Id;
            Assert.NotEmpty(engine.Choose(1));
            Assert.Equal(new[] { picked }, engine.State.PerkIds);
            Assert.Empty(engine.State.Choices);
        }

        [Fact]
        public void WildcardRerollsOncePerChapter()
        {
            // Wildcard is put straight into PerkIds here instead of being drafted.
            var rules = new Rules { Seed = 7, JackpotPercent = 0, ContractsEnabled = false, NegativesEnabled = false, ClosingTimeEnabled = false, ChapterRounds = 2, DisabledModifiers = "plain_luck" };
            var engine = new Engine(rules);
            engine.State.PerkIds.Add("wildcard");
            for (int day = 0; day < 4; day++)
            {
                engine.BeginDay(day, 1, Players, Games, 1);
                // With two rounds per chapter, Chapter is 1 + day / 2, so days 0 and 1 are chapter
                // 1 and days 2 and 3 are chapter 2. The first reroll works only on the first day
                // of each chapter; every other reroll call returns nothing.
                Assert.Equal(1 + day / 2, engine.State.Chapter);
                if (day % 2 == 0) Assert.Contains(engine.RerollModifier(), r => r.Description.StartsWith("Wildcard selected"));
                Assert.Empty(engine.RerollModifier());
            }
        }

        [Fact]
        public void BetItAllIsSpentOncePerDayEvenAcrossARetry()
        {
            var engine = Started(Only("bet_it_all"));
            // One use is allowed per day, and day 1 allows it again.
            Assert.True(engine.TryConsumeBetItAll());
            Assert.False(engine.TryConsumeBetItAll());
            engine.BeginDay(1, 1, Players, Games, 1);
            // The state is saved before day 1's use and restored after it, as a retry would do.
            // PreserveBetItAllUseForDay(1) carries the use across the restore, so it stays spent.
            string beforeUse = JsonConvert.SerializeObject(engine.State);
            Assert.True(engine.TryConsumeBetItAll());
            engine.Restore(JsonConvert.DeserializeObject<RunState>(beforeUse));
            engine.PreserveBetItAllUseForDay(1);
            Assert.False(engine.CanBetItAll());
        }

        [Fact]
        public void TimedRiskTaskExpiresIntoOnePenalty()
        {
            Rules rules = Only("breather");
            // With NegativeDayPercent at 100 and timed_six_plays seeded in the deck, day 0, opened
            // with the extra argument 300, gets that single task with a 180-second deadline.
            rules.NegativesEnabled = true; rules.NegativeDayPercent = 100; rules.TimedNegativesEnabled = true;
            var engine = new Engine(rules);
            engine.State.NegativeDeck.Add("timed_six_plays");
            engine.BeginDay(0, 1, Players, Games, 1, 300);
            NegativeProgress task = Assert.Single(engine.State.Negatives);
            Assert.Equal(180, task.DeadlineSeconds, 9);
            // After 179 seconds there is no penalty. One more second reaches 180 and gives a
            // single 0.15 PenaltyCash, and the task is marked failed. EndDay does not charge it
            // again.
            Assert.Empty(engine.TickNegatives(179));
            Reward penalty = Assert.Single(engine.TickNegatives(1), r => r.Kind == RewardKind.PenaltyCash);
            Assert.Equal(0.15, penalty.Amount, 9);
            Assert.True(task.Failed);
            Assert.DoesNotContain(engine.EndDay(true), r => r.Kind == RewardKind.PenaltyCash);
        }

        [Fact]
        public void NpcKillPaysOnceOutsideTheBonusCapAndARepeatIsRefused()
        {
            Rules rules = Only("breather");
            // The bonus cap is 0, yet the kill for id n1/f1/s0 still pays 0.012 marked NpcKill.
            rules.MaxBonusQuotaFraction = 0;
            var engine = Started(rules);
            Reward paid = Assert.Single(engine.AwardNpcKill("n1/f1/s0", 2, 1.2));
            Assert.True(paid.NpcKill);
            Assert.Equal(0.012, paid.Amount, 9);
            // A second award for the same id is refused, even for another player. An id first
            // recorded through RecordNpcDeath cannot be awarded. Reserved NPC cash stays at the
            // single 0.012.
            Assert.Empty(engine.AwardNpcKill("n1/f1/s0", 1, 1.2));
            Assert.True(engine.RecordNpcDeath("n1/f1/s1"));
            Assert.Empty(engine.AwardNpcKill("n1/f1/s1", 2, 1.2));
            Assert.Equal(0.012, engine.State.NpcCashReserved, 9);
        }

        [Fact]
        public void RestoreRefusesAStateWhosePendingCashExceedsItsGrant()
        {
            var engine = Started(Only("house_match"));
            // One settled win leaves a pending cash reward. Its JSON restores into a fresh engine
            // with default Rules, but the copy with 0.5 added to that reward is refused with
            // ArgumentException.
            engine.Settle(Win(1, 1));
            string json = JsonConvert.SerializeObject(engine.State);
            new Engine(new Rules()).Restore(JsonConvert.DeserializeObject<RunState>(json));
            var damaged = JsonConvert.DeserializeObject<RunState>(json);
            damaged.PendingCashRewards[0].Amount += 0.5;
            Assert.Throws<ArgumentException>(() => new Engine(new Rules()).Restore(damaged));
        }
    }
}
