/*
 * Whole-game tests of the day director on a running TestHost. Ready waits for the host and then
 * writes the director settings, so it has to come before host.Casino, which starts the day that is
 * checked. After that, Bet and Buy act as the players do, and frame steps let the effects show up
 * in the host log, the game's quota and day length, the balances and the overlay texts. The seed
 * and modifier chosen in each test fix which goal and risk task are drawn, so the texts and
 * amounts checked are exact.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>The day director from the start: J04 day start, J05 bets, J06 day end, J07 timed risk tasks, J09 shop spending, J29 retry/pay debt/reset.</summary>
public class DayJobsTests
{
    /// <summary>Waits for the host's Chaos network, then writes the host's settings as the .cfg entries would.</summary>
    static void Ready(TestHost host, int seed, float riskPercent, string onlyModifier = null, bool timed = false)
    {
        // The settings are written only after WaitReady, and the day started afterwards is drawn
        // with them.
        host.WaitReady();
        host.Setting("seed", seed);
        host.Setting("riskDayChance", riskPercent);
        host.Setting("timedNegatives", timed);
        // With no modifier id, OnlyModifier is left as it is.
        if (onlyModifier != null) host.OnlyModifier(onlyModifier);
    }

    /// <summary>A bet typed on a floor-1 table's keypad, the game started, then paid out.</summary>
    static void Bet<T>(TestHost host, string amount, double payout, PlayerProfile player) where T : GameBase
    {
        // Takes the first table of type T on casino level 1; First throws if there is none.
        GameBase game = Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(g => g.casinoLevel == 1);
        game.Keypad.ApplyInput(amount);
        // The typed amount must be accepted as a bet, and one frame runs before the payout.
        Assert.True(game.TryStartGame(player));
        host.Frames(1);
        game.Payout(new BigNumber(payout));
        // Twenty frames let the payout reach the log, the goal and the popups.
        host.Frames(20);
    }

    static void Buy(TestHost host)
    {
        PlayerInteract local = Object.FindObjectsByType<PlayerInteract>(FindObjectsSortMode.None).First(p => p.isLocalPlayer);
        // Points the local player's hover at the first merchant buy button, so "press E" buys from
        // it.
        local.hovered = Object.FindObjectsByType<MerchantBuyButton>(FindObjectsSortMode.None).First();
        ExampleHost.Command("press E");
        host.Frames(20);
    }

    [Fact]
    public void J04_DayStartDrawsModifierAndGoalAndClosingTimeShortensTheDay()
    {
        using (var host = new TestHost())
        {
            Ready(host, 2, 0, "closing_time");
            host.Casino(20);
            Assert.Contains("Chaos day started: Chaos Night | Round 1", host.Log);
            // With closing_time the Chaos target is 400 and the day is 240 seconds; J29 shows the
            // native 500 and 300 once the Chaos day is rolled back.
            Assert.Equal(new BigNumber(400), GameManager.Instance.currentQuota);
            Assert.Equal(240f, GameManager.Instance.DayDuration);
            Assert.StartsWith("Closing Time", ExampleHost.OverlayText("Hud_Modifiers"));
            Assert.StartsWith("Strong Finish", ExampleHost.OverlayText("Hud_Goal"));
        }
    }

    [Fact]
    public void J05_WinsOfHostAndGuestCompleteTheGoalAndPayBonusCashOnEveryPlayer()
    {
        using (var host = new TestHost())
        {
            Ready(host, 2, 0);
            using (var guest = new Guest(host))
            {
                // The day starts only after the host reports the guest as compatible, so the goal
                // counts two players.
                Assert.True(guest.Until(() => ExampleHost.NetworkStatus(host.Plugin) == "Chaos Night ready (1 compatible guests)"), guest.Output);
                host.Casino(20);
                Assert.StartsWith("Balanced Crew: Players: 0/2 won", ExampleHost.OverlayText("Hud_Goal"));
                Bet<Blackjack>(host, "20", 40, TestHost.Player(TestHost.HostId));
                Bet<Poker>(host, "20", 40, TestHost.Player(TestHost.GuestId));
                // The bonus is paid to each player, and the log line shows the guest's share.
                Assert.Contains("Chaos cash paid: Balanced Crew complete | $15 | player 76561190000000002", host.Log);
                // Starting from 100, as J07 shows, two bets of 20 paid 40 give 140, and two $15
                // bonuses give 170.
                Assert.Equal(new BigNumber(170), MoneyManager.Instance.balance);
                Assert.Equal("Bonus paid", ExampleHost.OverlayText("Popup_Title"));
                Assert.True(guest.Until(() => guest.Text("Popup_Title") == "Bonus paid"), guest.Output);
            }
        }
    }

    [Fact]
    public void J06_DayEndChargesTheMissedRiskTaskWithoutOverdraft()
    {
        using (var host = new TestHost())
        {
            Ready(host, 2, 100);
            host.Casino(20);
            // A balance of 10 is below what the missed task charges.
            MoneyManager.Instance.ServerSetBalance(new BigNumber(10));
            GameManager.Instance.ProgressGame();
            host.Frames(30);
            Assert.Contains("Chaos penalty paid: Keep Playing missed | $10 | shared team cash", host.Log);
            Assert.Contains("Chaos day completed: Chaos Night | Round 1", host.Log);
            // Only the 10 on hand is taken, so the balance stops at zero instead of going
            // negative.
            Assert.Equal(BigNumber.Zero, MoneyManager.Instance.balance);
            Assert.Equal("Risk penalties paid: $10", ExampleHost.OverlayText("Cash_Penalties"));
        }
    }

    [Fact]
    public void J07_TimedRiskTaskCountsDownAndExpiresIntoThePenalty()
    {
        using (var host = new TestHost())
        {
            // Seed 4 with a 100% risk chance and timed tasks on draws a timed Early Participation
            // task.
            Ready(host, 4, 100, null, true);
            host.Casino(20);
            Assert.EndsWith("3:00 left", ExampleHost.OverlayText("Hud_Risk"));
            host.Frames(3600);
            // After 3600 frames the timer shows between 2:00 and 2:09, and no money has been taken
            // yet.
            Assert.Matches("2:0\\d left$", ExampleHost.OverlayText("Hud_Risk"));
            Assert.Equal(new BigNumber(100), MoneyManager.Instance.balance);
            host.Frames(7300);
            Assert.Contains("Chaos penalty paid: Early Participation missed | $25", host.Log);
            // After 7300 more frames the task expires and $25 is charged: 100 becomes 75.
            Assert.Equal(new BigNumber(75), MoneyManager.Instance.balance);
            Assert.Equal("Daily task missed", ExampleHost.OverlayText("Popup_Title"));
        }
    }

    [Fact]
    public void J09_ShopSpendingIsStagedAtHomeAndCountedInTheDay()
    {
        using (var host = new TestHost())
        {
            Ready(host, 2, 0, "frugal_friends");
            Buy(host);
            // Buying at home before the day leaves 9 tickets.
            Assert.Equal(9, MoneyManager.Instance.ticketBalance);
            host.Casino(20);
            // The purchase made at home already counts as the first of the three tickets in the
            // shop task.
            Assert.StartsWith("Shop: 1 ticket/3 tickets", ExampleHost.OverlayText("Today_Task_0_Details"));
            // The casino's merchant during the day; with no tickets left it refuses.
            Buy(host);
            Assert.StartsWith("Shop: 2 tickets/3 tickets", ExampleHost.OverlayText("Today_Task_0_Details"));
            MoneyManager.Instance.NetworkticketBalance = 0;
            Buy(host);
            // With no tickets the purchase is refused, so the balance stays 0 and the task stays
            // at 2.
            Assert.Equal(0, MoneyManager.Instance.ticketBalance);
            Assert.StartsWith("Shop: 2 tickets/3 tickets", ExampleHost.OverlayText("Today_Task_0_Details"));
        }
    }

    [Fact]
    public void J29_RetryPayDebtAndResetKeepChaosInStep()
    {
        using (var host = new TestHost())
        {
            Ready(host, 2, 0, "closing_time");
            host.Casino(20);
            Bet<Blackjack>(host, "20", 40, TestHost.Player(TestHost.HostId));
            // The retry follows a won bet, so the rollback has a Chaos day and a profit to undo.
            GameManager.Instance.ServerRetrySameDay();
            host.Frames(30);
            // Rolled back: the native target and day length, the cash, no Chaos day.
            Assert.Equal(new BigNumber(500), GameManager.Instance.currentQuota);
            Assert.Equal(300f, GameManager.Instance.DayDuration);
            // A balance of 100 means the bet's profit was undone.
            Assert.Equal(new BigNumber(100), MoneyManager.Instance.balance);
            Assert.Equal("Chaos Night · Next casino day", ExampleHost.OverlayText("Hud_Title"));
            host.Casino(20);
            // Entering the casino again draws the Chaos day again, with the 400 target.
            Assert.Equal(new BigNumber(400), GameManager.Instance.currentQuota);
            Assert.StartsWith("Strong Finish: Profit: $0/", ExampleHost.OverlayText("Hud_Goal"));
            // The debt is paid on the native target, not on the Chaos one.
            MoneyManager.Instance.ServerSetBalance(new BigNumber(1000));
            GameManager.Instance.ServerPayDebt();
            // 1000 minus the native 500 leaves 500.
            Assert.Equal(new BigNumber(500), MoneyManager.Instance.balance);
            // A reset inside a Closing Time day starts a new run and gives the native day length back.
            SaveManager.Instance.ResetCurrentSaveToDefaults();
            host.Frames(30);
            Assert.Equal(300f, GameManager.Instance.DayDuration);
            Assert.Equal("Chaos Night · Next casino day", ExampleHost.OverlayText("Hud_Title"));
        }
    }
}
