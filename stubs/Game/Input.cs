// Stand-in for the host game's input layer: InputEvents, InputLayer, InputReader, CursorManager, UICursorSimple.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public enum InputLayer { Unbound, UI_INPUT, Spawn }

/// <summary>The game's input state: the active layer and the pressed actions, with their events.</summary>
public static class InputEvents
{
    public static InputLayer ActiveLayer = InputLayer.Unbound;
    public static Action<Vector2> OnMoveEvent;
    public static Action<Vector2> OnAimEvent;
    public static Action<bool> OnInteractEvent;
    public static bool IsInteractPressed, IsUseItemPressed, IsThrowItemPressed, IsZoomPressed, IsJumpPressed, IsCrouchPressed, IsSprintPressed, IsEmoteWheelPressed;

    internal static void Reset()
    {
        ActiveLayer = InputLayer.Unbound;
        IsInteractPressed = IsUseItemPressed = IsThrowItemPressed = IsZoomPressed = IsJumpPressed = IsCrouchPressed = IsSprintPressed = IsEmoteWheelPressed = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateInteract(bool pressed)
    {
        IsInteractPressed = pressed;
        if (OnInteractEvent != null) OnInteractEvent(pressed);
    }
    public static void UpdateUseItem(bool pressed) { IsUseItemPressed = pressed; }
    public static void UpdateThrowItem(bool pressed) { IsThrowItemPressed = pressed; }
    public static void UpdateZoom(bool pressed) { IsZoomPressed = pressed; }
    public static void UpdateJump(bool pressed) { IsJumpPressed = pressed; }
    public static void UpdateCrouch(bool pressed) { IsCrouchPressed = pressed; }
    public static void UpdateSprint(bool pressed) { IsSprintPressed = pressed; }
    public static void UpdateEmoteWheel(bool pressed) { IsEmoteWheelPressed = pressed; }
}

/// <summary>Hands the keyboard to InputEvents (WASD moves, E interacts, Space jumps); Escape opens and closes the pause menu.</summary>
public class InputReader : MonoBehaviour
{
    public bool escapeMenuOpen;
    private Vector2 move;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEscapeMenu() { escapeMenuOpen = !escapeMenuOpen; }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard.escapeKey.wasPressedThisFrame) OnEscapeMenu();
        if (InputEvents.ActiveLayer == InputLayer.UI_INPUT) { move = Vector2.zero; return; }
        Vector2 now = new Vector2((keyboard[Key.D].isPressed ? 1f : 0f) - (keyboard[Key.A].isPressed ? 1f : 0f), (keyboard[Key.W].isPressed ? 1f : 0f) - (keyboard[Key.S].isPressed ? 1f : 0f));
        if (now != move) { move = now; if (InputEvents.OnMoveEvent != null) InputEvents.OnMoveEvent(now); }
        if (keyboard[Key.E].isPressed != InputEvents.IsInteractPressed) InputEvents.UpdateInteract(keyboard[Key.E].isPressed);
        if (keyboard.spaceKey.isPressed != InputEvents.IsJumpPressed) InputEvents.UpdateJump(keyboard.spaceKey.isPressed);
    }
}

public class CursorManager : MonoBehaviour
{
    public enum CursorType { Default, Interact, Grab }
}

/// <summary>Shows the cursor whenever input is on the UI layer.</summary>
public class UICursorSimple : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        bool ui = InputEvents.ActiveLayer == InputLayer.UI_INPUT;
        Cursor.visible = ui;
        Cursor.lockState = ui ? CursorLockMode.None : CursorLockMode.Locked;
    }
}
