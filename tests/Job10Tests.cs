using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using ChaosNight;
using HarmonyLib;
using Mirror;
using Mirror.FizzySteam;
using Xunit;

public class Job10Tests
{
    [Fact]
    public void SameVersionGuestMirrorsTheHostView()
    {
        using (var host = new TestHost())
        using (var guest = new JoinedGuest(host, null))
        {
            Assert.True(guest.Until(() => guest.Output.Contains("Network status: Chaos Night synchronized with host")), guest.Output);
            GameManager.Instance.ServerSetScene(GameState.Casino);
            Assert.True(guest.Until(() => host.Log.Contains("Chaos day started")), host.Log);
            foreach (string name in new[] { "Overlay_Title", "Hud_Modifiers", "Goal_Text" })
                Assert.True(guest.Until(() => guest.Text(name) == ExampleHost.OverlayText(name)), name + ": " + ExampleHost.OverlayText(name) + "\n" + guest.Output);
        }
    }

    [Theory]
    [InlineData("version=0.6.3")]
    [InlineData("none")]
    public void OtherOrNoVersionHoldsTheGuestViewAndSuspendsTheDay(string mode)
    {
        using (var host = new TestHost())
        using (var guest = new JoinedGuest(host, mode))
        {
            string refused = mode == "none" ? "(0/1 guests ready)" : "Chaos Night disabled: incompatible mod versions or content";
            Assert.True(guest.Until(() => (ExampleHost.NetworkStatus(host.Plugin) ?? "").Contains(refused)), ExampleHost.NetworkStatus(host.Plugin));
            GameManager.Instance.ServerSetScene(GameState.Casino);
            Assert.True(guest.Until(() => host.Log.Contains("Chaos held for native day 1")), host.Log);
            Assert.True(guest.Until(() => ExampleHost.OverlayText("Overlay_Status") == "Paused until next day. Check everyone's mod version."), ExampleHost.OverlayText("Overlay_Status"));
            if (mode != "none")
                Assert.True(guest.Until(() => guest.Text("Goal_Text") == "Paused. Everyone needs the same Chaos Night version."), guest.Output);
        }
    }
}

/// <summary>
/// A guest: the example host joining the test's host from a second process. Mode "version=V"
/// makes its plugin say version V in its hello, "none" starts it without the plugin
/// (through StartupHook below).
/// </summary>
sealed class JoinedGuest : IDisposable
{
    readonly TestHost host;
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    public JoinedGuest(TestHost host, string mode)
    {
        this.host = host;
        string dll = Path.Combine(AppContext.BaseDirectory, "ChaosNight.Example.dll");
        var start = new ProcessStartInfo("dotnet", "\"" + dll + "\" --root \"" + host.Root + "-guest\" --join 127.0.0.1:" + FizzySteamworks.Port)
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        if (mode != null)
        {
            start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(JoinedGuest).Assembly.Location;
            start.Environment["CHAOSNIGHT_TEST_GUEST"] = mode;
        }
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Send(string command) { process.StandardInput.WriteLine(command); }

    /// <summary>The guest's overlay text with that name (null when the guest does not answer).</summary>
    public string Text(string name)
    {
        int from = Output.Length;
        Send("text " + name);
        string prefix = "text " + name + ": ", answer = null;
        Until(() => (answer = Answer(from, prefix)) != null, 5000);
        return answer;
    }

    string Answer(int from, string prefix)
    {
        foreach (string line in Output.Substring(from).Split('\n'))
            if (line.StartsWith(prefix)) return line.Substring(prefix.Length).TrimEnd('\r');
        return null;
    }

    /// <summary>Steps the host while the guest works, until the condition holds or the time passes.</summary>
    public bool Until(Func<bool> condition, int milliseconds = 20000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > milliseconds) return false;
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

/// <summary>
/// Runs in a guest process started by JoinedGuest (DOTNET_STARTUP_HOOKS): "version=V" patches the
/// plugin's hello to carry version V; "none" keeps the plugin from starting at all.
/// </summary>
internal static class StartupHook
{
    public static void Initialize()
    {
        string mode = Environment.GetEnvironmentVariable("CHAOSNIGHT_TEST_GUEST") ?? "";
        var harmony = new Harmony("tests.guest");
        if (mode.StartsWith("version="))
            harmony.Patch(AccessTools.Method("ChaosNight.ChaosNetwork:WriteHello"), new HarmonyMethod(typeof(StartupHook), nameof(OtherVersion)));
        else if (mode == "none")
            foreach (string method in new[] { "Awake", "Update", "LateUpdate", "OnGUI", "OnDestroy" })
                harmony.Patch(AccessTools.Method(typeof(Plugin), method), new HarmonyMethod(typeof(StartupHook), nameof(Skip)));
    }

    static void OtherVersion(object[] __args)
    {
        object message = __args[1];
        AccessTools.Field(message.GetType(), "Version").SetValue(message, Environment.GetEnvironmentVariable("CHAOSNIGHT_TEST_GUEST").Substring(8));
        __args[1] = message;
    }

    static bool Skip() { return false; }
}
