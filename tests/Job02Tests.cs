/*
 * Tests that the settings overlay and F9 write the BepInEx-style .cfg file, and that a guest
 * changes only its local settings. Cfg flattens the file into one line with its comment and blank
 * lines removed, so the whole file can be checked with one string compare. The first test also
 * restarts the game on the same folder to show that the hidden HUD is read back at start.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class Job02Tests
{
    static string Cfg(string root)
    {
        // Keeps only lines that are not empty and do not start with '#', joined by spaces; the
        // empty DisabledModifiers value leaves two spaces in the result.
        return string.Join(" ", File.ReadAllLines(Path.Combine(root, "config", ChaosNight.Plugin.Guid + ".cfg")).Where(l => l.Length > 0 && l[0] != '#'));
    }

    [Fact]
    public void OverlaySettingsAndF9PersistInTheCfgAndF9IsRemembered()
    {
        string root;
        using (var host = new TestHost())
        {
            root = host.Root;
            host.Frames(5);
            ExampleHost.Command("press Tab");
            // Each of the six toggles is flipped from whatever state it starts in.
            foreach (string key in new[] { "enabled", "closingtime", "contracts", "negatives", "timednegatives", "reducedmotion" })
                TestHost.Find<Toggle>("Setting_" + key).isOn = !TestHost.Find<Toggle>("Setting_" + key).isOn;
            TestHost.Find<Slider>("Setting_intensity").value = 8;
            TestHost.Find<Slider>("Setting_jackpot").value = 12;
            TestHost.Find<Slider>("Setting_bonuscap").value = 20;
            TestHost.Find<Slider>("Setting_riskChance").value = 70;
            TestHost.Find<Slider>("Setting_penaltyseverity").value = 3;
            host.Frames(30);
            // The bonus cap slider value 20 is stored as 0.2.
            Assert.Equal("[Host] Enabled = false Intensity = 8 JackpotPercent = 12 BonusCap = 0.2 ClosingTime = false Contracts = false NegativeModifiers = false RiskDayPercent = 70 TimedNegativeTasks = true PenaltySeverity = 3 DirectorSeed = 0 DisabledModifiers =  [Local] ReducedMotion = true ShowHud = true", Cfg(root));
            ExampleHost.Command("click Setting_preset_1");
            host.Frames(30);
            // Preset 1 overwrites the intensity, jackpot and bonus cap values just written.
            Assert.Contains("Intensity = 7 JackpotPercent = 10 BonusCap = 0.45", Cfg(root));
            Assert.Equal("Preset: Party", ExampleHost.OverlayText("Setting_preset_Label"));
            Assert.True(TestHost.Find<RectTransform>("Hud").gameObject.activeSelf);
            ExampleHost.Command("press F9");
            host.Frames(2);
            // F9 hides the HUD and writes ShowHud = false at once.
            Assert.False(TestHost.Find<RectTransform>("Hud").gameObject.activeSelf);
            Assert.EndsWith("ShowHud = false", Cfg(root));
        }
        // The next start on this computer keeps the HUD hidden.
        ExampleHost.Start(root, 76561190000000001, null, 0);
        try
        {
            for (int i = 0; i < 5; i++) EngineLoop.Step();
            Assert.False(TestHost.Find<RectTransform>("Hud").gameObject.activeSelf);
            Assert.False(TestHost.Find<Toggle>("Setting_hudvisible").isOn);
        }
        finally { ExampleHost.Stop(); }
    }

    [Fact]
    public void GuestChangesOnlyItsLocalSettings()
    {
        using (var host = new TestHost())
        {
            host.Frames(5);
            string guestRoot;
            using (var guest = new Guest(host))
            {
                guestRoot = guest.Root;
                Assert.True(guest.Synchronized(), guest.Output);
                // The guest tries a host preset and F9, then asks for the note text.
                foreach (string command in new[] { "press Tab", "click Setting_preset_2", "press F9", "text Settings_HostNote" }) guest.Send(command);
                Assert.True(guest.Until(() => guest.Output.Contains("text Settings_HostNote: Only the host can change these.")), guest.Output);
                Assert.True(guest.Until(() => Cfg(guestRoot).EndsWith("ShowHud = false")), guest.Output);
            }
            // The preset click did not rewrite the host section of the guest's own .cfg.
            Assert.Contains("Intensity = 5 JackpotPercent = 3 BonusCap = 0.35", Cfg(guestRoot));
        }
    }
}
