/*
 * Defines the stats of a knife and a fixed list of five knives that can be looked up by id.
 */
using System.Collections.Generic;
using System.Linq;

namespace Graphite.Weapons
{
    /// <summary>
    /// The game's knife roster and the mechanics of each blade.
    /// </summary>
    public class KnifeDef
    {
        /// <summary>
        /// Get matches this key exactly, so case and spelling must agree.
        /// </summary>
        public string id;
        public string displayName;
        public string blurb;
        public KnifeStyle style;
        /// <summary>
        /// These defaults apply to any entry that leaves a field out; every listed entry sets all
        /// three.
        /// </summary>
        public float reach = 2f;
        public float swingTime = 0.5f;
        public float damage = 100f;
    }

    public static class KnifeCatalog
    {
        static readonly List<KnifeDef> _knives = new List<KnifeDef>
        {
            new KnifeDef { id = "combat",   displayName = "Combat Knife", blurb = "clip point, all-rounder",
                           style = KnifeStyle.Stab,  reach = 2f,    swingTime = 0.50f, damage = 100f },
            new KnifeDef { id = "karambit", displayName = "Karambit",    blurb = "hooked blade · fastest swing, shortest reach",
                           style = KnifeStyle.Slash, reach = 1.8f,  swingTime = 0.40f, damage = 90f },
            new KnifeDef { id = "tanto",    displayName = "Tanto",       blurb = "armour-piercing chisel tip",
                           style = KnifeStyle.Stab,  reach = 2f,    swingTime = 0.48f, damage = 105f },
            new KnifeDef { id = "bayonet",  displayName = "M9 Bayonet",  blurb = "saw-back · longer reach",
                           style = KnifeStyle.Stab,  reach = 2.25f, swingTime = 0.55f, damage = 110f },
            new KnifeDef { id = "machete",  displayName = "Machete",     blurb = "long, heavy chop · slowest swing, hits hardest",
                           style = KnifeStyle.Slash, reach = 2.5f,  swingTime = 0.65f, damage = 140f }
        };

        /// <summary>
        /// A read-only view of the same list, in declaration order.
        /// </summary>
        public static IReadOnlyList<KnifeDef> Knives => _knives;
        /// <summary>
        /// An unknown or null id falls back to the first entry, combat, so callers always get a
        /// knife.
        /// </summary>
        public static KnifeDef Get(string id) => _knives.FirstOrDefault(k => k.id == id) ?? _knives[0];
    }
}
