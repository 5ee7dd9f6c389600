using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Mirror.FizzySteam;
using Xunit;

/// <summary>A guest: the example started as a second process joining the test host; the host steps while it waits.</summary>
internal sealed class JobGuest : IDisposable
{
    readonly TestHost host;
    readonly Process process;
    readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
    public readonly string Root;

    public JobGuest(TestHost host)
    {
        this.host = host;
        Root = host.Root + "-guest";
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "ChaosNight.Example.dll"), "--root", Root, "--join", "127.0.0.1:" + FizzySteamworks.Port })
            start.ArgumentList.Add(arg);
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
        process.BeginOutputReadLine();
    }

    /// <summary>Steps the host until the guest prints a line starting with text; that line, or null after 30 s.</summary>
    public string WaitFor(string text)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 30; Thread.Sleep(5))
        {
            while (lines.TryDequeue(out string line)) if (line.StartsWith(text, StringComparison.Ordinal)) return line;
            host.Frames(1);
        }
        return null;
    }

    /// <summary>Plays an example command on the guest and returns its reply ("text NAME" gives the text).</summary>
    public string Command(string command)
    {
        string[] words = command.Split(' ');
        process.StandardInput.WriteLine(command);
        string reply = WaitFor((words[0] == "text" ? "text " : words[0].TrimEnd('e') + "ed ") + words[1]);
        return reply != null && words[0] == "text" ? reply.Substring(reply.IndexOf(": ", StringComparison.Ordinal) + 2) : reply;
    }

    public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }
}

public class Job13Tests
{
    [Fact]
    public void FreshRunBringsEveryoneHomeOnTheDayWithTheCash()
    {
        using (var host = new TestHost())
        using (var guest = new JobGuest(host))
        {
            Assert.NotNull(guest.WaitFor("Network status: Chaos Night synchronized with host"));
            ExampleHost.Command("press Tab");
            ExampleHost.Command("click Tab_1");
            ExampleHost.Command("type FreshRun_Day 0");
            ExampleHost.Command("click FreshRun_Start");
            Assert.Equal("Enter a whole day from 1 to 9999.", ExampleHost.OverlayText("FreshRun_Hint"));
            ExampleHost.Command("type FreshRun_Day 12");
            ExampleHost.Command("type FreshRun_Cash 1,5K");
            ExampleHost.Command("click FreshRun_Start");
            Assert.Equal("Enter cash such as 1000, 1.5K or 2M. Use a decimal point; zero is allowed.", ExampleHost.OverlayText("FreshRun_Hint"));
            ExampleHost.Command("type FreshRun_Cash 1.5K");
            ExampleHost.Command("click FreshRun_Start");
            Assert.NotNull(guest.WaitFor("[Info:Chaos Night] Native Home scene-ready cache renewed"));
            host.Frames(60);
            Assert.Equal(GameState.Home, GameManager.Instance.state);
            Assert.Equal(11, GameManager.Instance.daysPassed);
            Assert.Equal(new BigNumber(1.5, 3), MoneyManager.Instance.balance);
            Assert.Equal("Ready in bed on day 12.", ExampleHost.OverlayText("FreshRun_Hint"));
            Assert.Equal("Ready in bed on day 12.", guest.Command("text FreshRun_Hint"));
        }
    }
}
