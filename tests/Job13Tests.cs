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
            ExampleHost.Command("press Tab");
            ExampleHost.Command("click Tab_1");
            ExampleHost.Command("type FreshRun_Day 0");
            // The party is checked before the input: a guest still loading its scene holds the form for a moment.
            Assert.True(guest.InRealTime(() => ExampleHost.Command("click FreshRun_Start") != null && ExampleHost.OverlayText("FreshRun_Hint") == "Enter a whole day from 1 to 9999."));
            ExampleHost.Command("type FreshRun_Day 12");
            ExampleHost.Command("type FreshRun_Cash 1,5K");
            ExampleHost.Command("click FreshRun_Start");
            Assert.Equal("Enter cash such as 1000, 1.5K or 2M. Use a decimal point; zero is allowed.", ExampleHost.OverlayText("FreshRun_Hint"));
            ExampleHost.Command("type FreshRun_Cash 1.5K");
            ExampleHost.Command("click FreshRun_Start");
            Assert.NotNull(guest.WaitFor("[Info:Chaos Night] Native Home scene-ready cache renewed"));
            Assert.True(guest.InRealTime(() => ExampleHost.OverlayText("FreshRun_Hint") == "Ready in bed on day 12."));
            Assert.Equal(GameState.Home, GameManager.Instance.state);
            Assert.Equal(11, GameManager.Instance.daysPassed);
            Assert.Equal(new BigNumber(1.5, 3), MoneyManager.Instance.balance);
            Assert.True(guest.InRealTime(() => guest.Command("text FreshRun_Hint") == "Ready in bed on day 12."));
        }
    }
}
