using System;
using System.IO;
using System.Linq;
using ChaosNight;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plugin in this process through the example host, in a fresh folder; Dispose stops it.</summary>
public sealed class TestHost : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "chaosnight-tests", Guid.NewGuid().ToString("N"));
    public readonly Plugin Plugin;

    public TestHost(bool answerVerifyGame = true)
    {
        Plugin = ExampleHost.Start(Root, 76561190000000001, null, 0, answerVerifyGame);
    }

    public void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Step(); }

    public string Log => File.Exists(Path.Combine(Root, "LogOutput.log")) ? File.ReadAllText(Path.Combine(Root, "LogOutput.log")) : "";

    public static bool PluginPatchesApplied => Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));

    public void Dispose() { ExampleHost.Stop(); }
}
