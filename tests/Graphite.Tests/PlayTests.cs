/*
 * Plays matches that start from the menu. Play boots, goes through the menu cards, checks the map
 * and makes the player invulnerable. The first test shoots a frozen grunt through virtual input
 * and checks the kill, the score, the HUD and the move to wave 2. The second kills a free-for-all
 * bot and checks the feed, the popups and the respawn. The third ends a waves run and checks that
 * the record reaches Records and the map's card.
 */
using System.Linq;
using Graphite.AI;
using Graphite.Game;
using Graphite.Weapons;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Graphite.Tests
{
    // The play a player starts from the menu: waves, a free-for-all, the records a run leaves.
    [Collection("engine")]
    public class PlayTests
    {
        static GameDirector Play(string mode, int map)
        {
            Game.BootToMenu();
            var d = Game.Play(mode, map);
            Assert.Equal(map, d.MapIndex);
            d.Player.Invulnerable = true;
            return d;
        }

        [Fact]
        public void WavesOnMapOneAndAnEnemyShotDownRaisesKillsAndScore()
        {
            var d = Play("waves", 1);
            Assert.Equal(GameDirector.GameMode.Waves, d.Mode);
            Assert.Equal("wave 1", HudTests.Text(d.Hud, "_wave"));
            Assert.Equal("0", HudTests.Text(d.Hud, "_score"));
            // Active virtual input with nothing pressed keeps the player still and lets the test
            // hold fire below.
            GInput.Virtual = new GInput.VirtualInput { active = true };
            Game.Run(1f);                                  // the rifle comes up
            var pt = d.Player.transform;
            // Spawned 8 m ahead of the player and turned by 180° so it faces the player.
            var e = EnemyAI.Spawn(EnemyType.Grunt, pt.position + pt.forward * 8f, pt.eulerAngles.y + 180f);
            Game.Run(1.3f);                                // drawn in
            // Frozen so the target does not move while the loop aims.
            e.Freeze();
            int ammo = d.Holder.Current.Ammo;

            GInput.Virtual.fire = true;
            // Up to 180 frames (3 s), aiming at AimPoint every frame. Yaw is Atan2(x, z); pitch is
            // the negated elevation, so a point 1 m higher over 8 m gives about -7.1°.
            for (int f = 0; f < 180 && !e.IsDead; f++)
            {
                Vector3 to = e.AimPoint - d.PCam.cam.transform.position;
                d.PCam.SetYawPitch(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg,
                    -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg);
                EngineLoop.RunFrame(1f / 60f);
            }
            GInput.Virtual = default;

            Assert.True(e.IsDead);
            Assert.True(d.Holder.Current.Ammo < ammo);
            Assert.Equal(1, d.Kills);
            // Only at least 110, because a head hit adds 50 more.
            Assert.True(d.Score >= 110, "score " + d.Score);   // 100 a kill, 10 a wave, 50 more for the head
            Game.Run(0.1f);
            Assert.Equal(d.Score.ToString(), HudTests.Text(d.Hud, "_score"));
            Assert.Equal(d.EnemiesLeft + " left", HudTests.Text(d.Hud, "_left"));

            d.TestClearQueue();
            // After TestClearQueue, every enemy still alive is killed to end the wave; 4.5 s then
            // covers the clear, the bonus and the next wave's start.
            foreach (var left in EnemyAI.All.ToArray()) left.TakeHit(10000f, d.Player.EyePoint, d.Player);
            Game.Run(4.5f);                                // cleared, bonus, then the next wave
            Assert.Equal("wave 2", HudTests.Text(d.Hud, "_wave"));
            Assert.Equal(d.Score.ToString(), HudTests.Text(d.Hud, "_score"));
        }

        [Fact]
        public void InAFreeForAllABotKilledComesBackAtASpawn()
        {
            var d = Play("free-for-all", 1);
            Assert.NotNull(d.Match);
            Game.Run(3.5f);                                // all seven drawn in
            // The first bot with a living body; its body is cast to EnemyAI so it can take the
            // hit.
            var bot = d.Match.Entries.First(x => !x.isPlayer && x.current != null && x.current.IsAlive);
            var body = (EnemyAI)bot.current;

            body.TakeHit(10000f, d.Player.EyePoint, d.Player);
            Game.Run(0.1f);
            Assert.Equal(1, d.Match.PlayerEntry.kills);
            Assert.Equal("you  erased  " + bot.name.ToLowerInvariant(), d.Match.Feed.Last(x => x.involvesPlayer).text);
            var popup = HudTests.Field<Text>(d.Hud, "_popup");
            // The popup first shows the kill; 1.25 s later it has moved on to the lead message.
            Assert.Equal("erased " + bot.name.ToLowerInvariant(), popup.text);      // the kill's own note, then the lead it gave
            Game.Run(1.25f);
            Assert.Equal("you take the lead", popup.text);

            // That brings the total to 0.1 + 1.25 + 4.3 = 5.65 s after the kill, past the bot's
            // 4.5 s wait, so its entry must hold a new body that is in EnemyAI.All.
            Game.Run(4.3f);                                // a bot waits 4.5 s, then draws in again
            Assert.NotSame(body, bot.current);
            Assert.Contains((EnemyAI)bot.current, EnemyAI.All);
        }

        [Fact]
        public void AfterGameOverTheMapKeepsTheRunsRecord()
        {
            Loadout.Volatile = false;
            // Test values are cleared and map 1's keys deleted, so the bests can only come from
            // this run.
            Records.TestValues = null;
            PlayerPrefs.DeleteKey("record.wave.1");
            PlayerPrefs.DeleteKey("record.score.1");
            var d = Play("waves", 1);
            // Waits up to 600 frames (10 s) for the first enemy to appear.
            for (int f = 0; f < 600 && EnemyAI.All.Count == 0; f++) EngineLoop.RunFrame(1f / 60f);
            EnemyAI.All[0].TakeHit(10000f, d.Player.EyePoint, d.Player);
            Game.Run(0.1f);
            d.Player.Invulnerable = false;
            // Invulnerability is turned off first so the 1000 damage ends the run.
            d.Player.TakeDamage(1000f, d.Player.transform.position + Vector3.forward);
            Game.Run(0.1f);

            Assert.Equal(GameDirector.Phase.GameOver, d.CurrentPhase);
            Assert.Equal(1, Records.BestWave(1));
            // 110 is one kill at 100 plus 10 for the wave.
            Assert.Equal(110, Records.BestScore(1));

            // back in the menu the map's card shows it
            Game.Boot();
            Game.Press("Button play");
            Game.Press("Card solo");
            Game.Press("Card waves");
            // The card is found by the map's name in lower case, as Game.Play builds it.
            var card = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).First(x => x.name == "Card " + MapLibrary.Get(1).name.ToLowerInvariant());
            Assert.Contains(card.GetComponentsInChildren<Text>(), t => t.text == "best: wave 1");
        }
    }
}
