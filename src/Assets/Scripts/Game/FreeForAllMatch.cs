/*
 * Runs a deathmatch between the player and seven bots, optionally split into two teams, keeping
 * kills, deaths and a short kill feed. Begin sets up the entries, prewarms bot looks and places
 * the player. Update then spawns bots whose respawn time has passed, revives the player and ends
 * the match on timeout. OnDeath tallies each death, posts a feed line, schedules the respawn,
 * raises HUD popups and, once the limit is reached, starts FinalKill, which slows time before End.
 * End settles a winner or draw, freezes all AI and reports to the director; EnemyAI.FreeForAll is
 * set in Begin and cleared on destroy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Graphite.AI;
using UnityEngine;

namespace Graphite.Game
{
    // Free-for-all to a kill limit: the player and seven bots, each keeping their own tally.
    // First to 15 kills takes it; the finishing kill plays out in slow motion before the match ends.
    public class FreeForAllMatch : MonoBehaviour
    {
        public const int KillLimit = 15;
        public const float TimeLimit = 300f;

        // Team variant, pencils vs inks: the same eight split into two crews, and the first
        // side to 30 takes it.
        public const int TeamKillLimit = 30;
        public const float TeamTimeLimit = 360f;
        public static readonly string[] TeamNames = { "pencils", "inks" };
        public bool Teams { get; private set; }

        /// <summary>
        /// In team mode the side totals in TeamKills are compared against 30; solo play compares
        /// each entry's own kills against 15.
        /// </summary>
        public int Limit => Teams ? TeamKillLimit : KillLimit;

        const int Bots = 7;
        const float BotRespawn = 4.5f;
        const float PlayerRespawn = 3.5f;
        static readonly string[] Names = { "Smudge", "Kneadable", "Charcoal", "Doodle", "Crosshatch",
                                           "Scribble", "Sharpie", "Stipple", "Smear", "Graphite",
                                           "Contour", "Shading" };

        public readonly List<MatchEntry> Entries = new List<MatchEntry>();
        public readonly List<FeedItem> Feed = new List<FeedItem>();
        public struct FeedItem { public string text; public float time; public bool involvesPlayer; }

        public MatchEntry PlayerEntry { get; private set; }
        public MatchEntry Winner { get; private set; }
        public bool Draw { get; private set; }
        public bool Over { get; private set; }
        public readonly int[] TeamKills = new int[2];
        public int WinnerTeam { get; private set; } = -1;
        public float PlayerRespawnAt { get; private set; } = -1f;
        public float TimeLeft => Over ? 0f : Mathf.Max(0f, _endTime - Time.time);
        /// <summary>
        /// In solo play every entry sorts under team key 0, so this is kills descending, then fewer
        /// deaths, then the player ahead of a bot on a full tie.
        /// </summary>
        public List<MatchEntry> Ranked => Entries
            .OrderBy(e => Teams ? e.team : 0).ThenByDescending(e => e.kills)
            .ThenBy(e => e.deaths).ThenBy(e => e.isPlayer ? 0 : 1).ToList();

        // Whoever has the most kills right now, if anyone has a kill.
        public MatchEntry Leader
        {
            get
            {
                MatchEntry best = null;
                foreach (var e in Entries) if (best == null || e.kills > best.kills) best = e;
                // Only a strictly higher count replaces best, so on a tie the earlier entry wins,
                // which is the player since it is added first.
                return best is { kills: > 0 } ? best : null;
            }
        }

        public void Begin(GameDirector director, List<Transform> spawns, bool teams = false)
        {
            _d = director;
            _spawns = spawns;
            Teams = teams;
            EnemyAI.FreeForAll = true;
            _endTime = Time.time + (teams ? TeamTimeLimit : TimeLimit);
            PlayerEntry = new MatchEntry { name = "you", isPlayer = true, current = _d.Player,
                                           team = teams ? 0 : -1 };
            // Linking the entry lets a kill by the player resolve through killer?.Entry in
            // OnDeath.
            _d.Player.Entry = PlayerEntry;
            Entries.Add(PlayerEntry);
            // Shuffles the twelve names by a random sort key and takes seven, so no two bots share
            // a name.
            var names = Names.OrderBy(_ => Random.value).Take(Bots).ToList();
            for (int i = 0; i < Bots; i++)
            {
                // First spawns are staggered: bot i appears at 0.6 + 0.35i seconds, so bot 6
                // arrives at 2.7 s. In teams, bots 0 to 2 join the player on team 0 and bots 3 to
                // 6 form team 1, four a side.
                var e = new MatchEntry { name = names[i], type = EnemyType.Grunt,
                                         respawnAt = Time.time + 0.6f + i * 0.35f,
                                         team = teams ? (i >= 3 ? 1 : 0) : -1 };
                Entries.Add(e);
            }
            // Build each bot's mesh now; the match's opening is the quiet moment to take that cost.
            MannequinCosmetics.Prewarm(Entries.Where(e => !e.isPlayer).Select(e =>
            {
                // Dress seeds the look with the same name hash when the bot actually spawns.
                var l = CharacterLook.Random(e.name.GetHashCode());
                if (teams) l.body = 0; // one rig per team, so the crew reads as a uniform
                return l;
            }).ToList());
            var board = PickSpawn(PlayerEntry.team);
            if (board) _d.Player.Revive(board.position, board.eulerAngles.y);
        }

        void OnDestroy() => EnemyAI.FreeForAll = false;

        void Update()
        {
            if (Over || _finalKill) return;
            float now = Time.time;
            foreach (var e in Entries)
            {
                // A respawnAt below zero marks a bot that is already in the world; it stays that
                // way until OnDeath gives it a new time.
                if (e.isPlayer || e.respawnAt < 0f || now < e.respawnAt) continue;
                var spawn = PickSpawn(e.team);
                if (!spawn) continue;
                var ai = EnemyAI.Spawn(e.type, spawn.position, spawn.eulerAngles.y, 3, e);
                // A failed spawn is retried one second later rather than dropped.
                e.respawnAt = ai ? -1f : now + 1f;
                if (ai) Dress(ai, e);
            }
            if (PlayerRespawnAt > 0f && now >= PlayerRespawnAt)
            {
                // Cleared before reviving so the respawn fires once; OnPlayerRespawned is still
                // called even when no spawn point exists.
                PlayerRespawnAt = -1f;
                var spawn = PickSpawn(PlayerEntry.team);
                if (spawn) _d.Player.Revive(spawn.position, spawn.eulerAngles.y);
                _d.OnPlayerRespawned();
            }
            if (now >= _endTime) End();
        }

        void Dress(EnemyAI ai, MatchEntry e)
        {
            var look = CharacterLook.Random(e.name.GetHashCode());
            // Must match the body override in Begin's prewarm, or the spawned rig would differ
            // from the one built in advance.
            if (Teams) look.body = 0; // same rig for all on a team
            var m = ai.GetComponent<Mannequin>();
            if (m) MannequinCosmetics.Apply(m, look);
            if (Teams) TeamColors.Paint(ai, e.team);
        }

        // The spawn farthest from its nearest live opponent, with a little jitter.
        Transform PickSpawn(int team = -1)
        {
            if (_spawns == null || _spawns.Count == 0) return null;
            Transform best = null;
            float bestScore = float.MinValue;
            foreach (var s in _spawns)
            {
                // Distances are capped at 80, so with no opponent near, spawns differ only by
                // jitter. With up to 8 of jitter, a spawn at 25 can beat one at 30 when its roll
                // is more than 5 higher.
                float nearest = 80f;
                // With team -1, as in solo play, every living entry counts as an opponent,
                // including the player.
                foreach (var e in Entries)
                    if (e.current != null && e.current.IsAlive
                        && (team < 0 || e.team != team))
                        nearest = Mathf.Min(nearest, Vector3.Distance(e.current.Position, s.position));
                float score = nearest + Random.Range(0f, 8f);
                if (score > bestScore) { bestScore = score; best = s; }
            }
            return best;
        }

        public void OnDeath(MatchEntry victim, ICombatant killer, bool headshot)
        {
            // Deaths during the slow-motion finish or after the end are ignored entirely, not even
            // counted as deaths.
            if (Over || _finalKill || victim == null) return;
            victim.deaths++;
            var k = killer?.Entry;
            // Killing a teammate doesn't count as a kill.
            if (k != null && Teams && k != victim && k.team == victim.team) k = null;
            if (k != null && k != victim)
            {
                k.kills++;
                if (Teams && k.team >= 0) TeamKills[k.team]++;
            }
            string kn = k == null || k == victim ? null : k.isPlayer ? "you" : k.name.ToLowerInvariant();
            string vn = victim.isPlayer ? "you" : victim.name.ToLowerInvariant();
            Feed.Add(new FeedItem
            {
                text = kn == null ? $"{vn} got erased" : $"{kn}  erased  {vn}{(headshot ? "  (head)" : "")}",
                time = Time.time,
                involvesPlayer = victim.isPlayer || (k != null && k.isPlayer),
            });
            // Keeps at most the twenty newest feed lines.
            if (Feed.Count > 20) Feed.RemoveAt(0);

            if (victim.isPlayer) PlayerRespawnAt = Time.time + PlayerRespawn;
            else victim.respawnAt = Time.time + BotRespawn;

            if (k != null && k != victim && Teams && _d.Hud != null)
            {
                // Announce a new side in front, and a side one kill from the limit.
                int leading = TeamKills[0] > TeamKills[1] ? 0 : TeamKills[1] > TeamKills[0] ? 1 : -1;
                if (leading >= 0 && leading != _lastLeadTeam)
                {
                    _d.Hud.Popup(leading == PlayerEntry.team ? "your team takes the lead"
                                                             : $"the {TeamNames[leading]} take the lead",
                                 leading == PlayerEntry.team);
                    _lastLeadTeam = leading;
                }
                // HashSet.Add returns false for a team already announced, so each side's match
                // point shows once.
                if (TeamKills[k.team] == TeamKillLimit - 1 && _teamMatchPoint.Add(k.team))
                    _d.Hud.Popup(k.team == PlayerEntry.team ? "match point"
                                                            : $"match point  ·  {TeamNames[k.team]}", true);
            }
            else if (k != null && k != victim)
            {
                // Named once, when someone breaks clear at the top.
                MatchEntry top = null; int best = -1, ties = 0;
                foreach (var e in Entries)
                {
                    // Counts how many share the top score; the popup needs a single leader, so 7-7
                    // announces nothing.
                    if (e.kills > best) { best = e.kills; ties = 1; top = e; }
                    else if (e.kills == best) ties++;
                }
                // Bot-to-bot lead changes update _lastLeader silently; only a lead gained by or
                // taken from the player is shown.
                if (top != null && ties == 1 && top != _lastLeader && _d.Hud != null)
                {
                    if (top.isPlayer) _d.Hud.Popup("you take the lead", true);
                    else if (_lastLeader != null && _lastLeader.isPlayer)
                        _d.Hud.Popup($"{top.name.ToLowerInvariant()} takes the lead", false);
                    _lastLeader = top;
                }
                // One kill short of winning — said once per entry.
                if (k.kills == KillLimit - 1 && _matchPoint.Add(k) && _d.Hud != null)
                    _d.Hud.Popup(k.isPlayer ? "match point" : $"match point  ·  {k.name.ToLowerInvariant()}", true);
            }

            // Either limit is checked after the tally, so the killing blow itself triggers the
            // finish.
            if (k != null && (Teams ? k.team >= 0 && TeamKills[k.team] >= TeamKillLimit
                                    : k.kills >= KillLimit))
                StartCoroutine(FinalKill());
        }

        IEnumerator FinalKill()
        {
            // Two kills reaching the limit in the same frame start only one finish.
            if (_finalKill) yield break;
            _finalKill = true;
            Time.timeScale = 0.3f;
            GameAudio.Play2D("headshot", 0.5f, 0f, 0.8f);
            float until = Time.unscaledTime + 1.2f;
            // Uses unscaled time because timeScale is 0.3, and it keeps waiting while paused. The
            // speed stays at 0.3 for 0.8 s and then ramps over the last 0.4 s: halfway through,
            // InverseLerp gives 0.5 and the scale is 0.65.
            while (Time.unscaledTime < until || _d.Paused)
            {
                if (!_d.Paused) Time.timeScale = Mathf.Lerp(0.3f, 1f, Mathf.InverseLerp(until - 0.4f, until, Time.unscaledTime));
                yield return null;
            }
            // Restores full speed before the result is settled.
            if (!_d.Paused) Time.timeScale = 1f;
            End();
        }

        // Quit mid-match: whatever the board says now is what they get.
        public void EndNow() => End();

        void End()
        {
            if (Over) return;
            Over = true;
            var ranked = Ranked;
            if (Teams)
            {
                WinnerTeam = TeamKills[0] > TeamKills[1] ? 0
                           : TeamKills[1] > TeamKills[0] ? 1 : -1;
                Draw = WinnerTeam < 0;
                // The winning side's top scorer stands for it on the result screen; none on a draw.
                Winner = Entries.Where(e => e.team == WinnerTeam).OrderByDescending(e => e.kills).FirstOrDefault();
            }
            else
            {
                ranked = Entries.OrderByDescending(e => e.kills).ThenBy(e => e.deaths)
                                .ThenBy(e => e.isPlayer ? 0 : 1).ToList();
                int best = ranked[0].kills;
                // A winner needs strictly more kills than second place: 15 against 14 wins, 9
                // against 9 at timeout is a draw. If nobody scored, there is no winner and Draw
                // stays false.
                Winner = best > 0 && (ranked.Count < 2 || ranked[1].kills < best) ? ranked[0] : null;
                Draw = best > 0 && Winner == null;
            }
            // Iterates a snapshot of EnemyAI.All while freezing each bot.
            foreach (var ai in EnemyAI.All.ToArray()) ai.Freeze();
            _d.OnMatchOver(this);
        }

        GameDirector _d;
        List<Transform> _spawns;
        /// <summary>
        /// Measured in scaled Time.time, so slowed time stretches the clock.
        /// </summary>
        float _endTime;
        /// <summary>
        /// Entries already announced at match point in solo play.
        /// </summary>
        readonly HashSet<MatchEntry> _matchPoint = new HashSet<MatchEntry>();
        MatchEntry _lastLeader;
        /// <summary>
        /// Set for the whole slow-motion finish, during which Update stops spawning and OnDeath
        /// stops counting.
        /// </summary>
        bool _finalKill;
        readonly HashSet<int> _teamMatchPoint = new HashSet<int>();
        int _lastLeadTeam = -1;
    }
}
