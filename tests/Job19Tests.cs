using System.IO;
using HarmonyLib;
using Mirror;
using UnityEngine.InputSystem;
using Xunit;

public class Job19Tests
{
    [Fact]
    public void Probe()
    {
        using (var host = new TestHost())
        {
            host.Frames(10);
            PlayerController player = NetworkClient.localPlayer.GetComponent<PlayerController>();
            string s = "before: " + player.State + " locked=" + player.IsLocked + " layer=" + InputEvents.ActiveLayer + " scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + "\n";
            Keyboard.current[Key.Space].Press(); host.Frames(1); Keyboard.current[Key.Space].Release(); host.Frames(2);
            s += "after: " + player.State + " locked=" + player.IsLocked + " waking=" + Traverse.Create(player).Field("_isWakingUp").GetValue() + " layer=" + InputEvents.ActiveLayer + "\n";
            host.Frames(120);
            s += "later: " + player.State + " locked=" + player.IsLocked + " waking=" + Traverse.Create(player).Field("_isWakingUp").GetValue() + " layer=" + InputEvents.ActiveLayer + "\n";
            File.WriteAllText("/tmp/home/j19.txt", s + host.Log);
        }
    }
}
