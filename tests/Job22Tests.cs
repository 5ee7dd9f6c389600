using System.IO;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;

public class Job22Tests
{
    [Fact]
    public void Probe()
    {
        using (var host = new TestHost())
        {
            host.Frames(10);
            GameManager game = GameManager.Instance;
            game.ServerSetScene(GameState.Casino);
            host.Frames(30);
            string s = "scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + " state=" + game.state + " started=" + game.HasDayStarted + " dur=" + game.DayDuration + "\n";
            game.Network_dayDuration = 2f;
            CanvasGroup overlay = game.dayEndFb.GetComponentInChildren<CanvasGroup>();
            for (int i = 0; i < 60 * 20; i++)
            {
                host.Frames(1);
                if (i % 30 == 0) s += i + ": timer=" + game.Network_timer + " alpha=" + overlay.alpha + " playing=" + game.dayEndFb.IsPlaying + " plays=" + game.dayEndFb.PlayCount + " scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + " state=" + game.state + "\n";
                if (i == 300) overlay.alpha = 1f;
            }
            File.WriteAllText("/tmp/home/j22.txt", s + host.Log);
        }
    }
}
