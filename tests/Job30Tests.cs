using System;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class Job30Tests
{
    static bool faulted;
    static void Fault() { if (!faulted) { faulted = true; throw new InvalidOperationException("integration fault"); } }

    /// <summary>In the guest: its HUD's height and the rows of its upgrade panel.</summary>
    static string GuestPanel() { return TestHost.Find<RectTransform>("Hud").anchoredPosition.y.ToString("0") + " " + TestHost.Find<RectTransform>("UpgradePanel").GetChild(0).childCount; }

    [Fact]
    public void HudSitsBelowTheGamePanelsAndLeavesTheChallengeListAfterAFault()
    {
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            Assert.True(guest.Joined());
            GameManager.Instance.ServerSetScene(GameState.Casino);
            Assert.True(guest.Until(() => GameManager.Instance.HasDayStarted));
            host.Frames(40);
            RectTransform hud = TestHost.Find<RectTransform>("Hud");
            Assert.Equal(-328.32f, hud.anchoredPosition.y, 2);
            Challenge challenge = ScriptableObject.CreateInstance<Challenge>();
            Extensions.NetworkSingleton<ChallengeManager>.Instance.ServerActivateChallenge(challenge);
            Extensions.NetworkSingleton<UpgradeManager>.Instance.ServerSetUpgrade(TestHost.HostId, UpgradeType.Luck, 2);
            host.Frames(40);
            Assert.StartsWith("Chaos goal: ", ExampleHost.OverlayText("ChaosNight_ChallengeEntry"));
            Assert.Same(TestHost.Find<RectTransform>("ChallengeList"), TestHost.Find<RectTransform>("ChaosNight_ChallengeEntry").parent);
            // The guest's own list gets the entry when the host's challenges change.
            Assert.True(guest.Until(() => (guest.Text("ChaosNight_ChallengeEntry") ?? "").StartsWith("Chaos goal: ")));
            // The upgrade panel reaches 430 units down the 1080-high canvas: the HUD starts 8 below it.
            Assert.Equal(-438f, hud.anchoredPosition.y, 2);
            Assert.True(hud.gameObject.activeSelf);
            // The guest's upgrades fill its own panel and its HUD moves below it; a reset clears the panel there.
            Assert.Equal("-328 0", guest.Call("Job30Tests.GuestPanel"));
            Extensions.NetworkSingleton<UpgradeManager>.Instance.ServerSetUpgrade(TestHost.GuestId, UpgradeType.MoveSpeed, 2);
            Extensions.NetworkSingleton<UpgradeManager>.Instance.ServerSetUpgrade(TestHost.GuestId, UpgradeType.Interest, 1);
            Assert.True(guest.CallUntil("Job30Tests.GuestPanel", "-438 2"), guest.Call("Job30Tests.GuestPanel"));
            Extensions.NetworkSingleton<UpgradeManager>.Instance.ServerResetAllUpgradesToDefaults();
            Assert.True(guest.CallUntil("Job30Tests.GuestPanel", "-328 0"), guest.Call("Job30Tests.GuestPanel"));

            var harmony = new Harmony("test.job30");
            faulted = false;
            harmony.Patch(AccessTools.Method(typeof(ChaosNight.Plugin).Assembly.GetType("ChaosNight.ChaosRoundTravel"), "Tick"), new HarmonyMethod(typeof(Job30Tests), nameof(Fault)));
            try { host.Frames(40); } finally { harmony.UnpatchSelf(); }
            Assert.Contains("Native additions held after an integration error: integration fault", host.Log);
            Assert.Null(TestHost.Find<RectTransform>("ChaosNight_ChallengeEntry"));
            // The game redraws its list later in the session: the entry stays away.
            Extensions.NetworkSingleton<ChallengeManager>.Instance.ServerActivateChallenge(challenge);
            host.Frames(40);
            Assert.Null(TestHost.Find<RectTransform>("ChaosNight_ChallengeEntry"));
        }
    }
}
