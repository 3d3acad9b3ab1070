/*
 * Builds the play screen's canvas once in Awake, then each Update reads the GameDirector, the held
 * weapon, the match and the shooting range and writes what it finds into the labels. Announce,
 * Hint and Popup are the only inputs: each stores text and an unscaled timestamp, and Update turns
 * the timestamp's age into fades, pops and slides. Popups are queued and shown one per PopupLife
 * seconds, newest first. The header is written only while no OnlineMatch exists. The kill feed,
 * respawn line and Tab board come from gd.Match and are blank or hidden when it is null.
 */
using System.Collections.Generic;
using Graphite.Game;
using Graphite.Online;
using Graphite.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace Graphite.UI
{
    /// <summary>
    /// The play screen, pencilled into the margins: health bottom-left, the gun bottom-right,
    /// the round up top (wave and what's left, or the match clock, or the range's tally) with
    /// the score in the corner. Announcements land on a scrap mid-screen, hints along the
    /// bottom, small popups under the crosshair. In a local match it also keeps the kill feed
    /// and the Tab board. Everything reads the game each frame; nothing is pushed into it
    /// except the three kinds of note.
    /// </summary>
    public class HUD : SketchUIBehaviour
    {
        const int FeedLines = 4, BoardRows = 8;
        /// <summary>
        /// An announcement is held fully visible for 2.6 s, then fades over 0.7 s, so it is gone
        /// 3.3 s after Announce.
        /// </summary>
        const float AnnounceHold = 2.6f, AnnounceFade = 0.7f, PopupLife = 1.2f;

        /// <summary>
        /// _group dims the whole HUD, while _announce fades only the announcement scrap.
        /// </summary>
        CanvasGroup _group, _announce;
        /// <summary>
        /// Keeps the alpha from SetGameplayVisible so Update can restore it after a pause hides the
        /// HUD.
        /// </summary>
        float _alpha;
        RectTransform _announceRoot;

        // the header; OnlineHUD borrows these four by name and writes its own match into them
        Text _wave, _left, _score, _scoreLabel;
        Text _health, _ammo, _reserve, _weapon, _fps, _title, _sub, _hint, _popup, _center;
        Image _bar;
        readonly Image[] _grenades = new Image[WeaponHolder.MaxGrenades];
        readonly Text[] _feed = new Text[FeedLines];
        GameObject _board;
        Text _boardTitle;
        ScoreRow[] _rows;

        /// <summary>
        /// Starting these at -10 makes every age large at startup. The announcement is already past
        /// 3.3 s and hidden, the hint's end has passed, and a queued popup can show at once because
        /// the gap from -10 exceeds PopupLife.
        /// </summary>
        float _announcedAt = -10f, _hintFrom = -10f, _hintUntil = -10f, _popupAt = -10f;
        /// <summary>
        /// Starting the average at 1/60 makes the first reading about 60 fps instead of a spike
        /// from zero.
        /// </summary>
        float _fpsAvg = 1f / 60f, _fpsShownAt;
        // popups waiting their turn; the latest goes first, so a kill's own note comes before what the match says of it
        readonly List<(string text, bool loud)> _popups = new List<(string text, bool loud)>();

        void Awake()
        {
            InitKit();
            var root = CreateCanvas("HUD Canvas", 10);
            _group = root.gameObject.AddComponent<CanvasGroup>();
            // The HUD never takes clicks or focus.
            _group.blocksRaycasts = false;
            _group.interactable = false;

            // health: a number and a hatched bar on a scrap
            var hp = Rect("Health", root, Vector2.zero, Vector2.zero, new Vector2(40f, 36f), new Vector2(380f, 120f));
            Scrap(hp, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(380f, 120f), 0.85f, 0.8f);
            Label(hp, "health", 24, TextAnchor.LowerLeft, Vector2.zero, Vector2.zero,
                new Vector2(24f, 78f), new Vector2(120f, 30f), Pencil, false);
            _health = Label(hp, "", 58, TextAnchor.LowerLeft, Vector2.zero, Vector2.zero,
                new Vector2(22f, 12f), new Vector2(110f, 66f), Ink, false);
            Img(hp, A.stroke, Vector2.zero, Vector2.zero, new Vector2(130f, 26f), new Vector2(220f, 5f), Pencil);
            // fillAmount is set from the player's health fraction each Update.
            _bar = Img(hp, A.hatchFill, Vector2.zero, Vector2.zero, new Vector2(130f, 30f),
                new Vector2(220f, 26f), Ink, Image.Type.Filled);
            _bar.fillMethod = Image.FillMethod.Horizontal;

            // the gun: rounds in the mag over what's carried, its name, the grenades as dots
            var right = new Vector2(1f, 0f);
            var gun = Rect("Ammo", root, right, right, new Vector2(-40f, 36f), new Vector2(380f, 150f));
            Scrap(gun, right, right, Vector2.zero, new Vector2(380f, 150f), 0.85f, -0.8f);
            _ammo = Label(gun, "", 66, TextAnchor.LowerRight, right, right,
                new Vector2(-140f, 40f), new Vector2(200f, 74f), Ink, false);
            _reserve = Label(gun, "", 32, TextAnchor.LowerRight, right, right,
                new Vector2(-24f, 48f), new Vector2(110f, 40f), Pencil, false);
            _weapon = Label(gun, "", 26, TextAnchor.LowerRight, right, right,
                new Vector2(-24f, 12f), new Vector2(340f, 32f), Pencil, false);
            // Dots run right to left, 26 apart: dot 0 at x -28, dot 1 at -54, and so on.
            for (int i = 0; i < _grenades.Length; i++)
                _grenades[i] = Img(gun, A.dot, right, right, new Vector2(-28f - i * 26f, 118f), new Vector2(16f, 16f), Ink);

            // the header: what round this is, what's left of it, the score
            var top = new Vector2(0.5f, 1f);
            var corner = new Vector2(1f, 1f);
            _wave = Label(root, "", 48, TextAnchor.UpperCenter, top, top, new Vector2(0f, -22f), new Vector2(700f, 60f), Ink, true);
            _left = Label(root, "", 28, TextAnchor.UpperCenter, top, top, new Vector2(0f, -80f), new Vector2(1000f, 40f), Pencil, true);
            _score = Label(root, "", 56, TextAnchor.UpperRight, corner, corner, new Vector2(-40f, -18f), new Vector2(320f, 70f), Ink, true);
            _scoreLabel = Label(root, "", 24, TextAnchor.UpperRight, corner, corner, new Vector2(-40f, -88f), new Vector2(320f, 30f), Pencil, true);
            _fps = Label(root, "", 22, TextAnchor.UpperRight, corner, corner, new Vector2(-40f, -124f), new Vector2(200f, 30f), Pencil, true);

            var upperLeft = new Vector2(0f, 1f);
            for (int i = 0; i < FeedLines; i++)
                _feed[i] = Label(root, "", 28, TextAnchor.UpperLeft, upperLeft, upperLeft,
                    new Vector2(40f, -58f - i * 36f), new Vector2(760f, 36f), Ink, true);

            // announcements: a title and a line under it, on a scrap that pops in and fades
            _announceRoot = Rect("Announce", root, Center, Center, new Vector2(0f, 250f), new Vector2(900f, 180f));
            // The announcement has its own CanvasGroup so it can fade apart from the HUD. Its
            // alpha starts at 0, so it stays hidden until Announce.
            _announce = _announceRoot.gameObject.AddComponent<CanvasGroup>();
            _announce.alpha = 0f;
            Scrap(_announceRoot, Center, Center, Vector2.zero, new Vector2(820f, 170f), 0.92f, -0.8f);
            _title = Label(_announceRoot, "", 72, TextAnchor.MiddleCenter, Center, Center, new Vector2(0f, 26f), new Vector2(800f, 84f), Ink, false);
            Stroke(_announceRoot, new Vector2(0f, -12f), 420f, 6f, 0.6f, Ink);
            _sub = Label(_announceRoot, "", 32, TextAnchor.MiddleCenter, Center, Center, new Vector2(0f, -46f), new Vector2(800f, 40f), Pencil, false);

            _popup = Label(root, "", 36, TextAnchor.MiddleCenter, Center, Center, new Vector2(0f, -110f), new Vector2(900f, 60f), Ink, true);
            _center = Label(root, "", 46, TextAnchor.MiddleCenter, Center, Center, new Vector2(0f, -150f), new Vector2(1200f, 60f), Ink, true);
            _hint = Label(root, "", 28, TextAnchor.LowerCenter, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 200f), new Vector2(1400f, 40f), Pencil, true);

            // the Tab board of a local match
            var scrap = Scrap(root, Center, Center, new Vector2(0f, 20f), new Vector2(900f, 620f), 0.97f, 0.6f);
            _board = scrap.gameObject;
            _boardTitle = Label(scrap.transform, "", 46, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0f, 262f), new Vector2(860f, 60f), Ink, false);
            _rows = BuildScoreRows(scrap.transform, new Vector2(0f, 200f), BoardRows);
            // The board stays hidden until LocalMatch switches it on.
            _board.SetActive(false);

            // The HUD starts hidden, and SetGameplayVisible(true, ...) is needed to show it.
            SetGameplayVisible(false, 1f);
        }

        /// Shows or hides the play screen; alpha dims it (behind a result sheet, through a takedown).
        public void SetGameplayVisible(bool visible, float alpha)
        {
            // Hidden is always 0. A visible alpha is clamped, so 1.4 gives 1.
            _alpha = visible ? Mathf.Clamp01(alpha) : 0f;
            _group.alpha = _alpha;
        }

        public void Announce(string title, string sub)
        {
            _title.text = title;
            _sub.text = sub;
            // Unscaled time lets announcements run out even while the time scale is 0.
            _announcedAt = Time.unscaledTime;
        }

        public void Hint(string text, float seconds)
        {
            _hint.text = text;
            _hintFrom = Time.unscaledTime;
            // The hint fades in over 0.3 s and out over its last 0.6 s. For example, a 3 s hint
            // posted at 10 is full from 10.3 to 12.4 and gone at 13. A hint shorter than 0.9 s
            // never reaches full alpha.
            _hintUntil = _hintFrom + seconds;
        }

        /// A short note under the crosshair; a loud one is bigger and in ink. Notes posted together show one after the other.
        public void Popup(string text, bool loud) => _popups.Add((text, loud));

        void ShowPopup(string text, bool loud)
        {
            _popup.text = text;
            _popup.fontSize = loud ? 46 : 34;
            _popup.color = loud ? Ink : Pencil;
            // Resetting the clock restarts this popup's slide and fade.
            _popupAt = Time.unscaledTime;
        }

        /// <summary>
        /// Assigns only when the string differs, so an unchanged frame leaves the Text alone.
        /// </summary>
        static void SetText(Text t, string s) { if (t.text != s) t.text = s; }

        void Update()
        {
            var gd = GameDirector.I;
            if (gd == null) return;
            // Pausing hides the whole HUD without losing the stored alpha.
            _group.alpha = gd.Paused ? 0f : _alpha;
            float now = Time.unscaledTime;

            // the notes
            float age = now - _announcedAt;
            // For example, at age 3.0 the alpha is 1 - 0.4 / 0.7, about 0.43.
            _announce.alpha = age < AnnounceHold ? 1f : 1f - Mathf.Clamp01((age - AnnounceHold) / AnnounceFade);
            // The scrap grows from 85% to full size over the first 0.25 s after Announce, shaped
            // by Ease.OutBack.
            _announceRoot.localScale = Vector3.one * Mathf.Lerp(0.85f, 1f, Ease.OutBack(Mathf.Clamp01(age / 0.25f)));
            SetAlpha(_hint, Mathf.Clamp01((now - _hintFrom) / 0.3f) * Mathf.Clamp01((_hintUntil - now) / 0.6f));
            // A new popup starts only once the current one is PopupLife old. Taking the last entry
            // shows the newest first, so posting A then B in one frame shows B, then A 1.2 s
            // later.
            if (_popups.Count > 0 && now - _popupAt >= PopupLife)
            {
                var next = _popups[_popups.Count - 1];
                _popups.RemoveAt(_popups.Count - 1);
                ShowPopup(next.text, next.loud);
            }
            // The popup is fully visible for the first 60% of its life (0.72 s) and fades over the
            // remaining 40%. Meanwhile it rises 30 units, and afterwards it stays invisible at
            // -80.
            float pop = (now - _popupAt) / PopupLife;
            SetAlpha(_popup, 1f - Mathf.Clamp01((pop - 0.6f) / 0.4f));
            _popup.rectTransform.anchoredPosition = new Vector2(0f, -110f + Mathf.Clamp01(pop) * 30f);

            // the player
            var p = gd.Player;
            if (p != null)
            {
                // Health is rounded up, so 0.2 shows as 1, not 0.
                SetText(_health, Mathf.CeilToInt(p.Health).ToString());
                _bar.fillAmount = Mathf.Clamp01(p.Fraction);
            }
            // A missing holder or current weapon blanks the three gun labels.
            var w = gd.Holder != null ? gd.Holder.Current : null;
            SetText(_ammo, w != null ? w.Ammo.ToString() : "");
            SetText(_reserve, w != null ? "/ " + w.Reserve : "");
            SetText(_weapon, w == null ? "" : w.IsReloading ? "reloading..." : w.def.displayName.ToLowerInvariant());
            for (int i = 0; i < _grenades.Length; i++)
                _grenades[i].enabled = gd.Holder != null && i < gd.Holder.Grenades;

            // While an OnlineMatch exists, the header is left for OnlineHUD to write.
            if (OnlineMatch.I == null) Header(gd);
            // LocalMatch also runs with a null match, which clears the feed and hides the board.
            LocalMatch(gd.Match);

            // fps, when asked for: a smoothed frame time, written four times a second
            _fps.enabled = GameSettings.ShowFps;
            // This is an exponential average with weight 0.1. The 1e-4 floor keeps 1 / average
            // finite, capping the reading at 10000.
            _fpsAvg = Mathf.Lerp(_fpsAvg, Mathf.Max(Time.unscaledDeltaTime, 1e-4f), 0.1f);
            // The label is rewritten at most every 0.25 s, while the average keeps updating each
            // frame.
            if (_fps.enabled && now - _fpsShownAt > 0.25f)
            {
                _fpsShownAt = now;
                SetText(_fps, Mathf.RoundToInt(1f / _fpsAvg) + " fps");
            }
        }

        void Header(GameDirector gd)
        {
            var m = gd.Match;
            if (gd.IsMatch && m != null)
            {
                // The clock is rounded up: 61.2 s becomes 62, shown as "1:02".
                int s = Mathf.CeilToInt(m.TimeLeft);
                string clock = s / 60 + ":" + (s % 60).ToString("00");
                string line;
                if (m.Teams)
                    line = clock + "  ·  " + FreeForAllMatch.TeamNames[0] + " " + m.TeamKills[0] + " - "
                           + m.TeamKills[1] + " " + FreeForAllMatch.TeamNames[1] + "  ·  first to " + m.Limit;
                else
                {
                    var top = m.Leader;
                    // With no leader only the clock and limit show. When the player leads it reads
                    // "you lead"; otherwise it shows the leader's name and kills.
                    line = clock + "  ·  first to " + m.Limit + (top == null ? "" : top.isPlayer ? "  ·  you lead"
                           : "  ·  " + top.name.ToLowerInvariant() + " " + top.kills);
                }
                SetText(_wave, GameDirector.ModeName(gd.Mode));
                SetText(_left, line);
                SetText(_score, m.PlayerEntry != null ? m.PlayerEntry.kills.ToString() : "0");
                SetText(_scoreLabel, "kills");
            }
            else if (gd.Mode == GameDirector.GameMode.ShootingRange)
            {
                var r = ShootingRange.I;
                SetText(_wave, "shooting range");
                SetText(_left, r != null ? r.Line : "");
                SetText(_score, r != null ? r.Drops.ToString() : "0");
                SetText(_scoreLabel, "dropped");
            }
            else
            {
                int left = gd.EnemiesLeft;
                SetText(_wave, "wave " + gd.Wave);
                // Zero reads "all erased" and one reads "1 left".
                SetText(_left, left == 0 ? "all erased" : left == 1 ? "1 left" : left + " left");
                SetText(_score, gd.Score.ToString());
                SetText(_scoreLabel, "score");
            }
        }

        // the kill feed, the respawn countdown and the Tab board of a local match
        void LocalMatch(FreeForAllMatch m)
        {
            // Feed entry times are compared with scaled Time.time, so feed ages stop while the
            // time scale is 0, unlike the notes above.
            float now = Time.time;
            for (int i = 0; i < FeedLines; i++)
            {
                int at = m != null ? m.Feed.Count - 1 - i : -1;
                float age = at >= 0 ? now - m.Feed[at].time : 99f;
                // Entries older than 6 s are blanked.
                if (age > 6f) { SetText(_feed[i], ""); continue; }
                var f = m.Feed[at];
                SetText(_feed[i], f.text);
                var c = f.involvesPlayer ? Ink : Pencil;
                // Entries fade between 4.5 and 6 s: age 5.25 gives alpha 0.5.
                c.a = 1f - Mathf.Clamp01((age - 4.5f) / 1.5f);
                _feed[i].color = c;
            }

            // The player counts as dead while a respawn time is set and the match is not over.
            bool dead = m != null && !m.Over && m.PlayerRespawnAt > 0f;
            // The board shows while Tab is held or while dead, and never once the match is over.
            bool board = m != null && !m.Over && (GInput.ScoreboardHeld || dead);
            if (_board.activeSelf != board) _board.SetActive(board);
            if (board)
            {
                SetText(_boardTitle, m.Teams
                    ? FreeForAllMatch.TeamNames[0] + " " + m.TeamKills[0] + "  -  " + m.TeamKills[1] + " " + FreeForAllMatch.TeamNames[1]
                    : "first to " + m.Limit);
                FillScoreboard(_rows, m);
            }
            // The countdown is rounded up, so 2.1 s left reads "3". It blanks once the respawn
            // time has passed.
            SetText(_center, dead && m.PlayerRespawnAt > now ? "redrawing you in " + Mathf.CeilToInt(m.PlayerRespawnAt - now) : "");
            // The respawn line drops below the board while the board is open.
            _center.rectTransform.anchoredPosition = new Vector2(0f, board ? -390f : -150f);
        }

        static void SetAlpha(Text t, float a)
        {
            var c = t.color;
            c.a = a;
            t.color = c;
        }
    }
}
