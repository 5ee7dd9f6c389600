/*
 * Checks that the Tab overlay shows the day and takes over input while it is open: movement is
 * zeroed, the cursor is freed and Escape does not open the menu. After it closes, the still-held W
 * key moves the player again and Escape works as before. Moves are recorded through
 * InputEvents.OnMoveEvent, so the last recorded vector shows the current movement.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class Job03Tests
{
    [Fact]
    public void TabOverlayShowsTheDayAndLeasesInputUntilClosed()
    {
        using (var host = new TestHost())
        {
            host.Frames(5);
            ExampleHost.Command("press Space");
            host.Casino(30);
            var moves = new List<Vector2>();
            InputEvents.OnMoveEvent += moves.Add;
            InputReader reader = Object.FindObjectOfType<InputReader>();
            RectTransform hud = TestHost.Find<RectTransform>("Hud");
            Assert.True(hud.gameObject.activeInHierarchy);
            // The HUD sits on the left edge, with x within 100 units of it.
            Assert.InRange(hud.anchoredPosition.x, 0f, 100f);
            Assert.Equal(0f, hud.anchorMin.x);
            Keyboard.current[Key.W].Press(); host.Frames(2);
            Assert.Equal(new Vector2(0f, 1f), moves.Last());

            ExampleHost.Command("press Tab"); host.Frames(2);
            Assert.Equal("Chaos Night · Day 1", ExampleHost.OverlayText("Overlay_Title"));
            Assert.NotEmpty(ExampleHost.OverlayText("Today_Task_0_Title"));
            Assert.Equal(InputLayer.UI_INPUT, InputEvents.ActiveLayer);
            // Opening the overlay sends a zero move even though W is still held.
            Assert.Equal(Vector2.zero, moves.Last());
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            ExampleHost.Command("press E"); ExampleHost.Command("press Escape"); host.Frames(2);
            // E and Escape are taken by the overlay, so the escape menu stays closed.
            Assert.False(reader.escapeMenuOpen);
            Assert.Equal(Vector2.zero, moves.Last());

            ExampleHost.Command("press Tab"); host.Frames(2);
            Assert.Equal(InputLayer.Unbound, InputEvents.ActiveLayer);
            Assert.False(Cursor.visible);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            // Closing the overlay gives back the movement of the W key that is still held.
            Assert.Equal(new Vector2(0f, 1f), moves.Last());
            ExampleHost.Command("press Escape"); host.Frames(2);
            Assert.True(reader.escapeMenuOpen);
            Keyboard.current[Key.W].Release();
        }
    }
}
