/*
 * Describes a character's look as a set of small integer indices: one per clothing or body part,
 * pointing into a fixed name list, and one per tint, pointing into a shared colour palette. Get
 * and Set reach those fields by Part or Tint and clamp what they store. Encode and Decode turn the
 * whole set into a short versioned base-36 string, and equality and hashing compare those strings.
 * Describe turns a look into words, and Random builds one from a seed. The static Current property
 * keeps one cached copy, loads it lazily from a volatile field or PlayerPrefs, saves on set and
 * then raises Changed.
 */
using System;
using UnityEngine;

namespace Graphite.Game
{
    /// <summary>
    /// A character's appearance as data rather than a prefab. Serializable and trivially
    /// shareable: the whole look encodes to one short string.
    ///
    /// Every field is an index into a fixed list below. Indices clamp on load, and an item
    /// index this build does not know is skipped, so that field just keeps its default.
    /// </summary>
    [Serializable]
    public class CharacterLook
    {
        // ---- the lists. Index 0 of every clothing list is "none" on purpose. ------------

        public static readonly string[] HeadNames = { "round", "tall", "wide", "egg", "pear", "bean", "block", "potato", "pointy" };
        // "slits" stays first so 0 means what it always meant.
        public static readonly string[] FaceNames = { "slits", "dots", "smile", "angry", "x eyes", "sleepy", "wide eyes", "grin", "frown", "stitched", "mustache", "cyclops", "scrawl", "blank", "buttons", "smirk", "shocked", "happy", "fangs" };

        /// <summary>
        /// In each of these lists the position is the value stored in the matching enum field, so a
        /// name must never move. New entries go at the end, or older codes will decode to different
        /// items.
        /// </summary>
        public static readonly string[] HatNames     = { "none", "combat helmet", "beanie", "cap", "backwards cap", "cowboy hat", "top hat", "bucket hat", "beret", "headband", "hood", "headphones", "bowler", "party hat", "crown", "viking helmet", "mohawk", "afro", "propeller cap" };
        public static readonly string[] MaskNames    = { "none", "bandana", "balaclava", "gas mask", "hockey mask", "goggles", "shades", "paper bag", "surgical mask", "domino mask", "eyepatch", "monocle" };
        public static readonly string[] JacketNames  = { "none", "combat rig", "plate carrier", "vest", "puffer vest", "bomber", "hoodie", "trench coat", "puffer", "blazer", "cape", "leather jacket", "parka" };
        public static readonly string[] ShirtNames   = { "none", "tee", "tank top", "long sleeve", "striped", "polo", "turtleneck", "button-up", "sweater", "hawaiian", "jersey" };
        public static readonly string[] PantsNames   = { "none", "cargo", "jeans", "shorts", "joggers", "track pants", "overalls", "kilt", "camo" };
        public static readonly string[] GloveNames   = { "none", "fingerless", "tactical", "mittens", "boxing", "rubber", "wristbands" };
        /// <summary>
        /// This list has no "none" entry, but Shoes.None is 0 and maps to "bare feet". Describe
        /// skips None, so that name is never printed.
        /// </summary>
        public static readonly string[] ShoeNames    = { "bare feet", "boots", "sneakers", "high-tops", "sandals", "wellies", "clown shoes", "slippers" };

        /// <summary>
        /// Each enum is cast to and from an index in the name list of the same part, so members
        /// must stay in list order and match the list length. Set clamps to the list length, not to
        /// the enum.
        /// </summary>
        public enum HeadShape { Round, Tall, Wide, Egg, Pear, Bean, Block, Potato, Pointy }
        public enum Face { Slits, Dots, Smile, Angry, XEyes, Sleepy, Wide, Grin, Frown, Stitched, Mustache, Cyclops, Scrawl, Blank, Buttons, Smirk, Shocked, Happy, Fangs }
        public enum Hat { None, Helmet, Beanie, Cap, BackwardsCap, Cowboy, TopHat, Bucket, Beret, Headband, Hood, Headphones, Bowler, Party, Crown, Viking, Mohawk, Afro, Propeller }
        public enum Mask { None, Bandana, Balaclava, GasMask, Hockey, Goggles, Shades, PaperBag, Surgical, Domino, Eyepatch, Monocle }
        public enum Jacket { None, Rig, PlateCarrier, Vest, PufferVest, Bomber, Hoodie, Trench, Puffer, Blazer, Cape, Leather, Parka }
        public enum Shirt { None, Tee, Tank, LongSleeve, Striped, Polo, Turtleneck, ButtonUp, Sweater, Hawaiian, Jersey }
        public enum Pants { None, Cargo, Jeans, Shorts, Joggers, Track, Overalls, Kilt, Camo }
        public enum Gloves { None, Fingerless, Tactical, Mittens, Boxing, Rubber, Wristbands }
        public enum Shoes { None, Boots, Sneakers, HighTops, Sandals, Wellies, Clown, Slippers }

        /// <summary>
        /// Part has one member per name list. Tint drops Head and Face and adds Body and Accent, so
        /// Part and Tint line up only from Hat onward.
        /// </summary>
        public enum Part { Head, Face, Hat, Mask, Jacket, Shirt, Pants, Gloves, Shoes }
        public enum Tint { Body, Accent, Hat, Mask, Jacket, Shirt, Pants, Gloves, Shoes }

        /// <summary>
        /// Fields left unset start at 0. The plain default is therefore a round head, slits face,
        /// combat helmet, combat rig, no mask, shirt, pants or gloves, and bare feet, with every
        /// colour at palette index 0, ink black.
        /// </summary>
        public HeadShape head = HeadShape.Round;
        public Face face;
        public Hat hat = Hat.Helmet;
        public Mask mask = Mask.None;
        public Jacket jacket = Jacket.Rig;
        public Shirt shirt = Shirt.None;
        public Pants pants;
        public Gloves gloves = Gloves.None;
        public Shoes shoes;

        // ---- palette --------------------------------------------------------------------
        // (name, colour, metallic).
        public static readonly (string name, Color col, float metal)[] Palette =
        {
            ("ink black",      new Color(0.07f, 0.07f, 0.075f), 0.82f), // 0
            ("charcoal",       new Color(0.22f, 0.22f, 0.23f),  0.3f),
            ("slate",          new Color(0.38f, 0.44f, 0.50f),  0f),
            ("bone",           new Color(0.87f, 0.83f, 0.73f),  0f),
            ("paper white",    new Color(0.96f, 0.95f, 0.92f),  0f),

            ("brick red",      new Color(0.64f, 0.20f, 0.16f),  0f),  // 5
            ("rust",           new Color(0.76f, 0.40f, 0.16f),  0f),
            ("mustard",        new Color(0.88f, 0.70f, 0.20f),  0f),
            ("olive",          new Color(0.47f, 0.49f, 0.22f),  0f),
            ("forest",         new Color(0.18f, 0.38f, 0.23f),  0.1f),
            ("teal",           new Color(0.16f, 0.52f, 0.54f),  0f),
            ("navy",           new Color(0.14f, 0.18f, 0.38f),  0.15f),
            ("plum",           new Color(0.44f, 0.20f, 0.42f),  0f),
            ("sand",           new Color(0.82f, 0.72f, 0.53f),  0f),
            ("sky",            new Color(0.52f, 0.70f, 0.88f),  0f),
            ("rose",           new Color(0.90f, 0.58f, 0.62f),  0f),

            // skin tones — kept together so "any skin" is a simple range
            ("porcelain",      new Color(0.96f, 0.85f, 0.77f),  0f), // 16
            ("fair",           new Color(0.93f, 0.77f, 0.65f),  0f),
            ("beige",          new Color(0.85f, 0.67f, 0.52f),  0f),
            ("tan",            new Color(0.76f, 0.56f, 0.40f),  0f),
            ("bronze",         new Color(0.62f, 0.43f, 0.29f),  0f),
            ("brown",          new Color(0.47f, 0.31f, 0.21f),  0f),
            ("deep brown",     new Color(0.32f, 0.21f, 0.15f),  0.05f),

            ("denim",          new Color(0.27f, 0.37f, 0.52f),  0f),  // 23
            ("khaki",          new Color(0.68f, 0.62f, 0.45f),  0f),
            ("coyote",         new Color(0.56f, 0.46f, 0.33f),  0f),
            ("leather",        new Color(0.37f, 0.24f, 0.15f),  0.05f),
            ("heather grey",   new Color(0.60f, 0.60f, 0.60f),  0f),
            ("cream",          new Color(0.93f, 0.89f, 0.79f),  0f),
            ("burgundy",       new Color(0.44f, 0.14f, 0.18f),  0f),
            ("hunter green",   new Color(0.22f, 0.31f, 0.22f),  0f),
            ("camel",          new Color(0.76f, 0.60f, 0.40f),  0f),
        };

        /// <summary>
        /// Each constant must equal the entry's position in Palette. Reordering the palette without
        /// updating these constants changes the colour that PlayerDefault and Random pick.
        /// </summary>
        public const int InkBlack = 0;
        public const int Charcoal = 1;
        public const int Slate = 2;
        public const int Bone = 3;
        public const int PaperWhite = 4;
        public const int BrickRed = 5;
        public const int Rust = 6;
        public const int Mustard = 7;
        public const int Olive = 8;
        public const int Forest = 9;
        public const int Teal = 10;
        public const int Navy = 11;
        public const int Plum = 12;
        public const int Sand = 13;
        public const int Sky = 14;
        public const int Rose = 15;
        public const int Porcelain = 16;
        public const int Fair = 17;
        public const int Beige = 18;
        public const int Tan = 19;
        public const int Bronze = 20;
        public const int Brown = 21;
        public const int DeepBrown = 22;
        public const int Denim = 23;
        public const int Khaki = 24;
        public const int Coyote = 25;
        public const int Leather = 26;
        public const int HeatherGrey = 27;
        public const int Cream = 28;
        public const int Burgundy = 29;
        public const int HunterGreen = 30;
        public const int Camel = 31;

        /// <summary>
        /// These are palette indices. Set(Tint) keeps them within 0 to PaletteCount - 1, but direct
        /// writes to the public fields are not checked.
        /// </summary>
        public int body;
        public int accent;
        public int hatColour, maskColour, jacketColour, shirtColour, pantsColour, glovesColour, shoesColour;

        public static int PaletteCount => Palette.Length;

        /// <summary>
        /// These are the indices of the skin-tone block in Palette, porcelain through deep brown.
        /// </summary>
        public static readonly int[] SkinTones = { 16, 17, 18, 19, 20, 21, 22 };

        /// <summary>Perceived lightness of a palette entry, 0 to 1, from the luma weights
        /// rather than the plain average of the channels.</summary>
        public static float Brightness(int colour)
        {
            // The index is clamped before lookup, so -5 reads entry 0 and 99 reads the last entry.
            // For ink black (0.07, 0.07, 0.075) the result is about 0.070. For paper white (0.96,
            // 0.95, 0.92) it is about 0.950.
            var c = Palette[Mathf.Clamp(colour, 0, Palette.Length - 1)].col;
            return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
        }

        /// <summary>
        /// A new instance on every read, so callers can change it freely. Its values come from the
        /// field initialisers.
        /// </summary>
        public static CharacterLook Default => new CharacterLook();

        /// <summary>The default for a person who has never touched the editor: tan skin,
        /// a helmet and combat gear.</summary>
        public static CharacterLook PlayerDefault => new CharacterLook
        {
            body = Tan,
            accent = Coyote,
            face = Face.Smile,
            hat = Hat.Helmet,
            hatColour = Coyote,
            jacket = Jacket.PlateCarrier,
            jacketColour = Coyote,
            shirt = Shirt.LongSleeve,
            shirtColour = Olive,
            pants = Pants.Cargo,
            pantsColour = Khaki,
            gloves = Gloves.Tactical,
            glovesColour = Leather,
            shoes = Shoes.Boots,
            shoesColour = Leather,
        };

        /// <summary>
        /// Every field is an enum or an int, so the memberwise copy shares no state with the
        /// original.
        /// </summary>
        public CharacterLook Clone() => (CharacterLook)MemberwiseClone();

        /// <summary>
        /// The discard arm covers Part.Shoes, and also any cast value outside the enum.
        /// </summary>
        public static string[] Names(Part p) => p switch
        {
            Part.Head => HeadNames, Part.Face => FaceNames, Part.Hat => HatNames, Part.Mask => MaskNames,
            Part.Jacket => JacketNames, Part.Shirt => ShirtNames, Part.Pants => PantsNames, Part.Gloves => GloveNames, _ => ShoeNames,
        };
        /// <summary>
        /// Returns the raw index, which is the same number Encode writes for that part.
        /// </summary>
        public int Get(Part p) => p switch
        {
            Part.Head => (int)head, Part.Face => (int)face, Part.Hat => (int)hat, Part.Mask => (int)mask,
            Part.Jacket => (int)jacket, Part.Shirt => (int)shirt, Part.Pants => (int)pants, Part.Gloves => (int)gloves, _ => (int)shoes,
        };
        public void Set(Part p, int v)
        {
            // For example, Set(Part.Hat, 99) becomes 18 (propeller cap), because HatNames has 19
            // entries, and -3 becomes 0.
            v = Mathf.Clamp(v, 0, Names(p).Length - 1);
            switch (p)
            {
                case Part.Head: head = (HeadShape)v; break;
                case Part.Face: face = (Face)v; break;
                case Part.Hat: hat = (Hat)v; break;
                case Part.Mask: mask = (Mask)v; break;
                case Part.Jacket: jacket = (Jacket)v; break;
                case Part.Shirt: shirt = (Shirt)v; break;
                case Part.Pants: pants = (Pants)v; break;
                case Part.Gloves: gloves = (Gloves)v; break;
                default: shoes = (Shoes)v; break;
            }
        }
        /// <summary>
        /// Like Get(Part), the discard arm answers for Tint.Shoes and any out-of-range value.
        /// </summary>
        public int Get(Tint t) => t switch
        {
            Tint.Body => body, Tint.Accent => accent, Tint.Hat => hatColour, Tint.Mask => maskColour,
            Tint.Jacket => jacketColour, Tint.Shirt => shirtColour, Tint.Pants => pantsColour, Tint.Gloves => glovesColour, _ => shoesColour,
        };
        public void Set(Tint t, int v)
        {
            // The palette has 32 entries, so any value is forced into 0..31.
            v = Mathf.Clamp(v, 0, Palette.Length - 1);
            switch (t)
            {
                case Tint.Body: body = v; break;
                case Tint.Accent: accent = v; break;
                case Tint.Hat: hatColour = v; break;
                case Tint.Mask: maskColour = v; break;
                case Tint.Jacket: jacketColour = v; break;
                case Tint.Shirt: shirtColour = v; break;
                case Tint.Pants: pantsColour = v; break;
                case Tint.Gloves: glovesColour = v; break;
                default: shoesColour = v; break;
            }
        }

        // ---- code -----------------------------------------------------------------------
        // A flat list of indices in base 36, prefixed with a version digit. No JSON, no
        // losses: 18 values, one character each. A longer code just decodes the fields
        // this build knows.

        const string Digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        const char Version = '1';

        /// <summary>
        /// The output is the version character followed by one base-36 digit per field, in Fields
        /// order. PlayerDefault encodes to "1jp021p002p381o2q1q": body tan 19 is 'j', accent coyote
        /// 25 is 'p', and so on.
        /// </summary>
        public string Encode()
        {
            var f = Fields();
            var s = new char[f.Length + 1];
            s[0] = Version;
            // Every list and the palette are shorter than 36, so in-range values fit one digit.
            // The clamp only keeps an out-of-range public field from indexing past Digits.
            for (int i = 0; i < f.Length; i++) s[i + 1] = Digits[Mathf.Clamp(f[i], 0, Digits.Length - 1)];
            return new string(s);
        }
        /// <summary>
        /// Decoding starts from Default, not PlayerDefault. Anything the code does not supply or
        /// cannot read keeps Default's value, so a missing hat field gives a combat helmet.
        /// </summary>
        public static CharacterLook Decode(string code)
        {
            var l = Default;
            // A null or empty code, or one starting with any other version character, returns the
            // untouched Default.
            if (string.IsNullOrEmpty(code) || code[0] != Version) return l;
            var f = l.Fields();
            // The loop stops at whichever ends first, the fields or the string. A short code fills
            // only its leading fields, and characters past the 19th are ignored.
            for (int i = 0; i < f.Length && i + 1 < code.Length; i++)
            {
                // Upper-case digits are accepted. A character outside Digits gives -1 and leaves
                // that field's default in place.
                int d = Digits.IndexOf(char.ToLowerInvariant(code[i + 1]));
                if (d >= 0) f[i] = d;
            }
            l.SetFields(f);
            return l;
        }
        /// <summary>
        /// This order is the wire format. SetFields reads the same order back, so both must change
        /// together, and any change needs a new Version.
        /// </summary>
        int[] Fields() => new[] { body, accent, (int)head, (int)face, (int)hat, hatColour, (int)mask, maskColour,
            (int)jacket, jacketColour, (int)shirt, shirtColour, (int)pants, pantsColour, (int)gloves, glovesColour, (int)shoes, shoesColour };
        /// <summary>
        /// Colours go through Set(Tint), which clamps. Item indices go through SetChecked, which
        /// drops unknown values instead of clamping them.
        /// </summary>
        void SetFields(int[] f)
        {
            int i = 0;
            Set(Tint.Body, f[i++]); Set(Tint.Accent, f[i++]);
            SetChecked(Part.Head, f[i++]); SetChecked(Part.Face, f[i++]); SetChecked(Part.Hat, f[i++]); Set(Tint.Hat, f[i++]);
            SetChecked(Part.Mask, f[i++]); Set(Tint.Mask, f[i++]); SetChecked(Part.Jacket, f[i++]); Set(Tint.Jacket, f[i++]);
            SetChecked(Part.Shirt, f[i++]); Set(Tint.Shirt, f[i++]); SetChecked(Part.Pants, f[i++]); Set(Tint.Pants, f[i++]);
            SetChecked(Part.Gloves, f[i++]); Set(Tint.Gloves, f[i++]); SetChecked(Part.Shoes, f[i++]); Set(Tint.Shoes, f[i]);
        }
        /// <summary>
        /// Decoded digits are never negative, so only the upper bound is checked. A hat index of 25
        /// is ignored rather than turned into 18.
        /// </summary>
        void SetChecked(Part p, int v) { if (v < Names(p).Length) Set(p, v); }

        /// <summary>
        /// Two looks are equal when they encode the same. The hash is built from the same string,
        /// so equal looks hash alike.
        /// </summary>
        public override bool Equals(object obj) => obj is CharacterLook l && l.Encode() == Encode();
        public override int GetHashCode() => Encode().GetHashCode();
        public override string ToString() => Encode();

        // ---- reading one back -----------------------------------------------------------
        // What a look reads as in words. Built from the same lists and palette the
        // character uses, so it cannot drift from what is actually on screen.

        public string Describe()
        {
            // Palette and name lists are indexed directly, so every field must already be in
            // range. PlayerDefault reads "tan, round, smile, coyote combat helmet, coyote plate
            // carrier, olive long sleeve, khaki cargo, leather tactical, leather boots".
            var parts = new System.Collections.Generic.List<string>
            {
                Palette[body].name,
                HeadNames[(int)head],
                FaceNames[(int)face],
            };
            if (hat != Hat.None)       parts.Add(Palette[hatColour].name + " " + HatNames[(int)hat]);
            if (mask != Mask.None)     parts.Add(Palette[maskColour].name + " " + MaskNames[(int)mask]);
            if (jacket != Jacket.None) parts.Add(Palette[jacketColour].name + " " + JacketNames[(int)jacket]);
            if (shirt != Shirt.None)   parts.Add(Palette[shirtColour].name + " " + ShirtNames[(int)shirt]);
            if (pants != Pants.None)   parts.Add(Palette[pantsColour].name + " " + PantsNames[(int)pants]);
            if (gloves != Gloves.None) parts.Add(Palette[glovesColour].name + " " + GloveNames[(int)gloves]);
            // Shoes.None is index 0, "bare feet", so bare feet is left out of the text just like
            // the empty slots.
            if (shoes != Shoes.None)   parts.Add(Palette[shoesColour].name + " " + ShoeNames[(int)shoes]);
            return string.Join(", ", parts);
        }

        // ---- randomness -----------------------------------------------------------------
        // Taken by seed, not from a global Random, so the same seed gives the same look
        // on every machine.

        static readonly int[] BodyChoices = { 16, 17, 17, 18, 18, 19, 19, 20, 21, 21, 22, 22 };
        /// <summary>
        /// These are palette indices used for clothing. They leave out skin tones and a few bright
        /// entries, and denim, khaki and coyote appear twice so they come up twice as often.
        /// </summary>
        static readonly int[] ClothChoices =
        {
            0,1,2,3,4,5,8,9,11,13,
            23,23,24,24,25,25,26,27,28,29,30,31,
        };

        /// <summary>
        /// Every roll draws from the one generator in a fixed order, and some draws happen only on
        /// certain branches. Adding, removing or reordering any Pick or Chance call changes the
        /// look that every existing seed produces.
        /// </summary>
        public static CharacterLook Random(int seed)
        {
            var r = new System.Random(seed);
            // Pick(n) returns 0 to n - 1. Chance(p) is true when the next double in [0, 1) is
            // below p.
            int Pick(int n) => r.Next(n);
            bool Chance(float p) => r.NextDouble() < p;
            int Col() => ClothChoices[r.Next(ClothChoices.Length)];

            // Tones 17, 18, 19, 21 and 22 appear twice in BodyChoices, so each is twice as likely
            // as porcelain or bronze.
            var l = new CharacterLook { body = BodyChoices[Pick(BodyChoices.Length)] };

            // A loose three-colour scheme for most pieces, with the odd colour from outside it.
            int[] scheme = { Col(), Col(), Col() };
            // This takes one of the three scheme colours 85% of the time, and otherwise any
            // clothing colour. The scheme itself may repeat a colour.
            int S() => Chance(0.85f) ? scheme[Pick(scheme.Length)] : Col();
            l.accent = Chance(0.6f) ? scheme[Pick(3)] : Col();

            l.head = (HeadShape)Pick(HeadNames.Length);
            l.face = (Face)Pick(FaceNames.Length);
            // Slits can also come from the pick itself, so its overall chance is 0.25 + 0.75 / 19,
            // about 29%.
            if (Chance(0.25f)) l.face = Face.Slits; // keep the default face common
            // A worn item picks from 1 to Length - 1, so index 0 ("none") comes only from the
            // failed chance. A hat is worn 80% of the time and then spread evenly over 18 hats.
            l.hat = Chance(0.80f) ? (Hat)(1 + Pick(HatNames.Length - 1)) : 0;
            l.mask = Chance(0.35f) ? (Mask)(1 + Pick(MaskNames.Length - 1)) : 0;
            l.jacket = Chance(0.70f) ? (Jacket)(1 + Pick(JacketNames.Length - 1)) : 0;
            l.shirt = Chance(0.80f) ? (Shirt)(1 + Pick(ShirtNames.Length - 1)) : 0;
            l.pants = Chance(0.85f) ? (Pants)(1 + Pick(PantsNames.Length - 1)) : 0;
            l.gloves = Chance(0.45f) ? (Gloves)(1 + Pick(GloveNames.Length - 1)) : 0;
            l.shoes = Chance(0.90f) ? (Shoes)(1 + Pick(ShoeNames.Length - 1)) : 0;

            // Keep the sillier picks rarer.
            if (l.gloves == Gloves.Boxing && Chance(0.6f)) l.gloves = Gloves.Tactical;
            // These Chance calls happen only when the item matched, because && short-circuits.
            // Which item was rolled therefore shifts every later draw.
            if (l.shoes == Shoes.Clown && Chance(0.6f)) l.shoes = Shoes.Boots;
            if (l.mask == Mask.PaperBag && Chance(0.5f)) l.mask = Mask.None;

            // Every piece rolls its own colour, mostly from the scheme.
            l.hatColour = S(); l.maskColour = S(); l.jacketColour = S(); l.shirtColour = S();
            // Gloves match the jacket colour half the time. Shoes are ink black (index 0) 40% of
            // the time.
            l.pantsColour = S(); l.glovesColour = Chance(0.5f) ? l.jacketColour : S(); l.shoesColour = Chance(0.4f) ? 0 : S();

            // The hockey mask and paper bag lean light rather than dark, which is how they read.
            if (l.mask == Mask.Hockey && Chance(0.7f)) l.maskColour = 4;
            // Index 3 is bone, and the hockey mask above uses index 4, paper white.
            if (l.mask == Mask.PaperBag) l.maskColour = Chance(0.7f) ? Sand : 3;
            if (l.pants == Pants.Jeans && Chance(0.7f)) l.pantsColour = Denim;
            // This replaces the glove colour rolled earlier. No gloves always gets leather or ink
            // black, and the 40% roll is only drawn when gloves are worn.
            if (l.gloves == Gloves.None || Chance(0.4f)) l.glovesColour = Chance(0.5f) ? Leather : 0;
            return l;
        }

        // ---- the single source of truth -------------------------------------------------
        // What the local player looks like lives here.

        const string Key = "graphite.look";

        /// <summary>What the next spawn of the local player is built from. Cloned on the way
        /// in and out, so holding a reference and mutating it cannot change the stored look.</summary>
        public static CharacterLook Current
        {
            get
            {
                if (_current == null)
                {
                    // The volatile copy is used only while Loadout.Volatile is true and something
                    // has been set in that mode. Otherwise the saved PlayerPrefs code is read,
                    // with an empty string when nothing was stored.
                    string s = Graphite.Weapons.Loadout.Volatile && _volatileCode != null
                        ? _volatileCode
                        : PlayerPrefs.GetString(Key, "");
                    // Both an empty store and a stored code equal to the plain Default give
                    // PlayerDefault, so saving the untouched default never shows the bare look.
                    // Once cached, later reads ignore both stores until the setter runs.
                    _current = string.IsNullOrEmpty(s) || s == Default.Encode() ? PlayerDefault : Decode(s);
                }
                return _current.Clone();
            }
            set
            {
                // Null is stored as Default. The copy keeps the caller's instance separate from
                // the cache.
                _current = (value ?? Default).Clone();
                string code = _current.Encode();
                // In volatile mode the code lives only in the static field and nothing is written
                // to PlayerPrefs, though the cache is still updated.
                if (Graphite.Weapons.Loadout.Volatile) _volatileCode = code;
                else { PlayerPrefs.SetString(Key, code); PlayerPrefs.Save(); }
                Changed?.Invoke();
            }
        }

        /// <summary>Raised after Current changes, so anything showing the character outside
        /// the editor can rebuild.</summary>
        public static event System.Action Changed;

        /// <summary>
        /// Null until the first get or set. After that it holds the one copy that every read
        /// clones.
        /// </summary>
        static CharacterLook _current;
        /// <summary>
        /// Written only by the setter while Loadout.Volatile is true. The getter ignores it outside
        /// that mode.
        /// </summary>
        static string _volatileCode;
    }
}
