using System.IO;
using System.Linq;
using ChaosNight;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class Job08Tests
{
    readonly ITestOutputHelper o;
    public Job08Tests(ITestOutputHelper o) { this.o = o; }

    static void Day(TestHost host, bool end = true)
    {
        GameManager.Instance.ServerSetScene(GameState.Casino);
        for (int f = 0; f < 600 && !GameManager.Instance.HasDayStarted; f++) host.Frames(1);
        host.Frames(20);
        if (!end) return;
        MoneyManager.Instance.ServerSetBalance(GameManager.Instance.currentQuota * 2);
        GameManager.Instance.ProgressGame();
        host.Frames(40);
    }

    [Fact]
    public void Explore()
    {
        using (var host = new TestHost())
        {
            host.Frames(40);
            ExampleHost.Command("press Tab");
            string[] want = { "Second Draw", "Wildcard", "Second Opinion" };
            for (int day = 1; day <= 12; day++)
            {
                Day(host);
                string[] labels = Enumerable.Range(0, 3).Select(i => ExampleHost.OverlayText("Action_1_" + i + "_Label")).ToArray();
                if (labels[0] == null) continue;
                o.WriteLine("day " + day + " draft: " + string.Join(", ", labels) + " | hint4 " + ExampleHost.OverlayText("Action_4_Hint"));
                int pick = System.Array.FindIndex(labels, l => want.Contains(l));
                if (pick < 0 && ExampleHost.OverlayText("Action_4_Hint").StartsWith("Ready"))
                {
                    o.WriteLine(ExampleHost.Command("click Action_4")); host.Frames(30);
                    labels = Enumerable.Range(0, 3).Select(i => ExampleHost.OverlayText("Action_1_" + i + "_Label")).ToArray();
                    o.WriteLine("  redrawn: " + string.Join(", ", labels));
                    pick = System.Array.FindIndex(labels, l => want.Contains(l));
                }
                if (pick < 0) pick = System.Array.FindIndex(labels, l => l != "Negotiator");
                o.WriteLine(ExampleHost.Command("click Action_1_" + pick)); host.Frames(30);
                o.WriteLine("  perks: " + ExampleHost.OverlayText("Perks_Text").Replace("\n", " / "));
            }
            Day(host, false);
            o.WriteLine("hints: " + ExampleHost.OverlayText("Action_2_Hint") + " | " + ExampleHost.OverlayText("Action_3_Hint") + " | " + ExampleHost.OverlayText("Action_4_Hint"));
        }
    }
}
