// Stand-in for UnityEngine.InputSystem devices: a keyboard, a mouse and a gamepad whose states code sets
// (e.g. Keyboard.current[Key.E].Set(true)); typed text goes to the focused InputField.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Holds only some of Unity's keys, and the members after Tab have other numeric values than in
    /// Unity, so casts between Key and int do not match.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Escape, NumpadEnter, F11,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, LeftCtrl, LeftAlt, RightAlt, LeftCommand, RightCommand,
    }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        Keyboard()
        {
            var all = new List<KeyControl>();
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None) continue;
                var n = k.ToString();
                n = n.StartsWith("Digit") ? n.Substring(5) : Regex.Replace(n, "(?<=[a-z])(?=[A-Z0-9])", " ");
                all.Add(m_Keys[k] = new KeyControl(k, n));
            }
            allKeys = all;
            anyKey = new AnyKeyControl(all);
        }

        /// <summary>
        /// Never null here; Unity's Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => m_Keys.TryGetValue(key, out var k) ? k : throw new ArgumentOutOfRangeException(nameof(key));
        public IReadOnlyList<KeyControl> allKeys { get; }
        public AnyKeyControl anyKey { get; }

        /// <summary>Text typed on the keyboard: it goes to the focused input field, if any.</summary>
        internal void Type(string text) => UnityEngine.UI.InputField.Typed(text);

        public KeyControl aKey => this[Key.A];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCommandKey => this[Key.LeftCommand];
        public KeyControl rightCommandKey => this[Key.RightCommand];
    }

    public class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control("Position");
        public Vector2Control delta { get; } = new Vector2Control("Delta", true);
    }

    public class Mouse : Pointer
    {
        Mouse() { }
        /// <summary>
        /// Never null here; Unity gives null when no mouse is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl("Left Button");
        public ButtonControl rightButton { get; } = new ButtonControl("Right Button");
        public ButtonControl middleButton { get; } = new ButtonControl("Middle Button");
        public ButtonControl backButton { get; } = new ButtonControl("Back");
        public ButtonControl forwardButton { get; } = new ButtonControl("Forward");
        public Vector2Control scroll { get; } = new Vector2Control("Scroll", true);
    }

    public class Gamepad
    {
        Gamepad() { }
        /// <summary>
        /// Never null here; Unity's Gamepad.current is null while no gamepad is connected.
        /// </summary>
        public static Gamepad current { get; } = new Gamepad();

        public StickControl leftStick { get; } = new StickControl("Left Stick");
        public StickControl rightStick { get; } = new StickControl("Right Stick");
        public ButtonControl leftTrigger { get; } = new ButtonControl("Left Trigger");
        public ButtonControl rightTrigger { get; } = new ButtonControl("Right Trigger");
        /// <summary>
        /// Unity's Gamepad also has leftShoulder, which is missing here.
        /// </summary>
        public ButtonControl rightShoulder { get; } = new ButtonControl("Right Shoulder");
        public DpadControl dpad { get; } = new DpadControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl("Button South");
        public ButtonControl buttonEast { get; } = new ButtonControl("Button East");
        public ButtonControl buttonWest { get; } = new ButtonControl("Button West");
        public ButtonControl buttonNorth { get; } = new ButtonControl("Button North");
        public ButtonControl leftStickButton { get; } = new ButtonControl("Left Stick Press");
        public ButtonControl rightStickButton { get; } = new ButtonControl("Right Stick Press");
        public ButtonControl selectButton { get; } = new ButtonControl("Select");
        public ButtonControl startButton { get; } = new ButtonControl("Start");
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The UI input module the canvases ask for; selection and focus live in EventSystem and InputField.</summary>
    public class InputSystemUIInputModule : MonoBehaviour { }
}
