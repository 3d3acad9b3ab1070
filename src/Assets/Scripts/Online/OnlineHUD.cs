/*
 * Builds every label once in Awake on its own canvas, then each frame Update reads the match,
 * session and director singletons and rewrites the header, kill feed, scoreboard, center line, hit
 * mark, speaking line and name tags. SetText writes a label only when its text differs, so
 * per-frame rewrites stay cheap. The header labels are not created here but read in Start, by
 * reflection, from private fields of the director's HUD; if none are found those writes are
 * skipped. Hit confirmations arrive as a match event that only stamps a time, and Update animates
 * the mark from that stamp.
 */
using System.Collections.Generic;
using System.Linq;
using Graphite.AI;
using Graphite.Game;
using UnityEngine;
using UnityEngine.UI;

namespace Graphite.Online
{
    /// <summary>
    /// The match's own paper: a live feed of who erased whom, the kill count in the header,
    /// a sheet of names drawn in the middle of the screen when you hold the scoreboard key,
    /// tags pinned over teammates and over enemies in plain sight, and a line naming
    /// anyone who is speaking. All of it is ink on paper.
    /// </summary>
    public class OnlineHUD : Graphite.UI.SketchUIBehaviour
    {
        /// <summary>
        /// Fixed pool sizes: newest feed entries shown, scoreboard rows (team header lines count as
        /// rows, and anything past ten is not drawn) and name tags per frame.
        /// </summary>
        const int FeedLines = 5, Rows = 10, Tags = 8;

        readonly Text[] _feed = new Text[FeedLines];
        RectTransform _root;
        CanvasGroup _group;

        GameObject _board;
        Text _boardTitle, _boardFoot;
        readonly Text[] _rowName = new Text[Rows], _rowKills = new Text[Rows], _rowDeaths = new Text[Rows], _rowPing = new Text[Rows];

        Text _center, _talking;
        RectTransform _hitRoot;
        /// <summary>
        /// Starting far in the past makes hitAge large on the first frames, so the mark stays
        /// hidden until a hit arrives.
        /// </summary>
        float _hitTime = -10f;
        bool _hitKill;
        readonly Text[] _tags = new Text[Tags];

        // header readouts borrowed from the harness so both games look the same
        Text _wave, _left, _score, _scoreLabel;
        /// <summary>
        /// The cached values start as -1 and null so that the first frame's values differ and the
        /// header gets written at least once.
        /// </summary>
        int _shownScore = -1;
        string _shownLeft, _shownWave;
        Camera _cam;

        static OnlineMatch M => OnlineMatch.I;
        static NetSession N => NetSession.I;

        void Awake()
        {
            InitKit();
            _root = CreateCanvas("Online HUD Canvas", 12);
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            // The HUD never catches clicks; they pass through to whatever lies beneath.
            _group.blocksRaycasts = false;
            _group.interactable = true;

            for (int i = 0; i < FeedLines; i++)
                _feed[i] = Label(_root, "", 28, TextAnchor.UpperLeft, new Vector2(0, 1), new Vector2(0, 1), new Vector2(40, -58 - i * 36), new Vector2(760, 36), Ink, true);

            BuildBoard();

            _center = Label(_root, "", 46, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, -150), new Vector2(1200, 60), Ink, true);
            _talking = Label(_root, "", 26, TextAnchor.UpperLeft, new Vector2(0, 1), new Vector2(0, 1), new Vector2(40, -248), new Vector2(700, 34), Ink, true);

            // the mark that shows your shot landed: four open strokes, wider for a kill
            _hitRoot = Rect("Hit", _root, Center, Center, Vector2.zero, new Vector2(10, 10));
            // Each stroke is pushed 17 units out from the center along its diagonal and turned to
            // the same angle, giving four separate marks around the crosshair.
            foreach (float a in new[] { 45f, 135f, 225f, 315f })
            {
                float r = a * Mathf.Deg2Rad;
                Stroke(_hitRoot, new Vector2(Mathf.Cos(r), Mathf.Sin(r)) * 17f, 16f, 4.5f, a, Ink);
            }
            _hitRoot.gameObject.SetActive(false);

            for (int i = 0; i < Tags; i++)
            {
                _tags[i] = Label(_root, "", 26, TextAnchor.LowerCenter, Vector2.zero, new Vector2(0.5f, 0), Vector2.zero, new Vector2(300, 34), Ink, true);
                _tags[i].enabled = false;
            }
        }

        void Start()
        {
            if (M != null) M.HitConfirmed += OnHit;
            BorrowHeader();
        }

        void OnDestroy()
        {
            if (M != null) M.HitConfirmed -= OnHit;
        }

        /// <summary>
        /// Only the time and the kill flag are kept; the head flag is not used by the mark.
        /// </summary>
        void OnHit(bool kill, bool head) { _hitTime = Time.time; _hitKill = kill; }

        void BorrowHeader()
        {
            var hud = GameDirector.I != null ? GameDirector.I.Hud : null;
            // Reads a non-public instance Text field by name; a missing field or a non-Text value
            // yields null, which SetText ignores.
            Text Get(string f) => typeof(Graphite.UI.HUD)
                .GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.GetValue(hud) as Text;
            // The local function is only declared above; nothing is read until the director's HUD
            // is known to exist.
            if (hud == null) return;
            _wave = Get("_wave"); _left = Get("_left"); _score = Get("_score"); _scoreLabel = Get("_scoreLabel");
        }

        void BuildBoard()
        {
            var scrap = Scrap(_root, Center, Center, new Vector2(0, 20), new Vector2(900, 700), 0.97f, 0.6f);
            _board = scrap.gameObject;

            _boardTitle = Label(scrap.transform, "", 50, TextAnchor.MiddleCenter, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -26), new Vector2(860, 64), Ink, false);
            Stroke(scrap.transform, new Vector2(0, 252), 700, 9f, -0.6f, Ink);

            float cx = -200;
            Vector2 head = new Vector2(0, 222);
            Label(scrap.transform, "name", 26, TextAnchor.MiddleLeft, Center, Center, head + new Vector2(cx, 0), new Vector2(400, 36), Pencil, false);
            Label(scrap.transform, "kills", 26, TextAnchor.MiddleCenter, Center, Center, head + new Vector2(130, 0), new Vector2(120, 36), Pencil, false);
            Label(scrap.transform, "deaths", 26, TextAnchor.MiddleCenter, Center, Center, head + new Vector2(240, 0), new Vector2(120, 36), Pencil, false);
            Label(scrap.transform, "ping", 26, TextAnchor.MiddleCenter, Center, Center, head + new Vector2(345, 0), new Vector2(100, 36), Pencil, false);

            for (int i = 0; i < Rows; i++)
            {
                Vector2 p = head + new Vector2(0, -46 - i * 44);
                _rowName[i] = Label(scrap.transform, "", 32, TextAnchor.MiddleLeft, Center, Center, p + new Vector2(cx, 0), new Vector2(440, 44), Ink, false);
                _rowKills[i] = Label(scrap.transform, "", 32, TextAnchor.MiddleCenter, Center, Center, p + new Vector2(130, 0), new Vector2(120, 44), Ink, false);
                _rowDeaths[i] = Label(scrap.transform, "", 32, TextAnchor.MiddleCenter, Center, Center, p + new Vector2(240, 0), new Vector2(120, 44), Ink, false);
                _rowPing[i] = Label(scrap.transform, "", 24, TextAnchor.MiddleCenter, Center, Center, p + new Vector2(345, 0), new Vector2(100, 44), Pencil, false);
            }

            _boardFoot = Label(scrap.transform, "", 26, TextAnchor.MiddleCenter, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 30), new Vector2(860, 40), Pencil, false);
            _board.SetActive(false);
        }

        void SetText(Text t, string s) { if (t != null && t.text != s) t.text = s; }

        void Update()
        {
            var m = M; var n = N; var gd = GameDirector.I;
            if (m == null || n == null || gd == null) return;

            float now = Time.time;
            // Pausing or an open menu only fades the HUD to zero alpha; Update keeps running, so
            // every text is current when it reappears.
            bool menu = gd.Paused || (gd.Menu != null && gd.Menu.IsOpen);
            _group.alpha = menu ? 0f : 1f;

            // header
            int seconds = Mathf.CeilToInt(m.TimeLeft);
            // TimeLeft is rounded up before splitting, e.g. 75.2 becomes 76 and shows as "1:16".
            string clock = m.Started ? string.Format("{0}:{1:00}", seconds / 60, seconds % 60) : "--:--";
            string left;
            if (m.Info.mode == OnlineMode.TeamDeathmatch)
                left = clock + "  ·  " + NetConst.TeamNames[0] + " " + m.TeamScore[0] + " - " + m.TeamScore[1] + " " + NetConst.TeamNames[1];
            else
            {
                // An empty player list gives null and no lead text; a leader with zero kills is
                // treated the same way.
                var top = n.Players.OrderByDescending(p => p.kills).FirstOrDefault();
                string lead = top == null || top.kills == 0 ? "" : top.id == n.LocalId ? "  ·  you lead" : "  ·  " + top.name.ToLowerInvariant() + " " + top.kills;
                left = clock + "  ·  first to " + m.Info.killLimit + lead;
            }
            // Comparing against the cached string skips even the label lookup when nothing
            // changed.
            if (left != _shownLeft) { _shownLeft = left; SetText(_left, left); }
            string wave = NetConst.ModeNames[(int)m.Info.mode];
            // The score label is renamed only when the mode text changes, which also covers the
            // first frame.
            if (wave != _shownWave) { _shownWave = wave; SetText(_wave, wave); SetText(_scoreLabel, "kills"); }
            int score = n.Local != null ? n.Local.kills : 0;
            if (score != _shownScore) { _shownScore = score; SetText(_score, score.ToString()); }

            // feed
            for (int i = 0; i < FeedLines; i++)
            {
                if (i >= m.Feed.Count) { SetText(_feed[i], ""); continue; }
                // Reads the feed from its end, so index 0 is the newest entry.
                var f = m.Feed[m.Feed.Count - 1 - i];
                float age = now - f.time;
                // Entries older than six seconds are blanked rather than removed; the match owns
                // the list.
                if (age > 6f) { SetText(_feed[i], ""); continue; }
                SetText(_feed[i], f.text);
                // Alpha stays at 1 until 4.5 s and reaches 0 at 6 s, e.g. at 5.25 s it is 1 -
                // 0.75/1.5 = 0.5. Local entries use Ink, others Pencil.
                _feed[i].color = new Color(f.local ? Ink.r : Pencil.r, f.local ? Ink.g : Pencil.g, f.local ? Ink.b : Pencil.b,
                    1f - Mathf.Clamp01((age - 4.5f) / 1.5f));
            }

            // board
            bool showBoard = !menu && (GInput.ScoreboardHeld || m.LocalDead || m.Over || !m.Started);
            if (_board.activeSelf != showBoard) _board.SetActive(showBoard);
            // The board is filled only while visible, so its per-frame LINQ work costs nothing the
            // rest of the time.
            if (showBoard) FillBoard(m, n, gd, seconds);

            // center line
            string center = "";
            // Priority runs not started, then over, then dead; a live player in a running match
            // sees no center line.
            if (!m.Started) center = "waiting for everyone to finish drawing the map...";
            else if (m.Over)
                center = m.BackToRoomAt > 0 ? "back to the room in " + Mathf.CeilToInt(Mathf.Max(0, m.BackToRoomAt - Time.unscaledTime)) : "";
            else if (m.LocalDead)
                center = (string.IsNullOrEmpty(m.KilledBy) ? "" : "erased by " + m.KilledBy.ToLowerInvariant() + "  ·  ")
                         + "redrawing you in " + Mathf.CeilToInt(Mathf.Max(0, m.LocalRespawnAt - now));
            SetText(_center, center);
            // With the board open the line drops to -390, below the sheet, so they don't overlap.
            _center.rectTransform.anchoredPosition = new Vector2(0, showBoard ? -390 : -150);

            // the strokes that show a shot landed
            float hitAge = now - _hitTime;
            // A kill keeps the mark for 0.32 s, an ordinary hit for 0.16 s.
            bool hitShow = hitAge < (_hitKill ? 0.32f : 0.16f) && !menu;
            if (_hitRoot.gameObject.activeSelf != hitShow) _hitRoot.gameObject.SetActive(hitShow);
            // The pop shrinks from 1 + 0.1 × 3 = 1.3 at age zero to 1 at 0.1 s; a kill multiplies
            // that by 1.45, starting at about 1.885.
            if (hitShow) _hitRoot.localScale = Vector3.one * (_hitKill ? 1.45f : 1f) * (1f + Mathf.Max(0, 0.1f - hitAge) * 3f);

            UpdateTalking(n);
            UpdateTags(m, n);
        }

        void FillBoard(OnlineMatch m, NetSession n, GameDirector gd, int seconds)
        {
            // Same minutes and padded seconds as the header clock, but the word "waiting" before
            // the start.
            string clock = m.Started ? seconds / 60 + ":" + (seconds % 60).ToString("00") : "waiting";
            if (m.Over && !string.IsNullOrEmpty(m.ResultTitle)) SetText(_boardTitle, m.ResultTitle.ToLowerInvariant());
            else SetText(_boardTitle, gd.Map.name.ToLowerInvariant() + "  ·  " + clock);
            SetText(_boardFoot, NetConst.ModeNames[(int)m.Info.mode] + "  ·  " + (m.Info.mode == OnlineMode.TeamDeathmatch ? "first team to " : "first to ")
                                 + m.Info.killLimit + "  ·  " + n.Players.Count + " / " + n.MaxPlayers + " players");

            // build the rows: in a team match each team gets a header line with its
            // score, followed by its own writers
            var rows = new List<(string who, string k, string d, string ping, bool local, bool header)>();
            // Two team sections, each a bold header carrying the team score, then its members by
            // kills descending and, on ties, deaths ascending.
            if (m.Info.mode == OnlineMode.TeamDeathmatch)
            {
                for (int t = 0; t < 2; t++)
                {
                    rows.Add(("team " + NetConst.TeamNames[t], m.TeamScore[t].ToString(), "", "", false, true));
                    foreach (var p in n.Players.Where(x => x.team == t)
                                                .OrderByDescending(x => x.kills).ThenBy(x => x.deaths))
                        rows.Add(("   " + p.name.ToLowerInvariant() + Talk(p), p.kills.ToString(), p.deaths.ToString(), Ping(n, p), p.id == n.LocalId, false));
                }
            }
            else
            {
                int i = 1;
                // Order and numbering come straight from the match's ranking.
                foreach (var p in m.Ranked())
                    rows.Add((i++ + ".  " + p.name.ToLowerInvariant() + Talk(p), p.kills.ToString(), p.deaths.ToString(), Ping(n, p), p.id == n.LocalId, false));
            }

            // Rows beyond the row count are dropped; unused labels are cleared so stale names
            // don't linger.
            for (int i = 0; i < Rows; i++)
            {
                if (i >= rows.Count)
                {
                    SetText(_rowName[i], ""); SetText(_rowKills[i], ""); SetText(_rowDeaths[i], ""); SetText(_rowPing[i], "");
                    continue;
                }
                var r = rows[i];
                SetText(_rowName[i], r.who); SetText(_rowKills[i], r.k); SetText(_rowDeaths[i], r.d); SetText(_rowPing[i], r.ping);
                // Headers and the local player are drawn in Ink, others in Pencil; the ping column
                // keeps its own Pencil color.
                Color c = r.header || r.local ? Ink : Pencil;
                _rowName[i].color = _rowKills[i].color = _rowDeaths[i].color = c;
                _rowName[i].fontStyle = r.header ? FontStyle.Bold : FontStyle.Normal;
            }
        }

        static string Ping(NetSession n, NetPlayer p)
        {
            // The local player has no reported ping: the host shows 0 and a client shows its own
            // round-trip time.
            int ms = p.id == n.LocalId ? (n.IsHost ? 0 : n.Rtt) : p.ping;
            return ms + " ms";
        }

        static string Talk(NetPlayer p)
        {
            var v = VoiceChat.I;
            if (v == null) return "";
            // Muted is checked first, so a muted player who is speaking still shows as muted.
            if (v.IsMuted(p.ugsId)) return "  (muted)";
            return v.IsSpeaking(p.ugsId) ? "  ((·))" : "";
        }

        void UpdateTalking(NetSession n)
        {
            var v = VoiceChat.I;
            string s = "";
            if (v != null && v.State == VoiceChat.VState.Connected)
            {
                var who = new List<string>();
                if (v.Transmitting) who.Add("you");
                foreach (var p in n.Players)
                    if (p.id != n.LocalId && v.IsSpeaking(p.ugsId)) who.Add(p.name.ToLowerInvariant());
                // At most four names are listed; "(talking)" is added only when you are the sole
                // speaker.
                if (who.Count > 0) s = "((·))  " + string.Join(", ", who.Take(4)) + (who.Count == 1 && who[0] == "you" ? "  (talking)" : "");
            }
            SetText(_talking, s);
        }

        void UpdateTags(OnlineMatch m, NetSession n)
        {
            // Camera.main is looked up again each frame until one is found, then cached.
            if (_cam == null) _cam = Camera.main;
            int used = 0;
            // Tags appear only in a started match with the HUD visible; otherwise every tag is
            // disabled below.
            if (_cam != null && m.Started && _group.alpha > 0)
            {
                var canvas = _root.GetComponent<Canvas>();
                // Screen points are in pixels, so dividing by the canvas scale factor turns them
                // into canvas units for the bottom-left-anchored tags.
                float scale = canvas != null && canvas.scaleFactor > 0 ? canvas.scaleFactor : 1f;
                Vector3 eye = _cam.transform.position, fwd = _cam.transform.forward;
                foreach (var kv in m.Avatars)
                {
                    if (used >= Tags) break;
                    var av = kv.Value;
                    if (av == null || !av.Visible) continue;
                    // The tag point sits 0.32 units above the head.
                    Vector3 at = av.HeadPosition + Vector3.up * 0.32f;
                    Vector3 to = at - eye;
                    float dist = to.magnitude;
                    // Skips avatars closer than half a unit or at or behind the camera plane
                    // (non-positive dot product).
                    if (dist < 0.5f || Vector3.Dot(to, fwd) <= 0f) continue;
                    // The enemy cone narrows with distance: 6° up to 5 units and 1.5° from 40
                    // units, e.g. 22.5 units gives 3.75°; beyond 45 units no enemy is tagged.
                    bool mine = m.IsTeammate(kv.Key);
                    // your side's tags stay on regardless; an enemy's needs to be seen
                    // right now, because the mark is about who you can still shoot at
                    if (!mine && !(Vector3.Angle(fwd, to) < Mathf.Lerp(6f, 1.5f, Mathf.InverseLerp(5f, 40f, dist)) && dist < 45f)) continue;
                    // a writer behind a wall gets no tag at all, let alone a readable name
                    if (!mine && Physics.Linecast(eye, at, Layers.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                    // a friend far off gets no tag
                    if (mine && dist > 70f) continue;
                    Vector3 sp = _cam.WorldToScreenPoint(at);
                    // Tags are handed out in the order the avatar dictionary yields them; once all
                    // eight are used, the remaining avatars get none.
                    var t = _tags[used++];
                    t.enabled = true;
                    string mark = VoiceChat.I != null && VoiceChat.I.IsSpeaking(av.UgsId) ? "((·)) " : "";
                    SetText(t, mark + av.PlayerName.ToLowerInvariant());
                    t.rectTransform.anchoredPosition = new Vector2(sp.x / scale, sp.y / scale);
                    Color c = mine ? Ink : new Color(0.32f, 0.32f, 0.33f);
                    // Teammates fade from full at 10 units to 0.55 at 70, e.g. 40 units gives
                    // 0.775; enemies are an opaque grey.
                    c.a = mine ? Mathf.Lerp(1f, 0.55f, Mathf.InverseLerp(10f, 70f, dist)) : 1f;
                    t.color = c;
                }
            }
            // Tags not claimed this frame are switched off so last frame's positions vanish.
            for (int i = used; i < Tags; i++) if (_tags[i].enabled) _tags[i].enabled = false;
        }
    }
}
