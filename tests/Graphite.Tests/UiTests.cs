/*
 * Checks that GInput.JumpPressed is true for only the first frame of a held key, using a
 * MonoBehaviour that records each frame in which it sees the press.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Graphite.Tests
{
    [Collection("engine")]
    public class UiTests
    {
        sealed class JumpProbe : MonoBehaviour
        {
            public readonly List<int> Frames = new List<int>();
            void Update() { if (GInput.JumpPressed) Frames.Add(Time.frameCount); }
        }

        [Fact]
        public void GInputReportsAKeyPressedForExactlyTheFrameItWentDown()
        {
            EngineLoop.Reset();
            GInput.Enabled = true;                   // a game booted before may have left play input off
            var probe = new GameObject("probe").AddComponent<JumpProbe>();
            EngineLoop.RunFrame(1f / 60f);
            Keyboard.current.spaceKey.Set(true);
            Assert.False(GInput.JumpPressed);        // not before the next frame
            // The key takes effect on the next frame, so pressFrame is the coming frame, and
            // holding the key for three frames must record it just once.
            int pressFrame = Time.frameCount + 1;
            for (int i = 0; i < 3; i++) EngineLoop.RunFrame(1f / 60f);
            Assert.True(Keyboard.current.spaceKey.isPressed);
            Keyboard.current.spaceKey.Set(false);
            EngineLoop.RunFrame(1f / 60f);
            Assert.Equal(new[] { pressFrame }, probe.Frames);
        }
    }
}
