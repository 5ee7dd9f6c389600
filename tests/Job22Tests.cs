using UnityEngine;
using Xunit;

public class Job22Tests
{
    static CanvasGroup Overlay() { return GameManager.Instance.dayEndFb.GetComponentInChildren<CanvasGroup>(); }

    /// <summary>In the guest: whether its day-end fade has played and finished.</summary>
    static string GuestFadeDone() { return (GameManager.Instance.dayEndFb.PlayCount == 1 && !GameManager.Instance.dayEndFb.IsPlaying).ToString(); }

    /// <summary>In the guest: leaves the overlay at the stale alpha, as the game's completed fade can.</summary>
    static string GuestStick() { Overlay().alpha = 1f; return "stuck"; }

    static string GuestAlpha() { return Overlay().alpha.ToString(); }

    [Fact]
    public void OverlayLeftVisibleAfterTheDayEndFadeIsCleared()
    {
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            Assert.True(guest.Joined());
            GameManager game = GameManager.Instance;
            game.ServerSetScene(GameState.Casino);
            Assert.True(guest.Until(() => game.HasDayStarted));
            Assert.True(game.HasDayStarted);
            game.Network_dayDuration = game.Network_timer + 1f;
            CanvasGroup overlay = Overlay();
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
            // The fade played in the guest too, and its stale overlay is cleared there.
            Assert.True(guest.CallUntil("Job22Tests.GuestFadeDone", "True"));
            guest.Call("Job22Tests.GuestStick");
            Assert.True(guest.CallUntil("Job22Tests.GuestAlpha", "0"));
            Assert.Contains("Cleared the exact native day-end overlay", guest.Output);
        }
    }
}
