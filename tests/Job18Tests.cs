/*
 * Host-only repair test. The host's player is given incomplete organ data. Repair is refused at
 * Home, where the host is still in bed. In the casino the panel offers to repair one player, and
 * Action_8 restores all four parts and shows the body model again.
 */
using Mirror;
using Xunit;

public class Job18Tests
{
    [Fact]
    public void HostRepairsMissingBodyPartsAndSaysWhoWasSkipped()
    {
        using (var host = new TestHost())
        {
            host.WaitReady();
            ulong steamId = NetworkServer.localConnection.identity.GetComponent<PlayerProfile>().steamId;
            // This organ data is what makes the host's player count as the one player needing
            // repair further down.
            OrganManager.Instance.SetOrganDataBySteamId(steamId, false, true, false, false);
            ExampleHost.Command("press Tab");
            host.Frames(30);
            // At Home the host still lies in bed.
            Assert.Equal("Wait for sleeping, waking or movement-locked players to finish before repairing them.", ExampleHost.OverlayText("Repair_Hint"));
            // The panel is toggled shut before the scene change and opened again in the casino, so
            // its hint is read after the move.
            ExampleHost.Command("press Tab");
            GameManager.Instance.ServerSetScene(GameState.Casino);
            host.Frames(30);
            ExampleHost.Command("press Tab");
            host.Frames(30);
            Assert.Equal("Repair missing body parts for 1 player.", ExampleHost.OverlayText("Repair_Hint"));
            ExampleHost.Command("click Action_8");
            host.Frames(30);
            PlayerOrganData organs = OrganManager.Instance.GetAllOrganDataBySteamId()[steamId];
            // Every part must be present after the repair, not only the ones cleared before.
            Assert.True(organs.leftEye && organs.rightEye && organs.body && organs.mouth);
            Assert.True(organs.organsReference.bodyModel.activeSelf);
            Assert.StartsWith("Repaired body parts for 1 player.", ExampleHost.OverlayText("Repair_Hint"));
        }
    }
}
