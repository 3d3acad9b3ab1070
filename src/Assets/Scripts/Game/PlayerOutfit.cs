/*
 * Keeps six runtime Material copies for the player's limbs and garments and recolours them from
 * the current character look. Ensure builds the copies once from the shared assets, subscribes
 * Refresh to the look's Changed event a single time, and paints them. Refresh picks a palette
 * index for each material from whatever covers that body part, and Set writes the colour and
 * shader values. Refresh builds the materials through Ensure if they don't exist yet, and raises
 * Changed after every recolour.
 */
using UnityEngine;
using Graphite.Weapons;

namespace Graphite
{
    /// <summary>
    /// The player's clothing, as runtime Materials cloned from the shared character assets so each
    /// limb can be tinted independently to the garment over it. Recoloured whenever the chosen
    /// character look changes.
    /// </summary>
    public static class PlayerOutfit
    {
        static GraphiteAssets A { get { return GraphiteAssets.I; } }

        public static Material Glove { get; private set; }
        public static Material Sleeve { get; private set; }
        public static Material UpperSleeve { get; private set; }
        public static Material Torso { get; private set; }
        public static Material Pants { get; private set; }
        public static Material Boots { get; private set; }

        static bool _hooked;
        public static event System.Action Changed;

        public static void Ensure()
        {
            // Glove marks that all six materials exist, so once they are built, repeat calls
            // return here without rebuilding.
            if (Glove != null) return;
            Glove = new Material(A.glove) { name = "Player_Glove" };
            Sleeve = new Material(A.sleeve) { name = "Player_Sleeve" };
            // Several materials clone the same source asset but are separate instances, so each
            // can be tinted on its own.
            UpperSleeve = new Material(A.sleeve) { name = "Player_UpperSleeve" };
            Torso = new Material(A.sleeve) { name = "Player_Torso" };
            Pants = new Material(A.weaponPolymer) { name = "Player_Pants" };
            Boots = new Material(A.glove) { name = "Player_Boots" };
            // The flag stops the handler being added twice if the materials are ever rebuilt.
            if (!_hooked)
            {
                _hooked = true;
                Game.CharacterLook.Changed += new System.Action(Refresh);
            }
            Refresh();
        }

        /// <summary>
        /// Only these jackets cover the arms; any other jacket, None included, leaves the arm
        /// colour to the shirt.
        /// </summary>
        static bool SleevedJacket(Game.CharacterLook.Jacket j)
        {
            return j == Game.CharacterLook.Jacket.Bomber || j == Game.CharacterLook.Jacket.Hoodie
                   || j == Game.CharacterLook.Jacket.Trench || j == Game.CharacterLook.Jacket.Puffer
                   || j == Game.CharacterLook.Jacket.Blazer || j == Game.CharacterLook.Jacket.Leather
                   || j == Game.CharacterLook.Jacket.Parka;
        }
        /// <summary>
        /// Only these shirts reach the forearm; any other shirt except None colours the upper arm
        /// alone.
        /// </summary>
        static bool LongSleeves(Game.CharacterLook.Shirt s)
        {
            return s == Game.CharacterLook.Shirt.LongSleeve || s == Game.CharacterLook.Shirt.Striped
                   || s == Game.CharacterLook.Shirt.Turtleneck || s == Game.CharacterLook.Shirt.ButtonUp
                   || s == Game.CharacterLook.Shirt.Sweater || s == Game.CharacterLook.Shirt.Jersey;
        }

        public static void Refresh()
        {
            // Ensure paints through its own call back into Refresh once the materials exist, so
            // returning here avoids painting twice.
            if (Glove == null) { Ensure(); return; }
            Game.CharacterLook l = Game.CharacterLook.Current;

            // The body's own colour shows wherever nothing covers it.
            int skin = l.body;
            // A jacket over any top. Under either a shirt's
            // colour only shows where that shirt has a sleeve.
            int lowerArm = SleevedJacket(l.jacket) ? l.jacketColour : LongSleeves(l.shirt) ? l.shirtColour : skin;
            // Example: with no sleeved jacket and a shirt outside LongSleeves, the upper arm takes
            // the shirt colour and the lower arm stays skin. The torso takes the jacket colour for
            // any jacket, even one not counted as sleeved.
            int upperArm = SleevedJacket(l.jacket) ? l.jacketColour : l.shirt != Game.CharacterLook.Shirt.None ? l.shirtColour : skin;
            int torso = l.jacket != Game.CharacterLook.Jacket.None ? l.jacketColour
                      : l.shirt != Game.CharacterLook.Shirt.None ? l.shirtColour : skin;

            // For the sleeves, bare skin is read by comparing the index with the body's, so a
            // garment whose colour index equals the skin index also shades as skin.
            Set(Glove, l.gloves != Game.CharacterLook.Gloves.None ? l.glovesColour : skin, l.gloves == Game.CharacterLook.Gloves.None);
            Set(Sleeve, lowerArm, lowerArm == skin);
            Set(UpperSleeve, upperArm, upperArm == skin);
            // Torso and pants always shade as cloth, even when they fall back to the skin colour.
            Set(Torso, torso, false);
            Set(Pants, l.pants != Game.CharacterLook.Pants.None ? l.pantsColour : skin, false);
            Set(Boots, l.shoes != Game.CharacterLook.Shoes.None ? l.shoesColour : skin, l.shoes == Game.CharacterLook.Shoes.None);
            if (Changed != null) Changed();
        }

        /// <summary>
        /// The property ID is looked up once and reused for every SetColor call.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        static void Set(Material m, int colour, bool bareSkin)
        {
            (string, UnityEngine.Color, float) entry = Game.CharacterLook.Palette[Mathf.Clamp(colour, 0, Game.CharacterLook.PaletteCount - 1)];
            m.SetColor(BaseColorId, entry.Item2);
            // Each garment carries its palette entry's own line weight, capped. Bare skin
            // hatches lighter and shines more than cloth.
            if (m.HasProperty("_Ink")) m.SetFloat("_Ink", Mathf.Min(entry.Item3, 0.6f));
            if (m.HasProperty("_HatchDensity")) m.SetFloat("_HatchDensity", bareSkin ? 0.55f : 0.85f);
            if (m.HasProperty("_Specular")) m.SetFloat("_Specular", bareSkin ? 0.18f : 0.05f);
        }
    }
}
