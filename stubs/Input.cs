/*
 * Stand-in for the engine's input system: the keyboard and mouse whose buttons the host sets each
 * frame with Hold. A button counts as pressed this frame when it was up the frame before.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Escape, Backspace,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl
    }

    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public void Hold(bool down) { wasPressedThisFrame = down && !isPressed; isPressed = down; }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; } = new Keyboard();
        public Keyboard() { foreach (Key k in Enum.GetValues(typeof(Key))) keys[k] = new KeyControl(); }
        public KeyControl this[Key key] => keys[key];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl wKey => this[Key.W];
        public KeyControl aKey => this[Key.A];
        public KeyControl sKey => this[Key.S];
        public KeyControl dKey => this[Key.D];
        /// <summary>Sets every key for this frame: the ones given are down, the rest up.</summary>
        public void Hold(ICollection<Key> down) { foreach (var k in keys) k.Value.Hold(k.Key != Key.None && down.Contains(k.Key)); }
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    public class InputAction
    {
        public struct CallbackContext { }
    }
}
