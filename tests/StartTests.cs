/*
 * Checks plugin start-up. An unverified game build holds chaos gameplay and applies no patches. A
 * verified build logs, writes its config and applies patches, which are removed again on dispose.
 */
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void UnverifiedGameBuildHoldsChaosAndAppliesNoPatch()
    {
        using (var host = new TestHost(answerVerifyGame: false))
        {
            host.Frames(2);
            Assert.Equal("This game build has not been verified. Chaos gameplay is held.", ExampleHost.OverlayText("Overlay_Status"));
            Assert.False(TestHost.PluginPatchesApplied);
        }
    }

    [Fact]
    public void LoadBindsSettingsAndAppliesPatches()
    {
        using (var host = new TestHost())
        {
            host.Frames(2);
            Assert.Contains("loaded; game API verified", host.Log);
            // Intensity = 5 is the value written into the fresh config file.
            Assert.Contains("Intensity = 5", File.ReadAllText(Path.Combine(host.Root, "config", ChaosNight.Plugin.Guid + ".cfg")));
            Assert.True(TestHost.PluginPatchesApplied);
        }
        Assert.False(TestHost.PluginPatchesApplied);
    }
}
