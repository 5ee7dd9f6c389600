/*
 * A bail test for a guest arrested by another plugin. While the host's Plinko game is still
 * running, the day end is held. Paying the game out releases it and shows a bail receipt at Home.
 * The receipt blocks day progress until both players press E, and a bail JSON record is written
 * under the host's config folder.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

public class Job14Tests
{
    /// <summary>The receipt overlay's texts, or null while it is hidden.</summary>
    static string Receipt()
    {
        GameObject root = TestHost.Find<Canvas>("ChaosNight_BailReceipt").gameObject;
        // Joins the texts of every child Text, including inactive ones, with " | ". It returns
        // null when the canvas is inactive in the hierarchy, so callers test for a hidden receipt
        // by comparing with null.
        return root.activeInHierarchy ? string.Join(" | ", root.GetComponentsInChildren<Text>(true).Select(t => t.text)) : null;
    }

    [Fact]
    public void PoliceBailWaitsForGamesReloadsDayStartWithNinetyPercentAndHoldsUntilEveryoneContinues()
    {
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            Assert.True(guest.Joined());
            Object.FindObjectOfType<SceneSwitcher>().ServerProgressSceneWithoutInteraction();
            GameManager game = GameManager.Instance;
            Assert.True(guest.InRealTime(() => game.HasDayStarted));
            // Recorded so the later ProgressGame call can be shown not to advance the day while
            // the receipt is up.
            int day = game.daysPassed;
            GameBase table = Object.FindObjectsByType<Plinko>(FindObjectsSortMode.None)[0];
            table.Keypad.ApplyInput("40");
            // A running game at the table is what holds the day end back further down.
            Assert.True(table.TryStartGame(TestHost.Player(TestHost.HostId)));
            // The other plugin's calls: the quote, then the guest's arrest.
            Assert.Equal("$10", host.Plugin.PoliceBailQuote(TestHost.GuestId));
            Assert.True(host.Plugin.QueuePoliceBail(TestHost.GuestId, 1, "Arrest"));
            // Setting the timer to the day's duration ends the day. Ninety frames later the state
            // is still Casino and the day-end fade has not played, because the game is still in
            // progress.
            game.Network_timer = game.DayDuration;
            guest.Frames(90);
            Assert.Equal(GameState.Casino, game.state);
            Assert.Equal(0, game.dayEndFb.PlayCount);
            table.Payout(new BigNumber(80, 0));
            Assert.True(guest.InRealTime(() => Receipt() != null && Receipt().Contains("Press E to continue")));
            Assert.Equal(GameState.Home, game.state);
            Assert.Equal(new BigNumber(90, 0), MoneyManager.Instance.balance);
            Assert.Equal("Bail receipt for day 1", guest.Command("text ReceiptText"));
            // Progress is requested while the receipt holds it; the day counter must stay
            // unchanged.
            game.ProgressGame();
            Assert.Equal(day, game.daysPassed);
            // One press counts one player of two; progress stays held until the guest also presses
            // E.
            host.Press(Key.E, 1, 0);
            Assert.True(guest.InRealTime(() => Receipt().Contains("Waiting for the crew (1/2)")));
            Assert.True(host.Plugin.PoliceBailHoldsProgress);
            guest.Command("press E");
            Assert.True(guest.InRealTime(() => Receipt() == null));
            Assert.False(host.Plugin.PoliceBailHoldsProgress);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(host.Root, "config", "ChaosNight", "bail"), "*.json"));
        }
    }
}
