using UnityEngine;
using Xunit;

public class Job22Tests
{
    [Fact]
    public void OverlayLeftVisibleAfterTheDayEndFadeIsCleared()
    {
        using (var host = new TestHost())
        {
            host.Frames(10);
            GameManager game = GameManager.Instance;
            game.ServerSetScene(GameState.Casino);
            host.Frames(30);
            Assert.True(game.HasDayStarted);
            game.Network_dayDuration = game.Network_timer + 1f;
            CanvasGroup overlay = game.dayEndFb.GetComponentInChildren<CanvasGroup>();
            for (int i = 0; i < 600 && game.dayEndFb.PlayCount == 0; i++) host.Frames(1);
            for (int i = 0; i < 600 && game.dayEndFb.IsPlaying; i++) host.Frames(1);
            Assert.Equal(1, game.dayEndFb.PlayCount);
            // The stale alpha the game's completed fade leaves behind.
            overlay.alpha = 1f;
            host.Frames(5 * 60);
            Assert.Equal(1f, overlay.alpha);
            host.Frames(7 * 60);
            Assert.Equal(0f, overlay.alpha);
            Assert.Contains("Cleared the exact native day-end overlay", host.Log);
        }
    }
}
