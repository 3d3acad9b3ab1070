using System.Linq;
using System.Reflection;
using Graphite.Game;
using Graphite.Weapons;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Graphite.Tests
{
    [Collection("engine")]
    public class CharacterTests
    {
        // as MenuPilot.Click does: the active button of that name
        static void Press(string name)
        {
            var b = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == name);
            Assert.True(b != null, "no active " + name);
            b.onClick.Invoke();
        }

        // what a new process starts with: no look read yet
        static void ForgetLook() =>
            typeof(CharacterLook).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        [Fact]
        public void AnOptionChosenOnTheCharacterPageIsSavedAndComesBackAfterARestart()
        {
            Loadout.Volatile = false;
            PlayerPrefs.DeleteKey("graphite.look");
            ForgetLook();
            Game.Boot();
            if (!ArtStyle.Chosen) Press("Card graphite");   // a first run asks for the style first
            Press("Button character");
            Press("Button hat");
            Press("Option beanie");

            string saved = PlayerPrefs.GetString("graphite.look", "");
            Assert.Equal(CharacterLook.Hat.Beanie, CharacterLook.Decode(saved).hat);
            Assert.Equal(CharacterLook.Current.Encode(), saved);

            ForgetLook();
            Game.Boot();
            Assert.Equal(CharacterLook.Hat.Beanie, CharacterLook.Current.hat);
            Assert.Equal(saved, CharacterLook.Current.Encode());
        }
    }
}
