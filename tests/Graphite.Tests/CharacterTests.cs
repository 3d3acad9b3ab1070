/*
 * Checks that a hat chosen on the character page is written to the "graphite.look" pref and read
 * back after a restart. The restart is imitated by setting CharacterLook's private static _current
 * to null through reflection and booting again.
 */
using System.Reflection;
using Graphite.Game;
using Graphite.Weapons;
using UnityEngine;
using Xunit;

namespace Graphite.Tests
{
    [Collection("engine")]
    public class CharacterTests
    {
        // what a new process starts with: no look read yet
        static void ForgetLook() =>
            typeof(CharacterLook).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        [Fact]
        public void AnOptionChosenOnTheCharacterPageIsSavedAndComesBackAfterARestart()
        {
            Loadout.Volatile = false;
            // The key is deleted first, so a saved value can only come from this press.
            PlayerPrefs.DeleteKey("graphite.look");
            ForgetLook();
            Game.BootToMenu();
            Game.Press("Button character");
            Game.Press("Button hat");
            Game.Press("Option beanie");

            string saved = PlayerPrefs.GetString("graphite.look", "");
            Assert.Equal(CharacterLook.Hat.Beanie, CharacterLook.Decode(saved).hat);
            // Current must encode to exactly the saved string, so the whole look was saved, not
            // just the hat.
            Assert.Equal(CharacterLook.Current.Encode(), saved);

            ForgetLook();
            Game.Boot();
            Assert.Equal(CharacterLook.Hat.Beanie, CharacterLook.Current.hat);
            Assert.Equal(saved, CharacterLook.Current.Encode());
        }
    }
}
