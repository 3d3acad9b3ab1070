/*
 * Offers and plays a scripted rear takedown. While no move is playing, Update scans the enemy list
 * for the nearest enemy that is in reach, behind and unaware of the player, and has an open spot
 * behind it. It picks a move for that enemy, shows the prompt and calls Begin when the takedown
 * input is pressed. Begin freezes the victim, builds a TakedownScene in the victim's yaw frame,
 * hides and freezes the player and starts the cinematic. LateUpdate then advances the move clock,
 * fires the kill once, poses both bodies and drives an orbiting camera. After the move's Duration,
 * the player is teleported to the actor's spot and the camera eases back over ReturnTime; Restore
 * puts back the saved player, camera, input and HUD state whether the move finished or was
 * aborted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Graphite.AI;
using Graphite.Rendering;
using Graphite.UI;

namespace Graphite.Game
{
    /// <summary>
    /// Animated takedowns. When the player stands behind an unaware enemy
    /// within reach, a prompt offers the kill. The player is hidden and held
    /// still, an actor plays the move on the victim, then the player is put
    /// where the actor stood and play goes on.
    /// </summary>
    [DefaultExecutionOrder(60)]
    public class Takedown : MonoBehaviour
    {
        /// <summary>
        /// Horizontal distance from enemy to player allowed for an offer. The current candidate
        /// gets 0.15 more, so standing near the edge does not make the prompt flicker. Camera
        /// variant 2 also uses this value as its shot distance.
        /// </summary>
        public const float Reach       = 1.9f;
        /// <summary>
        /// Largest height gap between the player's and the enemy's feet, in either direction.
        /// </summary>
        public const float MaxRise     = 0.70f;
        /// <summary>
        /// Half-angle in degrees around the enemy's back direction inside which the player must
        /// stand. The current candidate gets 6 degrees more.
        /// </summary>
        public const float RearCone    = 70f;
        /// <summary>
        /// Seconds after the move's Duration during which the camera eases back to first person. It
        /// also serves as the width of the actor's fade band, the blend time for shot distance and
        /// the end of the HUD fade-in.
        /// </summary>
        public const float ReturnTime  = 0.60f;
        public const float OutTime     = 1.0f;
        /// <summary>
        /// Camera-to-head distance, plus 0.05, below which the actor is fully erased.
        /// </summary>
        const float GrabDistance = 0.5f;

        /// <summary>
        /// Debug: pose the move at this time instead of running its clock.
        /// </summary>
        internal static float? DebugTime;
        /// <summary>
        /// Hook that may replace the final camera position and rotation just before they are
        /// applied.
        /// </summary>
        internal static Func<Vector3, Quaternion, (Vector3 pos, Quaternion rot)> DebugCamera;
        /// <summary>
        /// Worst hand separation seen at posed frames through the move.
        /// </summary>
        internal float MaxHandMiss;
        /// <summary>
        /// Debug: offer this move instead of the next one in the queue.
        /// </summary>
        internal static string ForceMove;
        /// <summary>
        /// One rendered frame of the game camera while the move was playing, and
        /// the frame time it was sampled with.
        /// </summary>
        internal struct CamSample
        {
            public float dt;      // unscaled frame time
            public float camDt;   // the dt the smoothers are given
            /// <summary>
            /// The move clock _t when this frame was sampled.
            /// </summary>
            public float moveT;
            public float fov;
            public Vector3 pos;
            public Quaternion rot;
        }

        /// <summary>
        /// Supplies the player, motor, camera, weapon holder, HUD, pause flag and phase; most
        /// methods read it through a local copy.
        /// </summary>
        GameDirector _d;
        TakedownPrompt _prompt;
        /// <summary>
        /// The enemy currently offered. Its move is chosen only when this changes, so the prompt
        /// text stays fixed while the same enemy stays in focus.
        /// </summary>
        EnemyAI _candidate;
        MoveInfo _candidateMove;
        /// <summary>
        /// Id of the last move begun; it is passed to TakedownMoves.Next when the next move is
        /// picked.
        /// </summary>
        string _lastMoveId;
        /// <summary>
        /// Each enemy's position at the previous scan, used to tell whether it moved since. Cleared
        /// once it holds more than 64 entries.
        /// </summary>
        readonly Dictionary<EnemyAI, Vector3> _lastPos = new Dictionary<EnemyAI, Vector3>();

        // Actor.
        Mannequin   _actor;
        /// <summary>
        /// Knife and other props shown by the moves; created with the actor and hidden outside a
        /// move.
        /// </summary>
        TakedownProps _props;

        // Play state.
        bool _playing, _killed, _returning;
        /// <summary>
        /// The move being played, with its scene, its victim, the clock, the clock's previous-frame
        /// value and the chosen camera variant (0, 1 or 2). The clock pair bounds each frame's
        /// event window and detects the frame that crosses KillTime.
        /// </summary>
        TakedownMove _move;
        TakedownScene _sc;
        EnemyAI _victim;
        float _t, _prevT;
        int _variant;

        // Camera while playing.
        const float SettleTime = 1.30f;
        /// <summary>
        /// Largest yaw speed in degrees per second for the smoothed camera.
        /// </summary>
        const float MaxTurn    = 80f;
        /// <summary>
        /// The closing shot: azimuth in degrees around the victim (0 is in front of it), elevation
        /// in degrees and distance in metres.
        /// </summary>
        const float EndAz      = 155f;
        const float EndEl      = 7f;
        const float EndDist    = 1.75f;
        /// <summary>
        /// First-person camera pose and field of view captured at Begin; the camera starts from
        /// this shot.
        /// </summary>
        Vector3 _eyePos;
        Quaternion _eyeRot;
        float _eyeFov;
        Vector3 _camPos, _camVel;
        Vector3 _look, _lookVel;
        float _yaw, _pitch, _yawVel, _pitchVel;
        float _camDist, _camDistVel;
        /// <summary>
        /// The starting shot's azimuth, elevation and distance in the victim's frame, set by
        /// ChooseCamera and read by Framing.
        /// </summary>
        float _az0, _el0, _dist0;
        /// <summary>
        /// Mirror sign applied to the local x axis of every shot direction; +1 or -1 once chosen.
        /// </summary>
        float _side = 1f;
        /// <summary>
        /// Set by ChooseCamera. Until it is set, UpdateCamera and the actor fade do nothing.
        /// </summary>
        bool  _camInit;
        /// <summary>
        /// Filled only while RecordCamera is set, and cleared at each Begin.
        /// </summary>
        internal readonly List<CamSample> CameraLog = new List<CamSample>();
        internal static bool RecordCamera;

        // End-of-move state to restore.
        float _endYaw, _endPitch;
        /// <summary>
        /// True once BeginReturn has teleported the player and computed the end yaw and pitch.
        /// </summary>
        bool  _endKnown;
        /// <summary>
        /// Player settings captured at Begin and written back by Restore.
        /// </summary>
        bool  _savedInvuln, _savedFrozen, _savedLook;
        /// <summary>
        /// The player's child named Body, hidden during the move. The flags record what this
        /// component changed, so Restore undoes only that.
        /// </summary>
        GameObject _fpBody;
        bool _fpBodyWasActive, _hidHolder, _hudFaded;
        /// <summary>
        /// Last SketchGlobals.DrawnFrame the move was posed on; -1 makes the first frame pose.
        /// </summary>
        int  _lastPosed = -1;

        /// <summary>
        /// Which body and hand produced the latest new worst hand miss, and at what move time.
        /// </summary>
        internal string MissNote = "";

        /// <summary>Tightest room seen, as a fraction of the wanted camera distance.</summary>
        internal float MinCameraClearance = 99f;

        /// <summary>
        /// One line per move, ending with "| done" or "| aborted" once restored.
        /// </summary>
        internal string LastLog = "";

        /// <summary>
        /// Set in Awake by the most recent instance; cleared in OnDestroy only if it still points
        /// at this one.
        /// </summary>
        public static Takedown I { get; private set; }

        /// <summary>
        /// Adds the component to the host unless it already has one. A null host is ignored.
        /// </summary>
        public static void Ensure(GameObject host)
        {
            if (host != null && host.GetComponent<Takedown>() == null)
                host.AddComponent<Takedown>();
        }

        public static bool Playing => I != null && I._playing;
        internal EnemyAI Candidate     => _candidate;
        /// <summary>
        /// Null when there is no candidate move.
        /// </summary>
        internal string  CandidateMove => _candidateMove == null ? (string)null : _candidateMove.id;
        internal float   PromptAlpha   => _prompt != null ? _prompt.Alpha : 0f;
        internal TakedownMove CurrentMove => _move;
        internal TakedownScene CurrentScene => _sc;
        internal float MoveTime => _t;
        internal int   CameraVariant => _variant;
        internal float CameraSide    => _side;

        void Awake()
        {
            I = this;
            // A director on the same object is preferred to the global one.
            _d = GetComponent<GameDirector>() ?? GameDirector.I;
        }

        void Start()
        {
            var go = new GameObject("Takedown Prompt");
            go.transform.SetParent(transform, false);
            // The prompt is a child object, so it shares this object's lifetime.
            _prompt = go.AddComponent<TakedownPrompt>();
        }

        void OnDisable()
        {
            // Disabling mid-move aborts it, so the player is not left hidden and frozen.
            if (_playing) Restore(aborted: true);
            GInput.TakedownAvailable = false;
        }

        void OnDestroy()
        {
            if (I == this) I = null;
            // The actor is a separate root object, so it has to be destroyed explicitly.
            if (_actor != null) Destroy(_actor.gameObject);
        }

        // ===== Candidate =======================================================

        bool CanTakedown()
        {
            // Gate for offering a takedown: a full player rig, a combat or intermission phase, no
            // pause, death, cinematic, open chat or disabled input, and a grounded, unfrozen
            // player with a visible, active holder that is not holding a grenade.
            var d = _d; if (d == null || d.Player == null || d.Motor == null || d.PCam == null || d.Holder == null) return false;
            if (d.CurrentPhase != GameDirector.Phase.Combat && d.CurrentPhase != GameDirector.Phase.Intermission) return false;
            if (d.Paused || d.Player.Dead || d.PCam.InCinematic || ChatBox.IsOpen || !GInput.Enabled) return false;
            if (d.Motor.Frozen || !d.Motor.Grounded || d.Holder.Hidden || !d.Holder.gameObject.activeInHierarchy) return false;
            if (d.Holder.Current != null && d.Holder.Current.HoldingGrenade) return false;
            return true;
        }
        /// <summary>
        /// Debug text naming each CanTakedown condition that currently fails, plus the enemy count.
        /// The phase is always printed, since it only fails outside combat and intermission.
        /// </summary>
        internal string WhyNot()
        {
            var d = _d;
            if (d == null) return "no director";
            if (d.Player == null || d.Motor == null || d.PCam == null || d.Holder == null) return "no player rig";
            var sb = new System.Text.StringBuilder();
            sb.Append("phase ").Append(d.CurrentPhase);
            if (d.Paused) sb.Append(" paused");
            if (d.Player.Dead) sb.Append(" dead");
            if (d.PCam.InCinematic) sb.Append(" in-cinematic");
            if (ChatBox.IsOpen) sb.Append(" chat");
            if (!GInput.Enabled) sb.Append(" input-off");
            if (d.Motor.Frozen) sb.Append(" frozen");
            if (!d.Motor.Grounded) sb.Append(" airborne");
            if (d.Holder.Hidden) sb.Append(" holder-hidden");
            if (!d.Holder.gameObject.activeInHierarchy) sb.Append(" holder-off");
            if (d.Holder.Current != null && d.Holder.Current.HoldingGrenade) sb.Append(" grenade");
            sb.Append(" enemies ").Append(EnemyAI.All.Count);
            return sb.ToString();
        }

        void Update()
        {
            // While a move plays, LateUpdate drives everything and no candidate is searched for.
            if (_playing) return;

            EnemyAI found = null;
            // When the gate fails, found stays null, which clears the candidate, the prompt and
            // the input flag below.
            if (CanTakedown()) found = FindCandidate();

            // New candidate: pick its move. Keep it until focus changes.
            if (found != _candidate)
            {
                // ForceMove overrides the queue. Otherwise Next is given the last move begun.
                _candidate = found;
                _candidateMove = found != null
                    ? (ForceMove != null ? TakedownMoves.Get(ForceMove) : TakedownMoves.Next(_lastMoveId))
                    : null;
            }
            // Tells the input layer a takedown can be pressed this frame.
            GInput.TakedownAvailable = _candidate != null;

            if (_prompt != null)
                _prompt.Show(_candidate != null, _candidateMove != null ? _candidateMove.displayName : "");

            // Begins with the move already shown in the prompt.
            if (_candidate != null && GInput.TakedownPressed)
                Begin(_candidate, _candidateMove);
        }

        EnemyAI FindCandidate()
        {
            // Keeps the passing enemy with the smallest horizontal range. Each test can skip an
            // enemy, so the order only affects cost.
            var d = _d;
            var pos = d.Player.transform.position;
            // Line-of-sight checks start 1.10 above the player's feet.
            var eye = pos + Vector3.up * 1.10f;

            EnemyAI best = null;
            float bestDist = float.MaxValue;

            var all = EnemyAI.All;
            for (int i = 0; i < all.Count; i++)
            {
                var e = all[i];
                if (e == null || e.IsDead) continue;

                // Whether it moved since the last look.
                var epos = e.transform.position;
                // A squared distance of 0.0004 is 2 cm. An enemy seen for the first time counts as
                // not moved.
                bool moved = _lastPos.TryGetValue(e, out var prev) && (epos - prev).sqrMagnitude > 0.0004f;
                // Every live enemy's position is recorded before any test can skip it, so the next
                // scan can compare against it.
                _lastPos[e] = epos;

                // to points from enemy to player; rise is positive when the player stands higher.
                // Only the flat part is used for range and angle.
                var to = pos - epos; float rise = to.y; to.y = 0f;
                float range = to.magnitude;
                float reach = e == _candidate ? Reach + 0.15f : Reach;
                // Ranges under 0.05 are rejected because the angle to an overlapping player is
                // undefined. The bestDist test keeps only enemies nearer than the best so far.
                if (range > reach || Mathf.Abs(rise) > MaxRise || range < 0.05f || range >= bestDist) continue;

                var back = -e.transform.forward; back.y = 0f;
                // Example: a player straight behind scores 0 degrees and passes; one at the
                // enemy's side scores 90 and fails the 70-degree cone.
                if (Vector3.Angle(back, to) > RearCone + (e == _candidate ? 6f : 0f)) continue;

                if (e.CanSeeLocalPlayer || e.IsTeammate(d.Player)) continue;
                string a = e.Activity;
                if (a == "attack" || a == "spawning" || a == "stagger") continue;
                // An enemy whose AI is disabled but whose position still changes is not offered.
                if (!e.enabled && moved) continue;

                // Any world geometry between the player's eye and the enemy's aim point blocks the
                // offer.
                if (Physics.Linecast(eye, e.AimPoint, Layers.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                if (!SpotClear(e)) continue;

                best = e;
                bestDist = range;
            }
            // Clearing resets movement detection for one scan: every enemy counts as unmoved until
            // its position is stored again.
            if (_lastPos.Count > 64) _lastPos.Clear();
            return best;
        }

        bool SpotClear(EnemyAI e)
        {
            // The spot is 0.5 behind the enemy on the flat plane, where the actor will stand.
            var f = e.transform.forward; f.y = 0f; f.Normalize();
            var spot = e.transform.position - f * 0.5f;
            // A 0.28-radius body capsule from 0.45 to 1.6 above the spot must not touch world
            // geometry.
            if (Physics.CheckCapsule(spot + Vector3.up * 0.45f, spot + Vector3.up * 1.6f, 0.28f,
                                     Layers.WorldMask, QueryTriggerInteraction.Ignore)) return false;
            // The spot has to see the victim at chest height.
            if (Physics.Linecast(spot + Vector3.up * 1.1f,
                                 e.transform.position + Vector3.up * 1.1f,
                                 Layers.WorldMask, QueryTriggerInteraction.Ignore)) return false;
            // Needs floor under it, at the victim's level.
            if (!Physics.Raycast(spot + Vector3.up * 0.8f, Vector3.down, out var gh, 1.6f,
                                 Layers.WorldMask, QueryTriggerInteraction.Ignore)) return false;
            // The floor hit must lie within 0.35 of the enemy's foot height, so a ledge or step
            // behind it rejects the spot.
            return Mathf.Abs(gh.point.y - e.transform.position.y) < 0.35f;
        }

        // ===== Actor ==========================================================

        void EnsureActor()
        {
            // Built once and reused. It is built inactive so nothing runs before the physics parts
            // are stripped.
            if (_actor == null)
            {
                var gA = GraphiteAssets.I;
                var go = new GameObject("Takedown Actor");
                go.SetActive(false);
                // Built with enemy materials, from the call's arguments.
                _actor = Mannequin.Build(go, false, gA.enemyPaper, gA.enemyEyesDark, gA.weaponDark, true);
                // No collider and no hitbox: the actor cannot be shot or stood on.
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) { c.enabled = false; Destroy(c); }
                foreach (var h in go.GetComponentsInChildren<Hitbox>(true)) Destroy(h);
                foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);
                if (_actor.weaponSocket != null)
                {
                    // The weapon socket is removed, and the muzzle reference cleared with it.
                    Destroy(_actor.weaponSocket.gameObject);
                    _actor.weaponSocket = null;
                    _actor.muzzle = null;
                }
                // Every object of the actor is put on layer 6.
                Layers.SetLayerRecursive(go, 6);
                _props = new TakedownProps();
            }

            var look = CharacterLook.Current;
            // When the current look encodes the same as the default look, its body field is set to
            // 4 before it is applied.
            if (look.Encode() == CharacterLook.Default.Encode()) look.body = 4;
            MannequinCosmetics.Apply(_actor, look);
            // Cosmetics may add objects, so props are re-bound and the layer applied again after
            // Apply, and parts are collected afresh.
            _props.Refresh(_actor.transform, _actor);
            Layers.SetLayerRecursive(_actor.gameObject, 6);
            _actor.CollectParts();
            // Props stay hidden until the move shows them.
            _props.HideAll();
        }

        // ===== Play ===========================================================

        internal void Begin(EnemyAI victim, MoveInfo info)
        {
            // A second call during play, a null victim or a dead victim does nothing.
            if (_playing || victim == null || victim.IsDead) return;
            // Any exception while setting up aborts through Restore, which puts back whatever was
            // already changed.
            try { BeginInner(victim, info ?? TakedownMoves.Next(_lastMoveId)); }
            catch (Exception ex) { Debug.LogException(ex); Restore(aborted: true); }
        }

        void BeginInner(EnemyAI victim, MoveInfo info)
        {
            var d = _d;

            // The actor is prepared before the move is created, because the scene below takes
            // references to it.
            EnsureActor();
            _lastMoveId = info.id;
            _move = TakedownMoves.Create(info.id);
            _victim = victim;
            _killed = false; _returning = false; _endKnown = false;
            // Clock, posing and diagnostic stats are reset for this run.
            _t = 0f; _prevT = 0f; _lastPosed = -1; MaxHandMiss = 0f;
            MissNote = "";
            CameraLog.Clear();
            MinCameraClearance = 99f;
            var cam = d.PCam.cam;
            // The eye pose is captured before BeginCinematic, while the camera still shows the
            // player's view.
            _eyePos   = cam.transform.position;
            _eyeRot   = cam.transform.rotation;
            _eyeFov   = cam.fieldOfView;

            // The victim stays still.
            victim.Freeze();
            var agent = victim.GetComponent<UnityEngine.AI.NavMeshAgent>();
            // The agent is turned off so it cannot move the victim while the move poses it.
            if (agent != null) agent.enabled = false;

            var vm = victim.GetComponent<Mannequin>();
            var sc = new TakedownScene { victim = victim, origin = victim.transform.position };
            float vf = victim.transform.eulerAngles.y;
            // The scene frame keeps only the victim's yaw, so every shot and offset is level with
            // the floor.
            sc.frame = Quaternion.Euler(0f, vf, 0f);
            sc.V = new TakedownBody(vm); sc.V.CaptureStart();
            // Hand start positions are stored in chest space, so they follow the chest as it is
            // posed.
            sc.startHandL = vm.chest.InverseTransformPoint(sc.V.Hand(-1));
            sc.startHandR = vm.chest.InverseTransformPoint(sc.V.Hand(+1));

            // The victim's rifle, held relative to its right forearm.
            sc.rifle = vm.weaponSocket;
            if (sc.rifle != null)
            {
                // The rifle's rotation and position relative to the right forearm, so the move can
                // keep it in hand as the arm is posed.
                sc.rifleInHand    = Quaternion.Inverse(vm.foreArmR.rotation) * sc.rifle.rotation;
                sc.rifleInHandPos = vm.foreArmR.InverseTransformPoint(sc.rifle.position);
            }

            _actor.gameObject.SetActive(true);
            // Erase 1 is what Step's fade gives while the camera is within GrabDistance + 0.05 of
            // the actor's head.
            _actor.SetErase(1f);
            sc.A = new TakedownBody(_actor);
            sc.props = _props;
            sc.knifeTip = _props.knifeTip;

            // Where the player stood, in the victim's frame.
            var pp = d.Player.transform.position;
            var rel = Quaternion.Inverse(sc.frame) * (pp - sc.origin);
            // The player's offset from the point 0.95 behind the victim, in the victim's frame.
            // Example: a player exactly 0.95 behind gives an approach of zero.
            Vector3 g = new Vector3(rel.x, 0f, rel.z) - new Vector3(0f, 0f, -0.95f);
            sc.approach    = g;
            // Player yaw relative to the victim's, in -180..180.
            sc.approachYaw = Mathf.DeltaAngle(vf, d.Player.transform.eulerAngles.y);
            // Height of the actor's floor relative to the victim's feet.
            sc.actorGround = GroundBehind(sc) - sc.origin.y;
            _sc = sc;

            // The move is begun only after the scene is fully filled in.
            _move.Begin(sc);

            // Player frozen and hidden.
            _savedInvuln = d.Player.Invulnerable;
            _savedFrozen = d.Motor.Frozen;
            _savedLook   = d.PCam.LookEnabled;
            d.Player.Invulnerable = true;
            d.Motor.Frozen = true;
            d.PCam.LookEnabled = false;
            GInput.Enabled = false;
            GInput.TakedownAvailable = false;
            // The holder is hidden, and the flag lets Restore know it must show it again.
            d.Holder.Hidden = true; _hidHolder = true;
            var fp = d.Player.transform.Find("Body");
            _fpBody = fp != null ? fp.gameObject : null;
            _fpBodyWasActive = _fpBody != null && _fpBody.activeSelf;
            // The first-person body is hidden only if it exists; its active state is restored
            // afterwards.
            if (_fpBody != null) _fpBody.SetActive(false);
            d.PCam.BeginCinematic();

            _prompt?.Show(false, "");
            // Playing is set before the first pose and before ChooseCamera, which reads the posed
            // chests for its look point.
            _playing = true;
            _move.Pose(0f);
            _camInit = false;
            ChooseCamera();
            // Clearing the candidate makes Update choose a fresh move once play ends.
            _candidate = null;
            LastLog = $"begin {info.id} on {victim.name} side {_side} variant {_variant}";
        }

        static float GroundBehind(TakedownScene sc)
        {
            // Where the actor's feet will stand, off the victim's floor.
            var at = sc.M(0f, 0f, -0.5f);
            if (Physics.Raycast(at + Vector3.up * 0.8f, Vector3.down, out var h, 1.6f,
                                Layers.WorldMask, QueryTriggerInteraction.Ignore))
                return Mathf.Clamp(h.point.y, sc.origin.y - 0.3f, sc.origin.y + 0.3f);
            return sc.origin.y;
        }

        bool StillPlaying =>
            _d != null && (_d.CurrentPhase == GameDirector.Phase.Combat
                           || _d.CurrentPhase == GameDirector.Phase.Intermission);

        void LateUpdate()
        {
            // Runs after Update, so the camera pose set here is the one drawn this frame.
            if (!_playing) return;
            // An exception aborts the move rather than leaving the player frozen and hidden.
            try { Step(); }
            catch (Exception ex) { Debug.LogException(ex); Restore(aborted: true); }
        }

        void Step()
        {
            var d = _d;
            // A lost director, player or camera aborts the move. A changed phase finishes it,
            // which still applies the kill. While paused, the clock and camera hold.
            if (d == null || d.Player == null || d.PCam == null) { Restore(aborted: true); return; }
            if (!StillPlaying) { Finish(); return; }
            if (d.Paused) return;

            // Hold the player again every frame.
            GInput.Enabled = false;
            d.Motor.Frozen = true;

            float total = _move.Duration + ReturnTime;
            bool debug = DebugTime != null;
            // In debug, the clock is set directly and clamped to the whole run including the
            // return.
            if (debug) _t = Mathf.Clamp(DebugTime.Value, 0f, total);
            else
            {
                // The move sets its own pace, and the game's time scale with it.
                float spd = _move.Speed(_t);
                // Frame time is capped at 0.05 s and scaled by the move's speed. Example: a 0.016
                // s frame at speed 0.5 advances the clock by 0.008.
                _t += Mathf.Min(Time.unscaledDeltaTime, 0.05f) * spd;
                // The game's time scale follows the move's speed at the new time.
                Time.timeScale = _move.Speed(_t);
            }

            // Events fire over the window from the previous time to this one. In debug, scrubbing
            // fires none.
            if (!debug) { _move.Events(_prevT, _t); _move.CommonEvents(_prevT, _t); }

            // _killed makes this fire once, on the first frame at or past KillTime.
            if (!_killed && _t >= _move.KillTime) Kill();

            // Pose on newly drawn frames, and always at the kill.
            int df = SketchGlobals.DrawnFrame;
            // With animation on twos, posing happens only when SketchGlobals reports a newly drawn
            // frame. Otherwise it happens every frame.
            if (debug || !Mannequin.AnimateOnTwos || df != _lastPosed
                || (_prevT < _move.KillTime && _t >= _move.KillTime))
            {
                _lastPosed = df;
                // During the return the pose stays at Duration.
                _move.Pose(Mathf.Min(_t, _move.Duration));
                float ma = _sc.A.LastMiss;
                // Once the victim is no longer live, only the actor's hands count.
                float mv = _sc.victimLive ? _sc.V.LastMiss : 0f;
                // The approach is not counted.
                if (_t < _move.Arrive + 0.05f) { ma = mv = 0f; }
                // MissNote is rewritten only when the worst miss grows by more than 5 mm.
                if (Mathf.Max(ma, mv) > MaxHandMiss + 0.005f)
                    MissNote = (ma >= mv ? "actor " + (_sc.A.LastMissSide < 0 ? "L" : "R")
                                 : "victim " + (_sc.V.LastMissSide < 0 ? "L" : "R"))
                               + " t=" + _t.ToString("F2");
                MaxHandMiss = Mathf.Max(MaxHandMiss, Mathf.Max(ma, mv));
            }

            // _returning makes the teleport happen once.
            if (_t >= _move.Duration && !_returning) BeginReturn();

            UpdateCamera();

            // Fade the actor by how close the camera is to its head.
            if (d.PCam.cam != null && _camInit)
            {
                float dC = Vector3.Distance(d.PCam.cam.transform.position, _actor.head.position + Vector3.up * 0.1f);
                // Example: at 0.55 from the head k is 0 and the actor is fully erased; at 1.15 k
                // is 1 and it is fully drawn; at 0.85 k is 0.5, which the smoothstep below keeps
                // at 0.5.
                float k = Mathf.Clamp01((dC - (GrabDistance + 0.05f)) / ReturnTime);
                k = k * k * (3f - 2f * k);
                _actor.SetErase(1f - k);
            }

            UpdateHud();
            _prevT = _t;

            // The run ends after the return. In debug it never ends on its own.
            if (_t >= total && !debug) Finish();
        }

        void Kill()
        {
            _killed = true;
            var victim = _victim;
            // A victim that is already gone or dead only stops being driven.
            if (victim == null || victim.IsDead) { _sc.victimLive = false; return; }

            float tk = _move.KillTime;
            var ragdoll = victim.GetComponentsInChildren<Rigidbody>(true);

            // Velocity at the kill frame: a body driven by the pose has none,
            // so it is measured from the pose a moment before.
            _move.Pose(tk - 1f / 30f);
            var before = new Vector3[ragdoll.Length];
            for (int i = 0; i < ragdoll.Length; i++) before[i] = ragdoll[i].position;
            _move.Pose(tk);

            MannequinAccess.SyncCache(_sc.V.m);
            // The victim is frozen at the kill pose before the damage is applied.
            _sc.V.Freeze();

            var hit = _move.Hit();
            Hitbox box = null;
            // A hit box is passed only for a head hit on a victim with a head.
            if (hit.head && _sc.V.m.head != null) box = _sc.V.m.head.GetComponent<Hitbox>();

            // The eraser marks the victim before the damage lands.
            if (_move is EraserMove) victim.ErasedOut = true;
            _sc.victimLive = false;
            // The damage is large enough that any ordinary health is expected to drop to zero.
            victim.TakeDamage(100000f, hit.point, hit.dir, box, hit.force, _d.Player);

            if (!(_move is EraserMove) && victim.IsDead)
            {
                // Inherit the last pose's displacement, so the body carries
                // the action over instead of just dropping.
                const float dt = 1f / 30f;
                // Example: a body part that moved 0.3 m in 1/30 s would get 9 m/s; this is clamped
                // to 6.
                for (int i = 0; i < ragdoll.Length; i++)
                {
                    var rb = ragdoll[i];
                    // Parts that are kinematic, or no longer under the victim, keep their own
                    // motion.
                    if (rb == null || rb.isKinematic || !rb.transform.IsChildOf(victim.transform)) continue;
                    var v = (rb.position - before[i]) / dt;
                    rb.linearVelocity = Vector3.ClampMagnitude(v, 6f);
                }
            }

            // Runs even when the victim did not die.
            _move.AfterKill();
        }

        void BeginReturn()
        {
            _returning = true;
            var d = _d;

            // The player goes where the actor stands, on the ground behind
            // the victim; if that spot is blocked, the player stays put.
            var to = _actor.transform.position; to.y = _sc.origin.y + _sc.actorGround;
            // The player needs a 0.3-radius capsule free from 0.45 to 1.6 above the spot.
            if (Physics.CheckCapsule(to + Vector3.up * 0.45f, to + Vector3.up * 1.6f, 0.3f,
                                     Layers.WorldMask, QueryTriggerInteraction.Ignore))
                to = d.Player.transform.position;

            // Facing the victim.
            var face = _sc.origin - to; face.y = 0f;
            // Within 0.1 m of the victim there is no usable direction, so the actor's yaw is used.
            _endYaw   = face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face).eulerAngles.y : _actor.transform.eulerAngles.y;
            // The player ends looking 12 degrees down.
            _endPitch = 12f;
            // Lifted 0.02 so the motor does not start inside the floor.
            d.Motor.Teleport(to + Vector3.up * 0.02f, _endYaw);
            d.PCam.SetYawPitch(_endYaw, _endPitch);
            _endKnown = true;
            if (_props != null) _props.HideAll();
        }

        // ===== Camera ==========================================================

        Vector3 LookPoint()
        {
            // Midpoint of the two chests, 0.3 above each.
            var a = _sc.A.Chest(0f, 0.30f, 0f);
            var v = _sc.V.Chest(0f, 0.30f, 0f);
            // After the kill the victim's chest is no longer posed by the move, so its real
            // transform is used.
            if (!_sc.victimLive && _victim != null && _sc.V.m != null && _sc.V.m.chest != null)
                v = _sc.V.m.chest.position + Vector3.up * 0.30f;
            return (a + v) * 0.5f;
        }

        // ----- Framing ------------------------------------------------------
        // Shot direction in the victim's frame. It starts from the eye's own
        // shot, tightens toward the kill and ends on a fixed shot.
        void Framing(float t, int variant, out float az, out float el, out float dist)
        {
            // Tween.S weights over the window from 0.4 to D - ReturnTime scale the move's orbit
            // and push. Elevation stays at the move's value before the variants apply.
            var c = _move.cam;
            float D = _move.Duration;
            float k = Tween.S(t, 0.4f, D - ReturnTime);
            az   = c.az   - c.orbit * k;
            el   = c.el;
            dist = c.dist - c.push * k;

            // Variant 1 raises the shot 30 degrees and shortens it by a tenth. Variant 2 fixes the
            // azimuth behind the victim at Reach distance.
            if (variant == 1) { el += 30f; dist *= 0.90f; }                  // from above
            else if (variant == 2) { az = 158f; el += 10f; dist = Reach; }   // behind, level

            // Toward the closing shot by the end of the move.
            float h = Tween.S(t, D - 1.1f, D);
            // Max with EndAz means the closing blend only increases the azimuth toward 155, never
            // lowers it.
            az   = Mathf.Lerp(az,   Mathf.Max(az, EndAz), h);
            el   = Mathf.Lerp(el,   EndEl, h);
            dist = Mathf.Lerp(dist, EndDist, h);

            // Out of the eye's own shot.
            float elShot = el;
            // Azimuth blends from the eye's shot over SettleTime and distance over ReturnTime.
            // Elevation first rises to at least 20 degrees, then settles back to the shot's value
            // between 0.75 and about 1.45.
            az   = Mathf.Lerp(_az0, az, Tween.S(t, 0f, SettleTime));
            el   = Mathf.Lerp(_el0, Mathf.Max(elShot, 20f), Tween.S(t, 0.05f, 0.5f));
            el   = Mathf.Lerp(el, elShot, Tween.S(t, 0.75f, 1.4499999f));
            dist = Mathf.Lerp(_dist0, dist, Tween.S(t, 0f, ReturnTime));
        }

        // World direction of a framing in the current pose frame.
        Vector3 CamDir(float az, float el, float side)
        {
            // Azimuth 0 points along the victim's forward and 90 to the side given by side;
            // elevation tilts up. Example: az 180 and el 0 give (0, 0, -1), straight behind the
            // victim.
            float a = az * Mathf.Deg2Rad, b = el * Mathf.Deg2Rad;
            var local = new Vector3(side * Mathf.Sin(a) * Mathf.Cos(b), Mathf.Sin(b), Mathf.Cos(a) * Mathf.Cos(b));
            return _sc.frame * local;
        }

        // How far the eye may pull from `from` along a direction before a
        // wall stops it.
        static float Room(Vector3 from, Vector3 dir, float want)
        {
            // A 0.2-radius sphere is cast 0.1 past the wanted distance. Example: wanting 2 with a
            // wall at 1.0 gives 0.9. The result is never below 0.55, even when the wall is nearer.
            if (Physics.SphereCast(from, 0.2f, dir, out var h, want + 0.1f, Layers.WorldMask,
                                   QueryTriggerInteraction.Ignore))
                return Mathf.Clamp(h.distance - 0.1f, 0.55f, want);
            return want;
        }

        void ChooseCamera()
        {
            // The look point uses the bodies posed at t = 0 in BeginInner.
            _look = LookPoint();

            // The eye's offset from the look point in the victim's frame gives the starting
            // distance and elevation.
            var off = Quaternion.Inverse(_sc.frame) * (_eyePos - _look);
            _dist0 = Mathf.Max(0.05f, off.magnitude);
            _el0   = Mathf.Asin(Mathf.Clamp(off.y / _dist0, -1f, 1f)) * Mathf.Rad2Deg;

            // Side and variant: the one with the most room, with a bonus for
            // the move's own side and for the side the eye already is on.
            float baseSide = _move.cam.side;
            // Within 0.25 of the victim's centre line, the eye counts as on neither side, so no
            // option gets the eye-side bonus.
            float offSide  = Mathf.Abs(off.x) > 0.25f ? Mathf.Sign(off.x) : 0f;
            // {side, variant, bonus}.
            var opts = new (float side, int variant, float bonus)[]
            {
                (baseSide, 0, 0.08f), (-baseSide, 0, 0.00f),
                (baseSide, 1, -0.12f), (-baseSide, 1, -0.14f),
                (baseSide, 2, -0.20f), (-baseSide, 2, -0.22f),
            };
            for (int i = 0; i < opts.Length; i++) if (opts[i].side == offSide) opts[i].bonus += 0.1f;

            // Best starts at -9, so the first option is always taken before any comparison. The
            // pivot sits 1.3 above a point 0.3 behind the victim.
            float best = -9f; var pivot = _sc.M(0f, SettleTime, -0.3f);
            foreach (var (s, v, bonus) in opts)
            {
                float m = 1f;
                // Walls are tested along the shot's path over its span, not
                // just at the eye.
                _az0 = EyeAz(off, s);
                const int steps = 12;
                // Eleven samples, from 2/12 to 12/12 of Duration. m is the worst fraction of the
                // wanted distance that the walls leave.
                for (int i = 2; i <= steps; i++)
                {
                    float tt = _move.Duration * i / steps;
                    Framing(tt, v, out float az, out float el, out float dist);
                    m = Mathf.Min(m, Room(pivot, CamDir(az, el, s), dist) / dist);
                }
                float score = m + bonus;
                // A strict comparison keeps the earlier option on a tie.
                if (score > best) { best = score; _side = s; _variant = v; }
            }
            // The loop left _az0 at the last option's side, so it is recomputed for the winning
            // side.
            _az0 = EyeAz(off, _side);

            _camPos = _eyePos;
            // Continue smoothly from the eye's own pitch convention.
            var er = _eyeRot.eulerAngles;
            _yaw   = er.y;
            // DeltaAngle maps Euler pitch to -180..180; for example 350 becomes -10.
            _pitch = Mathf.DeltaAngle(0f, er.x);
            _yawVel = _pitchVel = 0f; _camVel = _lookVel = Vector3.zero;
            // _camDist is a fraction of the wanted distance; 1 means full distance.
            _camDist = 1f; _camDistVel = 0f;
            _camInit = true;
        }

        static float EyeAz(Vector3 local, float side)
        {
            // The azimuth is mapped to 0..360. Example: local (1, 0, 0) gives 90 with side 1 and
            // 270 with side -1.
            float v = Mathf.Atan2(side * local.x, local.z) * Mathf.Rad2Deg;
            return v < 0f ? v + 360f : v;
        }

        // ----- Per-frame ----------------------------------------------------
        void UpdateCamera()
        {
            // Smoothers use unscaled time capped at 0.05 s, so the move's time scale does not slow
            // the camera.
            var cam = _d.PCam.cam;
            if (cam == null || !_camInit) return;
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            bool debug = DebugTime != null;

            float D = _move.Duration;
            // During the return the framing holds at its end-of-move shot.
            float tt = Mathf.Min(_t, D);

            // Between the two chests.
            var lookAt = LookPoint();
            _look = debug ? lookAt : Vector3.SmoothDamp(_look, lookAt, ref _lookVel, 0.30f, Mathf.Infinity, dt);

            Framing(tt, _variant, out float az, out float el, out float distWant);
            var dir = CamDir(az, el, _side);

            float room = Room(_look, dir, distWant);

            // Pull-in uses a 0.12 s smoothing time and release 0.4 s. The fraction is capped at 1,
            // so the camera never goes past the wanted distance.
            float mul = room / Mathf.Max(0.01f, distWant);
            // Pull in fast, give the room back more gently.
            if (debug) _camDist = mul;
            else _camDist = Mathf.SmoothDamp(_camDist, mul, ref _camDistVel, mul < _camDist ? 0.12f : 0.4f, Mathf.Infinity, dt);
            var desired = _look + dir * (distWant * Mathf.Min(_camDist, 1f));

            // Camera position moves at no more than 4 units per second.
            _camPos = debug ? desired : Vector3.SmoothDamp(_camPos, desired, ref _camVel, 0.12f, 4f, dt);

            var to = _look - _camPos;
            float tgtYaw   = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            // Negated because a positive Euler x rotation in Unity tilts the view down.
            float tgtPitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            if (debug)
            {
                // Aim straight at the target, with no smoothing.
                _yaw = tgtYaw;
                _pitch = tgtPitch;
            }
            else
            {
                _yaw   = Mathf.SmoothDampAngle(_yaw, tgtYaw, ref _yawVel, 0.20f, MaxTurn, dt);
                // Pitch turns no faster than 48 degrees per second.
                _pitch = Mathf.SmoothDampAngle(_pitch, tgtPitch, ref _pitchVel, 0.20f, 48f, dt);
            }
            var rot = Quaternion.Euler(_pitch, _yaw, 0f);

            // Field of view blends from the eye's to the move's over SettleTime.
            float fov = Mathf.Lerp(_eyeFov, _move.cam.fov, Tween.S(_t, 0f, SettleTime));

            // Records the tightest ratio of room to wanted distance over the move.
            MinCameraClearance = Mathf.Min(MinCameraClearance, room / Mathf.Max(0.01f, distWant));

            // The return eases the eye back onto the player.
            var posOut = _camPos; var rotOut = rot;
            if (_returning)
            {
                // The camera's parent is used as the first-person eye position, falling back to
                // the eye pose captured at Begin.
                var pivot = cam.transform.parent;
                var fpPos = pivot != null ? pivot.position : _eyePos;
                var fpRot = Quaternion.Euler(_endPitch, _endYaw, 0f);
                float fpFov = PlayerCamera.FovSetting > 0f ? PlayerCamera.FovSetting : _d.PCam.baseFov;
                // rT goes from 0 at Duration to 1 at Duration + ReturnTime, after Ease.InOut.
                float rT = Ease.InOut(Mathf.Clamp01((_t - D) / ReturnTime));
                posOut = Vector3.Lerp(posOut, fpPos, rT);
                rotOut = Quaternion.Slerp(rotOut, fpRot, rT);
                fov = Mathf.Lerp(fov, fpFov, rT);
            }

            // A debug hook may rewrite the pose before it is applied.
            if (DebugCamera != null) (posOut, rotOut) = DebugCamera(posOut, rotOut);

            cam.transform.SetPositionAndRotation(posOut, rotOut);
            cam.fieldOfView = fov;

            // One frame of it, as it will be drawn.
            if (RecordCamera)
                CameraLog.Add(new CamSample { dt = Time.unscaledDeltaTime, camDt = dt, moveT = _t,
                                              pos = posOut, rot = rotOut, fov = fov });
        }

        // ===== HUD =============================================================

        void UpdateHud()
        {
            var hud = _d.Hud;
            if (hud == null) return;
            // Opacity fades out over the first 0.2 s and back in between Duration + 0.24 and
            // Duration + ReturnTime. Mid-move it is 0.
            float a = 1f - Tween.S(_t, 0f, 0.2f) * (1f - Tween.S(_t, _move.Duration + 0.24000001f, _move.Duration + ReturnTime));
            hud.SetGameplayVisible(true, a);
            _hudFaded = true;
        }

        // ===== Ending ==========================================================

        void Finish()
        {
            // A move cut short by a phase change still kills its victim. A failing kill is only
            // logged, so Restore still runs.
            if (!_killed && _victim != null && !_victim.IsDead && _sc != null)
            {
                try { Kill(); } catch (Exception ex) { Debug.LogException(ex); }
            }
            Restore(aborted: false);
        }

        void Restore(bool aborted)
        {
            // Restore may run without a move playing, so changes that were not made at Begin are
            // guarded by wasPlaying or by their own flags.
            bool wasPlaying = _playing;
            _playing = false;
            var d = _d;
            bool stillPlaying = d != null && StillPlaying;
            bool paused = d != null && d.Paused;

            // Time scale returns to 0 when paused, otherwise 1.
            Time.timeScale = paused ? 0f : 1f;

            if (d != null)
            {
                if (d.PCam != null && d.PCam.InCinematic)
                {
                    // Not completed: still put the player where the actor stood.
                    if (aborted && !_endKnown && _actor != null && _sc != null && d.Motor != null)
                        try { BeginReturn(); } catch (Exception ex) { Debug.LogException(ex); }
                    d.PCam.EndCinematic();
                    // The end yaw and pitch are applied again after EndCinematic.
                    if (_endKnown) d.PCam.SetYawPitch(_endYaw, _endPitch);
                }
                if (d.PCam != null && d.PCam.cam != null && wasPlaying)
                    d.PCam.cam.fieldOfView = PlayerCamera.FovSetting > 0f ? PlayerCamera.FovSetting : d.PCam.baseFov;
                if (_hidHolder && d.Holder != null) d.Holder.Hidden = false;
                _hidHolder = false;
                if (_fpBody != null) _fpBody.SetActive(_fpBodyWasActive);
                _fpBody = null;
                if (wasPlaying && d.Player != null) d.Player.Invulnerable = _savedInvuln;
                // Outside combat or intermission the motor stays frozen, and look is not
                // re-enabled.
                if (wasPlaying && d.Motor != null) d.Motor.Frozen = stillPlaying ? _savedFrozen : true;
                if (wasPlaying && d.PCam != null && stillPlaying) d.PCam.LookEnabled = _savedLook;
                if (wasPlaying)
                {
                    // Input returns only when play goes on, unpaused, with a living player. Fire
                    // is then held off until the button is released.
                    GInput.Enabled = stillPlaying && !paused && d.Player != null && !d.Player.Dead;
                    if (GInput.Enabled) GInput.BlockFireUntilReleased();
                }
                // The HUD is restored to full only when play continues.
                if (_hudFaded && d.Hud != null && stillPlaying) d.Hud.SetGameplayVisible(true, 1f);
                _hudFaded = false;
            }

            GInput.TakedownAvailable = false;
            if (_props != null) _props.HideAll();
            // The actor is hidden and the victim reference dropped; the actor object is kept for
            // the next move.
            if (_actor != null) _actor.gameObject.SetActive(false);
            _victim = null;
            _returning = false;
            if (wasPlaying) LastLog += aborted ? " | aborted" : " | done";
        }
    }
}
