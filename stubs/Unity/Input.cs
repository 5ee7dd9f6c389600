// Stand-in for Unity's Input System: Keyboard.current with key controls that a test or the start presses and releases by hand.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        /// <summary>
        /// Always holds a keyboard here, while in Unity it is null when no keyboard device is
        /// present.
        /// </summary>
        public static Keyboard current { get; private set; } = new Keyboard();
        internal static void Renew() => current = new Keyboard();
        private Keyboard() { foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None) keys[k] = new KeyControl(k); }
        internal IEnumerable<ButtonControl> Controls => keys.Values;

        public KeyControl this[Key key] => keys[key];
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl tabKey => keys[Key.Tab];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl eKey => keys[Key.E]; public KeyControl fKey => keys[Key.F];
        public KeyControl f9Key => keys[Key.F9];
    }

    public enum InputSettingsUpdateMode { ProcessEventsInDynamicUpdate = 1, ProcessEventsInFixedUpdate = 2, ProcessEventsManually = 3 }

    public class InputSettings
    {
        public InputSettingsUpdateMode updateMode { get; set; } = InputSettingsUpdateMode.ProcessEventsInDynamicUpdate;
    }

    public static class InputSystem
    {
        public static InputSettings settings { get; set; } = new InputSettings();
        public static event Action onAfterUpdate;

        /// <summary>Start of a frame: presses and releases made since the last frame become this frame's edges, then the update events fire.</summary>
        internal static void Advance()
        {
            // Runs at each frame start whatever settings.updateMode says, while Unity processes
            // events in fixed or manual updates under those modes.
            foreach (ButtonControl c in Keyboard.current.Controls) c.Advance();
            try { onAfterUpdate?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
        internal static void ResetDevices()
        {
            Keyboard.Renew();
            settings = new InputSettings();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public string name { get; }
        public override string ToString() => name;
        private bool down, pendingPress, pendingRelease, pressedThisFrame, releasedThisFrame;
        internal ButtonControl(string name) { this.name = name; }
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedThisFrame;
        public bool wasReleasedThisFrame => releasedThisFrame;

        /// <summary>Stand-in only: presses the control; the next frame sees wasPressedThisFrame.</summary>
        public void Press()
        {
            if (down) return;
            down = true; pendingPress = true;
        }
        /// <summary>Stand-in only: releases the control; the next frame sees wasReleasedThisFrame.</summary>
        public void Release()
        {
            if (!down) return;
            down = false; pendingRelease = true;
        }
        internal void Advance()
        {
            pressedThisFrame = pendingPress; releasedThisFrame = pendingRelease;
            pendingPress = pendingRelease = false;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) : base(key.ToString().ToLowerInvariant()) { keyCode = key; }
        public Key keyCode { get; }
    }

}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// Empty here: Unity's module turns input into UI pointer and navigation events, and this one
    /// does nothing.
    /// </summary>
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}
