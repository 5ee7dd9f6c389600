using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Mirror.FizzySteam;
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
                GameManager.Instance.ServerSetScene(GameState.Casino);
                for (int f = 0; f < 600 && !GameManager.Instance.HasDayStarted; f++) host.Frames(1);
                host.Frames(20);
                MoneyManager.Instance.ServerSetBalance(GameManager.Instance.currentQuota * 2);
                GameManager.Instance.ProgressGame();
                host.Frames(40);
            }
            string choice = ExampleHost.OverlayText("Action_1_0_Label").Split('\n')[0];
            Assert.DoesNotContain(choice, ExampleHost.OverlayText("Perks_Text"));
            using (var guest = new TravelGuest(host))
            {
                Assert.True(guest.Until(() => guest.Output.Contains("synchronized with host")));
                guest.Send("press Tab");
                guest.Send("click Action_1_0");
                Assert.True(guest.Until(() => ExampleHost.OverlayText("Perks_Text").StartsWith(choice)), guest.Output);
            }
        }
    }
}

/// <summary>A guest: the example host joining this test's host from a second process.</summary>
sealed class TravelGuest : IDisposable
{
    readonly TestHost host;
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    public TravelGuest(TestHost host)
    {
        this.host = host;
        string dll = Path.Combine(AppContext.BaseDirectory, "ChaosNight.Example.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --root \"" + host.Root + "-guest\" --join 127.0.0.1:" + FizzySteamworks.Port)
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Send(string command) { process.StandardInput.WriteLine(command); }

    /// <summary>Steps the host while the guest works, until the condition holds or 30 s pass.</summary>
    public bool Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > 30000) return false;
            host.Frames(1);
            Thread.Sleep(5);
        }
        return true;
    }

    public void Dispose()
    {
        try { process.Kill(); } catch (InvalidOperationException) { }
        process.WaitForExit();
        process.Dispose();
    }
}
