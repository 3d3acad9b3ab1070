/*
 * Checks that the weapon catalogue holds every id the rest of the code refers to, and that
 * attachments change stats in the right direction. The first test resolves the listed weapon and
 * model ids, requires one weapon per WeaponKind, checks that each weapon's options belong to their
 * own slot and confirms that each fitted combination is offered. The second test computes mk4
 * stats bare and with a suppressor and extended magazine, then compares the two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Graphite.Weapons;
using Xunit;

namespace Graphite.Tests
{
    public class WeaponCatalogTests
    {
        // Weapon ids named by Loadout, the pilots' sweeps and their named builds.
        static readonly string[] WeaponIds = { "mk4", "m12", "p9", "longbow", "warden", "stinger", "vektor", "twin12", "vespa", "dmr" };

        // Fittings the pilots put on (AutoPilot.Variants, MenuPilot's armory page).
        static readonly (string weapon, AttachmentSlot slot, string id)[] Fitted =
        {
            ("mk4", AttachmentSlot.Optic, "acog"), ("mk4", AttachmentSlot.Muzzle, "suppressor"), ("mk4", AttachmentSlot.Magazine, "drum"),
            ("mk4", AttachmentSlot.Underbarrel, "agrip"), ("mk4", AttachmentSlot.Stock, "heavy"), ("mk4", AttachmentSlot.Optic, "holo"),
            ("mk4", AttachmentSlot.Muzzle, "compensator"), ("mk4", AttachmentSlot.Magazine, "ext"), ("mk4", AttachmentSlot.Underbarrel, "laser"),
            ("mk4", AttachmentSlot.Barrel, "short"), ("vektor", AttachmentSlot.Optic, "reddot"), ("vektor", AttachmentSlot.Muzzle, "brake"),
            ("vektor", AttachmentSlot.Underbarrel, "vgrip"), ("vektor", AttachmentSlot.Stock, "skeleton"), ("stinger", AttachmentSlot.Optic, "holo"),
            ("stinger", AttachmentSlot.Muzzle, "suppressor"), ("stinger", AttachmentSlot.Magazine, "drum"), ("m12", AttachmentSlot.Optic, "reddot"),
            ("m12", AttachmentSlot.Magazine, "tube"), ("m12", AttachmentSlot.Muzzle, "choke"), ("m12", AttachmentSlot.Underbarrel, "laser"),
            ("twin12", AttachmentSlot.Barrel, "sawn"), ("twin12", AttachmentSlot.Stock, "skeleton"), ("p9", AttachmentSlot.Optic, "minidot"),
            ("p9", AttachmentSlot.Muzzle, "suppressor"), ("p9", AttachmentSlot.Magazine, "ext"), ("p9", AttachmentSlot.Underbarrel, "laser"),
            ("vespa", AttachmentSlot.Magazine, "drum"), ("dmr", AttachmentSlot.Optic, "sniper8"), ("longbow", AttachmentSlot.Muzzle, "suppressor"),
            ("longbow", AttachmentSlot.Magazine, "ext"), ("longbow", AttachmentSlot.Stock, "heavy"),
        };

        // Ids WeaponModels switches on.
        static readonly string[] ModelIds =
        {
            "iron", "reddot", "holo", "acog", "sniper8", "minidot", "nomuzzle", "birdcage", "crown", "lugs", "suppressor", "compensator",
            "brake", "choke", "long", "short", "sawn", "ext", "drum", "light", "fast", "tube", "speed", "nounder", "vgrip", "agrip", "laser",
            "heavy", "skeleton",
        };

        [Fact]
        public void EveryIdTheCodeNamesResolves()
        {
            // Get must return the entry whose id matches the one asked for.
            foreach (var id in WeaponIds) Assert.Equal(id, WeaponCatalog.Get(id).id);
            // Sorting both sides and comparing them as sequences requires each WeaponKind value to
            // appear exactly once among the weapons, with no extra kinds.
            Assert.Equal(Enum.GetValues(typeof(WeaponKind)).Cast<WeaponKind>().OrderBy(k => k),
                         WeaponCatalog.Weapons.Select(w => w.kind).OrderBy(k => k));
            foreach (var id in ModelIds) Assert.NotNull(WeaponCatalog.Attachment(id));
            foreach (var w in WeaponCatalog.Weapons)
                foreach (var kv in w.options)
                    foreach (var id in kv.Value) Assert.Equal(kv.Key, WeaponCatalog.Attachment(id)?.slot);
            foreach (var (weapon, slot, id) in Fitted)
                Assert.True(WeaponCatalog.Get(weapon).Has(slot) && WeaponCatalog.Get(weapon).options[slot].Contains(id), $"{weapon} {slot} {id}");
        }

        [Fact]
        public void SuppressorAndExtendedMagazineMakeAQuieterWeaponWithALargerMagazine()
        {
            var def = WeaponCatalog.Get("mk4");
            // The first option in each slot is taken as the bare fitting.
            var bare = def.options.ToDictionary(kv => kv.Key, kv => kv.Value[0]);
            // The copy keeps the bare choices and the initializer replaces only the muzzle and
            // magazine, so the two builds differ in just those slots.
            var fitted = new Dictionary<AttachmentSlot, string>(bare) { [AttachmentSlot.Muzzle] = "suppressor", [AttachmentSlot.Magazine] = "ext" };
            var a = WeaponStats.Compute(def, bare);
            var b = WeaponStats.Compute(def, fitted);
            Assert.True(b.loudness < a.loudness);
            Assert.True(b.suppressed && !a.suppressed);
            Assert.True(b.magSize > a.magSize);
        }
    }
}
