/*
 * Builds a player and runs frames until the WeaponHolder and ViewArms are set up. It checks that
 * the fists stay on the current weapon's hand grips each frame, and that changing the gloves in
 * CharacterLook.Current dresses the fist in the outfit materials with the chosen palette colour.
 * Errors logged during the run are collected for the assert messages, and the saved look and
 * Loadout.Volatile are restored afterwards.
 */
using System.Collections.Generic;
using Graphite.Game;
using Graphite.Weapons;
using UnityEngine;
using Xunit;

namespace Graphite.Tests
{
    [Collection("engine")]
    public class ViewArmsTests
    {
        [Fact]
        public void ArmsFollowTheGripsAndRedressWhenTheGlovesChange()
        {
            EngineLoop.Reset();
            var errors = new List<string>();
            // Errors and exceptions logged anywhere are collected, so a failure inside setup shows
            // in the assert message and in the final empty check.
            Application.LogCallback log = (msg, stack, type) => { if (type == LogType.Error || type == LogType.Exception) errors.Add(msg + "\n" + stack); };
            Application.logMessageReceived += log;
            bool wasVolatile = Loadout.Volatile;
            Loadout.Volatile = true;   // the look is kept in memory, not in PlayerPrefs
            var look = CharacterLook.Current;
            try
            {
                var holder = PlayerFactory.Build(Vector3.zero, 0f).GetComponentInChildren<WeaponHolder>();
                for (int i = 0; i < 5; i++) EngineLoop.RunFrame(1f / 60f);   // WeaponHolder.Start builds, ViewArms starts next frame

                var arms = holder.GetComponent<ViewArms>();
                Assert.True(arms != null, string.Join("\n", errors));
                var fistR = holder.transform.Find("FistR");
                var fistL = holder.transform.Find("FistL");
                foreach (var n in new[] { "ForearmR", "ForearmL", "UpperArmR", "UpperArmL", "ElbowR", "ElbowL" })
                    Assert.NotNull(holder.transform.Find(n));
                for (int i = 0; i < 10; i++)
                {
                    EngineLoop.RunFrame(1f / 60f);
                    var parts = holder.Current.parts;
                    Assert.True(fistR.gameObject.activeSelf);
                    // On each of the ten frames, the fists must sit within 1e-4 of the grip
                    // positions.
                    Assert.True(Vector3.Distance(fistR.position, parts.rightHand.position) < 1e-4f);
                    Assert.True(Vector3.Distance(fistL.position, parts.leftHand.position) < 1e-4f);
                }
                Assert.Empty(errors);

                // put the builder's plain materials back; a change of gloves must dress the fist again
                var fist = fistL.GetComponent<MeshRenderer>();
                Assert.Same(PlayerOutfit.Glove, fist.sharedMaterials[0]);
                // The raw asset materials undo the dressing, so the asserts below can only pass if
                // the look change applies it again.
                fist.sharedMaterials = new[] { GraphiteAssets.I.glove, GraphiteAssets.I.sleeve };
                var next = CharacterLook.Current;
                next.gloves = CharacterLook.Gloves.Tactical;
                // Adding 5 and wrapping by PaletteCount keeps the index inside the palette; with 8
                // colours, 6 becomes 3.
                next.glovesColour = (next.glovesColour + 5) % CharacterLook.PaletteCount;
                CharacterLook.Current = next;
                Assert.Same(PlayerOutfit.Glove, fist.sharedMaterials[0]);
                Assert.Same(PlayerOutfit.Sleeve, fist.sharedMaterials[1]);
                Assert.Equal(CharacterLook.Palette[next.glovesColour].col, fist.sharedMaterials[0].GetColor(Shader.PropertyToID("_BaseColor")));
            }
            finally
            {
                CharacterLook.Current = look;
                Loadout.Volatile = wasVolatile;
                Application.logMessageReceived -= log;
            }
        }
    }
}
