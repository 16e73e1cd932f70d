// Stand-in for the Unity engine (UnityEngine.InputSystem): Keyboard, Mouse and Pointer whose state the host and tests set. Not Unity; plain holder/logic for this program.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    // Queue of host input applied at EngineHost.BeginFrame (wait = frames still to skip). Its static
    // constructor hooks the loop on first use: the first read or set of a device's state.
    static class InputStandIn
    {
        internal static int frame;
        static readonly List<(int wait, Action act)> pending = new();

        static InputStandIn()
        {
            EngineHost.BeginFrame += Begin;
            EngineHost.ResetHooks += () => { pending.Clear(); Keyboard.current.Clear(); Mouse.current.Clear(); };
        }

        internal static void Queue(Action a, int wait = 0) => pending.Add((wait, a));

        static void Begin()
        {
            frame++;
            var now = pending.FindAll(p => p.wait == 0);
            pending.RemoveAll(p => p.wait == 0);
            for (int i = 0; i < pending.Count; i++) pending[i] = (pending[i].wait - 1, pending[i].act);
            Mouse.current.scroll.value = Vector2.zero;
            foreach (var p in now) p.act();
            Keyboard.current.Roll();
        }
    }

    public partial class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control();
    }

    public partial class Mouse : Pointer
    {
        static Mouse cur;
        public static Mouse current => cur ??= new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public Vector2Control scroll { get; } = new Vector2Control();

        ButtonControl Button(int b) => b == 0 ? leftButton : b == 1 ? rightButton : middleButton;
        internal void Clear() { position.value = scroll.value = Vector2.zero; leftButton.Clear(); rightButton.Clear(); middleButton.Clear(); }

        // Stand-in setters (host and tests): screen coordinates, origin bottom-left; 0 left, 1 right, 2 middle.
        public void Move(Vector2 screenPos) => InputStandIn.Queue(() => position.value = screenPos);
        public void Press(int button) => InputStandIn.Queue(() => Button(button).Set(true));
        public void Release(int button) => InputStandIn.Queue(() => Button(button).Set(false));
        public void Click(int button = 0) { Press(button); InputStandIn.Queue(() => Button(button).Set(false), 1); }
        public void Scroll(Vector2 d) => InputStandIn.Queue(() => scroll.value += d);
    }

    public partial class Keyboard
    {
        static Keyboard cur;
        public static Keyboard current => cur ??= new Keyboard();

        readonly KeyControl[] keys = new KeyControl[(int)Key.F12 + 1];
        readonly KeyControl[] all = new KeyControl[(int)Key.F12];

        Keyboard()
        {
            for (var k = Key.Space; k <= Key.F12; k++) all[(int)k - 1] = keys[(int)k] = new KeyControl(k);
        }

        public KeyControl this[Key key] => keys[(int)key];
        public IReadOnlyList<KeyControl> allKeys => all;
        public event Action<char> onTextInput;

        // Either-side and any-key buttons follow the keys at each frame start.
        public ButtonControl anyKey { get; } = new ButtonControl();
        public ButtonControl altKey { get; } = new ButtonControl();
        public ButtonControl ctrlKey { get; } = new ButtonControl();
        public ButtonControl shiftKey { get; } = new ButtonControl();
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl lKey => this[Key.L];
        public KeyControl vKey => this[Key.V];

        internal void Roll()
        {
            anyKey.Set(Array.Exists(all, k => k.isPressed));
            altKey.Set(this[Key.LeftAlt].isPressed || this[Key.RightAlt].isPressed);
            ctrlKey.Set(this[Key.LeftCtrl].isPressed || this[Key.RightCtrl].isPressed);
            shiftKey.Set(this[Key.LeftShift].isPressed || this[Key.RightShift].isPressed);
        }
        internal void Clear() { foreach (var k in all) k.Clear(); anyKey.Clear(); altKey.Clear(); ctrlKey.Clear(); shiftKey.Clear(); }

        // Stand-in setters (host and tests), applied at the start of the next frame.
        public void Press(Key k) => InputStandIn.Queue(() => this[k].Set(true));
        public void Release(Key k) => InputStandIn.Queue(() => this[k].Set(false));
        public void Tap(Key k) { Press(k); InputStandIn.Queue(() => this[k].Set(false), 1); }
        public void Type(string text) => InputStandIn.Queue(() => { foreach (var c in text) onTextInput?.Invoke(c); });
    }
}
