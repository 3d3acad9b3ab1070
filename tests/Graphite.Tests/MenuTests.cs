/*
 * Drives the main menu as a player would: Escape pauses a match, a changed setting is written to
 * disk and read back after a fresh boot, and the armory's weapon choice is the one held in the
 * next match. Loadout.Volatile is set to false before every boot. Tests restore what they change
 * (invert look, weapon slot 0) so later tests in the collection start from the same state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Graphite.Game;
using Graphite.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Graphite.Tests
{
    [Collection("engine")]
    public class MenuTests
    {
        static void BootToMain()
        {
            Loadout.Volatile = false;
            Game.BootToMenu();
        }

        [Fact]
        public void EscPausesTheMatchAndResumeRestartsTime()
        {
            BootToMain();
            var d = Game.Play("waves", 1);
            // The key is held for 0.1 s of frames, then released before checking that the game is
            // paused with time stopped.
            Keyboard.current.escapeKey.Set(true);
            Game.Run(0.1f);
            Keyboard.current.escapeKey.Set(false);
            Assert.True(d.Paused);
            Assert.Equal(0f, Time.timeScale);

            Game.Press("Button resume");
            Assert.False(d.Paused);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void ASettingChangedIsSavedAndAppliedAfterARestart()
        {
            GameSettings.InvertY = false;
            BootToMain();
            Game.Press("Button settings");
            var invert = Object.FindObjectsByType<Toggle>(FindObjectsSortMode.None).Single(t => t.name == "Toggle invert look");
            // The test sets isOn directly instead of clicking the row.
            invert.isOn = true;                                // a click on the row flips it
            Game.Press("Button back");
            // The raw file is read after "back" to show the value reached disk, not just memory.
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Application.DataPath, "PlayerPrefs.json")));
            Assert.Equal("i:1", saved["graphite.inverty"]);

            // Only the live input flag is reset, so only the saved pref can turn it back on during
            // the next boot.
            GInput.InvertY = false;                            // what a new process starts with
            BootToMain();
            Assert.True(GInput.InvertY);
            // Turned off and saved again, so later tests boot with invert look off.
            GameSettings.InvertY = false;
            PlayerPrefs.Save();
        }

        [Fact]
        public void TheWeaponChosenInTheArmoryIsTheOneHeldAtTheNextMatch()
        {
            BootToMain();
            Game.Press("Button armory");
            string before = Loadout.WeaponId(0);
            // the ">" beside the weapon's name, on the sheet that holds "back" (the attachment rows have their own)
            var sheet = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.name == "Button back").transform.parent;
            var next = sheet.GetComponentsInChildren<Button>().Single(b => b.name == "Arrow" && b.transform.parent == sheet
                && b.GetComponentInChildren<Text>().text == ">");
            next.onClick.Invoke();
            string chosen = Loadout.WeaponId(0);
            Assert.NotEqual(before, chosen);
            Game.Press("Button back");

            var d = Game.Play("waves", 1);
            Assert.Equal(chosen, d.Holder.Weapons[0].def.id);
            Assert.Equal(chosen, d.Holder.Current.def.id);
            // Slot 0 is put back so the armory choice does not carry into later tests.
            Loadout.SetWeapon(0, before);
        }
    }
}
