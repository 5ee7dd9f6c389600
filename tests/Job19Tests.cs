using Mirror;
using UnityEngine.InputSystem;
using Xunit;

public class Job19Tests
{
    [Fact]
    public void SpaceInTheHomeBedStandsThePlayerAtOnceWithInputLive()
    {
        using (var host = new TestHost())
        {
            host.Frames(10);
            PlayerController player = NetworkClient.localPlayer.GetComponent<PlayerController>();
            Assert.Equal(PlayerController.PlayerState.Bedded, player.State);
            Assert.Equal(InputLayer.Spawn, InputEvents.ActiveLayer);
            UnityEngine.Vector3 lying = player.transform.position;
            host.Press(Key.Space);
            // The game's own wake gives input back only after its delay; standing gives it at once.
            Assert.Equal(InputLayer.Unbound, InputEvents.ActiveLayer);
            Assert.False(player.IsLocked);
            Assert.Equal(lying, player.transform.position);
            host.Frames(90);
            Assert.Equal(PlayerController.PlayerState.Default, player.State);
        }
    }
}
