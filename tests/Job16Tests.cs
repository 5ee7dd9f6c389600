using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class Job16Tests
{
    readonly ITestOutputHelper output;
    public Job16Tests(ITestOutputHelper output) { this.output = output; }

    static string Label(Keypad k) { var t = Traverse.Create(k).Field("minMaxBetText").GetValue<TMPro.TextMeshPro>(); return t == null ? "null" : t.text; }

    [Fact]
    public void Explore()
    {
        using (var host = new TestHost())
        {
            for (int i = 0; i < 200 && !(ExampleHost.NetworkStatus(host.Plugin) ?? "").StartsWith("Chaos Night ready"); i++) { host.Frames(1); System.Threading.Thread.Sleep(10); }
            Traverse.Create(host.Plugin).Field("excluded").Property("Value").SetValue(string.Join(",", ChaosNight.Core.Engine.Modifiers.Select(d => d.Id).Where(id => id != "bet_it_all")));
            MoneyManager.Instance.ServerSetBalance(new BigNumber(5, 6));
            GameManager.Instance.ServerSetScene(GameState.Casino);
            host.Frames(60);
            output.WriteLine(host.Log);
            foreach (var k in UnityEngine.Object.FindObjectsByType<Keypad>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                output.WriteLine(k.name + " " + k.casinoGame + " " + Label(k));
            var keypads = UnityEngine.Object.FindObjectsByType<Keypad>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            var player = Mirror.NetworkServer.localConnection.identity.GetComponent<PlayerProfile>();
            var kp = keypads.First(k => k.casinoGame is Blackjack);
            kp.SetBetAll();
            output.WriteLine("bet " + kp.casinoGame.currentBet + " start " + kp.casinoGame.TryStartGame(player) + " bal " + MoneyManager.Instance.balance + " err " + kp.Network_errorMessage);
            host.Frames(5);
            foreach (var k in keypads) output.WriteLine(k.name + " " + k.casinoGame + " " + Label(k));
            kp.casinoGame.Payout(new BigNumber(1, 7));
            host.Frames(5);
            output.WriteLine("bal " + MoneyManager.Instance.balance);
            foreach (var k in keypads) output.WriteLine(k.name + " " + k.casinoGame + " " + Label(k));
            kp.SetBetAll();
            output.WriteLine("bet " + kp.casinoGame.currentBet + " start " + kp.casinoGame.TryStartGame(player) + " bal " + MoneyManager.Instance.balance + " err " + kp.Network_errorMessage);
            output.WriteLine(host.Log);
        }
    }
}
