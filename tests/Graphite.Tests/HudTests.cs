using System.Reflection;
using Graphite.AI;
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
        static GameDirector StartWaves(int map = 0)
        {
            Game.Boot();
            return Game.Start(GameDirector.GameMode.Waves, map);
        }

        static T Field<T>(HUD hud, string name) where T : class =>
            typeof(HUD).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hud) as T;

        static string Text(HUD hud, string name) => Field<Text>(hud, name).text;

        [Fact]
        public void WavesHeaderFollowsWaveEnemiesLeftAndScore()
        {
            var d = StartWaves(1);                       // a built map: pads and a navmesh to spawn on
            var hud = d.Hud;
            Game.Run(0.1f);
            Assert.Equal("wave 1", Text(hud, "_wave"));
            Assert.Equal("3 left", Text(hud, "_left"));
            Assert.Equal("0", Text(hud, "_score"));

            for (int f = 0; f < 600 && EnemyAI.All.Count == 0; f++) EngineLoop.RunFrame(1f / 60f);
            Assert.NotEmpty(EnemyAI.All);
            EnemyAI.All[0].TakeHit(10000f, d.Player.EyePoint, d.Player);
            Game.Run(0.1f);
            Assert.Equal(110, d.Score);                  // 100 + 10 a wave
            Assert.Equal("110", Text(hud, "_score"));
            Assert.Equal(d.EnemiesLeft + " left", Text(hud, "_left"));
            Assert.Equal(2, d.EnemiesLeft);

            d.TestClearQueue();
            foreach (var left in EnemyAI.All.ToArray()) left.TakeHit(10000f, d.Player.EyePoint, d.Player);
            Game.Run(4.5f);                              // cleared, bonus, then the next wave
            Assert.Equal("wave 2", Text(hud, "_wave"));
            Assert.Equal(d.Score.ToString(), Text(hud, "_score"));
            Assert.Equal(d.EnemiesLeft + " left", Text(hud, "_left"));
        }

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
            Assert.Equal(1f, group.alpha);
            Game.Run(4f);
            Assert.Equal(0f, group.alpha);
        }

        [Fact]
        public void FpsShowsOnlyWhenTheSettingIsOn()
        {
            bool was = GameSettings.ShowFps;
            try
            {
                var d = StartWaves();
                var fps = Field<Text>(d.Hud, "_fps");
                GameSettings.SetShowFps(true);
                Game.Run(0.5f);
                Assert.True(fps.enabled);
                Assert.Equal("60 fps", fps.text);
                GameSettings.SetShowFps(false);
                Game.Run(0.1f);
                Assert.False(fps.enabled);
            }
            finally { GameSettings.SetShowFps(was); }
        }
    }
}
