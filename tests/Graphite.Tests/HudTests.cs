/*
 * Checks HUD behaviour in a Waves match on map 0, started straight through GameDirector without
 * going through the menu pages. The HUD's private fields are read by name through reflection;
 * Field gives null when the value is not a T. PlayTests reuses Field and Text for its own HUD
 * checks.
 */
using System.Reflection;
using Graphite.Game;
using Graphite.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Graphite.Tests
{
    [Collection("engine")]
    public class HudTests
    {
        static GameDirector StartWaves()
        {
            Game.Boot();
            return Game.Start(GameDirector.GameMode.Waves, 0);
        }

        /// <summary>
        /// GetField gives null for a name that does not exist, so a renamed field makes this throw
        /// instead of failing an assertion.
        /// </summary>
        internal static T Field<T>(HUD hud, string name) where T : class =>
            typeof(HUD).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hud) as T;

        internal static string Text(HUD hud, string name) => Field<Text>(hud, name).text;

        [Fact]
        public void AnnounceShowsTitleAndSubThenFades()
        {
            var d = StartWaves();
            Game.Run(0.5f);
            d.Hud.Announce("Wave 9", "nine sketches incoming");
            Game.Run(0.3f);
            var group = Field<CanvasGroup>(d.Hud, "_announce");
            Assert.Equal("Wave 9", Text(d.Hud, "_title"));
            Assert.Equal("nine sketches incoming", Text(d.Hud, "_sub"));
            // 0.3 s after Announce the banner is fully shown; 4 s later its group has faded to
            // zero.
            Assert.Equal(1f, group.alpha);
            Game.Run(4f);
            Assert.Equal(0f, group.alpha);
        }

        [Fact]
        public void FpsShowsOnlyWhenTheSettingIsOn()
        {
            bool was = GameSettings.ShowFps;
            // The setting is restored in finally, so a failed assertion does not leave FPS showing
            // for later tests.
            try
            {
                var d = StartWaves();
                var fps = Field<Text>(d.Hud, "_fps");
                GameSettings.SetShowFps(true);
                Game.Run(0.5f);
                Assert.True(fps.enabled);
                // Exactly "60 fps" because Game.Run steps fixed frames of 1/60 s.
                Assert.Equal("60 fps", fps.text);
                GameSettings.SetShowFps(false);
                Game.Run(0.1f);
                Assert.False(fps.enabled);
            }
            finally { GameSettings.SetShowFps(was); }
        }
    }
}
