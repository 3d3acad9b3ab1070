/*
 * Runs one NavMesh enemy from spawn to removal. Spawn clones an inactive per-type template, adds
 * and tunes a NavMeshAgent, and calls Init, which registers the enemy in the shared All list and
 * starts a fade-in coroutine. Each frame Update chooses a target, refreshes line of sight and
 * advances a grunt's reload. It then runs the handler for the current State and finally turns the
 * body and builds an animation pose. Grunts fire rifle bursts, marksman shots or shotgun pellets
 * and use cover, while rushers chase and melee. TakeDamage feeds back into targeting, cover and
 * stagger, and death ragdolls the body, raises Died, and erases and destroys the object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Graphite.FX;
using Graphite.Rendering;
using Graphite.Game;

namespace Graphite.AI
{
    /// <summary>
    /// An ink imp: a flat-shaded mannequin on a NavMesh that goes through a
    /// spawn beat, combat state machine, jittery melee attacks, and a
    /// sketchy death (scribble burst → body erases itself off the page).
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    public class EnemyAI : MonoBehaviour, ICombatant
    {
        /// <summary>Alive enemies — the soldiers use this to find cover and context.</summary>
        public static readonly List<EnemyAI> All = new();

        /// <summary>
        /// Static switch shared by all instances. When true, UpdateTarget scores every living
        /// combatant instead of locking onto the player, and Init starts each enemy with no target.
        /// </summary>
        public static bool FreeForAll; // everyone fights everybody
        /// <summary>
        /// True only when both sides have a MatchEntry and share the same non-negative team number.
        /// A null other, a missing entry or a negative team gives false, so TakeDamage and target
        /// scoring treat that pair as enemies.
        /// </summary>
        public bool IsTeammate(ICombatant other)
        {
            // In 1v1, neither side has team data (Entry is null for the enemy).
            // In a real match, squadmates share an Entry.team and don't hurt each other.
            return Entry != null && other != null && other.Entry != null
                && Entry.team >= 0 && Entry.team == other.Entry.team;
        }

        /// <summary>
        /// Set by Init. Grunt or Rusher selects the template, base speed and health, and whether
        /// Update runs reloads and the gun states.
        /// </summary>
        public EnemyType type;
        /// <summary>
        /// Overwritten by Init (150 for rushers, 100 otherwise) and again by SetRole (85 for
        /// marksmen, 115 for shotgunners).
        /// </summary>
        public float maxHealth = 100f;
        /// <summary>
        /// Stays Rifleman unless Spawn calls SetRole, which happens only for grunts.
        /// </summary>
        public GruntRole Role { get; private set; } = GruntRole.Rifleman;
        public float Health { get; private set; }
        public bool IsDead { get; private set; }

        public Mannequin Body => _body;
        /// <summary>
        /// Status text. In Cover the phase picks the label: 0 is "to cover"; 1 is hidden or
        /// reloading; 2 is "popping up" behind low cover and "leaning out" otherwise. Every other
        /// state prints its enum name in lower case, so Stagger shows "stagger".
        /// </summary>
        public string Activity =>
            _state == State.Cover
                ? (_coverPhase == 0 ? "to cover"
                    : _coverPhase == 1 ? (_reloadT >= 0f ? "reloading in cover" : "in cover")
                    : _coverLow ? "popping up" : "leaning out")
                : _state.ToString().ToLowerInvariant();
        /// <summary>
        /// _reloadT is -1 when idle and counts up from 0 during a reload, so any non-negative value
        /// means a reload is running.
        /// </summary>
        public bool Reloading => _reloadT >= 0f;
        /// <summary>
        /// In this class it is read only by CanSeeLocalPlayer, which returns false while it is set.
        /// </summary>
        public bool Training { get; set; } // lab dummy: strafes and waits, never attacks
        /// <summary>
        /// Both start ten seconds before game start, so the 1.5 s, 0.8 s and 6 s recency windows
        /// read as stale until something actually happens.
        /// </summary>
        private float _lastAttackedAt = -10f, _lastSeen = -10f;
        /// <summary>
        /// Reports whether this enemy is a live threat to the local player. A recent hit from the
        /// player counts as awareness; otherwise a fresh line-of-sight result plus a forward-facing
        /// check is required.
        /// </summary>
        public bool CanSeeLocalPlayer
        {
            get
            {
                // Dead, training, or player missing or dead: no awareness at all.
                if (IsDead || Training || _player == null || !_player.IsAlive) return false;
                // Damaged by the local player very recently: they know exactly where you are.
                if (_lastAttacker == (ICombatant)_player && Time.time - _lastAttackedAt < 1.5f)
                    return true;
                // Otherwise require current line of fire to the local player.
                if (_target != _player || !_los || Time.time - _lastSeen > .8f) return false;
                // Flattened so that only the horizontal angle matters.
                var to = _player.Position - transform.position; to.y = 0;
                // Passes when the player stands within 0.1 m horizontally, or anywhere inside a
                // 200-degree arc (100 degrees either side of facing).
                return to.sqrMagnitude < .01f || Vector3.Angle(transform.forward, to) < 100f;
            }
        }

        /// <summary>
        /// Read only in Die, where it suppresses the ink burst.
        /// </summary>
        public bool ErasedOut { get; set; } // set by the player: no burst FX, no trail, no credit

        /// <summary>
        /// Match bots use their entry's name; otherwise the label comes from the enemy type.
        /// </summary>
        public string Name => Entry != null ? Entry.name : (type == EnemyType.Grunt ? "ink grunt" : "paper rusher");
        public bool IsAlive => !IsDead;
        public Vector3 Position => transform.position;
        /// <summary>
        /// Target point slightly above the chest bone, falling back to a fixed height above the
        /// root when the rig has no chest.
        /// </summary>
        public Vector3 AimPoint =>
            _body != null && _body.chest != null
                ? _body.chest.position + Vector3.up * .22f
                : transform.position + Vector3.up * 1.3f;
        /// <summary>
        /// Same pattern as AimPoint but from the head, used for sight lines toward this enemy.
        /// </summary>
        public Vector3 EyePoint =>
            _body != null && _body.head != null
                ? _body.head.position + Vector3.up * .1f
                : transform.position + Vector3.up * 1.7f;
        /// <summary>
        /// Reads zero once Die has disabled the agent.
        /// </summary>
        public Vector3 Velocity => _agent != null && _agent.enabled ? _agent.velocity : Vector3.zero;
        public MatchEntry Entry { get; private set; }

        /// <summary>
        /// Entry point for other shooters. It turns the shot's source position into a direction
        /// through our aim point and forwards to TakeDamage with no hitbox and a fixed force of 25.
        /// </summary>
        public void TakeHit(float damage, Vector3 from, ICombatant attacker)
        {
            var dir = (AimPoint - from).normalized;
            TakeDamage(damage, AimPoint, dir, null, 25f, attacker);
        }

        private NavMeshAgent _agent;
        private Mannequin _body;
        /// <summary>
        /// Main camera transform, captured at Init. It is used as the local player's ear and eye
        /// for whizz sounds, glints and flash orientation, and is null if no main camera existed
        /// then.
        /// </summary>
        private Transform _eye;
        private PlayerHealth _player;
        private PlayerMotor _playerMotor;

        private State _state = State.Spawning;
        /// <summary>
        /// State to restore when Stagger ends; written by TakeDamage.
        /// </summary>
        private State _resumeState;
        /// <summary>
        /// Seconds spent in the current state; SetState resets it.
        /// </summary>
        private float _stateTime;
        /// <summary>
        /// Wave number at spawn. It scales grunt accuracy and the role odds in PickRole.
        /// </summary>
        private int _wave;

        // Perception / targeting
        private ICombatant _target;            // who we're hunting (the player or anyone in free-for-all)
        /// <summary>
        /// Countdown to the next free-for-all rescoring. TakeDamage sets it to 1.5 s when a grudge
        /// switches the target.
        /// </summary>
        private float _retarget;               // re-evaluate threats on this cooldown
        private ICombatant _lastAttacker;      // whoever hurt us last: engage them
        /// <summary>
        /// Cached result of the last sight test in UpdatePerception, so it can be up to 0.15 s
        /// stale.
        /// </summary>
        private bool _los;
        private float _losCheck;

        // Rifle magazine
        private int _mag = 20; private const int RifleMag = 20;
        private float _reloadT = -1f; private const float ReloadTime = 2.4f; // >=0 while swapping mags
        /// <summary>
        /// Progresses 0 to 3, so that each of the three reload sounds plays once and in order.
        /// </summary>
        private int _reloadCue;               // which sound cues have fired this reload
        private Transform _scope;
        /// <summary>
        /// Earliest time the next scope glint may be drawn.
        /// </summary>
        private float _glintAt;
        /// <summary>
        /// Built lazily by the first marksman or shotgunner and shared by every later one.
        /// </summary>
        private static Mesh _scopeMesh, _pumpMesh;

        /// <summary>
        /// Last place the target was seen, or its position when damage arrived; Advance steers
        /// toward it for 6 s.
        /// </summary>
        private Vector3 _lastKnown;
        /// <summary>
        /// Countdown to the next destination pick. SetState zeroes it, so a new state picks a
        /// destination on its first frame.
        /// </summary>
        private float _repath;
        /// <summary>
        /// Rounds left in the current burst, and the index of the next shot; shot 0 gets half the
        /// hit chance in Shoot.
        /// </summary>
        private int _burstLeft, _shotInBurst;
        /// <summary>
        /// _nextShot is when the next burst round fires. _burstReadyAt is the earliest time of the
        /// next telegraph. _aimUntil is when the current telegraph ends and is 0 when not aiming.
        /// _turnRate is the smoothed yaw speed in degrees per second.
        /// </summary>
        private float _nextShot, _burstReadyAt, _aimUntil, _turnRate;
        // Cover
        private Vector3 _coverPos, _peekPos;
        /// <summary>
        /// _coverLow means the spot blocks sight at 1.1 m but not at 1.65 m, so the grunt can pop
        /// straight up. _hasPeek means a side point with a clear line was found.
        /// </summary>
        private bool _coverLow, _hasPeek;
        private int _coverPhase;          // 0 route, 1 hidden, 2 peek
        /// <summary>
        /// _phaseTime counts time in the current phase. _hideFor is how long to stay down.
        /// _exposedCheck counts down to the next exposure test. _nextCoverAt gates voluntary cover
        /// breaks.
        /// </summary>
        private float _phaseTime, _hideFor, _exposedCheck, _nextCoverAt;
        /// <summary>
        /// Bursts fired from this cover spot; the peek logic leaves cover once three have been
        /// fired.
        /// </summary>
        private int _coverCycles;

        /// <summary>
        /// 0 means standing and 1 means crouched. It feeds the pose, blocks turn shuffling above
        /// 0.5 and halves footstep volume.
        /// </summary>
        private float _crouch;

        /// <summary>
        /// Set after each marksman shot to 0.7 s or 2.9 s ahead.
        /// </summary>
        private float _standAt;           // marksman is crouched until this time
        // Attack
        private float _attackT;
        /// <summary>
        /// Ensures the damage check runs once per swing.
        /// </summary>
        private bool _attackHit;
        /// <summary>
        /// Heading owned by UpdateFacing, which writes it back to the transform every frame.
        /// </summary>
        private float _yaw;
        /// <summary>
        /// Counts hits taken; every fourth hit forces a stagger.
        /// </summary>
        private int _hitsTaken;

        /// <summary>
        /// Raised once from Die with the victim, the killer (possibly null) and whether the killing
        /// hitbox was a head.
        /// </summary>
        public static event System.Action<EnemyAI, ICombatant, bool> Died;
        /// <summary>A marksman has seen the local player and is lining up: warning + gun laser.</summary>
        public static event System.Action<EnemyAI, float> MarksmanAiming;

        // ------------------------------------------------------------------
        // Shared templates: built once per type and kept disabled; every
        // enemy is an Instantiate of one — no mesh or material allocations
        // per spawn.
        // ------------------------------------------------------------------
        static GameObject _gruntTemplate, _rusherTemplate;
        /// <summary>
        /// When set, PickRole returns it for every grunt, overriding both the name hash and the
        /// wave roll.
        /// </summary>
        public static GruntRole? ForceRole; // tooling/tests

        /// <summary>
        /// Builds each template at most once. Spawn calls it every time, so the first spawn works
        /// even if nothing called it earlier.
        /// </summary>
        public static void Prewarm()
        {
            var assets = GraphiteAssets.I;
            if (_gruntTemplate == null)
                _gruntTemplate = MakeTemplate("Ink Grunt", brute: false,
                    assets.enemyInk, assets.enemyEyes, assets.weaponDark);
            if (_rusherTemplate == null)
                _rusherTemplate = MakeTemplate("Paper Rusher", brute: true,
                    assets.enemyPaper, assets.enemyEyesDark, assets.weaponDark);
        }

        /// <summary>
        /// The root is deactivated before the rig is built, so the template never updates in the
        /// scene and serves only as a source for Instantiate.
        /// </summary>
        static GameObject MakeTemplate(string name, bool brute,
                                       Material body, Material eyes, Material weapon)
        {
            var root = new GameObject(name + " (template)");
            root.SetActive(false);
            Mannequin.Build(root, brute, body, eyes, weapon, false);
            return root;
        }

        /// <summary>
        /// Returns null when the point has no NavMesh nearby, otherwise a fully initialised, active
        /// enemy. Callers must handle the null.
        /// </summary>
        public static EnemyAI Spawn(EnemyType type, Vector3 position, float yaw, int wave = 1,
                                    MatchEntry entry = null)
        {
            // Snaps the requested point to the NavMesh within 4 m; the clone is placed at the
            // snapped point.
            if (!NavMesh.SamplePosition(position, out var hit, 4f, NavMesh.AllAreas))
                return null;

            Prewarm();
            // The clone of an inactive template is itself inactive, so the agent and AI are added
            // before anything runs.
            var go = Object.Instantiate(
                type == EnemyType.Grunt ? _gruntTemplate : _rusherTemplate,
                hit.position, Quaternion.Euler(0, yaw, 0));
            go.name = entry != null ? entry.name : (type == EnemyType.Grunt ? "Ink Grunt" : "Paper Rusher");

            var agent = go.AddComponent<NavMeshAgent>();
            agent.radius = .38f;
            agent.height = 1.85f;
            agent.acceleration = 18f;
            // Zero angular speed together with updateRotation off hands all turning to
            // UpdateFacing.
            agent.angularSpeed = 0f;              // we turn the body ourselves
            agent.updateRotation = false;
            agent.stoppingDistance = .4f;
            agent.autoBraking = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            // Integer range, so priorities run from 30 to 69; unequal priorities let agents push
            // past each other.
            agent.avoidancePriority = Random.Range(30, 70); // squadmates shove each other like people

            var ai = go.AddComponent<EnemyAI>();
            go.SetActive(true);  // before Init: the spawn coroutine needs an active object
            // Entry is assigned before Init, so Name and IsTeammate are correct from the first
            // frame. The entry gets a back-link to this enemy.
            ai.Entry = entry;
            if (entry != null) entry.current = ai;
            // Init sets the type's base health; SetRole runs after it so role health can override
            // that base.
            ai.Init(type, wave);
            if (type == EnemyType.Grunt)
                ai.SetRole(PickRole(wave, entry));
            return ai;
        }

        /// <summary>
        /// Picks a grunt's weapon role. Match bots get one fixed by name; other grunts roll by
        /// wave. At wave 3 the share is min(.45, .15 + .09) = .24: a roll below .12 gives a
        /// marksman, below .24 a shotgunner, otherwise a rifleman. The share reaches its .45 cap at
        /// wave 10.
        /// </summary>
        static GruntRole PickRole(int wave, MatchEntry entry)
        {
            if (ForceRole.HasValue) return ForceRole.Value;
            if (entry != null)
            {
                // Named bots have a fixed loadout: 60% rifle, 20% marksman, 20% shotgun.
                int hash = 0;
                // Simple string hash that wraps on overflow in C#'s default unchecked arithmetic,
                // so the same name gives the same role on every spawn.
                foreach (char c in entry.name) hash = hash * 31 + c;
                // Buckets 0, 1 and 4 give riflemen (3 of 5, 60%), bucket 2 a marksman and bucket 3
                // a shotgunner.
                switch (Mathf.Abs(hash) % 5)
                {
                    case 2: return GruntRole.Marksman;
                    case 3: return GruntRole.Shotgunner;
                    default: return GruntRole.Rifleman;
                }
            }
            // Waves below 3 spawn only riflemen.
            if (wave < 3) return GruntRole.Rifleman;
            float roll = Random.value, share = Mathf.Min(.45f, .15f + wave * .03f);
            return roll < share * .5f ? GruntRole.Marksman
                 : roll < share       ? GruntRole.Shotgunner
                 : GruntRole.Rifleman;
        }

        /// <summary>
        /// Re-dresses the template rifle for the chosen role, attaches the scope or pump, moves the
        /// muzzle and resets health. Riflemen return early with the untouched rifle and Init's
        /// health.
        /// </summary>
        void SetRole(GruntRole role)
        {
            Role = role;
            var socket = _body.weaponSocket;
            if (socket == null || role == GruntRole.Rifleman) return;
            var rifleMesh = socket.Find("RifleMesh");

            if (role == GruntRole.Marksman)
            {
                if (rifleMesh != null)
                {
                    // Stretches the barrel 32% along its length; the muzzle position below matches
                    // that longer barrel.
                    rifleMesh.localScale = new Vector3(1f, 1f, 1.32f);
                    var mr = rifleMesh.GetComponent<MeshRenderer>();
                    if (mr != null && GraphiteAssets.I.weaponMetal != null)
                        mr.sharedMaterial = GraphiteAssets.I.weaponMetal;
                }
                // Scope mesh built once and shared: a tube, a flared front bell and a mount block.
                if (_scopeMesh == null)
                {
                    var b = new MeshBuilder(1);
                    b.Cylinder(new Vector3(0f, .085f, -.06f), new Vector3(0f, .085f, .2f), .022f, .022f);
                    b.Cylinder(new Vector3(0f, .085f, .2f), new Vector3(0f, .085f, .24f), .022f, .03f);
                    b.Box(new Vector3(0f, .06f, .07f), new Vector3(.02f, .03f, .1f));
                    _scopeMesh = b.ToMesh("GruntScope");
                }
                // Kept so the glint code can find the scope's front lens.
                _scope = Attach(socket, "Scope", _scopeMesh, GraphiteAssets.I.weaponDark);
                // Muzzle: out to the longer barrel's tip.
                if (_body.muzzle != null) _body.muzzle.localPosition = new Vector3(0, .015f, .6864f);
                maxHealth = 85f;
            }
            else // Shotgunner
            {
                if (rifleMesh != null)
                {
                    rifleMesh.localScale = new Vector3(1.35f, 1.2f, .82f);
                    var mr = rifleMesh.GetComponent<MeshRenderer>();
                    if (mr != null && GraphiteAssets.I.weaponPolymer != null)
                        mr.sharedMaterial = GraphiteAssets.I.weaponPolymer;
                }
                if (_pumpMesh == null)
                {
                    var b = new MeshBuilder(1);
                    b.Cylinder(new Vector3(0f, -.02f, .08f), new Vector3(0f, -.02f, .3f), .03f, .03f);
                    _pumpMesh = b.ToMesh("GruntPump");
                }
                Attach(socket, "Pump", _pumpMesh,
                    GraphiteAssets.I.weaponWood != null ? GraphiteAssets.I.weaponWood : GraphiteAssets.I.weaponDark);
                // Heavier gun, pricier body armor.
                if (_body.muzzle != null) _body.muzzle.localPosition = new Vector3(0, .015f, .43f);
                maxHealth = 115f;
            }
            // Required because Init already set Health to the grunt base before the role changed
            // maxHealth.
            Health = maxHealth;
            // Repeats Init's CollectParts and SetOwner pair now that new children exist under the
            // weapon socket.
            _body.CollectParts();
            _body.SetOwner(this);
        }

        /// <summary>
        /// Creates a child carrying the shared mesh and material. The parent's layer is copied so
        /// the new part behaves like the weapon it is mounted on.
        /// </summary>
        private Transform Attach(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        /// <summary>
        /// One-time setup after Spawn: caches components, sets base stats, finds the player,
        /// registers in All and starts the fade-in.
        /// </summary>
        void Init(EnemyType t, int wave)
        {
            type = t;
            _wave = wave;
            _agent = GetComponent<NavMeshAgent>();
            var brute = t == EnemyType.Rusher;
            _body = GetComponent<Mannequin>();
            _body.CollectParts(); _body.SetOwner(this);

            maxHealth = brute ? 150f : 100f;
            Health = maxHealth;
            // Base speed only; each state handler sets its own speed every frame.
            _agent.speed = brute ? 6.7f : 3.9f;

            // Seeds the heading from the spawn rotation, so UpdateFacing turns from there instead
            // of from 0.
            _yaw = transform.eulerAngles.y;
            var cam = Camera.main;
            _eye = cam ? cam.transform : null;
            // Uses the first PlayerHealth found. If there is none, _target stays null outside
            // free-for-all and the handlers fall back to wandering or giving up.
            _player = Object.FindAnyObjectByType<PlayerHealth>();
            _playerMotor = _player ? _player.GetComponent<PlayerMotor>() : null;
            _target = FreeForAll ? null : (ICombatant)_player;

            // Removed again in Die or OnDestroy; List.Remove of a missing item simply returns
            // false, so both removals can run.
            All.Add(this);
            StartCoroutine(SketchIn());
        }

        void OnDestroy() => All.Remove(this);

        /// <summary>Lobby: stand still; no thinking, no animation.</summary>
        public void Freeze()
        {
            // A disabled component gets no Update, so thinking and animation stop. The agent is
            // stopped so it does not keep walking its last path.
            enabled = false;
            if (_agent != null && _agent.enabled && _agent.isOnNavMesh)
                _agent.isStopped = true;
        }

        // ------------------------------------------------------------------
        // Spawn beat: the body draws back in, then it wakes up.
        // ------------------------------------------------------------------
        IEnumerator SketchIn()
        {
            // Spawning halves incoming damage in TakeDamage and has no Update handler, so the
            // enemy stands idle until the fade-in finishes.
            _state = State.Spawning;
            _agent.isStopped = true;
            _body.SetErase(1f);
            GameAudio.Play3D("spawn", transform.position + Vector3.up, 0.8f, 3f, 45f, 0.05f);
            SketchFX.SketchIn(transform.position, 1.9f);

            float t = 0f;
            while (t < 1f)
            {
                // Reaches 1 after about 1.1 s of game time, fading the erase from 1 to 0 through
                // an ease curve.
                t += Time.deltaTime / 1.1f;
                _body.SetErase(1f - Ease.InOut(t));
                yield return null;
            }
            _body.SetErase(0f);

            // A dead enemy must not restart its agent; Die has already disabled it.
            if (IsDead) yield break;
            _agent.isStopped = false;
            // Rushers go straight to melee chasing; grunts start advancing.
            SetState(type == EnemyType.Rusher ? State.Chase : State.Advance);
        }

        /// <summary>
        /// Every transition resets the state clock and forces a repath on the next handler call.
        /// </summary>
        void SetState(State s)
        {
            _state = s;
            _stateTime = 0f;
            _repath = 0f;
        }

        bool TargetAlive => _target != null && _target.IsAlive;
        /// <summary>
        /// With no live target, these return points 5 m ahead so facing and aim math still have
        /// finite values.
        /// </summary>
        Vector3 TargetPos => TargetAlive ? _target.Position : transform.position + transform.forward * 5f;
        Vector3 TargetEye => TargetAlive ? _target.EyePoint : EyePoint + transform.forward * 5f;

        // ------------------------------------------------------------------
        // Update: perception → decision → movement → attack → body animation
        // ------------------------------------------------------------------
        void Update()
        {
            // The dead skip all thinking; the EraseAway coroutine runs on its own.
            if (IsDead) return;
            float dt = Time.deltaTime;
            // Skips paused frames, which also keeps UpdateFacing from dividing by a zero dt.
            if (dt <= 0f) return;
            _stateTime += dt;

            // Order matters. The target is chosen first so the sight test is made against it, and
            // the reload advances before the state handler so a finished reload is seen the same
            // frame.
            UpdateTarget(dt);
            UpdatePerception(dt);
            if (type == EnemyType.Grunt) UpdateReload(dt);

            switch (_state)
            {
                case State.Advance: UpdateAdvance(dt); break;
                case State.Engage: UpdateEngage(dt); break;
                case State.Chase: UpdateChase(dt); break;
                case State.Attack: UpdateAttack(dt); break;
                case State.Stagger:
                    // Stagger lasts 0.35 s, then restarts the agent and returns to the state saved
                    // in _resumeState.
                    if (_stateTime > .35f)
                    {
                        _agent.isStopped = false;
                        SetState(_resumeState);
                    }
                    break;
                case State.Cover: UpdateCover(dt); break;
            }

            // Facing and animation run in every state, including Spawning.
            UpdateFacing(dt);
            AnimateBody(dt);
        }

        // ------------------------------------------------------------------
        // Targeting: in a match, hunt for the player; in a free-for-all,
        // fight the nearest threat (whoever bloodied you counts as nearest).
        // ------------------------------------------------------------------
        void UpdateTarget(float dt)
        {
            // Outside free-for-all the target is the player, which may be null.
            if (!FreeForAll)
            {
                _target = _player;
                return;
            }
            _retarget -= dt;
            // Keeps the current target until the cooldown runs out, unless that target has died.
            if (_retarget > 0f && TargetAlive) return;
            _retarget = Random.Range(.5f, .8f);

            ICombatant best = null;
            float bestScore = float.MaxValue;
            Vector3 eye = EyePoint;
            // Lower score wins. A hidden enemy 20 m away scores 38. A visible enemy 30 m away that
            // hit us 3 s ago scores 30 - 14 = 16, so the grudge target wins.
            void Consider(ICombatant c)
            {
                if (c == null || c == (ICombatant)this || !c.IsAlive) return;
                if (IsTeammate(c)) return;
                float d = Vector3.Distance(c.Position, transform.position);
                // Anything farther than 55 m is ignored.
                if (d > 55f) return;
                // A Linecast hit means world geometry blocks the line, so visible is its negation.
                bool visible = !Physics.Linecast(eye, c.AimPoint, Layers.WorldMask, QueryTriggerInteraction.Ignore);
                float score = d + (visible ? 0f : 18f);               // prefer the clear shot
                if (c == _lastAttacker && Time.time - _lastAttackedAt < 5f) score -= 14f; // grudges
                if (c == _target) score -= 4f;                        // don't flip-flop
                if (score < bestScore) { bestScore = score; best = c; }
            }
            // The player is scored first; All includes this enemy, which Consider skips.
            if (_player != null) Consider(_player);
            for (int i = 0; i < All.Count; i++) Consider(All[i]);

            // On a switch, line of sight is cleared and any burst or telegraph is cancelled, so
            // shots lined up on the old target are not fired at the new one.
            if (best != _target)
            {
                _target = best;
                _los = false;
                _burstLeft = 0;     // lost the reason to burst
                _aimUntil = 0f;
            }
        }

        // ------------------------------------------------------------------
        // Perception
        // ------------------------------------------------------------------
        void UpdatePerception(float dt)
        {
            // Sight is tested every 0.15 s, and only while a live target exists.
            _losCheck -= dt;
            if (_losCheck > 0f || !TargetAlive) return;
            _losCheck = .15f;
            // From 10 cm above the head bone to 20 cm below the target's eye point.
            var from = _body.head.position + Vector3.up * .1f;
            var to = TargetEye - Vector3.up * .2f;
            _los = !Physics.Linecast(from, to, Layers.WorldMask, QueryTriggerInteraction.Ignore);
            if (_los)
            {
                _lastSeen = Time.time;
                // Recorded only on a clear line; Advance and the cover logic use these.
                _lastKnown = TargetPos;
            }
        }

        // ------------------------------------------------------------------
        // Advance: patrol toward the target, keeping the clock mild so they
        // feel purposeful rather than random.
        // ------------------------------------------------------------------
        void UpdateAdvance(float dt)
        {
            // Standing, walking pace; picks a flanking destination every 2.5 to 4.5 s or whenever
            // the agent has nearly arrived.
            _crouch = 0f;
            _agent.speed = 4.1f;
            _repath -= dt;
            if (_repath <= 0f || (!_agent.pathPending && _agent.remainingDistance < .6f))
            {
                _repath = Random.Range(2.5f, 4.5f);

                if (!TargetAlive)
                {
                    // No target: wander to a random point in the map bounds.
                    MoveTo(RandomOpenPoint());
                    return;
                }

                // Approach roughly from the side: never straight down their throat.
                var anchor = (Time.time - _lastSeen < 6f) ? _lastKnown : TargetPos;
                // Direction from the anchor back toward us, flattened. The goal is therefore on
                // our own side of the target.
                var toAnchor = transform.position - anchor; toAnchor.y = 0f;
                // Fallback when standing on the anchor, so normalising has a usable direction.
                if (toAnchor.sqrMagnitude < .01f) toAnchor = Random.insideUnitSphere;
                // Turns the direction by up to 55 degrees and places the goal 8 to 15 m from the
                // anchor. Standing due south of the target, for example, the goal lands somewhere
                // south within that 110-degree fan.
                var flank = Quaternion.Euler(0f, Random.Range(-55f, 55f), 0f) * toAnchor.normalized;
                MoveTo(anchor + flank * Random.Range(8f, 15f));
            }

            // Switches to firing once the target is visible and inside the role's range.
            if (TargetAlive && _los && Vector3.Distance(transform.position, TargetPos) < EngageRange)
                SetState(State.Engage);
        }

        /// <summary>
        /// Switching range per role: 45 m marksman, 15 m shotgunner, 24 m rifleman. The role
        /// handler keeps firing out to 1.15 times this.
        /// </summary>
        float EngageRange => Role == GruntRole.Marksman ? 45f : Role == GruntRole.Shotgunner ? 15f : 24f;

        // ------------------------------------------------------------------
        // Engage: hold firing distance, strafe a little, and stream in bursts.
        // ------------------------------------------------------------------
        void UpdateEngage(float dt)
        {
            // Target gone: drop any burst and go back to advancing.
            if (!TargetAlive)
            {
                _burstLeft = 0; _aimUntil = 0f;
                SetState(State.Advance);
                return;
            }
            // Marksmen and shotgunners use their own fire logic.
            if (Role != GruntRole.Rifleman) { UpdateEngageRole(dt); return; }

            // Empty mag: get behind something and reload.
            if (_mag <= 0 && _reloadT < 0f && _burstLeft <= 0)
            {
                TakeCover(mustReload: true);
                return;
            }

            _crouch = 0f;
            _agent.speed = 2.7f;
            float d = Vector3.Distance(transform.position, TargetPos);

            _repath -= dt;
            if (_repath <= 0f)
            {
                _repath = Random.Range(1.8f, 3.6f);
                var toT = TargetPos - transform.position;
                toT.y = 0f;
                // Perpendicular to the target direction, with a random left or right.
                var side = Vector3.Cross(Vector3.up, toT.normalized) * (Random.value < .5f ? -1f : 1f);
                // Strafes 2 to 5 m sideways. Closer than 7 m it also steps 3 m back; beyond 18 m
                // it steps 4 m forward.
                var spot = transform.position + side * Random.Range(2f, 5f);
                // Keep firing envelope open: close if too far, back off if pressed.
                if (d < 7f) spot -= toT.normalized * 3f;
                else if (d > 18f) spot += toT.normalized * 4f;
                MoveTo(spot);
            }

            // Telegraphed bursts: bolt back, then fire. Players who know good
            // grunts time their pushes between bursts.
            if (_los)
            {
                // RifleBurst returns true only on the frame the last round of a burst fires.
                if (RifleBurst(.45f)) { AfterBurst(); return; }
            }
            else if (Time.time - _lastSeen > 1.6f)
            {
                _burstLeft = 0; _aimUntil = 0f;
                SetState(State.Advance);
            }
        }

        /// <summary>Telegraphed 3-5 round grunt burst.</summary>
        bool RifleBurst(float telegraph)
        {
            // A new telegraph needs no burst, no telegraph, an elapsed cooldown, ammo, and no
            // reload in progress.
            if (_burstLeft <= 0 && Time.time >= _burstReadyAt && _aimUntil <= 0f && _mag > 0 && _reloadT < 0f)
            {
                _aimUntil = Time.time + telegraph;
                GameAudio.Play3D("boltBack", transform.position + Vector3.up * 1.4f, 0.35f, 2f, 30f, 0.05f);
            }
            if (_aimUntil > 0f && Time.time >= _aimUntil)
            {
                _aimUntil = 0f;
                // The integer Range gives 3 to 5 rounds, capped by the magazine so a burst never
                // overdraws.
                _burstLeft = Mathf.Min(_mag, Random.Range(3, 6));
                _shotInBurst = 0;
                _nextShot = Time.time;
            }
            if (_burstLeft > 0 && Time.time >= _nextShot)
            {
                Shoot();
                _mag--;
                _burstLeft--;
                _nextShot = Time.time + .13f;
                if (_burstLeft == 0) { _burstReadyAt = Time.time + Random.Range(1.1f, 2.2f); return true; }
            }
            return false;
        }

        /// <summary>
        /// Called after each completed rifle burst: an empty magazine forces cover; otherwise, with
        /// the cooldown elapsed, there is a 30% chance of a voluntary break.
        /// </summary>
        void AfterBurst()
        {
            if (_mag <= 0) { TakeCover(mustReload: true); return; }
            // Occasionally break off to cover mid-skirmish.
            if (Time.time >= _nextCoverAt && Random.value < .3f)
                TakeCover(mustReload: false);
        }

        void UpdateReload(float dt)
        {
            // Paused while staggered, so a hit delays the reload.
            if (_reloadT < 0f || _state == State.Stagger) return;
            _reloadT += dt;
            float f = _reloadT / ReloadTime;
            var p = transform.position + Vector3.up * 1.1f;
            // The cues fall at 16%, 66% and 80% of 2.4 s (about 0.38, 1.58 and 1.92 s). Each is
            // gated on the previous one, so they play once and in order.
            if (_reloadCue == 0 && f > .16f) { _reloadCue = 1; GameAudio.Play3D("magOut", p, .55f, 2f, 26f, .05f); }
            if (_reloadCue == 1 && f > .66f) { _reloadCue = 2; GameAudio.Play3D("magIn",  p, .55f, 2f, 26f, .05f); }
            if (_reloadCue == 2 && f > .80f) { _reloadCue = 3; GameAudio.Play3D("boltBack", p, .5f, 2f, 26f, .05f); }
            // Marks the reload idle and refills the magazine.
            if (f >= 1f) { _reloadT = -1f; _mag = RifleMag; }
        }

        /// <summary>Put something between you and them; optionally swap the mag out of sight.</summary>
        void TakeCover(bool mustReload)
        {
            // Sets the earliest time for the next voluntary cover break, 5 to 8 s out.
            _nextCoverAt = Time.time + Random.Range(5f, 8f);
            // FindCover is only tried with a live target. With no spot, a voluntary request is
            // dropped, but a forced reload hides in place by going straight to phase 1.
            bool found = TargetAlive && FindCover(out _coverPos, out _peekPos, out _coverLow, out _hasPeek);
            if (!found && !mustReload) return;
            if (!found) { _coverPos = transform.position; _coverLow = false; _hasPeek = false; }
            _burstLeft = 0; _aimUntil = 0f;
            _coverCycles = 0;
            SetState(State.Cover);
            SetCoverPhase(found ? 0 : 1);
        }

        /// <summary>
        /// Phase 0 paths to the cover point. Phase 1 stops, rolls a hide time and may start a
        /// reload. Phase 2 walks to the peek point for tall cover or simply stands up behind low
        /// cover.
        /// </summary>
        void SetCoverPhase(int phase)
        {
            _coverPhase = phase;
            _phaseTime = 0f;
            if (phase == 0) { MoveTo(_coverPos); return; }
            if (phase == 1)
            {
                if (_agent.isOnNavMesh) _agent.ResetPath();
                _hideFor = Random.Range(.8f, 1.7f);
                _exposedCheck = .3f;
                // Reload while hidden — that's the whole point.
                if (_mag < RifleMag * .6f && _reloadT < 0f) { _reloadT = 0f; _reloadCue = 0; }
            }
            else if (!_coverLow && _hasPeek)
                MoveTo(_peekPos);
        }

        void LeaveCover()
        {
            _crouch = 0f;
            // Returns to firing if the target lives, otherwise to advancing.
            SetState(TargetAlive ? State.Engage : State.Advance);
        }

        void UpdateCover(float dt)
        {
            if (!TargetAlive) { LeaveCover(); return; }
            _phaseTime += dt;

            switch (_coverPhase)
            {
                case 0: // Getting there
                    // The first run to cover is fast (4.8); returning after a peek is slower
                    // (2.6).
                    _agent.speed = _coverCycles > 0 ? 2.6f : 4.8f;
                    _crouch = 0f;
                    // Arrived, or gave up after 4 s; either way, hide where it stands.
                    if ((!_agent.pathPending && _agent.remainingDistance < .35f) || _phaseTime > 4f)
                        SetCoverPhase(1);
                    break;
                case 1: // Hidden
                    _crouch = 1f;
                    _exposedCheck -= dt;
                    if (_exposedCheck <= 0f)
                    {
                        // The first test comes after 0.3 s, then one every 0.4 s.
                        _exposedCheck = .4f;
                        // 1.1 m is the same crouched head height FindCover uses to prove a spot
                        // blocks sight.
                        var eye = transform.position + Vector3.up * 1.1f;
                        bool exposed = !Physics.Linecast(eye, TargetEye, Layers.WorldMask, QueryTriggerInteraction.Ignore);
                        // Visible from the target's eye, not reloading and settled for 0.3 s: the
                        // cover failed, so fight in the open. While reloading the grunt stays put
                        // even when exposed.
                        if (exposed && _reloadT < 0f && _phaseTime > .3f) { LeaveCover(); break; }
                    }
                    // The hide timer only releases the grunt once any reload has finished.
                    if (_reloadT < 0f && _phaseTime > _hideFor)
                    {
                        if (_coverLow || _hasPeek) SetCoverPhase(2);
                        else LeaveCover();   // nowhere to put their head up and shoot
                    }
                    break;
                case 2: // Peek: pop up, fire, duck.
                    _crouch = 0f;
                    _agent.speed = 2.6f;
                    if (_los)
                    {
                        if (RifleBurst(.3f))
                        {
                            _coverCycles++;
                            // An empty magazine always sends it back to hide, where phase 1
                            // restarts the reload. Otherwise it has a 65% chance to repeat while
                            // fewer than three bursts have been fired from this spot. Low cover
                            // drops straight to hiding; tall cover walks back to the cover point
                            // first.
                            if (_mag <= 0 || (_coverCycles < 3 && Random.value < .65f))
                            {
                                if (_coverLow) SetCoverPhase(1);
                                else SetCoverPhase(0);
                            }
                            else LeaveCover();
                        }
                    }
                    else if (_phaseTime > 1.6f)
                        LeaveCover();
                    break;
            }
        }

        /// <summary>
        /// Score nearby nav points by how well they hide us from the target:
        /// roughly in their general direction, blocked at body height.
        /// </summary>
        bool FindCover(out Vector3 cover, out Vector3 peek, out bool low, out bool hasPeek)
        {
            cover = peek = Vector3.zero; low = hasPeek = false;
            Vector3 pos = transform.position, tp = TargetPos, eye = TargetEye;
            Vector3 toT0 = tp - pos; toT0.y = 0f; float dT0 = toT0.magnitude;
            float best = float.MaxValue; bool found = false;
            float offset = Random.Range(0f, 36f);
            for (int ring = 0; ring < 10; ring++)
            {
                Vector3 dir = Quaternion.Euler(0f, offset + ring * 36f, 0f) * Vector3.forward;
                if (!NavMesh.FindClosestEdge(pos + dir * Random.Range(1.5f, 8f), out var e, NavMesh.AllAreas))
                    continue;
                var n = e.position;
                // Rejects edges more than 1.4 m above or below us, or more than 10 m away.
                if (Mathf.Abs(n.y - pos.y) > 1.4f || Vector3.Distance(pos, n) > 10f) continue;
                Vector3 toT = tp - n; toT.y = 0f; float dT = toT.magnitude;
                // Keeps spots between 6 and 34 m from the target.
                if (dT < 6f || dT > 34f) continue;
                Vector3 dn = toT / dT;
                if (CoverClaimed(n)) continue;
                // Did you actually put something in between? Count the obstacle in the compared cell.
                if (!Physics.Raycast(n + Vector3.up * .6f, dn, 1.4f, Layers.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                // Must be blocked at crouched head height (1.1 m) toward the target's eye.
                if (!Physics.Linecast(n + Vector3.up * 1.1f, eye, Layers.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                // Low cover: clear at standing height 1.65 m, so the grunt can stand up and fire
                // over it.
                bool isLow = !Physics.Linecast(n + Vector3.up * 1.65f, eye, Layers.WorldMask, QueryTriggerInteraction.Ignore);
                // Side-of-obstacle nav point for the peek: step beyond the cover.
                Vector3 side = Vector3.zero; bool peekFound = false;
                // For tall cover, tries 1.1 m to one side and then the other. The side point must
                // lie within 0.5 m of the NavMesh and have a clear line at 1.6 m.
                if (!isLow)
                {
                    Vector3 lat = Vector3.Cross(Vector3.up, dn);
                    for (int s = 0; s < 2 && !peekFound; s++)
                    {
                        Vector3 c = n + lat * (s == 0 ? 1.1f : -1.1f);
                        if (NavMesh.SamplePosition(c, out var sh, .5f, NavMesh.AllAreas) &&
                            !Physics.Linecast(sh.position + Vector3.up * 1.6f, eye, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                        { peekFound = true; side = sh.position; }
                    }
                }
                // Prefers near spots about 14 m from the target. It adds 5 when there is no firing
                // position, and 4 when the spot is more than 4 m nearer the target than our
                // current position.
                float score = Vector3.Distance(pos, n) + Mathf.Abs(dT - 14f) * .35f
                            + (isLow || peekFound ? 0f : 5f)  // no firing position at all is last resort
                            + (dT < dT0 - 4f ? 4f : 0f);  // and don't hide by backing away
                if (score < best) { best = score; found = true; cover = n; low = isLow; hasPeek = peekFound; peek = side; }
            }
            return found;
        }

        /// <summary>
        /// Distance compared squared against 1.4 m (1.96). Only enemies currently in the Cover
        /// state count, using their chosen cover point.
        /// </summary>
        bool CoverClaimed(Vector3 c)
        {
            // A point no one else is already hiding at: four grunts piling behind one
            // crate reads as a bug even when each spot alone is sound.
            for (int i = 0; i < All.Count; i++)
            {
                var e = All[i];
                if (e == null || e == this || e._state != State.Cover) continue;
                if ((e._coverPos - c).sqrMagnitude < 1.4f * 1.4f) return true;
            }
            return false;
        }

        // Test hooks: drive the cover/reload behaviour without waiting for a fight to trigger it.
        internal void DebugReloadInPlace() { _mag = 0; _nextCoverAt = Time.time + 5f; _coverPos = transform.position; _coverLow = _hasPeek = false; _burstLeft = 0; _aimUntil = 0f; _coverCycles = 0; SetState(State.Cover); SetCoverPhase(1); }
        /// <summary>
        /// With reload true it empties the magazine first, so TakeCover will hide in place even if
        /// no spot is found.
        /// </summary>
        internal void DebugTakeCover(bool reload) { if (reload) _mag = 0; TakeCover(reload); }

        // ------------------------------------------------------------------
        // Role fire: marksmen lean out slow and take single heavy shots;
        // shotgunners sprint to close range and rip pellet spreads in bursts.
        // ------------------------------------------------------------------
        void UpdateEngageRole(float dt)
        {
            bool sniper = Role == GruntRole.Marksman;
            float d = Vector3.Distance(transform.position, TargetPos);
            // Captured before this frame can start a telegraph, so the glint begins on the
            // following frame.
            bool lined = _aimUntil > 0f;

            // A marksman stays crouched until _standAt, unless it is mid-aim.
            if (sniper && !lined && Time.time >= _standAt) _crouch = 0f; // they know you're there now
            // Marksman: 0 when crouched, 0.6 while aiming standing, 2.4 otherwise. Shotgunners
            // always move at 4.3.
            _agent.speed = sniper ? (lined ? (_crouch > .5f ? 0f : .6f) : (_crouch > .5f ? 0f : 2.4f)) : 4.3f;

            _repath -= dt;
            if (_repath <= 0f)
            {
                _repath = sniper ? Random.Range(2.8f, 4.5f) : Random.Range(.9f, 1.6f);
                var toT = TargetPos - transform.position; toT.y = 0f;
                var toDir = toT.sqrMagnitude > .01f ? toT.normalized : transform.forward;
                var side = Vector3.Cross(Vector3.up, toDir) * (Random.value < .5f ? -1f : 1f);
                var spot = transform.position + side * (sniper ? Random.Range(1f, 3f) : Random.Range(2.5f, 4.5f));
                if (sniper)
                {
                    // At 15 m the marksman moves 9 m away; beyond 38 m it steps 5 m in.
                    if (d < 22f) spot -= toDir * (24f - d);
                    else if (d > 38f) spot += toDir * 5f;
                }
                else if (d > 7f) spot += toDir * Mathf.Min(d - 5f, 7f);
                else if (d < 3.5f) spot -= toDir * 2f;
                MoveTo(spot);
            }

            // Fires only within 1.15 times range: 51.75 m for marksmen, 17.25 m for shotgunners.
            if (_los && d < EngageRange * 1.15f)
            {
                if (Time.time >= _burstReadyAt && _aimUntil <= 0f)
                {
                    _aimUntil = Time.time + (sniper ? .95f : .4f);
                    if (sniper && d > 16f)
                    {
                        // Marksmen get down when they have a clear line to you.
                        _crouch = Physics.Linecast(transform.position + Vector3.up * 1.2f, TargetEye,
                            Layers.WorldMask, QueryTriggerInteraction.Ignore) ? 0f : 1f;
                    }
                    if (sniper && _target == _player) MarksmanAiming?.Invoke(this, .95f);
                    GameAudio.Play3D(sniper ? "boltUp" : "pumpBack",
                        transform.position + Vector3.up * 1.4f, .4f, 2f, sniper ? 60f : 30f, .05f);
                }
                // Optic glint while lining up on the local player.
                if (sniper && lined && _target == _player && _scope != null && Time.time >= _glintAt)
                {
                    _glintAt = Time.time + .18f;
                    var eyeP = _scope.TransformPoint(new Vector3(0, .085f, .25f));
                    var to = _eye != null ? (_eye.position - eyeP).normalized : -transform.forward;
                    SketchFX.WorldFlash(eyeP + to * .05f, to, .6f);
                }
                // The telegraph has elapsed: fire one shot and start the cooldown.
                if (_aimUntil > 0f && Time.time >= _aimUntil)
                {
                    _aimUntil = 0f;
                    // After a shot the marksman stays down for 2.9 s 60% of the time, otherwise
                    // for 0.7 s.
                    if (sniper) { ShootMarksman(); _standAt = Time.time + (Random.value < .6f ? 2.9f : .7f); } // dive back down
                    else ShootShotgun();
                    _burstReadyAt = Time.time + (sniper ? Random.Range(1.6f, 2.6f) : Random.Range(.85f, 1.3f));
                    if (!sniper) GameAudio.Play3D("pumpForward",
                        transform.position + Vector3.up * 1.4f, .45f, 2f, 30f, .05f);
                }
            }
            else if (Time.time - _lastSeen > (sniper ? 3f : 1.4f))
            {
                _aimUntil = 0f;
                SetState(State.Advance);
            }
        }

        /// <summary>Player-scale motion reads: movement, slide and air punish the aim.</summary>
        float MovementPenalty()
        {
            float p = 1f;
            if (_target == _player && _playerMotor != null)
            {
                if (_playerMotor.Sliding || _playerMotor.Sprinting) p *= .55f;
                else if (_playerMotor.MoveAmount > .3f) p *= .8f;
                if (_playerMotor.Crouching && !_playerMotor.Sliding) p *= .85f;
                if (!_playerMotor.Grounded) p *= .7f;
            }
            else if (_target.Velocity.magnitude > 2f) p *= .8f;
            return p;
        }

        void ShootMarksman()
        {
            if (_body.muzzle == null || !TargetAlive) return;
            var origin = _body.muzzle.position;
            var aimAt = _target.AimPoint;
            float d = Vector3.Distance(origin, aimAt);
            // Hit chance is .72 at 10 m or less and .42 at 45 m or more, so .57 at 27.5 m before
            // the motion penalty. Waves add up to 25%, reached at wave 14.
            float hit = Mathf.Lerp(.72f, .42f, Mathf.InverseLerp(10f, 45f, d)) * MovementPenalty()
                      * (1f + Mathf.Min(.25f, (_wave - 1) * .02f));
            // Deals 16 to 21 damage to the local player and 22 to 30 to anyone else, with a tight
            // miss spread and a wider tracer.
            FireRound(origin, aimAt, d, hit, _target == _player ? Random.Range(16f, 21f) : Random.Range(22f, 30f), .02f, 1.5f);
            GameAudio.Play3D("dmr", origin, .9f, 6f, 140f, .05f);
            SketchFX.WorldFlash(origin, _eye != null ? (_eye.position - origin).normalized : -transform.forward, 1.3f);
            _body.Flinch(-transform.forward, .25f);
        }

        void ShootShotgun()
        {
            if (_body.muzzle == null || !TargetAlive) return;
            var origin = _body.muzzle.position;
            var aimAt = _target.AimPoint;
            float d = Vector3.Distance(origin, aimAt);
            bool player = _target == _player;
            // At 10 m (halfway from 4 to 16) the hit chance is .515 before the motion penalty, and
            // the player takes 11.5 damage.
            float hit = Mathf.Lerp(.88f, .15f, Mathf.InverseLerp(4f, 16f, d)) * MovementPenalty();
            float dmg = Mathf.Lerp(player ? 20f : 30f, 3f, Mathf.InverseLerp(4f, 16f, d));
            // Pellets after the first pass zero damage, so FireRound sends them down its miss
            // branch: they only draw spread tracers and impacts.
            for (int i = 0; i < 3; i++) // 3 pellets; only the first rolls to hit.
                FireRound(origin, aimAt, d, i == 0 ? hit : 0f, i == 0 ? dmg : 0f, .06f, 1f);
            GameAudio.Play3D("shotgun", origin, .95f, 5f, 90f, .05f);
            SketchFX.WorldFlash(origin, _eye != null ? (_eye.position - origin).normalized : -transform.forward, 1.5f);
            _body.Flinch(-transform.forward, .35f);
        }

        /// <summary>Shared round resolution: hit damage to our target, or a spread miss line.</summary>
        void FireRound(Vector3 muzzle, Vector3 target, float dist, float chance, float damage,
                       float missSpread, float tracerWidth)
        {
            var dir = (target - muzzle).normalized;
            Vector3 tip;
            // Hits on the local player end the tracer just short of them; on others, at the body.
            bool honest = _target == _player;
            if (damage > 0f && Random.value < chance)
            {
                // On the local player the tracer stops short, by up to 2.5 m or half the distance
                // when nearer than 5 m, with 0.35 m of jitter; other targets get the tracer at the
                // body.
                tip = honest
                    ? target - dir * Mathf.Min(2.5f, dist * .5f) + Random.insideUnitSphere * .35f
                    : target + Random.insideUnitSphere * .15f;
                _target.TakeHit(damage, muzzle, this);
                if (!honest) SketchFX.InkHit(tip, -dir, dir, false);
            }
            else
            {
                // Offsets the direction perpendicular to the aim by .4 to 1.6 times the spread
                // plus .02, at a random angle around the aim axis.
                var spread = Quaternion.AngleAxis(Random.Range(0f, 360f), dir)
                             * Vector3.Cross(dir, Vector3.up).normalized * Random.Range(missSpread * .4f, missSpread * 1.6f + .02f);
                var shotDir = (dir + spread).normalized;
                tip = muzzle + shotDir * 140f;
                // A miss ends on the first world surface within 140 m, or in empty air at 140 m.
                if (Physics.Raycast(muzzle, shotDir, out var miss, 140f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                {
                    tip = miss.point;
                    SketchFX.Impact(miss.point, miss.normal, shotDir, miss.collider);
                }
            }
            if (_eye != null)
            {
                var seg = tip - muzzle; float len = seg.magnitude;
                if (len > .01f)
                {
                    // Project the local player onto the segment actually flown (muzzle→tip),
                    // not infinite rays through the line — otherwise a miss to one side
                    // whizzes players who were never near the bullet's path.
                    float s = Mathf.Clamp(Vector3.Dot(_eye.position - muzzle, seg / len), 0f, len);
                    Vector3 closest = muzzle + seg / len * s;
                    // Short-lived segment near the muzzle is where they were standing
                    // when we fired, not where a dodge can have moved them.
                    if ((closest - _eye.position).magnitude < 2f && s > 3f) GameAudio.Play3D("whizz", closest, .7f, 1f, 10f, .05f);
                }
            }
            SketchFX.Tracer(muzzle, tip, tracerWidth);
        }

        /// <summary>
        /// Fires one rifle round. Hit chance is .6 at 6 m or less and .12 at 35 m or more. At 20 m,
        /// a walking player on the second shot at wave 1 gives .368 × .8 ≈ .29.
        /// </summary>
        void Shoot()
        {
            if (_body.muzzle == null || !TargetAlive) return;
            var origin = _body.muzzle.position;
            var aimAt = _target.AimPoint;
            float dist = Vector3.Distance(origin, aimAt);

            bool player = _target == _player;
            float hitChance = Mathf.Lerp(.6f, .12f, Mathf.InverseLerp(6f, 35f, dist));
            if (player && _playerMotor != null)
            {
                // Every dodge you string together is a shot they miss.
                if (_playerMotor.Sliding || _playerMotor.Sprinting) hitChance *= .55f;
                else if (_playerMotor.MoveAmount > .3f) hitChance *= .8f;
                if (_playerMotor.Crouching && !_playerMotor.Sliding) hitChance *= .85f;
                if (!_playerMotor.Grounded) hitChance *= .7f;
            }
            else if (_target.Velocity.magnitude > 2f) hitChance *= .8f;
            // First shot of a burst is the warning one: half as likely to hit.
            if (_shotInBurst == 0) hitChance *= .5f;
            // Waves add 3% each, capped at 30% from wave 11.
            hitChance *= 1f + Mathf.Min(.3f, (_wave - 1) * .03f);

            // Counted after the roll, so only the burst's first round uses the halved chance.
            _shotInBurst++;

            var dir = (aimAt - origin).normalized;
            Vector3 tip;
            if (Random.value < hitChance)
            {
                if (player)
                {
                    tip = aimAt - dir * Mathf.Min(2.5f, dist * .5f) + Random.insideUnitSphere * .35f;
                    // A hit deals 6 to 9 damage to the local player, and 9 to 13 to other targets
                    // below.
                    _target.TakeHit(Random.Range(6f, 9f), origin, this);
                }
                else
                {
                    // Grunt on grunt: the hit lands on the body.
                    tip = aimAt + Random.insideUnitSphere * .15f;
                    _target.TakeHit(Random.Range(9f, 13f), origin, this);
                    SketchFX.InkHit(tip, -dir, dir, false);
                }
            }
            else
            {
                // A miss bends the shot by .035 to .09 of a unit, perpendicular to the aim.
                var spread = Quaternion.AngleAxis(Random.Range(0f, 360f), dir) * Vector3.Cross(dir, Vector3.up).normalized * Random.Range(.035f, .09f);
                var shotDir = (dir + spread).normalized;
                tip = origin + shotDir * 120f;
                if (Physics.Raycast(origin, shotDir, out var miss, 120f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                {
                    tip = miss.point;
                    SketchFX.Impact(miss.point, miss.normal, shotDir, miss.collider);
                }
            }
            if (_eye != null)
            {
                var seg = tip - origin; float len = seg.magnitude;
                if (len > .01f)
                {
                    float s = Mathf.Clamp(Vector3.Dot(_eye.position - origin, seg / len), 0f, len);
                    Vector3 closest = origin + seg / len * s;
                    if ((closest - _eye.position).magnitude < 2f && s > 3f) GameAudio.Play3D("whizz", closest, .7f, 1f, 10f, .05f);
                }
            }
            SketchFX.Tracer(origin, tip, 1.3f);
            // Face the flash toward the local player, or back along the firing
            // direction when there is no camera.
            var flashTo = _eye != null ? (_eye.position - origin).normalized : -dir;
            SketchFX.WorldFlash(origin, flashTo, 1f);
            GameAudio.Play3D("enemyShot", origin, .95f, 5f, 90f, .05f);
            _body.Flinch(-transform.forward, .12f);
        }

        // ------------------------------------------------------------------
        // Chase & attack (melee)
        // ------------------------------------------------------------------
        void UpdateChase(float dt)
        {
            _agent.speed = 6.7f;
            _repath -= dt;
            if (!TargetAlive)
            {
                // No target: wander to a random map point every 3 s.
                if (_repath <= 0f) { _repath = 3f; MoveTo(RandomOpenPoint()); }
                return;
            }
            if (_repath <= 0f) { _repath = .2f; MoveTo(TargetPos); }

            if (Vector3.Distance(transform.position, TargetPos) < 2.3f)
            {
                _agent.isStopped = true;
                _attackT = 0f;
                _attackHit = false;
                SetState(State.Attack);
            }
        }

        /// <summary>
        /// A swing lasts 1.05 s. The sound plays at 30%, and the single damage check runs at 50%
        /// (about 0.53 s).
        /// </summary>
        void UpdateAttack(float dt)
        {
            float prev = _attackT;
            _attackT += dt / 1.05f;
            if (prev < .3f && _attackT >= .3f)
                GameAudio.Play3D("swing", transform.position + Vector3.up * 1.5f, .8f, 2f, 25f, .05f);

            if (!_attackHit && _attackT >= .5f)
            {
                _attackHit = true;
                var toT = TargetPos - transform.position; toT.y = 0f;
                // The hit lands only within 2.8 m and within about 69.5 degrees of facing (a dot
                // product above .35), so stepping aside mid-swing dodges it.
                if (TargetAlive && toT.magnitude < 2.8f && Vector3.Dot(transform.forward, toT.normalized) > .35f)
                {
                    bool player = _target == _player;
                    // 24 damage to the local player, 34 to others. The player is also knocked back
                    // 5 units horizontally and 2.5 up.
                    _target.TakeHit(player ? 24f : 34f, transform.position + Vector3.up * 1.5f, this);
                    if (player)
                    {
                        if (_playerMotor != null) _playerMotor.AddImpulse(toT.normalized * 5f + Vector3.up * 2.5f);
                        GameAudio.Play2D("melee", .9f, .04f, 1f);
                    }
                    else GameAudio.Play3D("melee", _target.AimPoint, .8f, 3f, 30f, .05f);
                }
            }

            // Swing done: restart the agent and chase again; in range, that chase immediately
            // starts the next swing.
            if (_attackT >= 1f)
            {
                _attackT = 0f;
                _agent.isStopped = false;
                SetState(State.Chase);
            }
        }

        /// <summary>
        /// Treats the map Rect's x and y as world x and z at height 0. MoveTo then snaps to the
        /// NavMesh within 4 m or ignores the point.
        /// </summary>
        static Vector3 RandomOpenPoint()
        {
            var b = Game.GameDirector.MapBounds;
            return new Vector3(Random.Range(b.xMin, b.xMax), 0f, Random.Range(b.yMin, b.yMax));
        }

        /// <summary>
        /// Does nothing when off the NavMesh or when no NavMesh lies within 4 m of p, leaving any
        /// previous destination in place.
        /// </summary>
        void MoveTo(Vector3 p)
        {
            if (!_agent.isOnNavMesh) return;
            if (NavMesh.SamplePosition(p, out var hit, 4f, NavMesh.AllAreas))
                _agent.SetDestination(hit.position);
        }

        void UpdateFacing(float dt)
        {
            Vector3 look;
            // Faces the target while engaging, attacking, staggering, anywhere in cover except the
            // first run to it, and when chasing within 6 m. Otherwise it faces its movement, or
            // holds its heading when nearly still.
            bool lockToTarget =
                (TargetAlive && (_state == State.Engage || _state == State.Attack || _state == State.Stagger))
                || (_state == State.Cover && TargetAlive && (_coverPhase == 0 && _coverCycles <= 0 ? false : true))
                || (_state == State.Chase && TargetAlive && Vector3.Distance(transform.position, TargetPos) < 6f);
            if (lockToTarget)
                look = TargetPos - transform.position;
            else
                look = _agent.velocity.sqrMagnitude > .2f ? _agent.velocity : transform.forward;

            look.y = 0f;
            // Skips a near-zero look vector, which LookRotation cannot use.
            if (look.sqrMagnitude < .001f) return;

            float want = Quaternion.LookRotation(look).eulerAngles.y;
            // Slower turning during a swing (240 degrees per second instead of 420) gives a dodge
            // window.
            float rate = _state == State.Attack ? 240f : 420f;
            float before = _yaw;
            _yaw = Mathf.MoveTowardsAngle(_yaw, want, rate * dt);
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
            float raw = Mathf.DeltaAngle(before, _yaw) / dt;
            // Exponential smoothing. At 60 fps the blend factor is 1 - e^-0.2 ≈ 0.18 per frame.
            _turnRate = Mathf.Lerp(_turnRate, raw, 1f - Mathf.Exp(-dt * 12f));
        }

        /// <summary>
        /// Turns a fast pivot while standing into sideways foot motion for the pose. At 200 degrees
        /// per second the amount is 1.2, clamped to 1.1; below about 41.7 degrees per second it
        /// stays under .25 and returns zero.
        /// </summary>
        Vector3 TurnShuffle()
        {
            // Only when planted: pivoting in place, not shuffling while running.
            if (_crouch > .5f || _agent.velocity.sqrMagnitude > 1f) return Vector3.zero;
            float amt = Mathf.Clamp(Mathf.Abs(_turnRate) * .006f, 0f, 1.1f);
            if (amt < .25f) return Vector3.zero;
            return Vector3.right * Mathf.Sign(_turnRate) * amt;
        }

        /// <summary>
        /// Builds the pose for this frame from movement, state, crouch and reload progress, aims
        /// the head and gun at the target, and plays footsteps.
        /// </summary>
        void AnimateBody(float dt)
        {
            // Aiming applies only to grunts that are engaging, staggered, peeking, or returning to
            // cover after a burst. Attack is kept at least .001 so the first frame of a swing
            // still counts.
            var pose = new Mannequin.Pose
            {
                localVelocity = transform.InverseTransformDirection(_agent.velocity) + TurnShuffle(),
                aiming = type == EnemyType.Grunt && TargetAlive
                         && (_state == State.Engage || _state == State.Stagger
                             || (_state == State.Cover && (_coverPhase == 2 || (_coverPhase == 0 && _coverCycles > 0)))),
                attack = _state == State.Attack ? Mathf.Max(0.001f, _attackT) : 0f,
                crouch = _crouch,
                reloading = _reloadT >= 0f,
                reload = _reloadT / ReloadTime
            };

            if (TargetAlive)
            {
                // The target's eye relative to a point 1.6 m up our body. The horizontal distance
                // is floored at 0.1 m, so a target overhead does not give an undefined pitch.
                var local = transform.InverseTransformPoint(TargetEye) - new Vector3(0f, 1.6f, 0f);
                float flat = new Vector2(local.x, local.z).magnitude;
                pose.aimPitch = Mathf.Atan2(local.y, Mathf.Max(flat, .1f)) * Mathf.Rad2Deg;
                pose.headPitch = pose.aimPitch;
                pose.headYaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            }

            _body.Animate(pose, dt);
            // Footsteps are heard only within 26 m of the camera. Rushers step at .8; grunts go
            // from .22 at 1 m/s to .55 at 4.8 m/s, halved when crouched.
            if (_body.ConsumeFootfall() && _eye != null)
            {
                var fp = transform.position;
                if ((fp - _eye.position).sqrMagnitude < 26f * 26f)
                {
                    float spd = _agent.velocity.magnitude;
                    float vol = type == EnemyType.Rusher ? .8f
                        : Mathf.Lerp(.22f, .55f, Mathf.InverseLerp(1f, 4.8f, spd));
                    if (_crouch > .5f) vol *= .5f;
                    GameAudio.Play3D("step", fp + Vector3.up * .05f, vol, 1.5f, 24f, .12f);
                }
            }
        }

        // ------------------------------------------------------------------
        // Damage & death
        // ------------------------------------------------------------------
        public bool TakeDamage(float amount, Vector3 point, Vector3 dir, Hitbox part, float force, ICombatant attacker = null)
        {
            if (IsDead) return false;
            if (attacker != null && attacker != (ICombatant)this && IsTeammate(attacker)) return false; // team FFA: squadmates don't hurt each other
            // For example, a 40-point hit during the fade-in removes 20.
            if (_state == State.Spawning) amount *= .5f;   // can't shoot back yet
            Health -= amount;
            _hitsTaken++;
            if (attacker != null && attacker != (ICombatant)this)
            {
                _lastAttacker = attacker;
                _lastAttackedAt = Time.time;
                // In free-for-all a hit from a new, living attacker switches the target at once
                // and holds it 1.5 s before rescoring.
                if (FreeForAll && _target != attacker && attacker.IsAlive)
                {
                    _target = attacker;             // grudge
                    _retarget = 1.5f;
                }
            }
            _lastSeen = Time.time;
            // Uses TargetPos, which is the attacker's position when a grudge just switched the
            // target.
            _lastKnown = TargetPos; // fresh intel even through a wall: they know someone hurt them

            // 30 damage flinches at strength 1; the result is clamped to the range .4 to 1.6.
            _body.Flinch(dir, Mathf.Clamp(amount / 30f, .4f, 1.6f), true);

            if (Health <= 0f)
            {
                Die(point, dir, part, force, attacker);
                return true;
            }

            // Riflemen: hurt bad with their head up means get down now.
            if (type == EnemyType.Grunt && Role == GruntRole.Rifleman && TargetAlive)
            {
                // An engaging rifleman below 70% health, with the cover cooldown elapsed, breaks
                // for cover 70% of the time. One hidden in cover (not reloading) with a firing
                // position pops out to return fire.
                if (_state == State.Engage && Health < maxHealth * .7f && Time.time >= _nextCoverAt && Random.value < .7f)
                    TakeCover(mustReload: false);
                else if (_state == State.Cover && _coverPhase == 1 && _reloadT < 0f && (_coverLow || _hasPeek))
                    SetCoverPhase(2);
            }

            // Flinch out of whatever they were doing — hits should feel like hits.
            if (_state != State.Spawning && _state != State.Attack)
            {
                // Staggers on hits of 35 or more, or on every fourth hit. A hit during Stagger
                // keeps the original resume state, so chained staggers return to what the enemy
                // was doing before.
                if (amount >= 35f || _hitsTaken % 4 == 0)
                {
                    _resumeState = _state == State.Stagger ? _resumeState : _state;
                    _agent.isStopped = true;
                    _burstLeft = 0;
                    SetState(State.Stagger);
                }
            }

            // A grunt hit while still advancing switches to firing.
            if (type == EnemyType.Grunt && _state == State.Advance && TargetAlive)
                SetState(State.Engage);

            return false;
        }

        /// <summary>
        /// Marks the enemy dead and leaves All, turns the body into a ragdoll and throws the
        /// weapon. It then plays death effects and sounds, raises Died and starts the erase.
        /// </summary>
        void Die(Vector3 point, Vector3 dir, Hitbox part, float force, ICombatant killer)
        {
            IsDead = true;
            // Leaving All at once keeps the corpse out of targeting and cover checks.
            All.Remove(this);
            bool head = part != null && part.isHead;
            var vel = _agent.velocity;
            // The agent is disabled before the ragdoll; its velocity was read just above so the
            // body keeps its momentum.
            _agent.enabled = false;
            // Stops SketchIn if the enemy dies mid-fade; EraseAway is started after this, so it
            // survives.
            StopAllCoroutines();
            // Forces the body fully visible, e.g. when killed during the fade-in.
            _body.SetErase(0f);

            var rb = part != null ? part.GetComponent<Rigidbody>() : null;
            // Impulse along the hit direction at 1.6 times the force for headshots and 1.2
            // otherwise, plus a quarter of the force upward.
            _body.Ragdoll(vel, rb, dir * force * (head ? 1.6f : 1.2f) + Vector3.up * force * .25f, point);

            // Rifle drops free and tumbles away.
            if (_body.weaponSocket != null)
            {
                var w = _body.weaponSocket.gameObject;
                // Detached keeping its world pose, given a box collider and a 3 kg body, and
                // destroyed after 8 s, independently of the corpse.
                w.transform.SetParent(null, true);
                w.layer = 8;
                var box = w.AddComponent<BoxCollider>();
                box.size = new Vector3(.06f, .12f, .8f);
                box.center = new Vector3(0f, -.02f, .05f);
                var rbW = w.AddComponent<Rigidbody>();
                rbW.mass = 3f;
                rbW.linearVelocity = vel + dir * 1.5f + Vector3.up;
                rbW.angularVelocity = Random.insideUnitSphere * 4f;
                Object.Destroy(w, 8f);
            }

            // Counts as the player's kill only when the killer is the PlayerHealth found at Init.
            bool playerKill = killer != null && killer == (ICombatant)_player;
            if (!ErasedOut)
                SketchFX.InkBurst(point, head ? 1.3f : 1f);
            GameAudio.Play3D("crumple", point, .8f, 3f, 40f, .05f);
            if (playerKill)
            {
                GameAudio.Play2D("kill", .8f, .08f, 1f);
                if (head)
                {
                    GameAudio.Play2D("headshot", .6f, .04f, 1f);
                    // Impact flash on a headshot kill. Off in settings = off here too.
                    if (GameSettings.ImpactFrames) SketchGlobals.ImpactFlash = .9f;
                }
            }
            // Raised after the effects and before the erase; killer may be null.
            Died?.Invoke(this, killer, head);

            StartCoroutine(EraseAway());
        }

        /// <summary>
        /// Waits 2.8 s, erases over about 1.15 s with crumbs on roughly half the frames, then
        /// destroys the object; OnDestroy's removal finds nothing left to remove.
        /// </summary>
        IEnumerator EraseAway()
        {
            yield return new WaitForSeconds(2.8f);
            GameAudio.Play3D("erase", _body.CenterOfMass, .7f, 3f, 35f, .05f);
            float t = 0f;
            while (t < 1f)
            {
                t += Time.deltaTime / 1.15f;
                float e = Ease.InOut(t);
                _body.SetErase(e);
                if (Random.value < .5f)
                    SketchFX.EraseCrumbs(_body.CenterOfMass, .6f, 3);
                yield return null;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Spawning is held only by SketchIn; Update has no case for it.
        /// </summary>
        enum State { Spawning, Advance, Engage, Chase, Attack, Stagger, Cover }
    }
}
