using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

public class Job14Tests
{
    const ulong HostId = 76561190000000001;

    static string Receipt()
    {
        GameObject root = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None).Select(c => c.gameObject).First(g => g.name == "ChaosNight_BailReceipt");
        return root.activeInHierarchy ? string.Join(" | ", root.GetComponentsInChildren<Text>(true).Select(t => t.text)) : null;
    }

    [Fact]
    public void PoliceBailWaitsForGamesReloadsDayStartWithNinetyPercentAndHoldsUntilE()
    {
        using (var host = new TestHost())
        {
            host.Frames(120);
            Object.FindObjectOfType<SceneSwitcher>().ServerProgressSceneWithoutInteraction();
            host.Frames(240);
            GameManager game = GameManager.Instance;
            Assert.True(game.HasDayStarted);
            int day = game.daysPassed;
            GameBase table = Object.FindObjectsByType<Plinko>(FindObjectsSortMode.None)[0];
            table.Keypad.ApplyInput("40");
            Assert.True(table.TryStartGame(Object.FindObjectsByType<PlayerProfile>(FindObjectsSortMode.None).First(p => p.steamId == HostId)));
            // The other plugin's call.
            Assert.Equal("$10", host.Plugin.PoliceBailQuote(HostId));
            Assert.True(host.Plugin.QueuePoliceBail(HostId, 1, "Arrest"));
            game.Network_timer = game.DayDuration;
            host.Frames(120);
            Assert.Equal(GameState.Casino, game.state);
            Assert.Equal(0, game.dayEndFb.PlayCount);
            table.Payout(new BigNumber(80, 0));
            host.Frames(300);
            Assert.Equal(GameState.Home, game.state);
            Assert.Equal(new BigNumber(90, 0), MoneyManager.Instance.balance);
            Assert.Contains("Press E to continue", Receipt());
            game.ProgressGame();
            Assert.Equal(day, game.daysPassed);
            Keyboard.current[Key.E].Press(); host.Frames(1); Keyboard.current[Key.E].Release(); host.Frames(30);
            Assert.Null(Receipt());
            Assert.False(host.Plugin.PoliceBailHoldsProgress);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(host.Root, "config", "ChaosNight", "bail"), "*.json"));
        }
    }
}
