using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Graphite.Online
{
    /// <summary>
    /// The voice-chat settings, in plain PlayerPrefs (a setting, not an identity).
    /// </summary>
    public static class VoiceSettings
    {
        const string KEnabled = "graphite.voice.enabled";
        const string KMode    = "graphite.voice.mode";
        const string KKey     = "graphite.voice.key";
        const string KMic     = "graphite.voice.mic";
        const string KOut     = "graphite.voice.volume";
        /// <summary>
        /// Used when no binding is stored and when an empty one is set.
        /// </summary>
        public const string DefaultBinding = "key:T";

        /// <summary>Raised when any are changed.</summary>
        public static event System.Action Changed;

        /// <summary>Throwaway mode for testing: values live in memory only and are
        /// never written to PlayerPrefs.</summary>
        public static bool Volatile;

        static int GetInt(string k, int d)
        {
            // In Volatile mode only _mem is read and written; values already in PlayerPrefs are
            // neither seen nor changed.
            if (!Volatile) return PlayerPrefs.GetInt(k, d);
            // The casts rely on each key always being written with one type, which the properties
            // below keep.
            return _mem.TryGetValue(k, out var v) ? (int)v : d;
        }
        static float GetFloat(string k, float d)
        {
            if (!Volatile) return PlayerPrefs.GetFloat(k, d);
            return _mem.TryGetValue(k, out var v) ? (float)v : d;
        }
        static string GetString(string k, string d)
        {
            if (!Volatile) return PlayerPrefs.GetString(k, d);
            return _mem.TryGetValue(k, out var v) ? (string)v : d;
        }
        /// <summary>
        /// Changed fires on every write, even when the value is the same.
        /// </summary>
        static void SetInt(string k, int v) { if (Volatile) _mem[k] = v; else PlayerPrefs.SetInt(k, v); Changed?.Invoke(); }
        static void SetFloat(string k, float v) { if (Volatile) _mem[k] = v; else PlayerPrefs.SetFloat(k, v); Changed?.Invoke(); }
        static void SetString(string k, string v) { if (Volatile) _mem[k] = v; else PlayerPrefs.SetString(k, v); Changed?.Invoke(); }
        static readonly Dictionary<string, object> _mem = new Dictionary<string, object>();

        /// <summary>Voice chat on at all. Off means you neither hear nor transmit.</summary>
        public static bool Enabled { get { return GetInt(KEnabled, 1) == 1; } set { SetInt(KEnabled, value ? 1 : 0); } }

        /// <summary>
        /// Clamped so any stored value outside 0..1 still reads as a valid mode.
        /// </summary>
        public static VoiceMode Mode { get { return (VoiceMode)Mathf.Clamp(GetInt(KMode, 0), 0, 1); } set { SetInt(KMode, (int)value); } }
        public static readonly string[] ModeNames = { "push to talk", "open mic" };

        /// <summary>What opens the mic: "key:&lt;Key&gt;" or "mouse:[back|forward|middle]".</summary>
        public static string TalkBinding
        {
            get { return GetString(KKey, DefaultBinding); }
            // Empty input resets to the default, so a stored binding is never empty.
            set { SetString(KKey, string.IsNullOrEmpty(value) ? DefaultBinding : value); }
        }

        /// <summary>Local microphone gain, 0..1.</summary>
        public static float MicVolume { get { return GetFloat(KMic, 0.5f); } set { SetFloat(KMic, Mathf.Clamp01(value)); } }
        /// <summary>Playback gain for hearing others, 0..1.</summary>
        public static float VoiceVolume { get { return GetFloat(KOut, 0.5f); } set { SetFloat(KOut, Mathf.Clamp01(value)); } }

        /// <summary>Maps our 0..1 slider to Vivox's volume: the lower half runs -50..0,
        /// the upper half 0..+20, so 0.5 (the default) is exactly 0.</summary>
        public static int VivoxVolume(float v)
        {
            // Worked values: 0 → -50, 0.25 → -25, 0.5 → 0, 0.75 → 10, 1 → 20.
            return v <= 0.5f
                ? Mathf.RoundToInt(Mathf.Lerp(-50f, 0f, v / 0.5f))
                : Mathf.RoundToInt(Mathf.Lerp(0f, 20f, (v - 0.5f) / 0.5f));
        }

        /// <summary>Is the talk key/button physically down right now?</summary>
        public static bool TalkHeld()
        {
            var ctl = Control(TalkBinding);
            // A binding that can't be resolved (no device, unknown name) reads as not held.
            return ctl != null && ctl.isPressed;
        }

        /// <summary>The input control a binding names, or null if it can't be resolved.</summary>
        static ButtonControl Control(string binding)
        {
            if (string.IsNullOrEmpty(binding)) return null;
            if (binding.StartsWith("key:"))
            {
                var kb = Keyboard.current;
                if (kb == null) return null;
                // Enum names match case-sensitively, as in "key:T". Key.None is rejected so it
                // never indexes the keyboard.
                if (!Enum.TryParse(binding.Substring(4), out Key key) || key == Key.None) return null;
                return kb[key];
            }
            if (binding.StartsWith("mouse:"))
            {
                var m = Mouse.current;
                if (m == null) return null;
                // Unknown mouse names fall through to null.
                switch (binding.Substring(6))
                {
                    case "back":    return m.backButton;
                    case "forward": return m.forwardButton;
                    case "middle":  return m.middleButton;
                }
            }
            return null;
        }

        /// <summary>Friendly name of a binding, for the menu: "T", "mouse 4", ...</summary>
        public static string BindingName(string binding)
        {
            if (string.IsNullOrEmpty(binding)) return "none";
            if (binding.StartsWith("mouse:"))
            {
                switch (binding.Substring(6))
                {
                    case "back":    return "mouse 4";
                    case "forward": return "mouse 5";
                    case "middle":  return "middle mouse";
                }
            }
            if (binding.StartsWith("key:") && Enum.TryParse(binding.Substring(4), out Key key))
            {
                var kb = Keyboard.current;
                // Prefers the device's display name, which follows the keyboard layout, and falls
                // back to the enum name.
                string nm = kb != null ? kb[key].displayName : null;
                if (string.IsNullOrEmpty(nm)) nm = key.ToString();
                // Single characters are upper-cased ("t" → "T") and longer names lower-cased
                // ("Space" → "space").
                return nm.Length == 1 ? nm.ToUpperInvariant() : nm.ToLowerInvariant();
            }
            return binding;
        }

        /// <summary>What a KEY binding is already doing during a match, or null if clear.
        /// Binding voice to WASD/jump/sprint would open the mic on every step, and
        /// Enter is the chat key. Mouse buttons are always fine.</summary>
        public static string Clash(string binding)
        {
            // Mouse bindings and unparsable strings report no clash.
            if (!binding.StartsWith("key:") || !Enum.TryParse(binding.Substring(4), out Key k)) return null;
            switch (k)
            {
                case Key.W: case Key.A: case Key.S: case Key.D:  return "movement";
                case Key.Space:                                  return "jump";
                case Key.LeftShift:                              return "sprint";
                case Key.LeftCtrl: case Key.C:                   return "crouch";
                case Key.R:                                      return "reload";
                case Key.F:                                      return "inspect / takedown";
                case Key.Q: case Key.E:                          return "lean";
                case Key.G:                                      return "grenade";
                case Key.V:                                      return "knife";
                case Key.X:                                      return "swap weapon";
                case Key.Digit1: case Key.Digit2: case Key.Digit3: return "weapon select";
                case Key.Tab:                                    return "scoreboard";
                case Key.Enter: case Key.NumpadEnter:            return "chat";
            }
            return null;
        }

        /// <summary>While the binding row is listening: the control pressed this frame, as a binding.</summary>
        public static string Captured()
        {
            // A key beats a mouse button pressed on the same frame, and among keys the first in
            // allKeys order wins.
            var kb = Keyboard.current;
            if (kb != null)
                foreach (var key in kb.allKeys)
                    if (key != null && key.wasPressedThisFrame && key.keyCode != Key.Escape)
                        return "key:" + key.keyCode;
            var m = Mouse.current;
            if (m != null)
            {
                if (m.backButton.wasPressedThisFrame)    return "mouse:back";
                if (m.forwardButton.wasPressedThisFrame) return "mouse:forward";
                if (m.middleButton.wasPressedThisFrame)  return "mouse:middle";
            }
            return null;
        }
    }
}
