using Mirror;
using UnityEngine.InputSystem;
using Xunit;

public class Job19Tests
{
    /// <summary>In the guest: its own player's state and the input layer.</summary>
    static string GuestBed() { return NetworkClient.localPlayer.GetComponent<PlayerController>().State + " " + InputEvents.ActiveLayer; }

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

            // A guest's own player, bedded by the host, stands at once in its process too.
            using (var guest = new Guest(host))
            {
                Assert.True(guest.Joined());
                Assert.True(guest.CallUntil("Job19Tests.GuestBed", "Bedded Spawn"));
                guest.Command("press Space");
                string woke = "Bedded Spawn";
                for (int call = 0; call < 300 && woke == "Bedded Spawn"; call++) woke = guest.Call("Job19Tests.GuestBed");
                // The game's own wake keeps the spawn layer through its delay.
                Assert.EndsWith(" Unbound", woke);
            }
        }
    }
}
