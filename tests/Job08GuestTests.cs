/*
 * Checks that a perk chosen on a guest's overlay is sent to the host and applied there. The host
 * first plays four days with the target met to reach a perk draft, and the guest joins only once
 * the draft is offered.
 */
using Xunit;

public class Job08GuestTests
{
    [Fact]
    public void GuestChoiceReachesTheHostAndApplies()
    {
        using (var host = new TestHost())
        {
            host.Frames(40);
            // Four casino days with the quota met end the first chapter: a perk draft is offered.
            for (int day = 0; day < 4; day++)
            {
                host.Casino(20);
                // Twice the quota makes sure the day's target is met.
                MoneyManager.Instance.ServerSetBalance(GameManager.Instance.currentQuota * 2);
                GameManager.Instance.ProgressGame();
                host.Frames(40);
            }
            // The first line of the first draft option's label is the perk name.
            string choice = ExampleHost.OverlayText("Action_1_0_Label").Split('\n')[0];
            Assert.DoesNotContain(choice, ExampleHost.OverlayText("Perks_Text"));
            using (var guest = new Guest(host))
            {
                Assert.True(guest.Synchronized(), guest.Output);
                guest.Send("press Tab");
                guest.Send("click Action_1_0");
                // The host's perk list starts with the perk the guest chose.
                Assert.True(guest.Until(() => ExampleHost.OverlayText("Perks_Text").StartsWith(choice)), guest.Output);
            }
        }
    }
}
