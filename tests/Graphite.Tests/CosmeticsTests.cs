/*
 * Compares a mannequin's triangle counts in three states: bare, dressed in the default look, and
 * dressed in a look with hat option 2 and jacket option 1 set. Applying the default look again at
 * the end has to give back its first count.
 */
using Graphite.AI;
using Graphite.Game;
using UnityEngine;
using Xunit;

namespace Graphite.Tests
{
    [Collection("engine")]
    public class CosmeticsTests
    {
        [Fact]
        public void TwoLooksDressTheMannequinDifferently()
        {
            EngineLoop.Reset();
            var a = GraphiteAssets.I;
            var m = Mannequin.Build(new GameObject("Dressed"), false, a.enemyInk, a.enemyEyes, a.weaponDark, true);
            int bare = MannequinCosmetics.TriangleCount(m);

            var plain = CharacterLook.Decode(CharacterLook.Default.Encode());
            // The dressed look is decoded from plain's encoding and then changed, so plain's value
            // is kept for the last Apply.
            var dressed = CharacterLook.Decode(plain.Encode());
            dressed.Set(CharacterLook.Part.Hat, 2);
            dressed.Set(CharacterLook.Part.Jacket, 1);

            MannequinCosmetics.Apply(m, plain);
            int plainTris = MannequinCosmetics.TriangleCount(m);
            MannequinCosmetics.Apply(m, dressed);
            int dressedTris = MannequinCosmetics.TriangleCount(m);
            // Plain is applied again last, so the final assertion measures a body that had the hat
            // and jacket and then lost them.
            MannequinCosmetics.Apply(m, plain);

            Assert.True(plainTris > bare);                       // a look always draws something on the bare body
            Assert.NotEqual(plainTris, dressedTris);             // a hat and a jacket change what is drawn
            Assert.Equal(plainTris, MannequinCosmetics.TriangleCount(m));  // and taking them off restores it
        }
    }
}
