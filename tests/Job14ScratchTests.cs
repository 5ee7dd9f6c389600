using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

public class Job14ScratchTests
{
    readonly ITestOutputHelper o;
    public Job14ScratchTests(ITestOutputHelper o) { this.o = o; }
    const ulong HostId = 76561190000000001;
    static string Receipt()
    {
        GameObject root = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None).Select(c => c.gameObject).First(g => g.name == "ChaosNight_BailReceipt");
        return root.activeInHierarchy ? string.Join(" | ", root.GetComponentsInChildren<Text>(true).Select(t => t.text)) : null;
    }

    [Fact]
    public void Explore()
    {
        using (var host = new TestHost())
        using (var guest = new JobGuest(host))
        {
            o.WriteLine(guest.WaitFor("Network status: Chaos Night synchronized with host"));
            Object.FindObjectOfType<SceneSwitcher>().ServerProgressSceneWithoutInteraction();
            host.Frames(240);
            GameManager game = GameManager.Instance;
            o.WriteLine("started " + game.HasDayStarted);
            GameBase table = Object.FindObjectsByType<Plinko>(FindObjectsSortMode.None)[0];
            table.Keypad.ApplyInput("40");
            o.WriteLine("start " + table.TryStartGame(Object.FindObjectsByType<PlayerProfile>(FindObjectsSortMode.None).First(p => p.steamId == HostId)));
            o.WriteLine("quote " + host.Plugin.PoliceBailQuote(HostId) + " guestquote " + host.Plugin.PoliceBailQuote(76561190000000002));
            o.WriteLine("queue " + host.Plugin.QueuePoliceBail(76561190000000002, 1, "Surrender"));
            host.Frames(60);
            o.WriteLine("guest status " + guest.Command("text Overlay_Status"));
            table.Payout(new BigNumber(80, 0));
            host.Frames(300);
            o.WriteLine("state " + game.state + " bal " + MoneyManager.Instance.balance + " receipt " + Receipt());
            o.WriteLine("guest status " + guest.Command("text Overlay_Status"));
            o.WriteLine("guest receipt " + guest.Command("text ReceiptText"));
            Keyboard.current[Key.E].Press(); host.Frames(1); Keyboard.current[Key.E].Release(); host.Frames(30);
            o.WriteLine("after host E receipt " + Receipt());
            o.WriteLine(guest.Command("press E"));
            host.Frames(60);
            o.WriteLine("after guest E receipt " + Receipt() + " holds " + host.Plugin.PoliceBailHoldsProgress);
            o.WriteLine("guest status " + guest.Command("text Overlay_Status"));
            o.WriteLine(host.Log);
        }
    }
}
