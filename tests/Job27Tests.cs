/*
 * Drives a host and a guest process through a round's start and end. The limo is called at Home,
 * the host skips the round summary for both players, and the casino limo is held while a roulette
 * game is running. The guest-side helpers run inside the guest through Guest.Call and return their
 * answers as text, which CallUntil compares. A second test reads the host log after start-up.
 */
using System.Diagnostics;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

public class Job27Tests
{
    /// <summary>In the guest: whether its round summary shows.</summary>
    static string GuestSummary() { return GameManager.Instance.daySummaryUI.gameObject.activeSelf.ToString(); }

    /// <summary>In the guest: the departure countdown over its limo, and the delay it counts.</summary>
    static string GuestCountdown() { var zone = Traverse.Create(TestHost.LimoZone()); return zone.Field("countdownText").GetValue<TMPro.TMP_Text>().text + " " + zone.Field("delayBeforeEvent").GetValue<float>(); }

    [Fact]
    public void LimoCalledAtHomeDepartureGuardedAndHostSkipSkipsForEveryone()
    {
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            Assert.True(guest.Synchronized(), guest.Output);
            AllPlayersTriggerZone limo = TestHost.LimoZone();
            // Called at Home, with the departure delay shortened to 1 s on the plugin's next tick.
            Assert.True(guest.Until(() => limo.enabled && Traverse.Create(limo).Field("delayBeforeEvent").GetValue<float>() == 1f));
            // The guest's own countdown shows the plugin's 1 s too.
            Assert.True(guest.CallUntil("Job27Tests.GuestCountdown", "1.0 1"));
            TestHost.WalkEveryone(limo.transform.position + Vector3.up);
            GameManager game = GameManager.Instance;
            // The two connections are the host's own local one and the guest's.
            Assert.True(guest.Until(() => game.HasDayStarted && NetworkServer.connections.Count == 2));
            // Setting the timer a tenth of a second before the day's end makes it expire within
            // the next few frames.
            game.Network_timer = game.DayDuration - .1f;
            Assert.True(guest.Until(() => game.daySummaryUI.gameObject.activeSelf));
            Assert.True(guest.CallUntil("Job27Tests.GuestSummary", "True"));
            host.Press(Key.Space, 70, 2);   // held: skips the round summary
            Assert.Contains("Host readied the native round-summary party (2 players).", host.Log);
            Assert.False(game.daySummaryUI.gameObject.activeSelf);
            Assert.True(guest.CallUntil("Job27Tests.GuestSummary", "False"));
            AllPlayersTriggerZone back = TestHost.LimoZone();
            Assert.True(back.enabled);
            // A casino game still running holds the departure.
            Roulette roulette = Object.FindObjectsByType<Roulette>(FindObjectsSortMode.None)[0];
            roulette.PlaceBet("red", new BigNumber(1, 0));
            Assert.True(roulette.TryStartGame(NetworkServer.localConnection.identity.GetComponent<PlayerProfile>()));
            TestHost.WalkEveryone(back.transform.position + Vector3.up);
            var clock = Stopwatch.StartNew();
            // The return value is ignored, so this only steps the host for about 2.5 s of wall
            // time. That is longer than the 1 s departure delay set above, and afterwards the
            // scene must not have changed.
            guest.Until(() => clock.ElapsedMilliseconds > 2500);
            Assert.Equal("CasinoScene", SceneManager.GetActiveScene().name);
            roulette.Payout(BigNumber.Zero);
            // Everyone is moved off the zone and back after the payout, so they enter it anew now
            // that no game is running.
            TestHost.WalkEveryone(Vector3.zero);
            host.Frames(3);
            TestHost.WalkEveryone(back.transform.position + Vector3.up);
            Assert.True(guest.Until(() => SceneManager.GetActiveScene().name == "HomeScene"));
            Assert.Equal(1, game.daysPassed);
        }
    }

    [Fact]
    public void StartUpLogCarriesTheSixSelfTests()
    {
        using (var host = new TestHost())
        {
            // Each of the six PASS lines must appear somewhere in the log written during start-up;
            // their order is not checked.
            foreach (string test in new[] { "Native round travel self-test: PASS", "Native gun shop self-test: PASS", "Native body repair self-test: PASS",
                "Native bed wake self-test: PASS", "Network completion handler self-test: PASS", "Native Home scene-ready self-test: PASS" })
                Assert.Contains(test, host.Log);
        }
    }
}
