// The start: plays the host game and its loader for the plugin, on the stand-ins under stubs/.
// The stand-in game cannot carry the verified game build's hash, so this start answers the
// plugin's VerifyGame for the stand-in build (a Harmony prefix); everything after that check runs as written.
using System;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using ChaosNight;
using HarmonyLib;
using Mirror;
using Mirror.FizzySteam;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class ExampleHost
{
    static Harmony verifyAnswer;

    /// <summary>Launches the game and lets the loader create the plugin, then hosts HomeScene (join == null) or joins "127.0.0.1:PORT" as a guest.</summary>
    public static Plugin Start(string root, ulong steamId, string join, int port, bool answerVerifyGame = true)
    {
        Paths.SetRoot(root);
        SaveManager.SaveRoot = Path.Combine(root, "saves");
        SteamUser.LocalSteamId = steamId;
        FizzySteamworks.Port = port;
        if (answerVerifyGame && verifyAnswer == null)
        {
            verifyAnswer = new Harmony("example.verifygame");
            verifyAnswer.Patch(AccessTools.Method(typeof(Plugin), "VerifyGame"), new HarmonyMethod(typeof(ExampleHost), nameof(StandInBuildVerified)));
        }
        else if (!answerVerifyGame && verifyAnswer != null) { verifyAnswer.UnpatchSelf(); verifyAnswer = null; }
        GameBoot.CreateManagers();
        Plugin plugin = (Plugin)Chainloader.LoadPlugins(typeof(Plugin).Assembly)[0];
        GameObject net = new GameObject("NetworkManager");
        UnityEngine.Object.DontDestroyOnLoad(net);
        net.AddComponent<FizzySteamworks>();
        CustomNetworkManager manager = net.AddComponent<CustomNetworkManager>();
        if (join == null)
        {
            manager.StartHost();
            manager.ServerChangeScene("HomeScene");
            SaveManager.Instance.OpenSave("Run1");
        }
        else
        {
            manager.networkAddress = join;
            manager.StartClient();
        }
        EngineLoop.Step();
        return plugin;
    }

    static bool StandInBuildVerified(ref bool __result) { __result = true; return false; }

    /// <summary>Leaves the session and clears the engine, so another Start begins clean.</summary>
    public static void Stop()
    {
        if (NetworkManager.singleton != null) NetworkManager.singleton.StopHost();
        EngineLoop.Reset();
        Chainloader.Reset();
    }

    static void Main(string[] args)
    {
        string join = Arg(args, "--join", null);
        string root = Path.GetFullPath(Arg(args, "--root", Path.Combine("run", join == null ? "host" : "guest")));
        ulong steamId = ulong.Parse(Arg(args, "--steam-id", join == null ? "76561190000000001" : "76561190000000002"));
        int port = int.Parse(Arg(args, "--port", join != null && join.Contains(':') ? join.Substring(join.LastIndexOf(':') + 1) : "7777"));
        int frames = int.Parse(Arg(args, "--frames", "0"));
        Plugin plugin = Start(root, steamId, join, port);
        bool stop = false;
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop = true; };
        string status = null, network = null;
        var commands = new System.Collections.Concurrent.ConcurrentQueue<string>();
        new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) commands.Enqueue(line); }) { IsBackground = true }.Start();
        for (int frame = 1; !stop && (frames == 0 || frame <= frames); frame++)
        {
            while (commands.TryDequeue(out string command)) Console.WriteLine(Command(command));
            EngineLoop.Step();
            if (NetworkStatus(plugin) != network) Console.WriteLine("Network status: " + (network = NetworkStatus(plugin)));
            if (OverlayText("Overlay_Status") != status) Console.WriteLine("Overlay status: " + (status = OverlayText("Overlay_Status")));
            Thread.Sleep(16);
        }
        Stop();
    }

    /// <summary>
    /// The player at this computer: "press KEY" (a key of UnityEngine.InputSystem.Key, released a
    /// frame later), "click NAME" (a button of the overlay), "type NAME TEXT" (an input field),
    /// "text NAME" (prints an overlay text).
    /// </summary>
    public static string Command(string line)
    {
        string[] words = line.Trim().Split(' ', 3);
        string name = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "press":
                UnityEngine.InputSystem.Controls.KeyControl key = UnityEngine.InputSystem.Keyboard.current[Enum.Parse<UnityEngine.InputSystem.Key>(name, true)];
                key.Press(); EngineLoop.Step(); key.Release();
                return "pressed " + name;
            case "click":
                foreach (UnityEngine.UI.Button button in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (button.name == name) { if (!button.interactable) return "not interactable " + name; button.onClick.Invoke(); return "clicked " + name; }
                return "no button " + name;
            case "type":
                foreach (UnityEngine.UI.InputField field in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.InputField>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (field.name == name) { field.text = words.Length > 2 ? words[2] : ""; return "typed " + name; }
                return "no field " + name;
            case "text":
                return "text " + name + ": " + OverlayText(name);
        }
        return "unknown command " + words[0];
    }

    /// <summary>The plugin's network status (ChaosNetwork.Status), or null before its network starts.</summary>
    public static string NetworkStatus(Plugin plugin)
    {
        Traverse network = Traverse.Create(plugin).Field("network");
        return network.GetValue() == null ? null : network.Property("Status").GetValue<string>();
    }

    /// <summary>The current text of the plugin's overlay element with that name, shown or not.</summary>
    public static string OverlayText(string name)
    {
        foreach (UnityEngine.UI.Text text in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (text.name == name) return text.text;
        return null;
    }

    static string Arg(string[] args, string name, string fallback)
    {
        int at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
    }
}
