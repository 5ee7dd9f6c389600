/*
 * Checks that a guest with the same version shows the host's day texts, and that a guest with
 * another version suspends Chaos until the next day. The first guest's texts are compared with the
 * first line of the host's texts. After the second guest joins, both guests and the host show the
 * paused state and the host logs the suspension.
 */
using Xunit;

public class Job10Tests
{
    [Fact]
    public void SameVersionGuestMirrorsTheHostAndAnotherVersionSuspendsTheDay()
    {
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            Assert.True(guest.Synchronized(), guest.Output);
            GameManager.Instance.ServerSetScene(GameState.Casino);
            Assert.True(guest.Until(() => host.Log.Contains("Chaos day started")), host.Log);
            foreach (string name in new[] { "Overlay_Title", "Hud_Modifiers", "Goal_Text" })
                Assert.True(guest.Until(() => guest.Text(name) == ExampleHost.OverlayText(name).Split('\n')[0]), name + ": " + ExampleHost.OverlayText(name) + "\n" + guest.Output);
            // A third player with version 0.6.3 joins while the day is running.
            using (var other = new Guest(host, 76561190000000003, "0.6.3"))
            {
                Assert.True(guest.Until(() => host.Log.Contains("Chaos suspended until next day because lobby compatibility changed.")), other.Output);
                Assert.True(guest.Until(() => ExampleHost.OverlayText("Overlay_Status") == "Paused until next day. Check everyone's mod version."), "[" + ExampleHost.OverlayText("Overlay_Status") + "]\n" + host.Log);
                Assert.Equal("Paused. Everyone needs the same Chaos Night version.", guest.Text("Today_Task_0_Title"));
                Assert.Contains("Network status: Chaos Night disabled: Install the same Chaos Night version and content as the host", other.Output);
                Assert.True(other.Until(() => other.Text("Overlay_Status") == "Chaos Night disabled: Install the same Chaos Night version and content as the host"), other.Output);
                Assert.Equal("Paused. Everyone needs the same Chaos Night version.", other.Text("Today_Task_0_Title"));
                // The guest that does not match shows bonuses as paused.
                Assert.Equal("Bonuses paused", other.Text("Hud_Modifiers"));
            }
        }
    }
}
