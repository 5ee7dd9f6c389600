using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ChaosNight;
using HarmonyLib;
using Mirror;
using Mirror.FizzySteam;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plugin in this process through the example host, in a fresh folder; Dispose stops it.</summary>
public sealed class TestHost : IDisposable
{
    public const ulong HostId = 76561190000000001, GuestId = 76561190000000002;

    public readonly string Root = Path.Combine(Path.GetTempPath(), "chaosnight-tests", Guid.NewGuid().ToString("N"));
    public readonly Plugin Plugin;

    public TestHost(bool answerVerifyGame = true)
    {
        Plugin = ExampleHost.Start(Root, HostId, null, 0, answerVerifyGame);
    }

    public void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Step(); }

    public string Log => File.Exists(Path.Combine(Root, "LogOutput.log")) ? File.ReadAllText(Path.Combine(Root, "LogOutput.log")) : "";

    public static bool PluginPatchesApplied => Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));

    /// <summary>Steps (10 ms apart, at most 300 frames) until the plugin's network says "Chaos Night ready".</summary>
    public void WaitReady() { for (int i = 0; i < 300 && !(ExampleHost.NetworkStatus(Plugin) ?? "").StartsWith("Chaos Night ready"); i++) { Frames(1); Thread.Sleep(10); } }

    /// <summary>Sets the host's setting (a field of the plugin holding a config entry), as its .cfg entry would.</summary>
    public void Setting(string entry, object value) { Traverse.Create(Plugin).Field(entry).Property("Value").SetValue(value); }

    /// <summary>Excludes every modifier but that one (the host's DisabledModifiers setting).</summary>
    public void OnlyModifier(string id) { Setting("excluded", string.Join(",", ChaosNight.Core.Engine.Modifiers.Select(m => m.Id).Where(m => m != id))); }

    /// <summary>Sends everyone to the casino, steps until the day has started (at most 600 frames), then settle frames more.</summary>
    public void Casino(int settle)
    {
        GameManager.Instance.ServerSetScene(GameState.Casino);
        for (int f = 0; f < 600 && !GameManager.Instance.HasDayStarted; f++) Frames(1);
        Frames(settle);
    }

    /// <summary>Holds the key down for held frames, lets go and steps after frames more.</summary>
    public void Press(Key key, int held = 1, int after = 1) { Keyboard.current[key].Press(); Frames(held); Keyboard.current[key].Release(); Frames(after); }

    /// <summary>The local player looks at the named object and presses E.</summary>
    public void Interact(string name)
    {
        NetworkClient.localPlayer.GetComponent<PlayerInteract>().hovered = GameObject.Find(name).GetComponent<IInteractable>();
        Press(Key.E);
    }

    /// <summary>The component of that type on the object with that name, shown or hidden (an overlay control, say), or null.</summary>
    public static T Find<T>(string name) where T : Component => UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(c => c.name == name);

    public static PlayerProfile Player(ulong steamId) => UnityEngine.Object.FindObjectsByType<PlayerProfile>(FindObjectsSortMode.None).First(p => p.steamId == steamId);

    /// <summary>The trigger zone of the scene's limo doors.</summary>
    public static AllPlayersTriggerZone LimoZone() => Traverse.Create(UnityEngine.Object.FindObjectsByType<VehicleDoors>(FindObjectsSortMode.None).Single()).Field("triggerZone").GetValue<AllPlayersTriggerZone>();

    /// <summary>Puts every connected player there.</summary>
    public static void WalkEveryone(Vector3 to) { foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values) connection.identity.transform.position = to; }

    public void Dispose() { ExampleHost.Stop(); }
}

/// <summary>
/// A guest: the example started as a second process joining the test's host; it reads the guest's
/// output and steps the host while it waits. A version makes the guest's plugin say that version in
/// its hello; Call runs a test method inside the guest process (both through StartupHook below).
/// </summary>
public sealed class Guest : IDisposable
{
    readonly TestHost host;
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();
    readonly List<string> lines = new List<string>();
    int read;
    public readonly string Root;

    public Guest(TestHost host, ulong steamId = TestHost.GuestId, string version = null)
    {
        this.host = host;
        Root = host.Root + "-" + steamId;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "ChaosNight.Example.dll"), "--root", Root, "--steam-id", steamId.ToString(), "--join", "127.0.0.1:" + FizzySteamworks.Port })
            start.ArgumentList.Add(arg);
        start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(Guest).Assembly.Location;
        if (version != null) start.Environment["CHAOSNIGHT_TEST_VERSION"] = version;
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) { output.AppendLine(e.Data); lines.Add(e.Data); } };
        process.BeginOutputReadLine();
    }

    /// <summary>All the guest printed so far.</summary>
    public string Output { get { lock (output) return output.ToString(); } }

    public void Send(string command) { process.StandardInput.WriteLine(command); }

    /// <summary>Steps the host (5 ms apart) while the guest works, until the condition holds or the time passes; whether it held.</summary>
    public bool Until(Func<bool> condition, int milliseconds = 30000)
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

    /// <summary>Steps the host in real time, so the guest keeps pace.</summary>
    public void Frames(int count) { for (int i = 0; i < count; i++) { host.Frames(1); Thread.Sleep(16); } }

    /// <summary>Steps in real time until done holds (at most 1800 frames); whether it does.</summary>
    public bool InRealTime(Func<bool> done) { for (int i = 0; i < 1800 && !done(); i++) Frames(1); return done(); }

    /// <summary>Waits (30 s) until the guest prints that it is synchronized with the host.</summary>
    public bool Synchronized() { return Until(() => Output.Contains("Network status: Chaos Night synchronized with host")); }

    /// <summary>Waits until the guest is synchronized and the host counts it as a compatible guest.</summary>
    public bool Joined()
    {
        if (WaitFor("Network status: Chaos Night synchronized") == null) return false;
        Func<bool> ready = () => ExampleHost.NetworkStatus(host.Plugin) == "Chaos Night ready (1 compatible guests)";
        // The party can drop out of ready for a moment while the new guest settles; it has joined once it stays ready.
        if (!InRealTime(ready)) return false;
        Frames(60);
        return InRealTime(ready);
    }

    /// <summary>Steps the host until the guest prints a line starting with text after the last line read here; that line, or null after 60 s.</summary>
    public string WaitFor(string text) { return WaitFor(line => line.StartsWith(text, StringComparison.Ordinal), 60000); }

    string WaitFor(Predicate<string> match, int milliseconds)
    {
        string found = null;
        Until(() => { lock (output) for (; found == null && read < lines.Count; read++) if (match(lines[read])) found = lines[read]; return found != null; }, milliseconds);
        return found;
    }

    /// <summary>Sends a command ("press KEY", "click NAME", "type NAME TEXT", "text NAME") and returns the guest's reply line (null when it does not answer in time).</summary>
    public string Reply(string command, int milliseconds = 5000)
    {
        string name = command.Split(' ')[1];
        lock (output) read = lines.Count;
        Send(command);
        return WaitFor(line => line.StartsWith("text " + name + ": ") || line.StartsWith("called " + name + ": ") || Array.Exists(new[] { "pressed ", "clicked ", "typed ", "not interactable ", "no button ", "no field " }, reply => line == reply + name), milliseconds);
    }

    /// <summary>The first line of the guest's overlay text with that name.</summary>
    public string Text(string name)
    {
        string line = Reply("text " + name);
        return line == null ? null : line.Substring(("text " + name + ": ").Length);
    }

    /// <summary>Runs the static method ("Class.Method", with no argument or one string) of these tests in the guest's frame loop and returns what it returned (null when it does not answer in time).</summary>
    public string Call(string method, string argument = null)
    {
        string line = Reply("call " + method + (argument == null ? "" : " " + argument), 60000);
        return line == null ? null : line.Substring(("called " + method + ": ").Length);
    }

    /// <summary>Steps the host until the guest's method returns expected (at most 60 s); whether it did.</summary>
    public bool CallUntil(string method, string expected) { var clock = Stopwatch.StartNew(); while (Call(method) != expected) if (clock.ElapsedMilliseconds > 60000) return false; return true; }

    /// <summary>Plays an example command on the guest and returns its reply, waiting up to 60 s ("text NAME" gives the whole text).</summary>
    public string Command(string command)
    {
        string reply = Reply(command, 60000);
        if (reply == null || !command.StartsWith("text ")) return reply;
        // A text of several lines comes as several lines of output.
        Thread.Sleep(50);
        lock (output)
            for (; read < lines.Count && !Regex.IsMatch(lines[read], @"^(\[|text |pressed |clicked |typed |no |not |unknown |Network status|Overlay status)"); read++)
                reply += "\n" + lines[read];
        return reply.Substring(reply.IndexOf(": ", StringComparison.Ordinal) + 2);
    }

    public void Dispose()
    {
        try { process.Kill(); } catch (InvalidOperationException) { }
        process.WaitForExit();
        process.Dispose();
    }
}

/// <summary>Runs in a guest process (DOTNET_STARTUP_HOOKS): adds the example command "call Class.Method"; with a version, patches the plugin's hello to carry it.</summary>
internal static class StartupHook
{
    public static void Initialize()
    {
        var harmony = new Harmony("tests.guest");
        harmony.Patch(AccessTools.Method(typeof(ExampleHost), "Command"), new HarmonyMethod(typeof(StartupHook), nameof(Call)));
        if (Environment.GetEnvironmentVariable("CHAOSNIGHT_TEST_VERSION") != null)
            harmony.Patch(AccessTools.Method(typeof(Plugin).Assembly.GetType("ChaosNight.ChaosNetwork"), "WriteHello"), new HarmonyMethod(typeof(StartupHook), nameof(OtherVersion)));
    }

    static bool Call(string line, ref string __result)
    {
        if (!line.StartsWith("call ")) return true;
        string[] words = line.Split(' ', 3);
        string method = words[1];
        int dot = method.LastIndexOf('.');
        try { __result = "called " + method + ": " + typeof(StartupHook).Assembly.GetType(method.Substring(0, dot)).GetMethod(method.Substring(dot + 1), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(null, words.Length > 2 ? new object[] { words[2] } : null); }
        catch (Exception error) { __result = "called " + method + ": " + error.GetBaseException().Message; }
        __result = __result.Replace("\n", "\\n");
        return false;
    }

    static void OtherVersion(object[] __args)
    {
        object message = __args[1];
        AccessTools.Field(message.GetType(), "Version").SetValue(message, Environment.GetEnvironmentVariable("CHAOSNIGHT_TEST_VERSION"));
        __args[1] = message;
    }
}
