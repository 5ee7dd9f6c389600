using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

public class Job27Tests
{
    internal static AllPlayersTriggerZone Zone() { return Traverse.Create(Object.FindObjectsByType<VehicleDoors>(FindObjectsSortMode.None).Single()).Field("triggerZone").GetValue<AllPlayersTriggerZone>(); }
    internal static bool Open(AllPlayersTriggerZone zone) { return zone.enabled; }
    internal static void Walk(Vector3 to) { foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values) connection.identity.transform.position = to; }
    internal static void HoldSkip(TestHost host) { Keyboard.current[Key.Space].Press(); host.Frames(70); Keyboard.current[Key.Space].Release(); host.Frames(2); }

    [Fact]
    public void LimoCalledAtHomeDepartureGuardedAndHostSkipSkipsForEveryone()
    {
        using (var host = new TestHost())
        using (var guest = new TravelGuest(host))
        {
            Assert.True(guest.Until(() => guest.Output.Contains("synchronized with host")));
            AllPlayersTriggerZone limo = Zone();
            Assert.True(guest.Until(() => Open(limo)));
            Assert.Equal(1f, Traverse.Create(limo).Field("delayBeforeEvent").GetValue<float>());
            Walk(limo.transform.position + Vector3.up);
            GameManager game = GameManager.Instance;
            Assert.True(guest.Until(() => game.HasDayStarted && NetworkServer.connections.Count == 2));
            game.Network_timer = game.DayDuration - .1f;
            Assert.True(guest.Until(() => game.daySummaryUI.gameObject.activeSelf));
            HoldSkip(host);
            Assert.Contains("Host readied the native round-summary party (2 players).", host.Log);
            Assert.False(game.daySummaryUI.gameObject.activeSelf);
            AllPlayersTriggerZone back = Zone();
            Assert.True(Open(back));
            // A casino game still running holds the departure.
            Roulette roulette = Object.FindObjectsByType<Roulette>(FindObjectsSortMode.None)[0];
            roulette.PlaceBet("red", new BigNumber(1, 0));
            Assert.True(roulette.TryStartGame(NetworkServer.localConnection.identity.GetComponent<PlayerProfile>()));
            Walk(back.transform.position + Vector3.up);
            var clock = Stopwatch.StartNew();
            guest.Until(() => clock.ElapsedMilliseconds > 2500);
            Assert.Equal("CasinoScene", SceneManager.GetActiveScene().name);
            roulette.Payout(BigNumber.Zero);
            Walk(Vector3.zero);
            host.Frames(3);
            Walk(back.transform.position + Vector3.up);
            Assert.True(guest.Until(() => SceneManager.GetActiveScene().name == "HomeScene"));
            Assert.Equal(1, game.daysPassed);
        }
    }

    [Fact]
    public void StartUpLogCarriesTheSixSelfTests()
    {
        using (var host = new TestHost())
        {
            foreach (string test in new[] { "Native round travel self-test: PASS", "Native gun shop self-test: PASS", "Native body repair self-test: PASS",
                "Native bed wake self-test: PASS", "Network completion handler self-test: PASS", "Native Home scene-ready self-test: PASS" })
                Assert.Contains(test, host.Log);
        }
    }
}
