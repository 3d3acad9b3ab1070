// Stand-in for UnityEngine.InputSystem controls: values set by code take effect at the next frame, so
// wasPressedThisFrame holds for exactly the frame a button went down (frames are Time.frameCount).
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl(string displayName) { this.displayName = displayName; }
        public string displayName { get; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        readonly List<(int frame, TValue value)> m_Changes = new List<(int, TValue)>();
        readonly bool m_PerFrame;
        TValue m_Before;

        // A per-frame control (delta, scroll) goes back to zero the frame after it was set.
        internal InputControl(string displayName, bool perFrame = false) : base(displayName) { m_PerFrame = perFrame; }

        public TValue ReadValue() => ValueAt(Time.frameCount);

        internal virtual TValue ValueAt(int frame)
        {
            while (m_Changes.Count > 0 && m_Changes[0].frame < Time.frameCount)
            {
                m_Before = m_Changes[0].value;
                m_Changes.RemoveAt(0);
            }
            var v = m_Before;
            foreach (var c in m_Changes) if (c.frame <= frame) v = c.value;
            return v;
        }

        /// <summary>Sets the control's state as of the next frame; a later set before then replaces it.</summary>
        internal void Set(TValue value)
        {
            int next = Time.frameCount + 1;
            ValueAt(next);
            m_Changes.RemoveAll(c => c.frame >= next);
            m_Changes.Add((next, value));
            // For a per-frame control such as delta or scroll, a second Set in one frame replaces
            // the first here, while Unity adds up all the motion reported within a frame.
            if (m_PerFrame) m_Changes.Add((next + 1, default));
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        const float PressPoint = 0.5f;
        internal ButtonControl(string displayName) : base(displayName) { }

        public bool isPressed => ReadValue() >= PressPoint;
        public bool wasPressedThisFrame => ValueAt(Time.frameCount) >= PressPoint && ValueAt(Time.frameCount - 1) < PressPoint;
        internal void Set(bool down) => Set(down ? 1f : 0f);
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, string displayName) : base(displayName) { keyCode = key; }
        public Key keyCode { get; }
    }

    public class AnyKeyControl : ButtonControl
    {
        readonly IReadOnlyList<KeyControl> m_Keys;
        internal AnyKeyControl(IReadOnlyList<KeyControl> keys) : base("Any Key") { m_Keys = keys; }

        internal override float ValueAt(int frame)
        {
            foreach (var k in m_Keys) if (k.ValueAt(frame) >= 0.5f) return 1f;
            return 0f;
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(string displayName, bool perFrame = false) : base(displayName, perFrame) { }
    }

    public class StickControl : Vector2Control
    {
        internal StickControl(string displayName) : base(displayName) { }
    }

    public class DpadControl : Vector2Control
    {
        /// <summary>
        /// Unity's DpadControl exposes an up property; here the up button is internal, so game code
        /// can read only down, left and right.
        /// </summary>
        internal readonly ButtonControl m_Up = new ButtonControl("Up");
        internal DpadControl() : base("D-Pad") { }

        public ButtonControl down { get; } = new ButtonControl("Down");
        public ButtonControl left { get; } = new ButtonControl("Left");
        public ButtonControl right { get; } = new ButtonControl("Right");

        internal override Vector2 ValueAt(int frame)
            => new Vector2(right.ValueAt(frame) - left.ValueAt(frame), m_Up.ValueAt(frame) - down.ValueAt(frame));
    }
}
