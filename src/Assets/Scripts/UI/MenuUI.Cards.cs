using System.Collections;
using Graphite.Game;
using UnityEngine;
using UnityEngine.UI;

namespace Graphite.UI
{
    /// <summary>
    /// The start menu drawn as SketchUI pages: scribbly cards made of
    /// pencil lines sketching a picture of each mode or map.  Choosing a
    /// mode goes to a map picker page, where randomize picks one for you.
    /// </summary>
    public partial class MenuUI : SketchUIBehaviour
    {
        private void DoodleSolo(RectTransform a)    // a runner and the route ahead
        {
            // head and body
            Ring(a, -120, 30, 46, 46);
            Line(a, -120, 6, -120, -40, 6);
            // legs and arm
            Line(a, -120, -40, -140, -80, 5);
            Line(a, -120, -40, -100, -80, 5);
            Line(a, -120, -10, -60, -4, 5);
            // the route ahead
            for (int i = 0; i < 4; i++)
            {
                // y alternates 20, 2, 20, 2, so the route zigzags.
                float x = 40 + i * 44, y = 20 - i % 2 * 18;
                Dot(a, x, y + 22, 22);
                Line(a, x, y + 10, x, y - 40, 5, true);
            }
            Line(a, -210, -84, 210, -84, 4, true);     // baseline
        }

        private void DoodleOnline(RectTransform a)  // a globe with linked players
        {
            Ring(a, 0, 0, 170, 170, true);                  // globe
            Line(a, -85, 0, 85, 0, 3, true);                // equator
            Ring(a, 0, 0, 80, 170, true);                   // meridian
            float[] xs = { -150f, 150f, 0f };
            float[] ys = { 50f, 40f, -98f };
            for (int i = 0; i < 3; i++)                     // players, linked in a triangle
            {
                Ring(a, xs[i], ys[i], 30, 30);
                Line(a, xs[i], ys[i], xs[(i + 1) % 3], ys[(i + 1) % 3], 3, true);
            }
        }

        private void DoodleWaves(RectTransform a)   // waving a pencil
        {
            for (int i = 0; i < 3; i++)
            {
                float k = 0.7f + i * 0.25f, x0 = -150f + i * 140, y = -66f + 4 * i;
                Ring(a, x0, y + 118f * k, 36 * k, 40 * k);        // head
                Line(a, x0, y + 96 * k, x0, y + 40 * k, 7f);      // body
                Line(a, x0, y + 84 * k, x0 - 26 * k, y + 54 * k, 5f);   // raised arm w/ pencil
                Line(a, x0, y + 84 * k, x0 + 28 * k, y + 60 * k, 5f);   // other arm
                Line(a, x0, y + 40 * k, x0 - 18 * k, y, 6f);      // legs
                Line(a, x0, y + 40 * k, x0 + 20 * k, y + 2, 6f);
            }
            Line(a, -230, -72, 230, -72, 4, true);
            for (int i = 0; i < 3; i++)
                Line(a, 160 + i * 22, 30, 176 + i * 22, 30, 5, true);       // wave flicks
        }
        private void DoodleFfa(RectTransform a)     // everyone in a ring
        {
            Ring(a, 0, 4, 230, 160, true);                       // felt-tip table
            for (int i = 0; i < 8; i++)
            {
                // Eight seats on an ellipse with radii 115 x 80, centred at y = 4. Seat 0 is at
                // the right, at (115, 4).
                float ang = i / 8f * Mathf.PI * 2f, x = Mathf.Cos(ang) * 115f, y = 4 + Mathf.Sin(ang) * 80f;
                Dot(a, x, y, i == 0 ? 20f : 13f);
                // Each spoke runs from the seat to 55% of its offset from the centre, so it covers
                // the outer 45%. Seat 0 gets a thicker ink spoke, the rest are pencil.
                Line(a, x, y, x * 0.55f, 4 + (y - 4) * 0.55f, i == 0 ? 6f : 4f, i != 0);
            }
            Line(a, -26, -22, 26, 30, 7);
            Line(a, -26, 30, 26, -22, 7);
        }
        private void DoodleTeams(RectTransform a)   // two teams facing each other
        {
            // the dividing line down the middle
            Line(a, 0, -70, 0, 80, 4, true);
            for (int i = 0; i < 4; i++)              // a head on each side per row
            {
                // o is 0 or 22, so odd rows sit 22 closer to the middle on both sides.
                float y = 55f - i * 38, o = i % 2 * 22;   // every other row steps inward
                Ring(a, -120 + o, y, 26, 26);
                Line(a, -100 + o, y, -60, y - 4, 4, true);
                Dot(a, 120 - o, y, 24);
                Line(a, 100 - o, y, 60, y + 4, 4, true);
            }
        }
        private void DoodleRange(RectTransform a)   // bullseye
        {
            for (int i = 0; i < 4; i++)
                Ring(a, 0, 30, 60 + i * 44, 52 + i * 38, i % 2 == 1);
            Dot(a, 0, 30, 16);
            // hits around the center
            Dot(a, 18, 42, 8);
            Dot(a, -30, 14, 8);
            Dot(a, 52, 52, 8);
            // stand legs reaching up to the target
            Line(a, -200, -70, -60, -30, 4, true);
            Line(a, 200, -70, 60, -30, 4, true);
            Line(a, -100, -70, -30, -30, 3, true);
            Line(a, 100, -70, 30, -30, 3, true);
            Line(a, -210, -70, 210, -70, 5);                // bench
        }

        // ===== maps ==========================================

        // doodles for each map — sketched with the same pencil as the rest
        private void DoodleYard(RectTransform a)    // swing set + sandbox + tree
        {
            Ring(a, -120, 34, 92, 58);                      // tree canopy
            Line(a, -165, 60, -120, 88, 6);                 // tree
            Line(a, -120, 88, -75, 60, 6);
            Line(a, -150, 8, -164, -66, 6);                 // swing set
            Line(a, -90, 8, -76, -66, 6);
            Line(a, -158, -30, -82, -18, 4);                // the swing coming back at you
            Line(a, -82, -30, -158, -18, 4);
            Box(a, 10, -66, 175, 12, 5);                    // sandbox
            Line(a, 10, 12, 92, 52, 6);                     // roof
            Line(a, 92, 52, 175, 12, 6);
            for (int i = 0; i < 4; i++) Box(a, 28 + i * 38, -24, 48 + i * 38, -2, 3.5f);   // grid of panes
            Line(a, -210, -68, 210, -68, 4, true);          // grass
        }
        private void DoodleHarbor(RectTransform a)   // pier with stacked shipping crates
        {
            Line(a, -150, -66, -150, 70, 7);                // mast
            Line(a, -110, -66, -110, 70, 7);                // yardarm
            Line(a, -190, 70, 70, 70, 7);
            Line(a, 30, 70, 30, 12, 3);                     // sail
            Box(a, 0, -14, 62, 12, 4);                      // crates
            Box(a, 70, -66, 200, -36, 4);
            Box(a, 88, -36, 210, -6, 4);
            for (int i = 0; i < 4; i++)
                Line(a, -215 + i * 26, -72 + (i % 2) * 4, -200 + i * 26, -68 - (i % 2) * 4, 4, true);  // wave strokes
            Line(a, -40, -66, 60, -66, 4, true);            // water line
            for (int i = 0; i < 7; i++)                     // cargo piles
            {
                float x = -190 + i * 62 + i % 2 * 18, y = 100 - i % 3 * 22;
                Line(a, x, y, x + 6, y - 22, 2.5f, true);
            }
        }
        private void DoodleTown(RectTransform a)    // tiny skyline
        {
            Box(a, -195, -66, -120, 6, 5);                  // blocky house
            Line(a, -202, 6, -158, 44, 6);                  // roof
            Line(a, -158, 44, -113, 6, 6);
            Box(a, -112, -66, -40, -6, 5);                  // brick cottage
            Line(a, -119, -6, -76, 28, 6);                  // gabled roof
            Line(a, -76, 28, -33, -6, 6);
            Dot(a, -170, -24, 12); Dot(a, -146, -24, 12); Dot(a, -90, -36, 12);   // lit windows
            Box(a, 10, -66, 110, 22, 5);                    // tall tower
            Box(a, 40, 22, 80, 72, 5);                      // spire tower
            Line(a, 34, 72, 60, 112, 6);                    // spire
            Line(a, 60, 112, 86, 72, 6);
            Line(a, 60, 112, 60, 132, 4);                   // antenna
            Line(a, 52, 124, 68, 124, 4);
            Ring(a, 60, -2, 30, 30);                        // round window
            Box(a, 130, -66, 200, -12, 5);                  // wide block
            Line(a, 124, -12, 165, 18, 6);                  // flat-ish roof
            Line(a, 165, 18, 206, -12, 6);
        }
        private void DoodleRuins(RectTransform a)   // broken columns
        {
            // a jagged broken wall outline
            float[] xs = { -190f, -66, -190f, 40, -168f, 22, -150f, 62, -130f, 8, -108f, 34, -96f, -10, -96f, -66 };
            // The array is flattened x, y pairs drawn as a polyline: 8 points give 7 segments. It
            // must keep an even length, or the last pair reads past the end.
            for (int i = 0; i < xs.Length - 2; i += 2)
                Line(a, xs[i], xs[i + 1], xs[i + 2], xs[i + 3], 6);
            Ring(a, -150, -18, 26, 22);                     // ivy clump
            // middle column
            float[] ys = { -40, -66, -40, 6, -20, -12, 0, 24, 18, -30, 18, -66 };
            // Same x, y pair layout: 6 points give 5 segments.
            for (int i = 0; i < ys.Length - 2; i += 2)
                Line(a, ys[i], ys[i + 1], ys[i + 2], ys[i + 3], 5);
            // broken bit lying down
            Ring(a, 120, -60, 120, 26);
            for (int i = 0; i < 4; i++)                     // ivy swirl climbing up
                Ring(a, 110 + i * 16, -10 + i * 30, 34 + i * 10, 28 + i * 8, true);
            // rubble dots at the base
            for (int i = 0; i < 6; i++) Dot(a, -80 + i * 14, -62 + (i % 2) * 6, 9);
        }
        private void DoodleDiceBig(RectTransform a)  // rolled dice
        {
            Box(a, -110, -60, -30, 20, 6);
            Dot(a, -90, 0, 14); Dot(a, -50, -40, 14); Dot(a, -70, -20, 14);
            // second die, tumbling beside the first
            var a2 = Rect("Die2", a, Center, Center, new Vector2(70, 10), new Vector2(100, 100));
            a2.localRotation = Quaternion.Euler(0, 0, 18);  // not axis-aligned — rotated child
            Box(a2, -38, -38, 38, 38, 6);
            Dot(a2, -18, 18, 13); Dot(a2, 18, -18, 13); Dot(a2, 18, 18, 13); Dot(a2, -18, -18, 13);
            // little motion flicks around it
            Line(a, 130, 50, 165, 70, 4, true);
            Line(a, 135, 25, 175, 30, 4, true);
        }
        private void DoodleFarm(RectTransform a)    // barn, silo, well
        {
            Line(a, -200, -66, 210, -66, 4, true);   // ground
            // barn with peaked roof and door
            Box(a, -160, -66, -40, 10, 5);
            Line(a, -166, 10, -140, 50, 6); Line(a, -140, 50, -100, 68, 6);
            Line(a, -100, 68, -60, 50, 6); Line(a, -60, 50, -34, 10, 6);
            Box(a, -122, -66, -78, -16, 4);          // barn door — crossed
            Line(a, -122, -66, -78, -16, 3); Line(a, -122, -16, -78, -66, 3);
            Box(a, -112, 16, -88, 40, 3.5f);         // hayloft
            // thin silo tower
            Box(a, -30, -66, 4, 72, 5);
            Ring(a, -13, 72, 34, 22, true);          // dome top
            // watering well
            Line(a, 76, -66, 100, 50, 4);             // cover
            Line(a, 124, -66, 100, 50, 4);
            Line(a, 84, -26, 116, -26, 3);            // crank bar
            Line(a, 90, 8, 110, 8, 3);
            for (int i = 0; i < 8; i++)               // bucket rope coiled
            {
                // Eight spokes, 45 degrees apart and 30 long, all from (100, 56).
                float ang = i * 45 * Mathf.Deg2Rad;
                Line(a, 100f, 56f, 100f + Mathf.Cos(ang) * 30, 56f + Mathf.Sin(ang) * 30, 3);
            }
            Line(a, 100, 56, 140, 60, 3);
            // fenceposts going back
            Line(a, 140, 48, 140, 72, 4);
            for (int i = 0; i < 4; i++) Line(a, 150 + i * 16, -66, 154 + i * 16, -20 + i % 2 * 8, 3, true);
        }
        private void DoodleStation(RectTransform a) // train cars + tracks
        {
            // station roof arching over the tracks
            Line(a, -200, 40, -120, 92, 6);
            Line(a, -120, 92, 0, 108, 6);
            Line(a, 0, 108, 120, 92, 6);
            Line(a, 120, 92, 200, 40, 6);
            for (int i = -2; i <= 2; i++)             // roof struts
                Line(a, i * 80f, 60 + (2 - Mathf.Abs(i)) * 18, i * 80f, 40, 4, true);
            Box(a, -150, -50, 30, 30, 5);             // front car wall
            Box(a, -130, -10, -80, 18, 4);            // windows
            Box(a, -60, -10, -10, 18, 4);
            Ring(a, -128, -34, 18, 16);               // wheel
            Ring(a, 10, -34, 18, 16);
            // tracks
            Line(a, -200, -50, 200, -50, 5);
            Line(a, 40, -66, 200, -66, 4, true);
            Line(a, -200, -66, -160, -66, 4, true);
            Line(a, 60, -50, 120, -20, 3, true);      // the tie kinks
            Line(a, 120, -20, 200, -20, 3, true);
        }

        private void PickMode(GameDirector.GameMode mode)
        {
            // Set first, because RefreshMapRecords reads it to choose between waves and wins.
            _chosenMode = mode;
            _mapsSub.text = GameDirector.ModeName(mode) + "  ·  pick a map";
            RefreshMapRecords();
            Go(_play, _maps);
        }

        private MenuUI.Page BuildMaps()
        {
            // Four cards on the top row at x = -501, -167, 167, 501, then three on the lower row
            // at -334, 0, 334. That fits six maps plus the randomize card. An index of 7 or more
            // keeps stepping right on the lower row.
            Vector2 Slot(int i) => i < 4
                ? new Vector2(-501 + i * 334, 140) : new Vector2(-334 + (i - 4) * 334, -176);   // row, row, centered
            var page = NewPage("Maps", new Vector2(110, 0), 0.30f);
            var board = Scrap(page.rt, Center, Center, new Vector2(0, -6),
                new Vector2(1420, 1060), 0.97f, -0.5f);
            var l = board.rectTransform;
            Label(l, "pick a map", 96, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0, 446), new Vector2(900, 120), Ink);
            Label(l, "keys 1-" + MapLibrary.Count + " pick  ·  R randomizes  ·  esc back", 22, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0, -486), new Vector2(900, 30), Pencil);
            Stroke(l, new Vector2(0, 384), 380, 11, 0.6f, Ink);
            _mapsSub = Label(l, "", 30, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0, 346), new Vector2(900, 40), Pencil);

            // Picked by map index and wrapped with %, so a seventh map would reuse the yard
            // doodle.
            System.Action<RectTransform>[] doodles =
            {
                DoodleYard, DoodleHarbor, DoodleTown, DoodleRuins, DoodleStation, DoodleFarm,
            };

            _mapCards = new SketchCard[MapLibrary.Count];
            var size = new Vector2(318, 292);
            // Seven tilts: one per map slot plus the randomize card at index MapLibrary.Count.
            float[] tilts = { -1.3f, 0.6f, -0.4f, 1.1f, 0.8f, -0.9f, 1.2f };
            for (int i = 0; i < MapLibrary.Count; i++)
            {
                // A for-loop variable is shared by every closure made in the loop, so each card
                // captures its own copy.
                int map = i;
                var info = MapLibrary.Maps[i];
                _mapCards[i] = Card(l, Slot(i), size, info.name.ToLowerInvariant(), info.blurb,
                    doodles[i % doodles.Length], () => { if (!_randomizing) GameDirector.I.StartMatch(_chosenMode, map); },
                    tilts[i % tilts.Length]);
            }
            // Needs MapLibrary.Count >= 1.
            page.first = _mapCards[0];
            _mapRecords = new Text[MapLibrary.Count];
            for (int i = 0; i < MapLibrary.Count; i++)
            {
                var face = _mapCards[i].transform.Find("Face");   // below bursting stamps
                // For 318 x 292 cards this sits at (-55, 120) from the face centre, left-aligned.
                // Parenting to the face makes the text tilt and scale with the card.
                _mapRecords[i] = Label(face != null ? face : _mapCards[i].transform, "", 22, TextAnchor.MiddleLeft, Center, Center,
                    new Vector2(-size.x * 0.5f + 24 + 80, size.y * 0.5f - 26),   // next to the wax map number
                    new Vector2(160, 30), Pencil);
            }
            _randomCard = Card(l, Slot(MapLibrary.Count), size, "randomize", "let the pencil choose",
                DoodleDiceBig, () => { if (!_randomizing) StartCoroutine(Randomize()); },
                tilts[MapLibrary.Count % tilts.Length]);
            _randomCard.name = "Card randomize";

            MenuButton(l, "back", null, new Vector2(0, -432), 56,
                () => { if (!_randomizing) Go(_maps, _play); });
            return page;
        }

        private void RefreshMapRecords()
        {
            // May be called before BuildMaps has made the labels.
            if (_mapRecords == null) return;
            for (int i = 0; i < _mapRecords.Length; i++)
            {
                // Waves mode shows the best wave per map, the other modes show wins. A zero shows
                // nothing, and one win is singular.
                if (_chosenMode == GameDirector.GameMode.Waves)
                {
                    int best = Records.BestWave(i);
                    _mapRecords[i].text = best > 0 ? "best: wave " + best : "";
                }
                else
                {
                    int n = Records.Wins(i);
                    _mapRecords[i].text = n > 0 ? (n == 1 ? "1 win" : n + " wins") : "";
                }
            }
        }

        // roulette → the picked card gets a stamp and the match starts.
        private IEnumerator Randomize()
        {
            // While set, map clicks, the back button and the randomize card all do nothing, so the
            // roulette cannot be restarted or left halfway.
            _randomizing = true;
            // Needs at least one map card: with n = 0 the modulo below divides by zero.
            int n = _mapCards.Length;
            int pick = Random.Range(0, n);
            // keep going until we come back around to the pick
            int start = Random.Range(0, n);
            // Walks at least three full laps, then exactly as many extra steps as it takes to land
            // on the pick. The n * 4 keeps the left side of % non-negative, because C# % keeps the
            // sign of a negative operand. For example, n = 6, start = 2 and pick = 5 give 18 + 27
            // % 6 + 1 = 22 steps, and the last index is (2 + 21) % 6 = 5.
            int steps = n * 3 + (pick - start + n * 4) % n + 1;
            float delay = 0.045f;
            int idx = start;
            for (int s = 0; s < steps; s++)
            {
                idx = (start + s) % n;
                for (int i = 0; i < n; i++) _mapCards[i].Highlight = i == idx;
                GameAudio.Play2D("ui", 0.32f, 0.04f, 1.05f + s * 0.012f);   // pitch climbs as it slows
                // Unscaled time keeps the roulette running even when Time.timeScale is 0.
                float until = Time.unscaledTime + delay;
                while (Time.unscaledTime < until) yield return null;
                // Each step waits 13% longer than the last. Over 22 steps that is about 4.7 s in
                // all, and the final step lasts about 0.59 s.
                delay *= 1.13f;
            }
            _mapCards[idx].Stamp();
            GameAudio.Play2D("pickup", 0.45f, 0.04f, 1f);
            float hold = Time.unscaledTime + 0.75f;     // let them see the stamped card
            while (Time.unscaledTime < hold) yield return null;
            // Cleared before the match starts, so the page works again if it is shown later.
            _randomizing = false;
            GameDirector.I.StartMatch(_chosenMode, idx);
        }

        // A sketch card: a hand-drawn border (4 pencil pieces), a doodle
        // in the middle, and text — marker title above pencil description.
        private SketchCard Card(Transform parent, Vector2 pos, Vector2 size,
            string title, string blurb, System.Action<RectTransform> doodle, System.Action onClick, float rot)
        {
            var root = Rect("Card " + title, parent, Center, Center, pos, size);
            // This near-invisible image is the click area and the card's targetGraphic. The face
            // and doodle are separate children.
            var hit = root.gameObject.AddComponent<Image>();     // transparent click target
            hit.color = new Color(1, 1, 1, 0.001f);
            // paper behind with a soft shadow
            var shadow = Img(root, A.scrap, Center, Center, new Vector2(6, -8), size,
                new Color(0.05f, 0.05f, 0.06f, 0.22f), Image.Type.Sliced).rectTransform;
            var f = Rect("Face", root, Center, Center, Vector2.zero, size);   // one piece — rotation + stamp scale together
            Img(f, A.scrap, Center, Center, Vector2.zero, size, Color.white, Image.Type.Sliced);   // paper
            // short cards compact the art block a little so the doodle
            // doesn't crowd the text
            bool tall = size.y < 330;
            var art = Rect("Doodle", f, Center, Center,
                new Vector2(0, size.y * (tall ? 0.12f : 0.14f)), new Vector2(size.x * 0.8f, size.y * 0.50f));
            // For a 318-wide map card the scale is 0.74 * 0.795, about 0.59. The 470-wide style
            // cards keep scale 1.
            if (tall) art.localScale = Vector3.one * 0.74f * Mathf.Min(1f, size.x / 400f);
            doodle(art);
            // Map cards get 46, style cards get 66.
            Label(f, title, tall ? (size.x < 400 ? 46 : 52) : 66, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0, -size.y * (tall ? 0.15f : 0.20f)), new Vector2(size.x, 70), Ink);
            var desc = Label(f, blurb, size.x < 500 ? 21 : 24, TextAnchor.UpperCenter, Center, Center,
                new Vector2(0, -size.y * (tall ? 0.39f : 0.37f)), new Vector2(size.x - 50, 56), Pencil);
            desc.horizontalOverflow = HorizontalWrapMode.Wrap; desc.lineSpacing = 0.85f;  // two tight lines

            // drawn outline: four line pieces + a ring badge in the corner
            float hw = size.x * 0.5f - 14, hh = size.y * 0.5f - 14;
            // Pieces go round clockwise from the top-left. Each one ends a few units off its true
            // corner, so the joins look hand-drawn.
            var segs = new Image[4];
            segs[0] = FrameLine(f, new Vector2(-hw, hh), new Vector2(hw, hh + 3));      // TL→TR
            segs[1] = FrameLine(f, new Vector2(hw, hh), new Vector2(hw - 2, -hh));      // TR→BR
            segs[2] = FrameLine(f, new Vector2(hw, -hh), new Vector2(-hw, -hh - 2));    // BR→BL
            segs[3] = FrameLine(f, new Vector2(-hw, -hh), new Vector2(-hw + 3, hh));    // BL→TL
            var badge = Img(f, A.ring, Center, Center, new Vector2(hw - 40, hh - 34),
                new Vector2(84, 72), Ink, Image.Type.Filled);
            // Hidden until enabled, and drawn as a radial fill.
            badge.fillMethod = Image.FillMethod.Radial360; badge.enabled = false;
            var card = root.gameObject.AddComponent<SketchCard>();
            card.targetGraphic = hit;
            card.Setup(f, shadow, segs, badge, rot);
            // The passed delegate is wrapped so it can be added as a UnityAction.
            card.onClick.AddListener(() => onClick());
            return card;
        }
        private Image FrameLine(Transform parent, Vector2 a, Vector2 b)
        {
            var d = b - a;
            // The pivot sits at the left-middle and is placed on point a, so the stroke grows out
            // from a. Its length is |b - a| and it is 8 thick.
            var im = Img(parent, A.stroke, Center, new Vector2(0, 0.5f), a,
                new Vector2(d.magnitude, 8), Ink, Image.Type.Filled);
            // With the rotation below, a horizontal fill reveals the line from a towards b.
            im.fillMethod = Image.FillMethod.Horizontal;  // draws left→right
            im.rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            // Starts empty, so the outline is invisible until its fill is raised.
            im.fillAmount = 0; return im;
        }

        // ===== tiny drawing helpers (doodles live inside a content root) =====

        // pencil line between two local points inside `area`
        private void Line(RectTransform area, float ax, float ay, float bx, float by,
                          float th = 6, bool pencil = false)
        {
            var a = new Vector2(ax, ay); var d = new Vector2(bx, by) - a;
            // The stroke is centred on the midpoint and lengthened by th/2, a quarter of th past
            // each end. Joined lines such as Box corners overlap instead of leaving gaps.
            var im = Stroke(area, a + d * 0.5f, d.magnitude + th * 0.5f, th,
                Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, pencil ? Pencil : Ink);
            // Doodle strokes never catch clicks, so the card's own hit image receives them.
            im.raycastTarget = false;
        }
        private void Box(RectTransform area, float x0, float y0, float x1, float y1, float th = 5)
        {
            Line(area, x0, y0, x1, y0, th); Line(area, x1, y0, x1, y1, th);
            Line(area, x1, y1, x0, y1, th); Line(area, x0, y1, x0, y0, th);
        }
        private void Ring(RectTransform area, float x, float y, float w, float h, bool pencil = false)
            => Img(area, A.ring, Center, Center, new Vector2(x, y), new Vector2(w, h),
                   pencil ? Pencil : Ink);
        private void Dot(RectTransform area, float x, float y, float s = 10)
            => Img(area, A.dot, Center, Center, new Vector2(x, y), new Vector2(s, s), Ink);

        public void ShowStyle() { HideAllPages(); Show(_style, true); }

        private void ChooseStyle(ArtStyle.Look look)
        {
            ArtStyle.Set(look, true);
            GameAudio.Play2D("page", 0.6f, 0.04f, 1);
            Go(_style, _main);      // to the start menu
        }

        private MenuUI.Page BuildStyle()
        {
            // one page for both looks
            var page = NewPage("Style", new Vector2(0, -90), 0.08f);
            var board = Scrap(page.rt, Center, Center, new Vector2(0, -6), new Vector2(1160, 860), 0.97f, -0.4f);
            var l = board.rectTransform;
            Label(l, "how should it be drawn?", 84, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0, 340), new Vector2(1100, 110), Ink);
            Stroke(l, new Vector2(0, 282), 420, 10, 0.6f, Ink);
            Label(l, "hover to see it, click to choose  ·  you can change this any time in settings", 26,
                TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0, 244), new Vector2(1100, 40), Pencil);

            // cards with a doodle swatch sample above the description
            var size = new Vector2(470, 440);
            var card = Card(l, new Vector2(-265, -40), size, "graphite",
                ArtStyle.Descriptions[0], p => DoodleStyle(p, false), () => ChooseStyle(ArtStyle.Look.Graphite), -1.1f);
            var card2 = Card(l, new Vector2(265, -40), size, "pastel",
                ArtStyle.Descriptions[1], p => DoodleStyle(p, true), () => ChooseStyle(ArtStyle.Look.Pastel), 1.0f);
            // hovering previews that look right away
            card.gameObject.AddComponent<HoverAction>().action = () => ArtStyle.Preview(ArtStyle.Look.Graphite);
            card2.gameObject.AddComponent<HoverAction>().action = () => ArtStyle.Preview(ArtStyle.Look.Pastel);

            page.first = card;
            return page;
        }
    }
}
