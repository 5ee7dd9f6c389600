/*
 * Stats ledger test. Bet places one finished bet: it takes the first table of a game type, enters
 * the stake, starts the game for a player and pays it out at once. After a host Plinko win and a
 * guest Blackjack loss, both processes save ledger files. The host's stats panel shows the run and
 * lifetime views. The guest's panel, whose data comes from the host, shows the same kind of
 * figures for the guest's own games.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class Job15Tests
{
    const ulong HostId = TestHost.HostId, GuestId = TestHost.GuestId;

    static void Bet<T>(ulong player, string stake, double payout) where T : GameBase
    {
        // Only the first table of type T is used; it assumes at least one exists in the casino.
        GameBase table = Object.FindObjectsByType<T>(FindObjectsSortMode.None)[0];
        table.Keypad.ApplyInput(stake);
        Assert.True(table.TryStartGame(TestHost.Player(player)));
        table.Payout(new BigNumber(payout, 0));
    }

    /// <summary>The guest's text once it contains part (steps meanwhile), else its last value.</summary>
    static string GuestText(Guest guest, string name, string part)
    {
        string text = null;
        // Polls at most 20 times, 10 guest frames apart. text starts null, so the guest is always
        // queried at least once. If the part never appears, the last text is returned and the
        // caller's assertion shows it.
        for (int i = 0; i < 20 && (text == null || !text.Contains(part)); i++) { guest.Frames(10); text = guest.Command("text " + name); }
        return text;
    }

    [Fact]
    public void BetsFillRunAndLifetimeLedgersAndTheHostAnswersTheGuestsQuery()
    {
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            Assert.True(guest.Joined());
            Object.FindObjectOfType<SceneSwitcher>().ServerProgressSceneWithoutInteraction();
            Assert.True(guest.InRealTime(() => GameManager.Instance.HasDayStarted));
            // A stake of 20 paid 60 is a win for the host; the lifetime line further down reads
            // net +$40, which is 60 minus 20.
            Bet<Plinko>(HostId, "20", 60);
            // A stake of 10 paid 0 is the guest's loss, giving net −$10 in its lifetime view.
            Bet<Blackjack>(GuestId, "10", 0);
            string stats = Path.Combine(host.Root, "config", "ChaosNight", "Stats");
            // Host and guest each save their ledgers every 5 s of their own clock.
            Assert.True(guest.InRealTime(() => File.Exists(Path.Combine(guest.Root, "config", "ChaosNight", "Stats", "lifetime-" + GuestId + ".json"))
                && File.Exists(Path.Combine(stats, "lifetime-" + HostId + ".json")) && Directory.GetFiles(stats, "run-*.json").Length > 0));
            // Both players' bets go into a single run file on the host.
            Assert.Single(Directory.GetFiles(stats, "run-*.json"));
            Assert.True(File.Exists(Path.Combine(stats, "lifetime-" + HostId + ".json")));
            ExampleHost.Command("press Tab");
            ExampleHost.Command("click Tab_3");
            ExampleHost.Command("click Stats_Run");
            // Two frames let the panel redraw after the tab click before its text is read.
            host.Frames(2);
            Assert.StartsWith("Current run", ExampleHost.OverlayText("Stats_Period"));
            // Row 3 holds the Plinko figures and row 0 the Blackjack ones, as the host and guest
            // assertions show.
            Assert.Contains("Played 1 · Wins 1 · Losses 0", ExampleHost.OverlayText("Stats_GameText_3"));
            ExampleHost.Command("click Stats_Lifetime");
            host.Frames(2);
            Assert.StartsWith("Your lifetime", ExampleHost.OverlayText("Stats_Period"));
            Assert.Contains("Net +$40 · Wagered $20 · Paid $60", ExampleHost.OverlayText("Stats_GameText_3"));
            // The host played no Blackjack, so its lifetime Blackjack row is empty.
            Assert.Contains("Played 0", ExampleHost.OverlayText("Stats_GameText_0"));
            guest.Command("press Tab");
            guest.Command("click Tab_3");
            guest.Command("click Stats_Run");
            // The first reply covers the whole run; the panel then asks for the guest's own games.
            Assert.Contains("Played 0", GuestText(guest, "Stats_GameText_3", "Played 0"));
            Assert.Contains("Played 1 · Wins 0 · Losses 1", guest.Command("text Stats_GameText_0"));
            Assert.StartsWith("Current run", guest.Command("text Stats_Period"));
            guest.Command("click Stats_Lifetime");
            Assert.StartsWith("Your lifetime", GuestText(guest, "Stats_Period", "Your lifetime"));
            Assert.Contains("Net −$10 · Wagered $10 · Paid $0", guest.Command("text Stats_GameText_0"));
        }
    }
}
