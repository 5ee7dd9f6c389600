using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class Job18Tests
{
    readonly ITestOutputHelper output;
    public Job18Tests(ITestOutputHelper output) { this.output = output; }

    [Fact]
    public void Explore()
    {
        using (var host = new TestHost())
        {
            for (int i = 0; i < 200 && !(ExampleHost.NetworkStatus(host.Plugin) ?? "").StartsWith("Chaos Night ready"); i++) { host.Frames(1); System.Threading.Thread.Sleep(10); }
            GameManager.Instance.ServerSetScene(GameState.Casino);
            host.Frames(30);
            var player = Mirror.NetworkServer.localConnection.identity;
            var profile = player.GetComponent<PlayerProfile>();
            output.WriteLine("state " + player.GetComponent<PlayerController>().State);
            OrganManager.Instance.SetOrganDataBySteamId(profile.steamId, false, true, false, false);
            output.WriteLine(ExampleHost.Command("press Tab"));
            host.Frames(5);
            output.WriteLine(ExampleHost.Command("text Repair_Hint"));
            output.WriteLine(ExampleHost.Command("click Action_8"));
            host.Frames(5);
            output.WriteLine(ExampleHost.Command("text Repair_Hint"));
            var d = OrganManager.Instance.GetAllOrganDataBySteamId()[profile.steamId];
            output.WriteLine(d.leftEye + " " + d.rightEye + " " + d.body + " " + d.mouth + " " + player.GetComponent<PlayerOrgans>().bodyModel.activeSelf);
            output.WriteLine(host.Log);
        }
    }
}
