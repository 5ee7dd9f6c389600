/*
 * Checks on the host overlay that the perk draft and the three rerolls work. Shown joins the
 * modifiers, the goal and the draft names into one string, so Reroll can see that a reroll changed
 * something once and that a second press changes nothing. The test plays up to sixteen days,
 * rerolling wherever a hint says Ready, and picks a perk at each chapter end until actions 1 to 4
 * have all been used.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class Job08Tests
{
    /// <summary>
    /// Reads up to three draft labels and stops at the first missing one; each label's first line
    /// is the perk name.
    /// </summary>
    static string[] Draft() => Enumerable.Range(0, 3).Select(i => ExampleHost.OverlayText("Action_1_" + i + "_Label")).TakeWhile(l => l != null).Select(l => l.Split('\n')[0]).ToArray();

    static string Shown() => ExampleHost.OverlayText("Hud_Modifiers") + "|" + ExampleHost.OverlayText("Goal_Text") + "|" + string.Join(",", Draft());

    /// <summary>Presses a reroll that its hint offers: what it rerolls changes once, and not again this chapter.</summary>
    static void Reroll(TestHost host, int action, HashSet<int> applied)
    {
        // A reroll whose hint does not start with "Ready" is skipped and not recorded.
        if (!ExampleHost.OverlayText("Action_" + action + "_Hint").StartsWith("Ready")) return;
        string before = Shown();
        ExampleHost.Command("click Action_" + action); host.Frames(30);
        string after = Shown();
        Assert.NotEqual(before, after);
        Assert.StartsWith("Used this chapter", ExampleHost.OverlayText("Action_" + action + "_Hint"));
        ExampleHost.Command("click Action_" + action); host.Frames(30);
        // A second press in the same chapter leaves everything as it was.
        Assert.Equal(after, Shown());
        applied.Add(action);
    }

    [Fact]
    public void ChapterDraftsChoicesAndTheThreeRerollsApplyFromTheHostOverlay()
    {
        using (var host = new TestHost())
        {
            host.Frames(40);
            ExampleHost.Command("press Tab");
            var applied = new HashSet<int>();
            string[] wanted = { "Second Draw", "Second Opinion", "Wildcard" };
            // Casino days with the target met; every fourth ends a chapter with a perk draft, taken
            // by preference or first redrawn with Second Draw when it offers none of them.
            for (int day = 1; day <= 16 && applied.Count < 4; day++)
            {
                host.Casino(20);
                Reroll(host, 2, applied);
                Reroll(host, 3, applied);
                MoneyManager.Instance.ServerSetBalance(GameManager.Instance.currentQuota * 2);
                GameManager.Instance.ProgressGame();
                host.Frames(40);
                // No draft means this day did not end a chapter.
                if (Draft().Length == 0) continue;
                if (!Draft().Any(wanted.Contains)) Reroll(host, 4, applied);
                // Takes the first wanted perk in preference order, or index 0 if none is offered.
                int pick = System.Math.Max(0, wanted.Select(w => System.Array.IndexOf(Draft(), w)).FirstOrDefault(i => i >= 0, -1));
                string name = Draft()[pick];
                ExampleHost.Command("click Action_1_" + pick); host.Frames(30);
                // A taken perk leaves the draft and appears in the perk list.
                Assert.DoesNotContain(name, Draft());
                Assert.Contains(name, ExampleHost.OverlayText("Perks_Text"));
                applied.Add(1);
            }
            // Every action, the pick and the three rerolls, was used at least once.
            Assert.Equal(new[] { 1, 2, 3, 4 }, applied.OrderBy(a => a));
        }
    }
}
