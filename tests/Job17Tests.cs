using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class Job17Tests
{
    readonly ITestOutputHelper output;
    public Job17Tests(ITestOutputHelper output) { this.output = output; }
    static string Label(Keypad k) { var t = Traverse.Create(k).Field("minMaxBetText").GetValue<TMPro.TextMeshPro>(); return t == null ? "null" : t.text.Replace("\n", " | "); }

    [Fact]
    public void Explore()
    {
        using (var host = new TestHost())
        {
            for (int i = 0; i < 200 && !(ExampleHost.NetworkStatus(host.Plugin) ?? "").StartsWith("Chaos Night ready"); i++) { host.Frames(1); System.Threading.Thread.Sleep(10); }
            GameManager.Instance.ServerSetScene(GameState.Casino);
            host.Frames(60);
            var keypads = UnityEngine.Object.FindObjectsByType<Keypad>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var k in keypads) output.WriteLine(k.name + " " + k.casinoGame + " " + Label(k) + " r" + k.renderRequests + " srv " + k.isServer);
            foreach (var k in keypads) k.casinoGame.maxBet = new BigNumber(2, 6);
            AccessTools.PropertySetter(typeof(GameManager), "currentQuota").Invoke(GameManager.Instance, new object[] { new BigNumber(7, 3) });
            host.Frames(2);
            foreach (var k in keypads) output.WriteLine(k.name + " " + k.casinoGame + " " + Label(k) + " r" + k.renderRequests);
            var roul = keypads.First(k => k.casinoGame is Roulette).casinoGame; roul.maxBet = new BigNumber(3, 6);
            keypads[0].SetCasinoGame(roul);
            foreach (var k in keypads) output.WriteLine(k.name + " " + k.casinoGame + " " + Label(k) + " r" + k.renderRequests);
            output.WriteLine(host.Log);
        }
    }
}
