/*
 * Plays one host-only round whose timer expires on floor 0. It checks that the elevator and
 * return-limo sequence then leads back to the Home scene with one day passed.
 */
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

public class Job28Tests
{
    [Fact]
    public void TimerEndOnFloorZeroRunsTheElevatorAndReturnLimo()
    {
        using (var host = new TestHost())
        {
            host.Frames(40);
            TestHost.WalkEveryone(TestHost.LimoZone().transform.position + Vector3.up);
            GameManager game = GameManager.Instance;
            // The day is given up to 600 frames to start once everyone stands in the limo zone.
            for (int f = 0; f < 600 && !game.HasDayStarted; f++) host.Frames(1);
            game.Network_timer = game.DayDuration - .1f;
            host.Frames(180);
            Assert.Contains("Expired timer at floor 0: continuing the native elevator and return-limo sequence.", host.Log);
            // The host's player ends at (0, 0, -10) once the sequence has moved it.
            Assert.Equal(new Vector3(0, 0, -10), NetworkServer.localConnection.identity.transform.position);
            Assert.True(game.daySummaryUI.gameObject.activeSelf);
            host.Press(Key.Space, 70, 2);   // held: skips the round summary
            AllPlayersTriggerZone limo = TestHost.LimoZone();
            Assert.True(limo.enabled);
            TestHost.WalkEveryone(limo.transform.position + Vector3.up);
            host.Frames(150);
            Assert.Equal("HomeScene", SceneManager.GetActiveScene().name);
            Assert.Equal(1, game.daysPassed);
        }
    }
}
