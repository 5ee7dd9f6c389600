/*
 * A host and one guest vote on restarting a Chaos day in the casino. A first restart vote is
 * opened and cancelled, then a second is opened after the balance has been changed. Host and guest
 * both vote yes and the vote passes. The test then checks that everyone is reloaded to Home with
 * the balance recorded at the day's start, on the host and on the guest.
 */
using UnityEngine.SceneManagement;
using Xunit;

public class Job12Tests
{
    [Fact]
    public void RestartVoteOfHostAndGuestReloadsEveryoneToTheDayStart()
    {
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            Assert.True(guest.Synchronized(), guest.Output);
            GameManager.Instance.ServerSetScene(GameState.Casino);
            Assert.True(guest.Until(() => host.Log.Contains("Chaos day started")), host.Log);
            // This is the reference value, read once the host logs the day start; the final
            // balance must equal it.
            BigNumber dayStart = MoneyManager.Instance.balance;
            ExampleHost.Command("click Action_5");
            Assert.True(guest.Until(() => (guest.Text("Vote_Status") ?? "").StartsWith("Restart day 1?")), guest.Output);
            ExampleHost.Command("click Action_7");
            Assert.True(guest.Until(() => guest.Text("Vote_Status") == "Restart vote cancelled."), guest.Output);
            ExampleHost.Command("click Action_5");
            // Tripling the balance while the second vote is open proves the restart puts back the
            // recorded value, rather than keeping whatever the balance is when the vote passes.
            MoneyManager.Instance.ServerSetBalance(dayStart * 3);
            ExampleHost.Command("click Action_6_1");
            // With both players counted, the host's click is the only vote so far, so the counts
            // read one yes out of a possible two.
            Assert.True(guest.Until(() => ExampleHost.OverlayText("Vote_Counts").StartsWith("Yes 1 · No 0 · 2 of 2")), ExampleHost.OverlayText("Vote_Counts"));
            Assert.True(guest.Until(() => guest.Reply("click Action_6_1") == "clicked Action_6_1"), guest.Output);
            Assert.True(guest.Until(() => ExampleHost.OverlayText("Vote_Status") == "Vote passed. The day restarted."), ExampleHost.OverlayText("Vote_Status") + "\n" + host.Log);
            Assert.Equal("HomeScene", SceneManager.GetActiveScene().name);
            Assert.Equal(dayStart, MoneyManager.Instance.balance);
            Assert.True(guest.Until(() => guest.Text("Vote_Status") == "Vote passed. The day restarted."), guest.Output);
        }
    }
}
