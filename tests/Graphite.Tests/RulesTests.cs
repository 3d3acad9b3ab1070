/*
 * Exercises the rules that saved data and online messages depend on. A NetWriter message must read
 * back field by field through NetReader, and a truncated read must fail softly. The CharacterLook
 * text code must survive a round trip and fall back to the default, Records must keep the best
 * result per map, and the sketch renderer's damage flash and frame stepping must behave over time.
 * xUnit does not run tests in the shared "engine" collection in parallel, which matters because
 * they share PlayerPrefs and the engine loop.
 */
using System.Collections.Generic;
using Graphite.Game;
using Graphite.Online;
using UnityEngine;
using Xunit;

namespace Graphite.Tests
{
    // The rules the saved data and the online messages rest on.
    [Collection("engine")]
    public class RulesTests
    {
        [Fact]
        public void NetMessagesRoundTripAndShortReadsFailWithoutThrowing()
        {
            // A capacity of 4 bytes is smaller than the message, so the writes below force the
            // buffer to grow.
            var w = new NetWriter(4);                       // grows past its first capacity
            int at = w.BeginMsg(Msg.Chat);
            w.Str("hello ✏️ ink");
            w.Vec3(new Vector3(1.5f, -2f, 300f));
            w.I16(70000);                                   // clamped to a short
            w.Angle(-90f);
            w.EndMsg(at);

            var r = new NetReader();
            r.Set(w.Buffer, 0, w.Length);
            Assert.Equal((byte)Msg.Chat, r.U8());
            // The length field counts only the payload after the one-byte type and two-byte
            // length, so a message of Length bytes carries Length - 3.
            Assert.Equal(w.Length - 3, r.U16());
            Assert.Equal("hello ✏️ ink", r.Str());
            Assert.Equal(new Vector3(1.5f, -2f, 300f), r.Vec3());
            Assert.Equal(short.MaxValue, r.I16());
            // Angles come back normalised into 0 to 360, so -90 reads as 270, compared to one
            // decimal place.
            Assert.Equal(270f, r.Angle(), 1);
            Assert.False(r.More);

            // a datagram cut short: zeros and Failed, never an exception
            r.Set(w.Buffer, 0, 6);
            // These consume 3 of the 6 bytes, so the string that follows runs past the end.
            r.U8(); r.U16();
            Assert.Equal("", r.Str());
            Assert.True(r.Failed);
            // Once Failed is set, further reads give zero.
            Assert.Equal(0, r.I32());
            var sub = new NetReader();
            Assert.False(r.Sub(sub, 10));
        }

        [Fact]
        public void CharacterLookSurvivesItsCodeAndGarbageFallsBackToDefault()
        {
            var look = CharacterLook.Decode(CharacterLook.Default.Encode());
            look.Set(CharacterLook.Part.Hat, 2);
            look.Set(CharacterLook.Tint.Jacket, 5);
            var back = CharacterLook.Decode(look.Encode());
            Assert.Equal(look, back);
            Assert.NotEqual(CharacterLook.Default, back);

            Assert.Equal(CharacterLook.Default, CharacterLook.Decode("not a look"));
            Assert.Equal(CharacterLook.Default, CharacterLook.Decode(""));
            // a known version with out-of-range parts keeps the defaults for those parts
            var wild = CharacterLook.Decode("1zzzzzzzzzzzzzzzzzzzzzz");
            Assert.Equal(CharacterLook.Default.hat, wild.hat);
        }

        [Fact]
        public void RecordsKeepTheBestPerMap()
        {
            // Resets TestValues and Volatile, then deletes the record.<kind>.<map> keys for maps 2
            // to 4 so that values left by earlier runs cannot decide the results.
            Records.TestValues = null;
            Graphite.Weapons.Loadout.Volatile = false;
            foreach (var m in new[] { 2, 3, 4 })
                foreach (var k in new[] { "wave", "score", "ffawins" }) PlayerPrefs.DeleteKey("record." + k + "." + m);
            // SubmitWaves returns true when the submission sets a new best for that map.
            Assert.True(Records.SubmitWaves(2, 5, 900));
            Assert.False(Records.SubmitWaves(2, 3, 400));   // worse on both counts: nothing changes
            Assert.True(Records.SubmitWaves(3, 1, 50));     // another map keeps its own
            Assert.Equal(5, Records.BestWave(2));
            Assert.Equal(900, Records.BestScore(2));
            Assert.Equal(1, Records.BestWave(3));
            Records.AddWin(4);
            Records.AddWin(4);
            Assert.Equal(2, Records.Wins(4));
            Assert.Equal(0, Records.Wins(2));
        }
    
        [Fact]
        public void AHitFlashesTheSketchAndFadesAndDrawingsComeOnTwos()
        {
            var d = Game.Boot();
            Game.Run(1f);
            d.Player.TakeDamage(20f, d.Player.transform.position + Vector3.forward);
            // A 20-point hit raises Damage above 0.3, and 1.5 seconds later it is back at exactly
            // zero.
            Assert.True(Graphite.Rendering.SketchGlobals.Damage > 0.3f);
            Game.Run(1.5f);
            Assert.Equal(0f, Graphite.Rendering.SketchGlobals.Damage);

            // at 24 frames a second a new drawing comes every other frame
            var seen = new List<int>();
            for (int i = 0; i < 24; i++)
            {
                EngineLoop.RunFrame(1f / 24f);
                seen.Add(Graphite.Rendering.SketchGlobals.DrawnFrame);
            }
            // There are 23 steps between the first and last sample, and at two frames per drawing
            // that gives 11.5, so the count is 11 or 12 depending on the starting frame.
            Assert.InRange(seen[23] - seen[0], 11, 12);
        }
    }
}
