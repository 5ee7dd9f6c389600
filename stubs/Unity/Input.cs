// Stand-in for Unity's Input System: Keyboard.current and Mouse.current with controls a test or the start presses by hand.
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

    public class InputDevice
    {
        public bool added => true;
        public double lastUpdateTime => Time.unscaledTime;
    }

    public sealed class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; private set; } = new Keyboard();
        internal static void Renew() => current = new Keyboard();
        private Keyboard() { foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None) keys[k] = new KeyControl(k); }
        internal IEnumerable<ButtonControl> Controls => keys.Values;

        public KeyControl this[Key key] => keys[key];
        public IEnumerable<KeyControl> allKeys => keys.Values;
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl tabKey => keys[Key.Tab];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl backspaceKey => keys[Key.Backspace];
        public KeyControl leftShiftKey => keys[Key.LeftShift];
        public KeyControl leftCtrlKey => keys[Key.LeftCtrl];
        public KeyControl leftAltKey => keys[Key.LeftAlt];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl aKey => keys[Key.A]; public KeyControl bKey => keys[Key.B]; public KeyControl cKey => keys[Key.C];
        public KeyControl dKey => keys[Key.D]; public KeyControl eKey => keys[Key.E]; public KeyControl fKey => keys[Key.F];
        public KeyControl gKey => keys[Key.G]; public KeyControl hKey => keys[Key.H]; public KeyControl iKey => keys[Key.I];
        public KeyControl jKey => keys[Key.J]; public KeyControl kKey => keys[Key.K]; public KeyControl lKey => keys[Key.L];
        public KeyControl mKey => keys[Key.M]; public KeyControl nKey => keys[Key.N]; public KeyControl oKey => keys[Key.O];
        public KeyControl pKey => keys[Key.P]; public KeyControl qKey => keys[Key.Q]; public KeyControl rKey => keys[Key.R];
        public KeyControl sKey => keys[Key.S]; public KeyControl tKey => keys[Key.T]; public KeyControl uKey => keys[Key.U];
        public KeyControl vKey => keys[Key.V]; public KeyControl wKey => keys[Key.W]; public KeyControl xKey => keys[Key.X];
        public KeyControl yKey => keys[Key.Y]; public KeyControl zKey => keys[Key.Z];
        public KeyControl digit1Key => keys[Key.Digit1]; public KeyControl digit2Key => keys[Key.Digit2]; public KeyControl digit3Key => keys[Key.Digit3];
        public KeyControl digit4Key => keys[Key.Digit4]; public KeyControl digit5Key => keys[Key.Digit5]; public KeyControl digit6Key => keys[Key.Digit6];
        public KeyControl digit7Key => keys[Key.Digit7]; public KeyControl digit8Key => keys[Key.Digit8]; public KeyControl digit9Key => keys[Key.Digit9];
        public KeyControl digit0Key => keys[Key.Digit0];
        public KeyControl f1Key => keys[Key.F1]; public KeyControl f2Key => keys[Key.F2]; public KeyControl f3Key => keys[Key.F3];
        public KeyControl f4Key => keys[Key.F4]; public KeyControl f5Key => keys[Key.F5]; public KeyControl f6Key => keys[Key.F6];
        public KeyControl f7Key => keys[Key.F7]; public KeyControl f8Key => keys[Key.F8]; public KeyControl f9Key => keys[Key.F9];
        public KeyControl f10Key => keys[Key.F10]; public KeyControl f11Key => keys[Key.F11]; public KeyControl f12Key => keys[Key.F12];
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; private set; } = new Mouse();
        internal static void Renew() => current = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton");
        public ButtonControl middleButton { get; } = new ButtonControl("middleButton");
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        internal IEnumerable<ButtonControl> Controls => new[] { leftButton, rightButton, middleButton };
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
        public static event Action onBeforeUpdate;

        /// <summary>Start of a frame: presses and releases made since the last frame become this frame's edges, then the update events fire.</summary>
        internal static void Advance()
        {
            onBeforeUpdate?.Invoke();
            foreach (ButtonControl c in Keyboard.current.Controls.Concat(Mouse.current.Controls)) c.Advance();
            try { onAfterUpdate?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
        internal static void ResetDevices()
        {
            Keyboard.Renew(); Mouse.Renew();
            settings = new InputSettings();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl
    {
        public string name { get; protected set; }
        public override string ToString() => name;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class ButtonControl : InputControl<float>
    {
        private bool down, pendingPress, pendingRelease, pressedThisFrame, releasedThisFrame;
        internal ButtonControl(string name) { this.name = name; }
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedThisFrame;
        public bool wasReleasedThisFrame => releasedThisFrame;
        public override float ReadValue() => down ? 1f : 0f;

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
        public string displayName => keyCode.ToString();
    }

    public sealed class Vector2Control : InputControl<Vector2>
    {
        /// <summary>Stand-in only: the value ReadValue returns.</summary>
        public Vector2 Value { get; set; }
        public override Vector2 ReadValue() => Value;
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}
