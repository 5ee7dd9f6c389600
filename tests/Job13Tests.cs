/*
 * Fresh-run form test. A casino day is ended so the party loads Home. The host then opens the form
 * and submits a bad day, a bad cash entry and finally valid values. Only the valid submission
 * starts the run. The test checks the hint text, the game state, the day counter and the balance
 * on the host, and the hint in the guest's process.
 */
using System.Linq;
using Mirror;
using Xunit;

public class Job13Tests
{
    [Fact]
    public void FreshRunBringsEveryoneHomeOnTheDayWithTheCash()
    {
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            Assert.True(guest.Joined());
            // A casino day with the guest first: the day's end holds the form while the party loads Home, and a second after everyone is ready it is usable.
            GameManager.Instance.ServerSetScene(GameState.Casino);
            Assert.True(guest.Until(() => GameManager.Instance.HasDayStarted), host.Log);
            guest.Frames(30);
            GameManager.Instance.ProgressGame();
            // Waits until every server connection is ready and has a player identity, meaning the
            // Home load after ProgressGame has finished for both players.
            Assert.True(guest.Until(() => NetworkServer.connections.Values.All(c => c.isReady && c.identity != null)));
            guest.Frames(60);
            ExampleHost.Command("press Tab");
            ExampleHost.Command("click Tab_1");
            ExampleHost.Command("type FreshRun_Day 0");
            // The click itself is acknowledged even for an invalid day; the rejection only shows
            // up in the hint text.
            Assert.Equal("clicked FreshRun_Start", ExampleHost.Command("click FreshRun_Start"));
            Assert.Equal("Enter a whole day from 1 to 9999.", ExampleHost.OverlayText("FreshRun_Hint"));
            ExampleHost.Command("type FreshRun_Day 12");
            ExampleHost.Command("type FreshRun_Cash 1,5K");
            ExampleHost.Command("click FreshRun_Start");
            // A comma as the decimal separator is rejected with this hint; the next entry uses a
            // point.
            Assert.Equal("Enter cash such as 1000, 1.5K or 2M. Use a decimal point; zero is allowed.", ExampleHost.OverlayText("FreshRun_Hint"));
            ExampleHost.Command("type FreshRun_Cash 1.5K");
            ExampleHost.Command("click FreshRun_Start");
            // The guest's log line is awaited first, so the hint is only checked once the guest
            // has renewed its Home cache.
            Assert.NotNull(guest.WaitFor("[Info:Chaos Night] Native Home scene-ready cache renewed"));
            Assert.True(guest.InRealTime(() => ExampleHost.OverlayText("FreshRun_Hint") == "Ready in bed on day 12."));
            Assert.Equal(GameState.Home, GameManager.Instance.state);
            // Entering day 12 leaves eleven days passed, one fewer than the day typed.
            Assert.Equal(11, GameManager.Instance.daysPassed);
            Assert.Equal(new BigNumber(1.5, 3), MoneyManager.Instance.balance);
            Assert.True(guest.InRealTime(() => guest.Command("text FreshRun_Hint") == "Ready in bed on day 12."));
        }
    }
}
