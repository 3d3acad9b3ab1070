/*
 * Runs one online match on every peer. One peer, the host, keeps the authoritative Sim record
 * (health, kills, deaths, grenades) for each player. It resolves shots, stabs and blasts against
 * rewound StateBuffer history and broadcasts the outcome. Each peer also decodes room messages in
 * ClientHandle to drive remote avatars, the kill feed and its own health. TryCreate builds the
 * component once Pending is set, and Start hooks the local weapon events and reports the scene as
 * loaded. The host's HostGo then starts play, and from there Update streams local state, runs
 * HostTick on the host and moves the avatars.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Graphite.FX;
using Graphite.Game;
using Graphite.Rendering;
using Graphite.UI;
using Graphite.Weapons;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Graphite.Online
{
    /// <summary>Runs one online match: host-side authority plus client-side presentation.</summary>
    [DefaultExecutionOrder(-40)]
    public class OnlineMatch : MonoBehaviour
    {
        /// <summary>
        /// Singleton. Awake sets it and OnDestroy clears it only while it still points at this
        /// instance.
        /// </summary>
        public static OnlineMatch I { get; private set; }

        /// <summary>
        /// Many members check this for null first, but the host-only paths use it unchecked.
        /// </summary>
        static NetSession Net => NetSession.I;

        /// <summary>Set before the match scene loads; picked up by TryCreate.</summary>
        public static MatchInfo Pending;

        /// <summary>
        /// Assigned in TryCreate right after AddComponent, so it is already set when Start runs on
        /// a later frame.
        /// </summary>
        public MatchInfo Info { get; private set; }
        /// <summary>
        /// Set at the end of Start, and Update does nothing until then.
        /// </summary>
        public bool Ready { get; private set; }           // scene is here
        public bool Started => _go;
        public bool Over => _over;
        public bool InPlay => _go && !_over;
        public bool LocalDead => _localDead;
        public string KilledBy { get; private set; }
        /// <summary>Server time at which the match ends.</summary>
        public float EndTime { get; private set; }
        /// <summary>
        /// Zero before Go and after the match ends. For example, EndTime 300 and ServerTime 280
        /// give 20; past the end it clamps to 0.
        /// </summary>
        public float TimeLeft => _go && !_over ? Mathf.Max(0f, EndTime - Net.ServerTime) : 0f;
        /// <summary>
        /// -1 means no respawn is pending. LocalDie sets it from local Time.time, not server time.
        /// </summary>
        public float LocalRespawnAt { get; private set; } = -1f;
        /// <summary>
        /// Index is the team number 0 or 1. The host increments it in HostKill, and clients
        /// overwrite both slots from each Score message.
        /// </summary>
        public readonly int[] TeamScore = new int[2];     // host's running count
        /// <summary>
        /// Set to unscaled time plus 9 in OnMatchOver, the same delay the host passes to
        /// ScheduleBackToRoom.
        /// </summary>
        public float BackToRoomAt { get; private set; } = -1f;
        public string ResultTitle { get; private set; }
        public string ResultSub { get; private set; }

        /// <summary>(kill, head) - for hit markers.</summary>
        public event System.Action<bool, bool> HitConfirmed;

        /// <summary>
        /// Uses the camera position when one exists. Otherwise it falls back to the player's feet
        /// plus 1.6 up, or zero if there is no player.
        /// </summary>
        public Vector3 LocalHead
        {
            get
            {
                if (_pcam != null && _pcam.cam != null) return _pcam.cam.transform.position;
                return _player != null ? _player.transform.position + Vector3.up * 1.6f : Vector3.zero;
            }
        }

        /// <summary>
        /// Entries are created lazily by Avatar and removed by OnPlayerLeft.
        /// </summary>
        public IReadOnlyDictionary<byte, RemoteAvatar> Avatars => _avatars;

        /// <summary>
        /// OnDeath caps this at 20 entries by dropping the oldest. A line counts as local when the
        /// local player was the victim or the killer.
        /// </summary>
        public readonly List<FeedLine> Feed = new List<FeedLine>();
        public struct FeedLine { public string text; public float time; public bool local; }

        internal static void TryCreate()
        {
            if (Pending == null || I != null) return;
            var d = GameDirector.I;
            if (d == null || d.Player == null || d.CurrentPhase == GameDirector.Phase.Menu) return;
            var go = new GameObject("OnlineMatch");
            go.AddComponent<OnlineMatch>().Info = Pending;
            go.AddComponent<OnlineHUD>();
        }

        void Awake() { I = this; }

        /// <summary>
        /// Caches the director's player parts, then holds single-player waves and clears their
        /// queue. Ammo regen is turned on so the local loadout cannot run dry during the match.
        /// </summary>
        void Start()
        {
            _d = GameDirector.I;
            _player = _d.Player; _motor = _d.Motor; _pcam = _d.PCam; _holder = _d.Holder;
            GameDirector.TestHoldWaves = true;       // single-player waves would kill us
            _d.TestClearQueue();
            // Local health only moves through host Damage messages. ApplyLocalDamage lifts this
            // flag just around TakeHit, and Update reasserts it every frame.
            _player.Invulnerable = true;
            if (_holder != null) _holder.AmmoRegen = true;

            CollectSpawns();
            // These are static events. OnDestroy must remove both handlers, or the events would
            // keep calling into a destroyed match.
            Weapon.OnShotFired += OnLocalShot;
            Grenade.Exploded += OnLocalExplosion;
            Feed.Clear();
            // The host needs a Sim for every present player. HostGo and HostLateJoin create any
            // that are still missing.
            if (Net != null && Net.IsHost)
                foreach (var p in Net.Players) EnsureSim(p.id);
            Ready = true;
            // Tells the room this peer's scene is in place. Play starts only after the host's
            // HostGo broadcasts Go.
            Net?.SendLoaded();

            string map = _d.Map.name.ToLowerInvariant() + "  ·  first to " + Info.killLimit + "  ·  waiting for everyone...";
            _d.Hud.Announce(NetConst.ModeNames[(int)Info.mode], map);
        }

        /// <summary>
        /// Unhooks the events, destroys leftover remote grenade props and releases the singleton.
        /// It reports the match as abandoned unless ReturningToRoom was set first.
        /// </summary>
        void OnDestroy()
        {
            Weapon.OnShotFired -= OnLocalShot;
            Grenade.Exploded -= OnLocalExplosion;
            foreach (var fg in _fakeGrenades) if (fg.go != null) Destroy(fg.go);
            if (I == this) I = null;
            GameDirector.TestHoldWaves = false;
            if (!ReturningToRoom && Net != null) Net.OnMatchAbandoned();
        }

        /// <summary>
        /// Must be set true before this object is destroyed on a normal return to the room.
        /// Otherwise OnDestroy calls OnMatchAbandoned.
        /// </summary>
        internal bool ReturningToRoom;

        GameDirector _d;
        PlayerHealth _player;
        PlayerMotor _motor;
        PlayerCamera _pcam;
        WeaponHolder _holder;
        /// <summary>
        /// Next send times in unscaled time. Each one paces its message to 30 per second.
        /// </summary>
        float _nextSend, _nextStates;

        // --- helpers ---------------------------------------------------------
        readonly List<(Vector3 pos, float yaw)> _spawns = new List<(Vector3, float)>();
        /// <summary>
        /// Keyed by player id. Avatar never creates an entry for the local player.
        /// </summary>
        readonly Dictionary<byte, RemoteAvatar> _avatars = new Dictionary<byte, RemoteAvatar>();
        /// <summary>
        /// Per-player state history. Clients interpolate avatars from it, and the host rewinds it
        /// for hit tests and spawn choice. The host also pushes its own local state here each
        /// frame.
        /// </summary>
        readonly Dictionary<byte, StateBuffer> _buffers = new Dictionary<byte, StateBuffer>();
        /// <summary>
        /// One scratch writer shared by the client State send and the host States broadcast. Each
        /// use resets it before writing.
        /// </summary>
        readonly NetWriter _udp = new NetWriter(1024);
        /// <summary>
        /// Scratch for pellet end points. HostFire fills it and the ShotFx case in ClientHandle
        /// overwrites it, and both cap the count at its 16 slots.
        /// </summary>
        readonly Vector3[] _ends = new Vector3[16];

        /// <summary>
        /// Reads the children of MapSpawns, or of SpawnPoints if that is absent. If neither yields
        /// a point, it falls back to the map's single player start. Sorting by x then z gives
        /// PickSpawn's indices a fixed order by position, whatever the child order in the
        /// hierarchy.
        /// </summary>
        void CollectSpawns()
        {
            _spawns.Clear();
            var root = GameObject.Find("MapSpawns") ?? GameObject.Find("SpawnPoints");
            if (root != null) foreach (Transform t in root.transform) _spawns.Add((t.position, t.eulerAngles.y));
            if (_spawns.Count == 0) _spawns.Add((_d.Map.playerStart, _d.Map.playerYaw));
            _spawns.Sort((a, b) => a.pos.x != b.pos.x ? a.pos.x.CompareTo(b.pos.x) : a.pos.z.CompareTo(b.pos.z));
        }

        /// <summary>
        /// Creates an empty buffer on first use, so callers never get null.
        /// </summary>
        StateBuffer Buffer(byte id) { if (!_buffers.TryGetValue(id, out var b)) _buffers[id] = b = new StateBuffer(); return b; }

        // --- host: authoritative state --------------------------------------
        class Sim
        {
            /// <summary>
            /// Player id, matching the key in _sim.
            /// </summary>
            public byte id;
            public bool alive;
            /// <summary>
            /// respawnAt -1 means no respawn is scheduled. lastDamage starts at -10 so regen is not
            /// held back at first. protectUntil ends spawn protection, which HostDamage honours.
            /// </summary>
            public float health = 100f, respawnAt = -1, lastDamage = -10f, protectUntil;
            /// <summary>
            /// grenades is how many blasts this life may still cause, and HostExplosion refuses
            /// when it reaches zero.
            /// </summary>
            public int kills, deaths, grenades;
        }
        /// <summary>
        /// Filled only by host paths (Start as host, HostGo, HostLateJoin), so it stays empty on
        /// clients.
        /// </summary>
        readonly Dictionary<byte, Sim> _sim = new Dictionary<byte, Sim>();

        /// <summary>
        /// Get-or-create. A new Sim starts dead, with no respawn scheduled.
        /// </summary>
        Sim EnsureSim(byte id)
        {
            if (!_sim.TryGetValue(id, out var s)) { s = new Sim { id = id }; _sim[id] = s; }
            return s;
        }

        /// <summary>
        /// A shot as the shooter describes it to the host. Write and Read must keep exactly the
        /// same field order.
        /// </summary>
        struct FireData
        {
            public Vector3 origin, dir;
            public float spread, damage, head, falloffStart, falloffEnd, falloffMin, viewTime;
            public int pellets, seed, weapon;

            /// <summary>
            /// Pellets go out as one byte, clamped to 1..16, which matches the size of _ends.
            /// </summary>
            public void Write(NetWriter w)
            {
                w.Vec3(origin); w.Vec3(dir); w.F32(spread);
                w.U8(Mathf.Clamp(pellets, 1, 16));
                w.F32(damage); w.F32(head);
                w.F32(falloffStart); w.F32(falloffEnd); w.F32(falloffMin);
                w.I32(seed); w.U8(weapon); w.F32(viewTime);
            }

            /// <summary>
            /// Only the direction is normalized here. HostFire clamps pellets, damage, head
            /// multiplier and spread before using them.
            /// </summary>
            public static FireData Read(NetReader r) => new FireData
            {
                origin = r.Vec3(), dir = r.Vec3().normalized, spread = r.F32(), pellets = r.U8(),
                damage = r.F32(), head = r.F32(), falloffStart = r.F32(), falloffEnd = r.F32(),
                falloffMin = r.F32(), seed = r.I32(), weapon = r.U8(), viewTime = r.F32()
            };
        }

        // --- clients: avatars -----------------------------------------------
        RemoteAvatar Avatar(byte id)
        {
            // Returns null for the local player and for ids no longer in the room, so every caller
            // must check for null.
            if (Net == null || id == Net.LocalId) return null;
            // A Unity object that has been destroyed compares equal to null, so a destroyed avatar
            // is rebuilt.
            if (_avatars.TryGetValue(id, out var a) && a != null) return a;
            var p = Net.Find(id);
            if (p == null) return null;
            // The avatar is handed the same StateBuffer that States messages fill, so pushing into
            // the buffer is enough to move it. Outside team deathmatch the body team is -1.
            a = RemoteAvatar.Create(id, p.name, p.team, p.look, Buffer(id), BodyTeam(p));
            a.UgsId = p.ugsId;
            // Parenting to this object means destroying the match also destroys every avatar.
            a.transform.SetParent(transform, false);
            _avatars[id] = a;
            return a;
        }

        int BodyTeam(NetPlayer p) => Info.mode == OnlineMode.TeamDeathmatch ? p.team : -1;

        /// <summary>
        /// Always false outside team deathmatch. Also false for the local player's own id.
        /// </summary>
        public bool IsTeammate(byte id)
        {
            if (Info.mode != OnlineMode.TeamDeathmatch || Net == null) return false;
            var a = Net.Find(id); var l = Net.Local;
            return a != null && l != null && a.team == l.team && id != l.id;
        }

        /// <summary>
        /// Returns false for the same id, so a thrower is never treated as their own teammate.
        /// Outside team deathmatch it is always false.
        /// </summary>
        bool SameTeam(byte a, byte b)
        {
            if (Info.mode != OnlineMode.TeamDeathmatch || a == b) return false;
            var pa = Net.Find(a); var pb = Net.Find(b);
            return pa != null && pb != null && pa.team == pb.team;
        }

        /// <summary>
        /// Drops every per-id record: avatar, state history and host Sim.
        /// </summary>
        public void OnPlayerLeft(byte id)
        {
            if (_avatars.TryGetValue(id, out var a) && a != null) a.Remove();
            _avatars.Remove(id); _buffers.Remove(id); _sim.Remove(id);
        }

        // --- per frame -------------------------------------------------------
        void Update()
        {
            // Nothing runs until Start has finished and a session exists.
            if (Net == null || !Ready) return;
            // Reasserted each frame in case other code cleared it.
            _player.Invulnerable = true;

            // no input unless actually playing (and not typing in chat or paused)
            bool playing = _go && !_localDead && !_over && !ChatBox.IsOpen && !_d.Paused;
            // Input is disabled once, and _blockedInput remembers that this code did it. The motor
            // is frozen before Go and after the end, but it is not touched while dead or paused,
            // because LocalDie and the pause handling own it then.
            if (!playing)
            {
                if (GInput.Enabled) { GInput.Enabled = false; _blockedInput = true; }
                if (!_d.Paused && _motor != null && !_localDead) _motor.Frozen = !_go || _over;
            }
            else if (_blockedInput)
            {
                // Restores input only if this code took it away.
                _blockedInput = false;
                GInput.Enabled = true;
                // Stops a trigger held through the block from firing as soon as input returns.
                GInput.BlockFireUntilReleased();
                if (_motor != null) _motor.Frozen = false;
            }

            // keep avatars in step with the room
            foreach (var p in Net.Players)
            {
                // Name, team and look are copied every frame, so changes made in the room show up
                // mid-match.
                if (p.id == Net.LocalId) continue;
                var a = Avatar(p.id);
                if (a == null) continue;
                a.PlayerName = p.name;
                a.Team = p.team;
                a.SetLook(p.look, BodyTeam(p));
            }
            // ToList takes a copy, because OnPlayerLeft removes entries from _avatars while the
            // loop runs.
            foreach (var id in _avatars.Keys.ToList()) if (Net.Find(id) == null) OnPlayerLeft(id);

            float now = Net.ServerTime;

            // local state → my buffer (host simulates me directly) + UDP
            var local = LocalState(now);
            // The host never receives its own State message, so it pushes its state straight into
            // its buffer for hit tests and the States broadcast.
            if (Net.IsHost) Buffer(Net.LocalId).Push(local);
            // 30 sends per second. The host sends no State; its own state reaches clients inside
            // States.
            if (Time.unscaledTime >= _nextSend)
            {
                _nextSend = Time.unscaledTime + 1f / 30f;
                if (!Net.IsHost)
                {
                    _udp.Reset();
                    int st = _udp.BeginMsg(Msg.State);
                    local.Write(_udp);
                    _udp.EndMsg(st);
                    // Peer 0 addresses the host here, the same peer HostGo counts as loaded.
                    Net.SendUnreliable(0, _udp);
                }
            }

            if (Net.IsHost) HostTick(now);

            // remote avatars toward (now − delay)
            float view = now - 0.11f;
            // Avatars are drawn 0.11 s behind server time so interpolation has states on both
            // sides. Shots and stabs stamp the same delay as their view time, so the host rewinds
            // targets to what the shooter saw.
            foreach (var a in _avatars.Values) if (a != null) a.Tick(view, Time.deltaTime);

            // Grenade and knife reporting runs only while this player is alive and the match is in
            // play.
            if (InPlay && !_localDead) { WatchGrenades(); WatchMelee(); }

            // a few dumb props for remote grenades
            for (int i = _fakeGrenades.Count - 1; i >= 0; i--)
                if (_fakeGrenades[i].go == null || Time.time > _fakeGrenades[i].deadline)
                { if (_fakeGrenades[i].go != null) Destroy(_fakeGrenades[i].go); _fakeGrenades.RemoveAt(i); }
        }

        /// <summary>
        /// Alive is set only between Go and the end while the player is not dead. The other flags
        /// mirror the motor, the held weapon and voice chat.
        /// </summary>
        PlayerState LocalState(float now)
        {
            var w = _holder != null ? _holder.Current : null;
            var flags = StateFlags.None;
            if (_go && !_localDead && !_over) flags |= StateFlags.Alive;
            if (_motor != null)
            {
                if (_motor.Sprinting) flags |= StateFlags.Sprinting;
                if (_motor.Crouching) flags |= StateFlags.Crouching;
                if (_motor.Sliding) flags |= StateFlags.Sliding;
                if (_motor.Grounded) flags |= StateFlags.Grounded;
            }
            if (w != null && w.AimAmount > 0.5f) flags |= StateFlags.Aiming;
            if (w != null && w.IsReloading) flags |= StateFlags.Reloading;
            if (VoiceChat.I != null && VoiceChat.I.Transmitting) flags |= StateFlags.Talking;
            return new PlayerState
            {
                time = now,
                pos = _player.transform.position,
                vel = _motor != null ? _motor.Velocity : Vector3.zero,
                yaw = _pcam != null ? _pcam.Yaw : _player.transform.eulerAngles.y,
                pitch = _pcam != null ? _pcam.Pitch : 0f,
                eye = _motor != null && _motor.eyeRoot != null ? _motor.eyeRoot.localPosition.y : 1.64f,
                flags = flags,
                weapon = (byte)WeaponIndex(w),
                health = (byte)Mathf.Clamp(Mathf.CeilToInt(_player.Health), 0, 255)
            };
        }

        /// <summary>
        /// Finds the catalog slot whose definition is this weapon's def, compared by reference.
        /// Returns 255 for no weapon or one missing from the catalog; other code uses 254 for the
        /// knife and 253 for grenades.
        /// </summary>
        static int WeaponIndex(Weapon w)
        {
            if (w == null) return 255;
            var c = WeaponCatalog.Weapons;
            for (int i = 0; i < c.Count; i++) if (ReferenceEquals(c[i], w.def)) return i;
            return 255;
        }

        // ---- local weapon events --------------------------------------------
        void OnLocalShot(Weapon w)
        {
            // Shots fired outside play, while dead or without a camera are not reported.
            if (!InPlay || _localDead || Net == null || w == null || _pcam == null || _pcam.cam == null) return;
            var t = _pcam.cam.transform;
            // The random seed lets the host rebuild every pellet direction with System.Random.
            // viewTime stamps the 0.11 s render delay.
            var fd = new FireData
            {
                origin = t.position, dir = t.forward, spread = w.CurrentSpread,
                pellets = Mathf.Max(1, w.stats.pellets), damage = w.stats.damage,
                head = w.stats.headMultiplier, falloffStart = w.stats.falloffStart,
                falloffEnd = w.stats.falloffEnd, falloffMin = w.stats.falloffMin,
                seed = Random.Range(int.MinValue, int.MaxValue),
                weapon = WeaponIndex(w), viewTime = Net.ServerTime - 0.11f
            };
            // The host resolves its own shots at once, with no message.
            if (Net.IsHost) { HostFire(Net.LocalId, fd); return; }
            var wtr = Net.ToHost(Msg.Fire); fd.Write(wtr); Net.EndToHost();
        }

        /// <summary>
        /// Scans every Grenade each frame and reports only those not seen before. Remote props from
        /// SpawnFakeGrenade carry no Grenade component, so only locally thrown grenades are found.
        /// </summary>
        void WatchGrenades()
        {
            foreach (var g in FindObjectsByType<Grenade>())
            {
                if (g == null || !_seenGrenades.Add(g)) continue;
                var rb = g.GetComponent<Rigidbody>();
                var vel = rb != null ? rb.linearVelocity : Vector3.zero;
                if (Net.IsHost) HostGrenadeThrown(Net.LocalId, g.transform.position, vel);
                else { var wtr = Net.ToHost(Msg.Grenade); wtr.Vec3(g.transform.position); wtr.Vec3(vel); Net.EndToHost(); }
            }
        }
        /// <summary>
        /// Grenades already reported, so WatchGrenades sends each throw once.
        /// </summary>
        readonly HashSet<Grenade> _seenGrenades = new HashSet<Grenade>();

        /// <summary>
        /// Only the position is sent. The host checks the thrower's remaining grenade count before
        /// doing any damage.
        /// </summary>
        void OnLocalExplosion(Vector3 pos, float radius)
        {
            if (!InPlay || Net == null) return;
            if (Net.IsHost) { HostExplosion(Net.LocalId, pos); return; }
            Net.ToHost(Msg.Boom).Vec3(pos); Net.EndToHost();
        }

        /// <summary>
        /// -1 means no knife swing is pending.
        /// </summary>
        float _meleeAt = -1f;
        void WatchMelee()
        {
            var w = _holder != null ? _holder.Current : null;
            // Schedules the hit 36% of the way into the swing. For example, a swingTime of 0.5
            // resolves 0.18 s after the press.
            if (_meleeAt < 0 && GInput.MeleePressed && _holder.InputEnabled && w != null && !w.HoldingGrenade)
                _meleeAt = Time.time + 0.36f * Loadout.Knife.swingTime;
            if (_meleeAt > 0 && Time.time >= _meleeAt)
            {
                _meleeAt = -1f;
                // The stab uses the camera's position and facing at resolve time, not at press
                // time.
                var t = _pcam.cam.transform;
                var k = Loadout.Knife;
                float view = Net.ServerTime - 0.11f;
                if (Net.IsHost) HostMelee(Net.LocalId, t.position, t.forward, k.reach, k.damage, view);
                else
                {
                    var wtr = Net.ToHost(Msg.Melee);
                    wtr.Vec3(t.position); wtr.Vec3(t.forward); wtr.F32(k.reach); wtr.F32(k.damage); wtr.F32(view);
                    Net.EndToHost();
                }
            }
        }

        // ---- host: room ------------------------------------------------------
        internal void HostHandle(NetPlayer from, Msg id, NetReader r)
        {
            // Messages from clients. Any id not listed here is ignored.
            switch (id)
            {
                case Msg.State:
                {
                    var s = PlayerState.Read(r);
                    // if their clock disagrees with mine (shouldn't on loopback) don't poison the buffer
                    float now = Net.ServerTime;
                    // A timestamp more than 1 s from host time is replaced by now minus ping ×
                    // 0.0005. For example, ping 80 gives now − 0.04.
                    if (Mathf.Abs(s.time - now) > 1f) s.time = now - from.ping * 0.0005f;
                    Buffer(from.id).Push(s); break;
                }
                case Msg.Fire:
                {
                    var fd = FireData.Read(r);
                    HostFire(from.id, fd); break;
                }
                case Msg.Grenade:
                {
                    var pos = r.Vec3(); var vel = r.Vec3();
                    HostGrenadeThrown(from.id, pos, vel); break;
                }
                case Msg.Boom: HostExplosion(from.id, r.Vec3()); break;
                case Msg.Melee:
                {
                    var o = r.Vec3(); var d = r.Vec3(); float reach = r.F32(), dmg = r.F32(), view = r.F32();
                    HostMelee(from.id, o, d, reach, dmg, view); break;
                }
            }
        }

        /// <summary>Host calls this when everyone has loaded.</summary>
        internal void HostGo()
        {
            // EndTime is fixed in server time, so every peer counts down against the same clock.
            float now = Net.ServerTime;
            EndTime = now + Info.timeLimit;
            // Go carries the match id, and ClientHandle ignores a Go whose id differs from its own
            // Info.
            var w = Net.AllMsg(Msg.Go); w.I32(Info.id); w.F32(EndTime);
            Net.EndToAll();
            // spawn everyone who's loaded, staggered a touch
            int i = 0;
            foreach (var p in Net.Players)
            {
                var s = EnsureSim(p.id); s.kills = s.deaths = 0;
                // Loaded players, and peer 0, respawn 0.05 s apart in arrival order, so the third
                // loaded player spawns at now + 0.10. Players not yet loaded get -1 and wait for
                // HostLateJoin.
                s.alive = false; s.respawnAt = p.loaded || p.peer == 0 ? now + 0.05f * i++ : -1;
            }
            HostSendScore();
        }

        /// <summary>
        /// Sends Go straight to the joiner so it starts at once with the shared EndTime. It
        /// schedules the joiner's spawn unless one is alive or pending, then sends a Respawn for
        /// every living player at their latest buffered position so the joiner can place them.
        /// </summary>
        internal void HostLateJoin(NetPlayer p)
        {
            var s = EnsureSim(p.id);
            var w = Net.ToPeerMsg(Msg.Go); w.I32(Info.id); w.F32(EndTime);
            Net.EndToPeer(p.peer);
            if (!s.alive && s.respawnAt < 0) s.respawnAt = Net.ServerTime;
            HostSendScore();
            // and everyone already alive
            foreach (var o in _sim.Values)
            {
                if (!o.alive || o.id == p.id) continue;
                var buf = Buffer(o.id);
                if (buf.Count == 0) continue;
                var r = Net.ToPeerMsg(Msg.Respawn);
                r.U8(o.id); r.Vec3(buf.Latest.pos); r.Angle(buf.Latest.yaw);
                Net.EndToPeer(p.peer);
            }
        }

        /// <summary>
        /// Runs only after Go. Handles regen and due respawns, broadcasts states, and ends the
        /// match when time runs out.
        /// </summary>
        void HostTick(float now)
        {
            if (!_go) return;
            float dt = Time.unscaledDeltaTime;
            foreach (var s in _sim.Values)
            {
                if (s.alive)
                {
                    // After 4.2 s without damage, health regenerates at 32 per second up to 100.
                    // For example, from 40 it takes about 1.9 s to reach 100.
                    if (now - s.lastDamage > 4.2f && s.health < 100f)
                        s.health = Mathf.Min(100f, s.health + 32f * dt);
                }
                else if (!_over && s.respawnAt > 0 && now >= s.respawnAt)
                {
                    // only respawn people who are still in the room
                    if (Net.Find(s.id) != null) HostRespawn(s, now);
                }
            }

            // States go out 30 times per second, on a timer separate from the client State send.
            if (Time.unscaledTime >= _nextStates)
            {
                _nextStates = Time.unscaledTime + 1f / 30f;
                _udp.Reset();
                int st = _udp.BeginMsg(Msg.States);
                // The count byte comes before the entries, so it is counted first with the same
                // filter the writing loop uses.
                int count = 0;
                foreach (var p in Net.Players)
                    if (_buffers.TryGetValue(p.id, out var b) && b.Count > 0) count++;
                _udp.U8((byte)count);
                foreach (var p in Net.Players)
                {
                    if (!_buffers.TryGetValue(p.id, out var b) || b.Count == 0) continue;
                    _udp.U8(p.id);
                    var s = b.Latest;
                    // Replaces the health the sender reported with the host's Sim value.
                    if (_sim.TryGetValue(p.id, out var sim))
                        s.health = (byte)Mathf.Clamp(Mathf.CeilToInt(sim.health), 0, 255);
                    s.Write(_udp);
                }
                _udp.EndMsg(st);
                // Peer 0 is skipped; the host already has every buffer locally.
                foreach (var p in Net.Players) if (p.peer > 0) Net.SendUnreliable(p.peer, _udp);
            }

            // Checked each tick, but HostEnd returns early once _over is set.
            if (!_over && now >= EndTime) HostEnd(true);
        }

        /// <summary>
        /// Picks a spawn, then resets health, the grenade stock and 1.5 s of protection.
        /// </summary>
        void HostRespawn(Sim s, float now)
        {
            int idx = PickSpawn(s.id);
            var sp = _spawns[idx];
            s.alive = true; s.health = 100f; s.respawnAt = -1;
            s.grenades = WeaponHolder.StartGrenades;   // the life's stock, as the player's own RefillAll
            s.protectUntil = now + 1.5f;
            var buf = Buffer(s.id);
            // Clearing the buffer stops rewind and interpolation from blending in the death spot.
            // The seed state is stamped 0.2 s back so a sample at now − 0.11 already finds it.
            buf.Clear();
            buf.Push(new PlayerState { time = now - 0.2f, pos = sp.pos, yaw = sp.yaw, eye = 1.64f,
                                       flags = StateFlags.Grounded });
            var w = Net.AllMsg(Msg.Respawn);
            w.U8(s.id); w.Vec3(sp.pos); w.Angle(sp.yaw);
            Net.EndToAll();
        }

        /// <summary>Far from opponents; in teams, closer to your own side.</summary>
        int PickSpawn(byte forId)
        {
            // Scores every spawn and keeps the highest. Players who are dead or have no sample at
            // server time are ignored.
            int best = 0; float bestScore = float.MinValue;
            float t = Net.ServerTime;
            for (int i = 0; i < _spawns.Count; i++)
            {
                var pos = _spawns[i].pos;
                // Distances are capped at 80, so empty areas beyond that all score alike.
                float near = 80f, nearTm = 80f;   // nearest opponent / nearest teammate
                foreach (var o in _sim.Values)
                {
                    if (o.id == forId || !o.alive) continue;
                    if (!_buffers.TryGetValue(o.id, out var b) || !b.Sample(t, out var s)) continue;
                    float d = Vector3.Distance(s.pos, pos);
                    if (SameTeam(o.id, forId)) nearTm = Mathf.Min(nearTm, d);
                    else near = Mathf.Min(near, d);
                }
                // Score is the nearest opponent distance plus up to 6 of random jitter. In team
                // deathmatch it loses 0.35 × the nearest teammate distance, and any opponent under
                // 4 m costs 100. For example, opponent 20, teammate 10 and jitter 2 give 20 + 2 −
                // 3.5 = 18.5.
                float score = near + Random.Range(0f, 6f);
                if (Info.mode == OnlineMode.TeamDeathmatch) score -= nearTm * 0.35f;  // lean toward teammates
                if (near < 4f) score -= 100f;
                if (score > bestScore) { bestScore = score; best = i; }
            }
            return best;
        }

        /// <summary>
        /// ShotMask with bits 7 and 9 cleared. Used for the wall rays that limit shots and stabs.
        /// </summary>
        static int WorldShotMask => Layers.ShotMask & ~(1 << 7) & ~(1 << 9);

        /// <summary>
        /// Host-side shot resolution: clamp the claim, trace each seeded pellet against walls and
        /// rewound players, then broadcast the effects before applying the summed damage.
        /// </summary>
        void HostFire(byte shooterId, FireData f)
        {
            // Ignored once the match is over, or if the shooter has no Sim or is dead.
            if (_over || !_sim.TryGetValue(shooterId, out var shooter) || !shooter.alive) return;
            float now = Net.ServerTime;
            // ray must start where the shooter was (and roughly where they now claim to be)
            if (_buffers.TryGetValue(shooterId, out var sb) && sb.Count > 0)
            {
                var now0 = sb.Latest;
                var real = now0.pos + Vector3.up * now0.eye;
                // A claimed origin more than 3 m from the shooter's latest buffered eye is
                // replaced by that eye position.
                if ((f.origin - real).sqrMagnitude > 3f * 3f) f.origin = real;
            }
            // Rewind is limited to at most 0.6 s back and never into the future.
            float view = Mathf.Clamp(f.viewTime, now - 0.6f, now);
            f.damage = Mathf.Clamp(f.damage, 0f, 160f);
            f.head = Mathf.Clamp(f.head, 1f, 3f);
            // Pellets are clamped to 12 here, although the wire format allows 16.
            int pellets = Mathf.Clamp(f.pellets, 1, 12);
            // The same seed always produces the same pellet pattern.
            var rng = new System.Random(f.seed);
            var hits = new Dictionary<byte, float>();
            var heads = new Dictionary<byte, bool>();
            var points = new Dictionary<byte, Vector3>();
            int nEnds = 0;

            // spread cone around the aim direction
            Vector3 dir = f.dir.sqrMagnitude > 0.5f ? f.dir.normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, dir); right = right.sqrMagnitude > 1e-4f ? right.normalized : Vector3.right;
            Vector3 up = Vector3.Cross(dir, right);
            // Tangent of the spread angle clamped to 0–25°. For example, 5° gives about 0.087, the
            // offset per unit of forward distance at the cone's edge.
            float halfAngle = Mathf.Tan(Mathf.Clamp(f.spread, 0f, 25f) * Mathf.Deg2Rad);

            for (int p = 0; p < pellets; p++)
            {
                // Angle plus the square root of a uniform radius spreads points evenly over the
                // unit disc's area.
                float a = (float)(rng.NextDouble() * System.Math.PI * 2);
                float rr = Mathf.Sqrt((float)rng.NextDouble());
                Vector2 disc = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr;
                // multi-pellet shots lean toward the rim of the cone
                if (pellets > 1) disc = Vector2.Lerp(disc, disc.normalized * Mathf.Sqrt(disc.magnitude), 0.4f);
                Vector3 d = (dir + right * (disc.x * halfAngle) + up * (disc.y * halfAngle)).normalized;

                float maxT = 300f;
                // The nearest wall along the pellet caps how far players can be hit.
                if (Physics.Raycast(f.origin, d, out var wallHit, maxT, WorldShotMask, QueryTriggerInteraction.Ignore))
                    maxT = wallHit.distance;
                byte victim = 0; bool any = false, isHead = false;
                float hitT = maxT, mult = 1f;
                foreach (var o in _sim.Values)
                {
                    if (!o.alive || o.id == shooterId) continue;
                    if (SameTeam(o.id, shooterId)) continue;
                    // The host's own player is sampled at now, since its buffer is current.
                    // Everyone else is sampled at the rewound view time.
                    if (!_buffers.TryGetValue(o.id, out var b) || !b.Sample(o.id == Net.LocalId ? now : view, out var s)) continue;
                    // Passing hitT as the limit means a later candidate must be nearer, so the
                    // closest player wins.
                    if (!HitShape.Test(in s, f.origin, d, hitT, out float t, out bool head, out float m)) continue;
                    any = true; victim = o.id; hitT = t; isHead = head; mult = m;
                }
                // The end point is the player hit or the wall. At most 16 are stored.
                if (nEnds < _ends.Length) _ends[nEnds++] = f.origin + d * Mathf.Min(hitT, maxT);
                if (!any) continue;
                // falloff
                float fall = 1f;
                if (hitT > f.falloffStart)
                    fall = Mathf.Lerp(1f, Mathf.Clamp01(f.falloffMin), Mathf.InverseLerp(f.falloffStart, f.falloffEnd, hitT));
                // Head hits use the weapon's multiplier, clamped to 1–3. Body hits use HitShape's
                // multiplier, 1 or 0.75.
                float dmg = f.damage * fall * (isHead ? f.head : mult);
                // Pellets that hit the same victim add up, and the total becomes one HostDamage
                // call.
                hits[victim] = (hits.TryGetValue(victim, out var prev) ? prev : 0f) + dmg;
                heads[victim] = (heads.TryGetValue(victim, out var ph) && ph) || isHead;
                points[victim] = f.origin + d * hitT;
            }

            // Sends at most 6 end points, so the effect message stays small even with 12 pellets.
            var fx = Net.AllMsg(Msg.ShotFx);
            fx.U8(shooterId); fx.U8(f.weapon);
            int n = Mathf.Min(nEnds, 6); fx.U8((byte)n);
            for (int i = 0; i < n; i++) fx.Vec3(_ends[i]);
            var sender = Net.Find(shooterId);
            Net.EndToAll(shooterId != Net.LocalId, sender != null ? sender.peer : -1);

            bool landed = false, killed = false, anyHead = false;
            // Damage is applied only after the shot effect is sent, so clients get the tracer
            // before any HitFx or Death.
            foreach (var h in hits)
            {
                bool head = heads[h.Key];
                bool k = HostDamage(h.Key, shooterId, h.Value, head, points[h.Key], dir, f.weapon);
                landed = true; killed |= k; anyHead |= head;
            }
            // Only the shooter hears the confirm. It reports whether any victim died and whether
            // any pellet hit a head.
            if (landed && sender != null)
            {
                var hm = Net.ToPeerMsg(Msg.HitConfirm);
                hm.Bool(killed); hm.Bool(anyHead);
                Net.EndToPeer(sender.peer);
            }
        }

        /// <summary>
        /// Host-side knife hit, following the same origin check and rewind clamp as HostFire.
        /// </summary>
        void HostMelee(byte attackerId, Vector3 origin, Vector3 dir, float reach, float damage, float view)
        {
            if (_over || !_sim.TryGetValue(attackerId, out var a) || !a.alive) return;
            float now = Net.ServerTime;
            // the stab must start roughly where the attacker now claims to be
            if (_buffers.TryGetValue(attackerId, out var ab) && ab.Count > 0)
            {
                var now0 = ab.Latest;
                var real = now0.pos + Vector3.up * now0.eye;
                if ((origin - real).sqrMagnitude > 3f * 3f) origin = real;
            }
            // Reach is clamped to 0.5–2.6 and damage to 0–150.
            reach = Mathf.Clamp(reach, 0.5f, 2.6f);
            damage = Mathf.Clamp(damage, 0f, 150f);
            dir = dir.sqrMagnitude > 0.5f ? dir.normalized : Vector3.forward;
            float limit = reach;
            // A wall stops the stab, with 0.1 of slack past the wall surface.
            if (Physics.Raycast(origin, dir, out var wall, reach, WorldShotMask, QueryTriggerInteraction.Ignore))
                limit = wall.distance + 0.1f;
            byte victim = 0; bool any = false, head = false;
            float hitT = limit;
            PlayerState who = default;
            foreach (var o in _sim.Values)
            {
                if (!o.alive || o.id == attackerId || SameTeam(o.id, attackerId)) continue;
                if (!_buffers.TryGetValue(o.id, out var b) || !b.Sample(o.id == Net.LocalId ? now : Mathf.Clamp(view, now - 0.6f, now), out var s)) continue;
                // The extra 0.28 of pad widens every hit shape for the knife.
                if (!HitShape.Test(in s, origin, dir, hitT, out float t, out bool h, out float m, 0.28f)) continue;
                any = true; victim = o.id; hitT = t; head = h; who = s;
            }
            if (!any) return;
            // a stab from behind always kills
            var facing = Quaternion.Euler(0, who.yaw, 0) * Vector3.forward;
            Vector3 to = who.pos - origin; to.y = 0;
            float dmg = to.sqrMagnitude > 1e-4f && Vector3.Dot(facing, to.normalized) > 0.35f ? 999f : damage * (head ? 1.4f : 1f);
            // Weapon 254 marks the knife in the death feed.
            bool killed = HostDamage(victim, attackerId, dmg, head, origin + dir * hitT, dir, 254);
            var atk = Net.Find(attackerId);
            if (atk != null) { var m = Net.ToPeerMsg(Msg.HitConfirm); m.Bool(killed); m.Bool(head); Net.EndToPeer(atk.peer); }
        }

        /// <summary>
        /// Relays the throw to everyone except the thrower's peer. The throw is not validated;
        /// damage waits for HostExplosion.
        /// </summary>
        void HostGrenadeThrown(byte thrower, Vector3 pos, Vector3 vel)
        {
            var w = Net.AllMsg(Msg.Grenade);
            w.U8(thrower); w.Vec3(pos); w.Vec3(vel);
            var sender = Net.Find(thrower);
            Net.EndToAll(false, sender != null ? sender.peer : -1);
        }

        void HostExplosion(byte thrower, Vector3 pos)
        {
            // A thrower with no Sim or no grenades left causes no blast, broadcast or damage.
            if (_over || !_sim.TryGetValue(thrower, out var t) || t.grenades <= 0) return;
            t.grenades--;   // each blast spends one of the grenades the thrower's life began with
            // The blast centre is lifted 0.15 above the reported point.
            var center = pos + Vector3.up * 0.15f;
            float medTime = Net.ServerTime;
            var w = Net.AllMsg(Msg.Boom);
            w.U8(thrower); w.Vec3(pos);
            var snd = Net.Find(thrower);
            // The local host's own blast is left out of the local call, since OnLocalExplosion
            // already ran here.
            Net.EndToAll(thrower != Net.LocalId, snd != null ? snd.peer : -1);

            foreach (var o in _sim.Values.ToList())
            {
                if (!o.alive || (o.id != thrower && SameTeam(o.id, thrower))) continue;   // teammates are spared, the thrower is not
                if (!_buffers.TryGetValue(o.id, out var b) || !b.Sample(medTime, out var s)) continue;
                var chest = s.pos + Vector3.up * 1.1f;
                float d = Vector3.Distance(center, chest);
                // Blast radius is 6.5, measured to a point 1.1 above the target's feet.
                if (d >= 6.5f) continue;
                var dir0 = chest - center;
                // World geometry between the centre and the chest blocks all damage.
                if (Physics.Raycast(center, dir0.normalized, dir0.magnitude - 0.1f, Layers.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                float k = 1f - d / 6.5f;
                // Damage falls off with the square of distance, then is scaled by 0.75. At 0 m it
                // is 135; at 3.25 m k² = 0.25 gives 58.5 × 0.75 ≈ 43.9.
                float dmg = Mathf.Lerp(18f, 180f, k * k);
                HostDamage(o.id, thrower, dmg * 0.75f, false, chest, dir0.normalized, 253);
            }
        }

        /// <summary>Apply one hit server-side. Returns true if it killed.</summary>
        bool HostDamage(byte victimId, byte attackerId, float amount, bool head, Vector3 point, Vector3 dir, int weapon)
        {
            // Hits on dead or unknown victims do nothing and return false.
            if (!_sim.TryGetValue(victimId, out var v) || !v.alive) return false;
            float now = Net.ServerTime;
            // Spawn protection turns the hit into no damage, no message and no kill.
            if (now < v.protectUntil) return false;
            v.health -= amount; v.lastDamage = now;
            bool dead = v.health <= 0f;

            // tell the victim
            var fromTo = point - dir * 5f;
            // Damage is shown as coming from the attacker's buffered chest when known. Otherwise
            // it comes from 5 units back along the hit direction.
            if (_buffers.TryGetValue(attackerId, out var ab) && ab.Count > 0) fromTo = ab.Latest.pos + Vector3.up * 1.4f;
            var victimPeer = Net.Find(victimId);
            if (victimPeer != null)
            {
                var w = Net.ToPeerMsg(Msg.Damage);
                // Sends the remaining health, which ApplyLocalDamage matches against the local
                // health.
                w.F32(amount); w.F32(Mathf.Max(0, v.health));
                w.Vec3(fromTo); w.U8(attackerId);
                Net.EndToPeer(victimPeer.peer);
            }

            var fx = Net.AllMsg(Msg.HitFx);
            // Broadcast to everyone for ink and flinch effects, including when the hit kills.
            fx.U8(victimId); fx.Vec3(point); fx.Vec3Small(dir); fx.Bool(dead); fx.F32(amount);
            Net.EndToAll();

            if (dead) HostKill(v, attackerId, head, weapon, dir);
            return dead;
        }

        /// <summary>
        /// Marks the victim dead and schedules a respawn in 4 s. A suicide counts a death but no
        /// kill. In team deathmatch the killer's team scores too.
        /// </summary>
        void HostKill(Sim v, byte killerId, bool head, int weapon, Vector3 dir)
        {
            v.alive = false; v.health = 0; v.deaths++;
            v.respawnAt = Net.ServerTime + 4f;
            bool suicide = killerId == v.id;
            if (!suicide && _sim.TryGetValue(killerId, out var k))
            {
                k.kills++;
                if (Info.mode == OnlineMode.TeamDeathmatch)
                {
                    var kp = Net.Find(killerId);
                    if (kp != null) TeamScore[kp.team]++;
                }
            }

            var w = Net.AllMsg(Msg.Death);
            w.U8(v.id); w.U8(killerId); w.Bool(head); w.U8(weapon); w.Vec3Small(dir);
            Net.EndToAll();
            HostSendScore();

            int limit = Info.killLimit;
            if (Info.mode == OnlineMode.TeamDeathmatch)
            {
                // In team deathmatch either team reaching the kill limit ends the match. Otherwise
                // only the killer's own count is checked.
                if (TeamScore[0] >= limit || TeamScore[1] >= limit) HostEnd(false);
            }
            else if (!suicide && _sim.TryGetValue(killerId, out var ki) && ki.kills >= limit) HostEnd(false);
        }

        /// <summary>
        /// Counts go out as 16-bit values and the player count as one byte. The same counts are
        /// copied onto the room's NetPlayer records and the room is marked dirty.
        /// </summary>
        void HostSendScore()
        {
            var w = Net.AllMsg(Msg.Score);
            w.I16((short)TeamScore[0]);
            w.I16((short)TeamScore[1]);
            w.U8((byte)_sim.Count);
            foreach (var s in _sim.Values) { w.U8(s.id); w.I16((short)s.kills); w.I16((short)s.deaths); }
            Net.EndToAll();
            foreach (var p in Net.Players)
                if (_sim.TryGetValue(p.id, out var s)) { p.kills = s.kills; p.deaths = s.deaths; }
            Net.MarkRoomDirty();
        }

        /// <summary>Ends the match right now (host only).</summary>
        internal void TestEndNow()
        {
            // Does nothing on clients.
            if (Net != null && Net.IsHost) HostEnd(true);
        }

        /// <summary>
        /// kind 0 is a single winner, 1 a winning team and 2 a draw. This method does not set
        /// _over; OnMatchOver does.
        /// </summary>
        void HostEnd(bool timeUp)
        {
            if (_over) return;
            byte kind = 0, who = 0;
            if (Info.mode == OnlineMode.TeamDeathmatch)
            {
                if (TeamScore[0] == TeamScore[1]) kind = 2;
                else { kind = 1; who = (byte)(TeamScore[0] > TeamScore[1] ? 0 : 1); }
            }
            else
            {
                // kills, then fewer deaths; ties draw
                var ranked = _sim.Values.OrderByDescending(s => s.kills).ThenBy(s => s.deaths).ToList();
                // Equal kills at the top draw even when deaths differ. The deaths ordering only
                // decides who is listed first. No players, or a leader with zero kills, also
                // draws.
                if (ranked.Count == 0 || ranked[0].kills == 0 || (ranked.Count > 1 && ranked[1].kills == ranked[0].kills)) kind = 2;
                else { kind = 0; who = ranked[0].id; }
            }
            var w = Net.AllMsg(Msg.MatchOver);
            w.U8(kind); w.U8(who); w.Bool(timeUp);
            Net.EndToAll();
            // The 9 s delay matches BackToRoomAt in OnMatchOver.
            Net.ScheduleBackToRoom(9f);
        }

        // --- clients ---------------------------------------------------------
        internal void ClientHandle(Msg id, NetReader r)
        {
            // Messages from the host. The States case skips entries on the host, which already has
            // those buffers.
            switch (id)
            {
                case Msg.Go:
                {
                    int mid = r.I32(); float end = r.F32();
                    // A Go for a different match id is ignored.
                    if (mid != Info.id) break;
                    EndTime = end;
                    // Only the first Go starts play and announces it. A later Go, such as the one
                    // from HostLateJoin, just refreshes EndTime.
                    if (!_go)
                    {
                        _go = true;
                        Net.SetPlaying();
                        // The minutes figure rounds timeLimit / 60, so 300 shows as 5.
                        string label = Info.mode == OnlineMode.TeamDeathmatch ? "first team to " + Info.killLimit : "first to " + Info.killLimit;
                        var me = Net.Local;
                        string prefix = Info.mode == OnlineMode.TeamDeathmatch && me != null ? "you're team " + NetConst.TeamNames[me.team] + "  ·  " : "";
                        _d.Hud.Announce(NetConst.ModeNames[(int)Info.mode],
                                        prefix + label + "  ·  " + Mathf.RoundToInt(Info.timeLimit / 60f) + " minutes");
                        GameAudio.Play2D("page", 0.7f, 0.04f, 1f);
                    }
                    break;
                }
                case Msg.States:
                {
                    int n = r.U8();
                    // Every entry is read even when it is skipped, so the reader stays aligned.
                    // Reading stops if the reader reports failure.
                    for (int i = 0; i < n && !r.Failed; i++)
                    {
                        byte pid = r.U8();
                        var s = PlayerState.Read(r);
                        if (Net.IsHost || pid == Net.LocalId) continue;
                        Buffer(pid).Push(s);
                        // Makes sure an avatar exists for anyone who shows up in States.
                        Avatar(pid);
                    }
                    break;
                }
                case Msg.ShotFx:
                {
                    byte sid = r.U8(); int wp = r.U8();
                    // Clamped to the 16 slots of _ends, whatever count the message claims.
                    int n = Mathf.Min(r.U8(), _ends.Length);
                    for (int i = 0; i < n; i++) _ends[i] = r.Vec3();
                    // All points are read first. The shooter's own shot is then skipped, since it
                    // already shows locally.
                    if (sid == Net.LocalId) break;
                    var a = Avatar(sid);
                    if (a != null) a.FireFx(_ends, n, wp);
                    break;
                }
                case Msg.Damage:
                {
                    // The second value is the health the host says is left, not a time.
                    float amt = r.F32(), now = r.F32();
                    var from = r.Vec3(); byte att = r.U8();
                    ApplyLocalDamage(amt, now, from, att); break;
                }
                case Msg.HitConfirm:
                {
                    bool kill = r.Bool(), head = r.Bool();
                    // Kills play louder and head hits higher pitched.
                    GameAudio.Play2D("hit", kill ? 0.75f : 0.5f, 0.06f, head ? 1.25f : 1f);
                    HitConfirmed?.Invoke(kill, head);
                    break;
                }
                case Msg.HitFx:
                {
                    byte v = r.U8(); var p = r.Vec3(); var dir = r.Vec3Small(); bool dead = r.Bool();
                    float amt = r.F32();
                    // The ink effect plays for every victim, the local player included. Only
                    // remote avatars flinch.
                    SketchFX.InkHit(p, -dir, dir, dead);
                    if (v != Net.LocalId && _avatars.TryGetValue(v, out var a) && a != null) a.Flinch(dir, amt);
                    break;
                }
                case Msg.Death:
                {
                    byte victim = r.U8(), killer = r.U8(); bool head = r.Bool();
                    int wp = r.U8(); var dir = r.Vec3Small();
                    OnDeath(victim, killer, head, wp, dir); break;
                }
                case Msg.Respawn:
                {
                    byte who = r.U8(); var pos = r.Vec3(); float yaw = r.Angle();
                    OnRespawn(who, pos, yaw); break;
                }
                case Msg.Score:
                {
                    // Team scores and per-player counts come only from the host.
                    TeamScore[0] = r.I16(); TeamScore[1] = r.I16();
                    int n = r.U8();
                    for (int i = 0; i < n && !r.Failed; i++)
                    {
                        byte pid = r.U8(); int k = r.I16(), d = r.I16();
                        var p = Net.Find(pid);
                        if (p != null) { p.kills = k; p.deaths = d; }
                    }
                    break;
                }
                case Msg.MatchOver:
                {
                    byte kind = r.U8(), who = r.U8(); bool timeUp = r.Bool();
                    OnMatchOver(kind, who, timeUp); break;
                }
                case Msg.Grenade:
                {
                    byte thrower = r.U8(); var pos = r.Vec3(); var vel = r.Vec3();
                    // Only remote throws get a physics prop; a local throw already has its real
                    // grenade.
                    if (thrower != Net.LocalId) SpawnFakeGrenade(pos, vel); break;
                }
                case Msg.Boom:
                {
                    byte thrower = r.U8(); var pos = r.Vec3();
                    // A local blast has already played through the real grenade.
                    if (thrower != Net.LocalId) RemoteExplosion(pos); break;
                }
            }
        }

        /// <summary>
        /// Ids missing from the room become "someone".
        /// </summary>
        string NameOf(byte id)
        {
            if (id == Net.LocalId) return "you";
            return Net.Find(id)?.name ?? "someone";
        }

        /// <summary>
        /// Brings local health to the host's value without letting it fall below 1, so local death
        /// comes only from the Death message. For example, health 70 and 40 left take 30; 0 left
        /// takes 69. If local health is already at or below the host value, it takes amount, capped
        /// at health − 1.
        /// </summary>
        void ApplyLocalDamage(float amount, float healthLeft, Vector3 from, byte attacker)
        {
            if (_localDead || _player == null) return;
            float forsaken = Mathf.Max(1f, healthLeft);
            float take = _player.Health - forsaken;
            if (take <= 0.01f) take = Mathf.Min(amount, _player.Health - 1f);   // tolerance
            if (take <= 0.01f) return;
            // Passes the attacker's avatar when one exists, else null.
            ICombatant att = _avatars.TryGetValue(attacker, out var found) ? found : null;
            _player.Invulnerable = false;
            _player.TakeHit(take, from, att);
            _player.Invulnerable = true;
        }

        /// <summary>
        /// Writes the feed and chat line, then kills the local player or the victim's avatar. When
        /// this player made the kill, it also plays the rewards.
        /// </summary>
        void OnDeath(byte victim, byte killer, bool head, int weapon, Vector3 dir)
        {
            bool me = victim == Net.LocalId, iKilled = killer == Net.LocalId && !me;
            string a = NameOf(victim), b = NameOf(killer);
            // 254 marks the knife and 253 a grenade. A headshot tag appears only for other
            // weapons.
            string how = weapon == 254 ? "  (knife)" : weapon == 253 ? "  (grenade)" : head ? "  (head)" : "";
            string line = killer == victim ? a + (me ? " erased yourself" : " erased themselves") + how
                        : b + "  erased  " + a + how;
            Feed.Add(new FeedLine { text = line, time = Time.time, local = me || killer == Net.LocalId });
            if (Feed.Count > 20) Feed.RemoveAt(0);
            OnlineChat.History.Add(new OnlineChat.Line { from = "", text = line, system = true, time = Time.unscaledTime });

            // A suicide passes no killer name.
            if (me) LocalDie(killer == victim ? null : b);
            else if (_avatars.TryGetValue(victim, out var av) && av != null)
                av.Die(dir, head);

            if (iKilled)
            {
                _d.Hud.Popup((head ? "headshot  ·  " : "") + "erased " + a.ToLowerInvariant(), head);
                GameAudio.Play2D("kill", 0.8f, 0.08f, 1f);
                if (head)
                {
                    GameAudio.Play2D("headshot", 0.6f, 0.04f, 1f);
                    if (GameSettings.ImpactFrames) SketchGlobals.ImpactFlash = 0.9f;
                }
                // Every carried weapon gains half its magazine in reserve, rounded up and at least
                // 1. For example, mag 30 gives 15 and mag 5 gives 3.
                if (_holder != null)
                    foreach (var w in _holder.Weapons) w.AddReserve(Mathf.Max(1, Mathf.CeilToInt(w.MagSize * 0.5f)));
            }
        }

        /// <summary>
        /// Runs once per life. Input, movement and look stay off until OnRespawn.
        /// </summary>
        void LocalDie(string killerName)
        {
            if (_localDead) return;
            _localDead = true;
            KilledBy = killerName;
            // Local clock, the same 4 s the host uses for respawnAt.
            LocalRespawnAt = Time.time + 4f;
            GInput.Enabled = false; _blockedInput = true;
            if (_motor != null) { _motor.Frozen = true; _motor.ControlEyeHeight = false; }
            if (_pcam != null) _pcam.LookEnabled = false;
            SketchGlobals.Damage = 1f;
            GameAudio.Play2D("erase", 0.7f, 0.04f, 1f);
            // Restarts the collapse if one is still running.
            if (_collapse != null) StopCoroutine(_collapse);
            _collapse = StartCoroutine(Collapse());
        }

        Coroutine _collapse;
        /// <summary>
        /// Drops the eye to 0.25 and rolls it over about 1.1 s. The position finishes early, at t ≈
        /// 0.77 (1/1.3). It stops as soon as _localDead clears, and OnRespawn also stops it.
        /// </summary>
        IEnumerator Collapse()
        {
            var eye = _motor != null ? _motor.eyeRoot : null;
            if (eye == null) yield break;
            var start = eye.localPosition; var startRot = eye.localRotation;
            var endRot = Quaternion.Euler(-10f, 0f, 75f);
            float t = 0f;
            while (t < 1f && _localDead)
            {
                t += Time.deltaTime / 1.1f;
                eye.localPosition = Vector3.Lerp(start, new Vector3(0f, 0.25f, 0f), Ease.InCubic(Mathf.Clamp01(t * 1.3f)));
                eye.localRotation = Quaternion.Slerp(startRot, endRot, Ease.OutCubic(Mathf.Clamp01(t)));
                yield return null;
            }
        }

        void OnRespawn(byte id, Vector3 pos, float yaw)
        {
            if (id == Net.LocalId)
            {
                if (_collapse != null) { StopCoroutine(_collapse); _collapse = null; }
                // Also true before Go, so a Respawn that arrives before Go still runs the
                // director's respawn step.
                bool wasDead = _localDead || !_go;
                _localDead = false; KilledBy = null; LocalRespawnAt = -1f;
                _player.Revive(pos, yaw);
                if (_motor != null) _motor.Frozen = false;
                // The director step and the unblock run only if the player was down and the match
                // is still live and unpaused.
                if (wasDead && !_over && !_d.Paused) { _d.OnPlayerRespawned(); _blockedInput = false; }
            }
            else
            {
                var a = Avatar(id);
                if (a == null) return;
                // The seed state is stamped 0.3 s back so interpolation at now − 0.11 starts at
                // the spawn instead of sliding from the death spot.
                Buffer(id).Clear();
                Buffer(id).Push(new PlayerState { time = Net.ServerTime - 0.3f, pos = pos, yaw = yaw, eye = 1.64f,
                                                  flags = StateFlags.Grounded });
                a.Respawn(pos, yaw);
            }
        }

        /// <summary>
        /// Runs once and sets _over. It builds the result text, shows it, and stores the ranking in
        /// the session for the room.
        /// </summary>
        void OnMatchOver(byte kind, byte who, bool timeUp)
        {
            if (_over) return;
            _over = true;
            var me = Net.Local;
            string title, sub;
            if (kind == 2) { title = "Draw"; sub = timeUp ? "time's up - level at the top" : "level at the top"; }
            else if (kind == 1)
            {
                bool mine = me != null && me.team == who;
                title = mine ? "Your team wins!" : "Team " + NetConst.TeamNames[who] + " wins";
                sub = NetConst.TeamNames[0] + " " + TeamScore[0] + "  ·  " + NetConst.TeamNames[1] + " " + TeamScore[1];
            }
            else
            {
                bool mine = who == Net.LocalId;
                title = mine ? "You win!" : NameOf(who) + " wins";
                var p = Net.Find(who);
                sub = (timeUp ? "time's up  ·  " : "first to the line  ·  ") + (p != null ? p.kills + " kills" : "");
            }
            ResultTitle = title; ResultSub = sub;
            BackToRoomAt = Time.unscaledTime + 9f;
            _d.Hud.Announce(title, sub);
            // Win titles start with "You", which picks the pickup sound; every other result plays
            // the erase sound.
            GameAudio.Play2D(title.StartsWith("You") || title.StartsWith("Your") ? "pickup" : "erase", 0.8f, 0.04f, 1f);

            Net.LastResultTitle = title + "  ·  " + sub;
            Net.LastResults.Clear();
            // Copies of each player record are stored, so the results survive room changes.
            foreach (var p in Ranked())
                Net.LastResults.Add(new NetPlayer { id = p.id, name = p.name, team = p.team, kills = p.kills, deaths = p.deaths });
        }

        /// <summary>
        /// Sorted by kills descending, then deaths ascending, with the local player first on a full
        /// tie.
        /// </summary>
        public List<NetPlayer> Ranked()
        {
            if (Net == null) return new List<NetPlayer>();
            return Net.Players.OrderByDescending(p => p.kills).ThenBy(p => p.deaths).ThenBy(p => p.id == Net.LocalId ? 0 : 1).ToList();
        }

        readonly List<(GameObject go, float deadline)> _fakeGrenades = new List<(GameObject, float)>();
        /// <summary>
        /// A physics-only prop with no Grenade component, placed on layer 8. It lives at most 4.7 s
        /// unless RemoteExplosion removes it sooner.
        /// </summary>
        void SpawnFakeGrenade(Vector3 pos, Vector3 vel)
        {
            var go = new GameObject("Grenade (remote)");
            go.layer = 8;
            go.transform.position = pos;
            go.AddComponent<MeshFilter>().sharedMesh = KnifeModels.GrenadeMesh();
            var a = GraphiteAssets.I;
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { a.weaponMetal, a.weaponPolymer, a.weaponDark, a.weaponWood };
            var col = go.AddComponent<SphereCollider>(); col.radius = 0.036f;
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = 0.4f; rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.linearVelocity = vel;
            rb.angularVelocity = Random.insideUnitSphere * 9f;
            _fakeGrenades.Add((go, Time.time + 3.2f + 1.5f));
        }

        /// <summary>
        /// Removes the nearest prop within 6 of the blast, then plays the explosion, camera shake,
        /// sound and a physics push. No damage is done here.
        /// </summary>
        void RemoteExplosion(Vector3 pos)
        {
            // pop the nearest remote grenade where it lies
            int pick = -1; float best = 6f;
            for (int i = 0; i < _fakeGrenades.Count; i++)
            {
                if (_fakeGrenades[i].go == null) continue;
                float d = Vector3.Distance(_fakeGrenades[i].go.transform.position, pos);
                if (d < best) { best = d; pick = i; }
            }
            if (pick >= 0) { Destroy(_fakeGrenades[pick].go); _fakeGrenades.RemoveAt(pick); }

            SketchFX.Explosion(pos, 6.5f);
            var cam = Camera.main;
            if (cam != null)
            {
                float dist = Vector3.Distance(cam.transform.position, pos);
                // Effect strength falls off linearly to zero at 26. For example, a blast 13 away
                // gives 0.5.
                float f = Mathf.Clamp01(1f - dist / 26f);
                if (_pcam != null)
                {
                    _pcam.AddTrauma(0.95f * f);
                    _pcam.Punch(new Vector3(-30f * f, Random.Range(-12f, 12f) * f, Random.Range(-16f, 16f) * f));
                }
                GameAudio.Play2D("explosion", Mathf.Lerp(0.25f, 1f, f), 0.06f, Mathf.Lerp(0.85f, 1f, f));
            }
            // Pushes every non-kinematic rigidbody within 9.1 (6.5 × 1.4), on all layers, ignoring
            // triggers.
            foreach (var hit in Physics.OverlapSphere(pos, 6.5f * 1.4f, ~0, QueryTriggerInteraction.Ignore))
                if (hit.attachedRigidbody != null && !hit.attachedRigidbody.isKinematic)
                    hit.attachedRigidbody.AddExplosionForce(9f, pos, 6.5f * 1.4f, 0.6f, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Set by the first matching Go and never cleared.
        /// </summary>
        bool _go;
        /// <summary>
        /// Set only in OnMatchOver.
        /// </summary>
        bool _over;
        /// <summary>
        /// Set by LocalDie and cleared by OnRespawn.
        /// </summary>
        bool _localDead;
        /// <summary>
        /// True while this code holds input disabled.
        /// </summary>
        bool _blockedInput;


        // ---- the rewind test (server side) ----------------------------------
        /// <summary>Swept capsule/sphere test against one remote avatar's sim state.</summary>
        static class HitShape
        {
            /// <summary>
            /// Tests three shapes: a head sphere, a torso capsule and a lower capsule from hip to
            /// torso base. A later shape replaces an earlier hit only if it is at least 0.02
            /// nearer, so head hits win close ties. The lower body scores 0.75. pad widens every
            /// radius.
            /// </summary>
            public static bool Test(in PlayerState s, Vector3 o, Vector3 d, float maxT, out float t, out bool head, out float mult, float pad = 0f)
            {
                t = maxT; head = false; mult = 1f;
                // Crouch lowers the head and torso points and widens the lower capsule.
                float crouch = RemoteAvatar.CrouchFromEye(s.eye);
                var pos = s.pos;
                var pH = pos + Vector3.up * Mathf.Lerp(1.70f, 1.16f, crouch);
                var pT = pos + Vector3.up * Mathf.Lerp(0.95f, 0.55f, crouch);
                var pChest = pos + Vector3.up * Mathf.Lerp(1.50f, 1.00f, crouch);
                var pHip = pos + Vector3.up * 0.12f;
                // The lower capsule's top is the torso's bottom point, so the two shapes meet.
                var rH = pT;
                bool any = false;
                if (RaySphere(o, d, pH, 0.15f + pad, out float th) && th < t) { t = th; head = true; mult = 1f; any = true; }
                if (RayCapsule(o, d, pT, pChest, 0.27f + pad, out float tu) && tu < t - 0.02f) { t = tu; head = false; mult = 1f; any = true; }
                if (RayCapsule(o, d, pHip, rH, Mathf.Lerp(0.20f, 0.32f, crouch) + pad, out float tl) && tl < t - 0.02f) { t = tl; head = false; mult = 0.75f; any = true; }
                return any;
            }

            /// <summary>
            /// Expects a unit direction, since the quadratic uses a = 1. Fails when the origin is
            /// outside and pointing away. An origin inside the sphere gives t = 0.
            /// </summary>
            static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
            {
                var m = o - c; float b = Vector3.Dot(m, d), k = Vector3.Dot(m, m) - r * r;
                t = 0; if (k > 0 && b > 0) return false;
                float h = b * b - k; if (h < 0) return false;
                t = Mathf.Max(0, -b - Mathf.Sqrt(h)); return true;
            }

            /// <summary>
            /// Finds the closest points between the ray and the segment, clamps the segment
            /// parameter, and recomputes the ray parameter. t then steps back from closest approach
            /// by the half-chord at that distance, treating the capsule locally as a sphere around
            /// the nearest segment point.
            /// </summary>
            static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
            {
                t = 0;
                var u = d; var v = b - a; var w = o - a;
                float aa = Vector3.Dot(u, u), bb = Vector3.Dot(u, v), cc = Vector3.Dot(v, v), dd = Vector3.Dot(u, w), ee = Vector3.Dot(v, w);
                float den = aa * cc - bb * bb;
                float sc, tc;
                // A near-parallel or zero-length segment falls back to projecting the ray origin
                // onto the segment.
                if (den < 1e-6f) { sc = 0; tc = cc > 1e-6f ? ee / cc : 0f; }
                else { sc = (bb * ee - cc * dd) / den; tc = (aa * ee - bb * dd) / den; }
                tc = Mathf.Clamp01(tc);
                sc = Mathf.Max(0f, Vector3.Dot(a + v * tc - o, u) / aa);
                var pr = o + u * sc; var pv = a + v * tc;
                float dist = Vector3.Distance(pr, pv);
                if (dist > r) return false;
                t = Mathf.Max(0f, sc - Mathf.Sqrt(Mathf.Max(0f, r * r - dist * dist)));
                return true;
            }
        }
    }
}
