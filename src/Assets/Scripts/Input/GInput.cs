using UnityEngine;
using UnityEngine.InputSystem;

namespace Graphite {
    /// <summary>
    /// Input polling for keyboard, mouse and gamepad through the Input System,
    /// plus an optional virtual input that is merged into the live readers.
    /// </summary>
    public static class GInput {
        /// <summary>
        /// Master switch for the gameplay readers below — when off they report
        /// no input. Default on.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Optional virtual input that, when active, is added on top of the live
        /// readers below. Held-state flags are OR-ed into their queries; one-shot
        /// flags are consumed by the reader that sees them.
        /// </summary>
        public struct VirtualInput {
            public bool active;
            public Vector2 move, look;                       // continuous
            public bool fire, aim, sprint, crouch, scoreboard;     // held-state (levels)
            public bool jumpPressed, reloadPressed, crouchPressed; // one-shot edges; reader consumes them
            public bool inspectPressed, leanLeft, leanRight, grenade; // hold-state + edges
            public bool meleePressed, takedownPressed, orbit;
            public int slotPressed;                                // 1-based slot, consumed by SlotPressed
        }
        public static VirtualInput Virtual;
        public static float Sensitivity = 1f;
        public static bool InvertY;

        static Keyboard K => Keyboard.current;
        static Mouse M => Mouse.current;
        static Gamepad G => Gamepad.current;

        public static Vector2 Move {
            get {
                if (!Enabled) return Vector2.zero;
                Vector2 v = Vector2.zero;
                var k = K;
                if (k != null) {
                    if (k.wKey.isPressed) v.y += 1;
                    if (k.sKey.isPressed) v.y -= 1;
                    if (k.dKey.isPressed) v.x += 1;
                    if (k.aKey.isPressed) v.x -= 1;
                }
                if (G != null) v += G.leftStick.ReadValue();
                if (Virtual.active) v += Virtual.move;
                // Keys, stick and virtual move are summed before clamping, so W+D gives (1,1) and
                // ends near (0.71,0.71); no source combination exceeds length 1.
                return Vector2.ClampMagnitude(v, 1f);
            }
        }

        public static Vector2 Look {
            get {
                if (!Enabled) return Vector2.zero;
                Vector2 v = Vector2.zero;
                // Mouse delta is already a per-frame amount, so unlike the stick it is not
                // multiplied by frame time.
                if (M != null) v += M.delta.ReadValue();
                if (G != null) {
                    // stick degrees/sec; the power curve gives a big dead
                    // zone and fine stick-level control
                    var s = G.rightStick.ReadValue();
                    // Magnitude is raised to 1.8 with direction kept, e.g. a half tilt of 0.5
                    // gives about 0.29. Unity's normalized returns zero for a zero vector, so a
                    // centred stick adds nothing.
                    s = s.normalized * Mathf.Pow(s.magnitude, 1.8f);
                    // Scaled by unscaled frame time so turn speed ignores timeScale; a full tilt
                    // at 60 fps adds about 15 per frame.
                    v += s * (900f * Time.unscaledDeltaTime);
                }
                if (Virtual.active) v += Virtual.look;
                if (InvertY) v.y = -v.y;
                return v * Sensitivity;
            }
        }

        // fire would otherwise carry over from a press held at the swap
        static bool _fireBlocked;
        public static void BlockFireUntilReleased() => _fireBlocked = true;

        public static bool Fire {
            get {
                bool raw = Enabled
                    && (
                        (M != null && M.leftButton.isPressed)
                     || (G != null && G.rightTrigger.ReadValue() > 0.4f)
                     || (Virtual.active && Virtual.fire)
                    );
                // While blocked this reports false even when held, and the block clears only on a
                // read that sees no press, so it needs polling every frame to release. Turning
                // Enabled off makes raw false and so also releases it.
                if (_fireBlocked) {
                    if (!raw) _fireBlocked = false;
                    return false;
                }
                return raw;
            }
        }
        public static bool FirePressed => Enabled && (
            (M != null && M.leftButton.wasPressedThisFrame)
         || (G != null && G.rightTrigger.wasPressedThisFrame)
        );
        public static bool Aim => Enabled && (
            (M != null && M.rightButton.isPressed)
         || (G != null && G.leftTrigger.ReadValue() > 0.4f)
         || (Virtual.active && Virtual.aim)
        );
        public static bool Sprint => Enabled && (
            (K != null && K.leftShiftKey.isPressed)
         || (G != null && G.leftStickButton.isPressed)
         || (Virtual.active && Virtual.sprint)
        );
        public static bool CrouchHeld => Enabled && (
            (K != null && (K.leftCtrlKey.isPressed || K.cKey.isPressed))
         || (G != null && G.buttonEast.isPressed)
         || (Virtual.active && Virtual.crouch)
        );
        /// <summary>
        /// The || short-circuits, so a virtual one-shot is consumed only on a frame when no key or
        /// button edge fired; otherwise it waits for a later read. While Enabled is off it is not
        /// consumed either.
        /// </summary>
        public static bool CrouchPressed => Enabled && (
            (K != null && (K.leftCtrlKey.wasPressedThisFrame || K.cKey.wasPressedThisFrame))
         || (G != null && G.buttonEast.wasPressedThisFrame)
         || Consume(ref Virtual.crouchPressed)
        );
        public static bool JumpPressed => Enabled && (
            (K != null && K.spaceKey.wasPressedThisFrame)
         || (G != null && G.buttonSouth.wasPressedThisFrame)
         || Consume(ref Virtual.jumpPressed)
        );
        public static bool ReloadPressed => Enabled && (
            (K != null && K.rKey.wasPressedThisFrame)
         || (G != null && G.buttonWest.wasPressedThisFrame)
         || Consume(ref Virtual.reloadPressed)
        );

        /// <summary>
        /// Command+F is the fullscreen chord, so F with Command held counts as neither inspect nor
        /// takedown.
        /// </summary>
        static bool FKeyPressed => (K != null && K.fKey.wasPressedThisFrame
                && !K.leftCommandKey.isPressed && !K.rightCommandKey.isPressed)
            || (G != null && G.dpad.down.wasPressedThisFrame);
        /// <summary>F / D-pad-down inspect — disabled while a takedown is
        /// available, since F is then the takedown key.</summary>
        public static bool InspectPressed => Enabled && !TakedownAvailable
            && (FKeyPressed || Consume(ref Virtual.inspectPressed));
        /// <summary>F / D-pad-down takedown, when one's available.</summary>
        public static bool TakedownPressed => Enabled && TakedownAvailable
            && (FKeyPressed || Consume(ref Virtual.takedownPressed));
        /// <summary>
        /// Picks whether F and D-pad-down mean takedown or inspect; the virtual flag of the action
        /// not currently selected stays set until that action's reader runs.
        /// </summary>
        public static bool TakedownAvailable;
        public static bool SwapPressed => Enabled && (
            (K != null && K.xKey.wasPressedThisFrame)
         || (G != null && G.buttonNorth.wasPressedThisFrame)
        );
        public static bool LeanLeft => Enabled && (
            (K != null && K.qKey.isPressed)
         || (G != null && G.dpad.left.isPressed)
         || (Virtual.active && Virtual.leanLeft)
        );
        public static bool LeanRight => Enabled && (
            (K != null && K.eKey.isPressed)
         || (G != null && G.dpad.right.isPressed)
         || (Virtual.active && Virtual.leanRight)
        );
        public static bool GrenadeHeld => Enabled && (
            (K != null && K.gKey.isPressed)
         || (G != null && G.rightShoulder.isPressed)
         || (Virtual.active && Virtual.grenade)
        );
        public static bool MeleePressed => Enabled && (
            (K != null && K.vKey.wasPressedThisFrame)
         || (G != null && G.rightStickButton.wasPressedThisFrame)
         || Consume(ref Virtual.meleePressed)
        );
        /// <summary>Hold Alt for the orbit camera; ignored while Enter is held,
        /// since Alt+Enter is not an orbit gesture.</summary>
        public static bool OrbitHeld => Enabled && ((K != null
            && (K.leftAltKey.isPressed || K.rightAltKey.isPressed)
            && !K.enterKey.isPressed) || (Virtual.active && Virtual.orbit));
        // Enter or numpad-Enter opens chat, unless Alt is held
        public static bool ChatPressed => K != null
            && (K.enterKey.wasPressedThisFrame || K.numpadEnterKey.wasPressedThisFrame)
            && !K.leftAltKey.isPressed && !K.rightAltKey.isPressed;
        /// <summary>Returns 0-based slot when a weapon slot key was pressed, else -1.</summary>
        public static int SlotPressed {
            get {
                if (!Enabled) return -1;
                // A pending virtual slot wins over the keys and is cleared on read; it is 1-based,
                // so 2 returns 1, and zero or negative means none.
                if (Virtual.active && Virtual.slotPressed > 0) {
                    int got = Virtual.slotPressed - 1;
                    Virtual.slotPressed = 0;
                    return got;
                }
                var k = K;
                if (k == null) return -1;
                // Only digits 1 to 3 map to slots; the first pressed in that order wins.
                if (k.digit1Key.wasPressedThisFrame) return 0;
                if (k.digit2Key.wasPressedThisFrame) return 1;
                if (k.digit3Key.wasPressedThisFrame) return 2;
                return -1;
            }
        }
        /// <summary>
        /// Only the vertical wheel axis is reported.
        /// </summary>
        public static float Scroll => (Enabled && M != null) ? M.scroll.ReadValue().y : 0f;

        /// <summary>Fullscreen toggle: F11, Cmd+F or Alt+Return.</summary>
        public static bool FullscreenTogglePressed {
            get {
                var k = K;
                if (k == null) return false;
                bool cmd = k.leftCommandKey.isPressed || k.rightCommandKey.isPressed;
                bool alt = k.leftAltKey.isPressed || k.rightAltKey.isPressed;
                // Alt+Enter also sets enterKey's pressed edge; ChatPressed and OrbitHeld exclude
                // that combination, so it only toggles fullscreen.
                return k.f11Key.wasPressedThisFrame
                    || (cmd && k.fKey.wasPressedThisFrame)
                    || (alt && k.enterKey.wasPressedThisFrame);
            }
        }
        /// <summary>Hold to show the teams scoreboard — Tab or Select.</summary>
        public static bool ScoreboardHeld => (K != null && K.tabKey.isPressed)
            || (G != null && G.selectButton.isPressed)
            || (Virtual.active && Virtual.scoreboard);
        /// <summary>
        /// This and the readers above it through ChatPressed, except OrbitHeld, ignore Enabled, so
        /// they still work while gameplay input is off.
        /// </summary>
        public static bool PausePressed => (K != null && K.escapeKey.wasPressedThisFrame)
            || (G != null && G.startButton.wasPressedThisFrame);
        public static bool AnyStartPressed =>
               (M != null && M.leftButton.wasPressedThisFrame)
            || (K != null && (K.spaceKey.wasPressedThisFrame || K.enterKey.wasPressedThisFrame))
            || (G != null && (G.buttonSouth.wasPressedThisFrame || G.startButton.wasPressedThisFrame));
        // On the victory/defeat screen R / A / click restart the match
        public static bool RestartPressed =>
               (K != null && K.rKey.wasPressedThisFrame)
            || (G != null && G.buttonSouth.wasPressedThisFrame)
            || (M != null && M.leftButton.wasPressedThisFrame);

        /// <summary>Returns true once for a set one-shot virtual flag while the
        /// virtual input is active, clearing the flag; otherwise returns false
        /// without side effects.</summary>
        static bool Consume(ref bool flag) {
            // A flag set while the virtual input is inactive stays set and fires once it becomes
            // active. The ref reaches the static field itself, so clearing it sticks.
            if (!Virtual.active || !flag) return false;
            flag = false;
            return true;
        }
    }
}
