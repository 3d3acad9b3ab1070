/*
 * Drives a first-person weapon viewmodel and its shooting. Each frame, Update reads input and
 * advances the current procedural clip so its timed events run. It then updates aim, sprint,
 * spread, obstruction and breath. Last, it builds the root pose from the hip and aim blends, bob,
 * spring-driven sway, recoil and impulses plus the clip's tracks, and places hands, moving parts
 * and the laser. One action value paired with one active ProcClip is the whole state machine: Play
 * installs a clip, Stop clears it, and clips chain through onComplete. Init must run before Draw
 * or Update.
 */
using System.Collections.Generic;
using Graphite.AI;
using Graphite.FX;
using Graphite.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace Graphite.Weapons
{
    /// <summary>The viewmodel. One action state machine (weapon actions plus
    /// knife and grenade), spring solvers for recoil, sway and impulses, and
    /// procedural animation clips for draw, reload, cycle and inspect.</summary>
    [DefaultExecutionOrder(20)]
    public class Weapon : MonoBehaviour
    {
        /// <summary>
        /// Set by Init. Clip builders and Fire read def for poses, fire and reload modes and
        /// authored timings, stats for tuned numbers such as magazine size, spread and reload
        /// times, and parts for the rig transforms that UpdatePose moves. Almost every method
        /// dereferences all three without a null check, so none of them may run before Init.
        /// </summary>
        public WeaponDef def;
        public WeaponStats stats;
        public WeaponParts parts;

        /// <summary>
        /// Ammo counts rounds in the weapon and Reserve the carried pool. Reloads move rounds from
        /// Reserve into Ammo at a clip event, not when the clip starts, so a reload cut before that
        /// event changes neither count. For break actions Fire picks the barrel as 2 - Ammo, so
        /// Ammo is expected to stay within 0..2 there.
        /// </summary>
        public int Ammo;
        public int Reserve;

        WeaponHolder _holder;
        PlayerCamera _pcam;
        PlayerMotor _motor;
        Transform _cam;
        MuzzleFlash _flash, _flash2;

        /// <summary>
        /// Every action the viewmodel can be performing. Only one is active at a time: None is
        /// idle, and Inspect is the only non-idle state that Busy does not count. Knife and grenade
        /// actions share this one state with weapon actions, which is why starting either must
        /// first cut the current action.
        /// </summary>
        enum Act
        {
            None,
            Draw,
            Holster,
            Reload,
            ShellStart,
            ShellInsert,
            ShellEnd,
            Pump,
            Cycle,
            Inspect,
            Melee,
            ThrowReady,
            Throw
        }
        /// <summary>
        /// _act, _clip and _clipTime move together. Play sets all three and Stop resets them, and
        /// these are the only writers of _act, so _clip is null exactly when _act is None.
        /// _clipTime is seconds since the clip started. Track evaluation, event firing and every
        /// interruptibleAfter check compare against it.
        /// </summary>
        Act _act = Act.None;
        ProcClip _clip;
        float _clipTime;
        /// <summary>
        /// Set by TryFire while a tube reload is loading, but only if Ammo is above zero. NextShell
        /// then ends the loop after the shell in progress instead of starting another. TryReload
        /// clears it at the start of each tube reload.
        /// </summary>
        bool _shellInterrupt;
        bool _chamberEmpty; // tube reload started empty: pump once it ends
        /// <summary>
        /// True after the last round on guns whose charge style locks open. While it is set,
        /// UpdatePose steps the bolt spring toward 1, so the bolt or slide stays back. It is
        /// cleared by the rack or release event of a reload, by Draw when there is ammo, and by
        /// Refill.
        /// </summary>
        bool _boltLocked;
        bool _magHidden;

        /// <summary>
        /// Earliest Time.time at which TryFire may shoot again. Fire sets it to the current time
        /// plus stats.FireInterval, so it spaces automatic fire and also sets the minimum gap
        /// between semi-automatic shots.
        /// </summary>
        float _nextFire;

        // Equipment — knife + grenade. Starting either cuts the current action.
        KnifeDef _knife;
        Transform _knifeObj;
        GameObject _grenadeInHand;
        /// <summary>
        /// Time.time when the grenade pin was pulled, or -1 when no primed grenade is in hand.
        /// CookTime, the in-hand explosion check, DropLiveGrenade and the remaining fuse all read
        /// it. Every path that lets the grenade go resets it to -1 first, so one grenade cannot be
        /// released twice.
        /// </summary>
        float _pinPulledAt = -1f;
        /// <summary>
        /// Latched true once the grenade button is let go during ThrowReady. A quick tap is
        /// therefore remembered and still throws once the arm reaches the cocked pose.
        /// </summary>
        bool _throwReleased;
        /// <summary>
        /// Callback supplied to BeginThrow and invoked by the pin-pull event of ClipThrowReady.
        /// </summary>
        System.Action _onPinPulled;
        /// <summary>
        /// Weapon offset used while knife and grenade clips run. ClipMelee and ThrowDip set it
        /// before those clips build their keys, and HandAt and HandRot read it to place the hand
        /// relative to the dipped weapon. It must therefore be assigned before any hand target is
        /// computed.
        /// </summary>
        Vector3 _dipPos, _dipRot;
        const float ThrowReadyTime = 0.38f; // earliest release inside ThrowReady
        /// <summary>
        /// Extra spread in degrees from recent shots. Fire adds stats.spreadPerShot, capped at
        /// stats.maxBloom, and UpdateState decays it toward zero at stats.bloomRecovery per second,
        /// slowed right after a shot.
        /// </summary>
        float _bloom;
        /// <summary>
        /// All three are 0..1 blends advanced in UpdateState. _aim changes linearly, and AimAmount
        /// applies the easing curve to it; _sprint eases in over 0.2 s.
        /// </summary>
        float _aim, _sprint, _obstruct; // obstruction = wall in front
        /// <summary>
        /// Starts ten seconds in the past, so the checks on time since the last shot (the 0.22 s
        /// sprint block and the 0.15 s slowdown of bloom recovery) are false before the first shot.
        /// </summary>
        float _lastShot = -10;
        /// <summary>
        /// Semi-automatic gate. A shot or a dry click sets it, and only releasing the fire input
        /// clears it, so every mode except Auto needs a fresh press for each shot.
        /// </summary>
        bool _triggerHeld;
        /// <summary>
        /// Makes an empty trigger pull click, and try a reload, once per press rather than on every
        /// frame the button is held.
        /// </summary>
        bool _dryClicked;

        float _breath = 1f; // fraction of held breath left
        float _breathLock; // exhaling until this time — cannot hold again yet

        // Layered spring solvers
        Spring3 _recoilPos, _recoilRot;
        Spring3 _swayPos, _swayRot;
        Spring3 _impulsePos, _impulseRot;
        /// <summary>
        /// Each Spring1 is stepped in UpdatePose: the bolt spring targets 1 when locked and 0
        /// otherwise, and the hammer spring always returns to 0. Fire and the dry click set the
        /// spring's value (and, for the hammer, its velocity) to start the motion.
        /// </summary>
        Spring1 _boltSpring, _hammerSpring;
        Spring1 _cylSpring;
        /// <summary>
        /// Cylinder target angle in degrees. Each revolver shot, and each empty revolver click,
        /// adds 60, and UpdatePose springs the visible cylinder toward it.
        /// </summary>
        float _cylTarget;

        // Rest constants
        Vector3 _boltRest, _magRest, _chargeRest, _shellRest;
        Quaternion _magRestRot;
        /// <summary>
        /// Left anchor pose in root space, captured by Init. LeftAt and LeftRot express clip keys
        /// as offsets from it, so a clip key of zero leaves the hand at its rest grip.
        /// </summary>
        Vector3 _leftRestPos, _rightRestPos;
        Quaternion _leftRestRot;

        /// <summary>
        /// Found on the holder's parents during Init and passed as the attacker to damage calls and
        /// to every grenade spawned.
        /// </summary>
        PlayerHealth _owner;

        // Laser pen — thin line, dot on whatever it hits.
        LineRenderer _laserLine;
        Transform _laserDot;
        /// <summary>
        /// Time input for the Perlin-noise scope sway. It advances at 0.55 per second normally and
        /// 1.4 per second during the breath lockout.
        /// </summary>
        float _swayT;
        bool _holdingBreath;
        float _lensPush, _sidePush; // smoothed push for KeepOffLens
        /// <summary>
        /// 0..1 blend toward the mantle pose. It rises over 0.1 s when mantling starts and falls
        /// over 0.22 s afterwards.
        /// </summary>
        float _mantle;
        /// <summary>
        /// Smoothed copy of the motor's wall-run side, used to roll the weapon while wall running.
        /// </summary>
        float _wallTilt;
        readonly List<GoreHit> _goreHits = new List<GoreHit>(); // this shot — popped or damaged

        /// <summary>Fires once per shot that hit a living enemy (hitmarker).</summary>
        public static event System.Action<HitReport> OnHitReport;

        /// <summary>Fires once per shot — pellets included — after the rays are
        /// resolved. Global, like OnHitReport: one player, one active weapon.
        /// Lets mission layers (rounds fired, rounds that killed) count without
        /// the game logic having to reach into the viewmodel.</summary>
        public static event System.Action<Weapon> OnShotFired;
        /// <summary>
        /// Result for one whole shot. ProcessHit ORs the kill and head flags across pellets, so one
        /// killing pellet out of eight marks the shot as a kill.
        /// </summary>
        public struct HitReport
        {
            public bool hit;
            public bool kill;
            public bool head;
        }

        /// <summary>
        /// One entry per enemy touched by the current shot, merged across pellets by NoteGore and
        /// consumed and cleared by Gore.
        /// </summary>
        struct GoreHit
        {
            public EnemyAI who;
            public bool head;
            public bool killed;
            public float dist;
            public Vector3 point;
            public Vector3 dir;
        }

        // Shell-loading pose for tube reloads.
        static readonly Vector3 LoadRot = new(-12f, -4f, -55f);
        static readonly Vector3 LoadPos = new(-0.03f, 0.09f, 0.05f);
        static readonly Vector3 LoadLook = new(4f, -1f, 0f);
        // Grenade hand marks in camera space: grab, ready, cocked.
        static readonly Vector3 GrabMark = new(-0.1f, -0.42f, 0.18f);
        static readonly Vector3 ReadyMark = new(-0.09f, -0.2f, 0.32f);
        static readonly Vector3 CockedMark = new(-0.24f, -0.07f, 0.24f);
        /// <summary>
        /// Expression-bodied, so the cocked grenade-hand rotation is rebuilt on every access
        /// instead of being stored.
        /// </summary>
        static Quaternion CockedRot =>
            Quaternion.LookRotation(new Vector3(0.3f, -0.2f, 1f), Vector3.up) * Quaternion.AngleAxis(-70f, Vector3.right);

        // Handling
        public bool HoldingGrenade => _act == Act.ThrowReady || _act == Act.Throw;
        /// <summary>
        /// Seconds since the pin was pulled, or 0 with no primed grenade. With the pin pulled at
        /// 10.0 s and the time now 12.5 s, it reads 2.5. UpdateThrowInput sets the grenade off in
        /// the hand once this reaches 3.2.
        /// </summary>
        public float CookTime => _pinPulledAt >= 0 ? Time.time - _pinPulledAt : 0f;

        // ================= Helpers =================
        static Vector3 Norm(Vector3 e) =>
            new Vector3(Mathf.DeltaAngle(0f, e.x), Mathf.DeltaAngle(0f, e.y), Mathf.DeltaAngle(0f, e.z));

        // Root-space point/rotation → offset from the left hand's rest pose.
        Vector3 LeftAt(Vector3 rootPoint) => rootPoint - _leftRestPos;
        /// <summary>
        /// Rotation of abs relative to the left rest rotation, returned as Euler angles wrapped
        /// into -180..180, so a small turn reads as -10 rather than 350.
        /// </summary>
        Vector3 LeftRot(Quaternion abs) => Norm((Quaternion.Inverse(_leftRestRot) * abs).eulerAngles);

        /// <summary>
        /// One shove for clip events: it kicks the weapon's rotation and position impulse springs
        /// and punches the camera. UpdatePose decays both impulse springs back to zero.
        /// </summary>
        void Jolt(Vector3 weaponRot, Vector3 weaponPos, Vector3 camPunch)
        {
            _impulseRot.Kick(weaponRot);
            _impulsePos.Kick(weaponPos);
            _pcam.Punch(camPunch);
        }

        /// <summary>
        /// Shorthand for a 2D sound, with the third Play2D argument fixed at 0.05.
        /// </summary>
        void Sound(string name, float vol, float pitch = 1f) => GameAudio.Play2D(name, vol, 0.05f, pitch);

        // ================= Draw / holster =================
        ProcClip ClipDraw()
        {
            // The draw starts lowered and turned away, overshoots slightly at 55% and 78% of its
            // length, and settles at zero. TryFire may cut it after 72%, so a 0.5 s draw becomes
            // fireable at 0.36 s.
            float length = stats.drawTime;
            var c = new ProcClip("Draw", length) { interruptibleAfter = length * 0.72f };
            // Sidearms rise from a closer, less rotated low pose than long guns. ClipHolster uses
            // the same pair of poses, so a holster ends where a draw begins.
            Vector3 lowPos = def.sidearm ? new Vector3(0.05f, -0.3f, -0.08f) : new Vector3(0.07f, -0.34f, -0.06f);
            Vector3 lowRot = def.sidearm ? new Vector3(38f, -14f, 22f) : new Vector3(42f, -20f, 30f);
            // Draw length comes from stats.drawTime, while ClipHolster takes its length from
            // def.holsterTime.
            c.pos.Key(0, lowPos).Key(length * 0.55f, new Vector3(-0.004f, 0.012f, 0.004f)).Key(length * 0.78f, new Vector3(0.002f, -0.004f, 0f)).Key(length, Vector3.zero);
            c.rot.Key(0, lowRot).Key(length * 0.55f, new Vector3(-4f, 2f, -3f)).Key(length * 0.8f, new Vector3(0.8f, -0.4f, 0.6f)).Key(length, Vector3.zero);
            Vector3 handLow = new Vector3(-0.07f, -0.3f, -0.05f);
            // The left hand holds its low pose until 42% of the draw and reaches the grip only
            // after the weapon is nearly up.
            c.leftPos.Key(0, handLow).Key(length * 0.42f, handLow).Key(length * 0.82f, new Vector3(-0.004f, -0.012f, -0.008f)).Key(length, Vector3.zero);
            c.leftRot.Key(0, new Vector3(30f, 0f, 30f)).Key(length * 0.42f, new Vector3(30f, 0f, 30f)).Key(length * 0.85f, Vector3.zero);
            c.On(0, () => GameAudio.Play2D("draw", 0.55f, 0.04f, 1f));
            // Mid-draw kick on the rotation impulse spring, followed by a smaller settle jolt at
            // 84%.
            c.On(length * 0.5f, () => _impulseRot.Kick(new Vector3(-18f, 5f, -8f)));
            c.On(length * 0.84f, () =>
            {
                Sound("draw", 0.18f, 1.5f);
                Jolt(new Vector3(-5f, 2f, 3f), new Vector3(0f, 0.02f, 0f), Vector3.zero);
            });
            // Revolvers add a hammer click near the end of the draw.
            if (def.mode == FireMode.Revolver) c.On(length * 0.9f, () => Sound("hammer", 0.18f, 1.3f));
            return c;
        }

        ProcClip ClipHolster()
        {
            // The holster clip has no interrupt point. Because AdvanceClip never completes a
            // Holster clip, it holds its low end pose until the holder swaps weapons;
            // HolsterComplete reports when its length is reached.
            float length = def.holsterTime;
            var c = new ProcClip("Holster", length);
            Vector3 lowPos = def.sidearm ? new Vector3(0.05f, -0.3f, -0.08f) : new Vector3(0.07f, -0.34f, -0.06f);
            Vector3 lowRot = def.sidearm ? new Vector3(38f, -14f, 22f) : new Vector3(42f, -20f, 30f);
            // The left hand leaves the grip within the first 55% of the holster, the reverse of
            // the draw.
            c.leftPos.Key(0, Vector3.zero).Key(length * 0.55f, new Vector3(-0.07f, -0.3f, -0.05f));
            c.leftRot.Key(0, Vector3.zero).Key(length * 0.55f, new Vector3(30f, 0f, 30f));
            c.pos.Key(0, Vector3.zero).Key(length * 0.3f, new Vector3(0.01f, 0.006f, -0.004f)).Key(length, lowPos);
            c.rot.Key(0, Vector3.zero).Key(length * 0.3f, new Vector3(-3f, -2f, 3f)).Key(length, lowRot);
            c.On(0, () => GameAudio.Play2D("draw", 0.35f, 0.05f, 0.85f));
            return c;
        }

        // ================= Reloads =================
        // Every reload is authored at a fixed length and scaled to the stat time.
        ProcClip ClipRifleReload(bool empty)
        {
            // Times below are authored seconds, and S scales them to the stat length. With
            // reloadTime 1.96, the tactical scale is 1.96 / 2.45 = 0.8, so the seat key at 1.18
            // lands at 0.944 s.
            float authored = empty ? 2.25f : 2.45f;
            float length = empty ? stats.emptyReloadTime : stats.reloadTime;
            float scale = length / authored;
            float S(float x) => x * scale;
            var c = new ProcClip(empty ? "ReloadEmpty" : "Reload", length);

            Vector3 tiltRot = new(-6f, -3f, -20f);
            Vector3 tiltPos = new(-0.015f, 0.075f, 0.03f);
            Vector3 rackRot = new(-8f, -4f, 16f);
            Vector3 rackPos = new(0f, 0.045f, 0.15f);
            Vector3 tiltLook = new(4.5f, -1f, 0f);
            Vector3 rackLook = new(3f, -1f, 0f);
            Vector3 magLow = new(-0.13f, -0.3f, -0.08f);
            Vector3 magLowRot = new(35f, 0f, 15f);

            // Phase marks: reach, release, pull, low, swap, rise, two near-seat keys, then seat.
            // The empty version is tighter and has no pull key, because the old magazine is
            // dropped at release instead of being carried down.
            float reach, release, pull, low, swap, rise, nearA, nearB, seat;
            if (!empty)
            {
                reach = 0.24f; release = 0.28f; pull = 0.46f; low = 0.64f; swap = 0.74f;
                rise = 0.94f; nearA = 1.06f; nearB = 1.14f; seat = 1.18f;
            }
            else
            {
                reach = 0.2f; release = 0.23f; pull = 0.3f; low = 0.48f; swap = 0.52f;
                rise = 0.7f; nearA = 0.82f; nearB = 0.9f; seat = 0.94f;
            }
            // The charging-handle sequence follows the seat (grab, pull back, let go, done), each
            // mark relative to the previous one, so both variants keep the same rack rhythm.
            float rack = seat + 0.38f;
            float rackBack = rack + 0.12f;
            float rackGo = rackBack + 0.05f;
            float rackDone = rackGo + 0.16f;

            // Magazine offset from its rest pose; UpdatePose adds it to the stored rest position
            // and rotation.
            c.magPos.Key(0, Vector3.zero).Key(S(release), Vector3.zero).Key(S(release + 0.05f), new Vector3(0f, -0.03f, 0.004f));
            // Only a tactical reload carries the old magazine down by hand.
            if (!empty) c.magPos.Key(S(pull), new Vector3(-0.01f, -0.12f, -0.01f));
            c.magPos.Key(S(low), magLow).Key(S(swap + 0.02f), magLow).Key(S(rise), new Vector3(0f, -0.14f, 0.03f))
                .Key(S(nearA), new Vector3(0f, -0.055f, 0.016f)).Key(S(nearB), new Vector3(0f, -0.016f, 0.004f))
                .Key(S(seat), Vector3.zero).Key(S(seat + 0.04f), new Vector3(0f, -0.004f, 0f)).Key(S(seat + 0.1f), Vector3.zero);
            c.magRot.Key(0, Vector3.zero).Key(S(release), Vector3.zero);
            if (!empty) c.magRot.Key(S(pull), new Vector3(15f, 0f, 6f));
            c.magRot.Key(S(low), magLowRot).Key(S(swap + 0.02f), magLowRot * 0.9f).Key(S(rise), new Vector3(24f, 0f, 8f))
                .Key(S(nearA), new Vector3(16f, 0f, 2f)).Key(S(nearB), new Vector3(5f, 0f, 0f)).Key(S(seat), Vector3.zero);

            // LeftTo returns weight tracks that Pin, in UpdatePose, uses to blend the left hand
            // onto each grab point. A weight of 0 leaves the hand on its leftPos and leftRot
            // offsets alone.
            Track toMag = c.LeftTo(parts.magGrab);
            Track toCharge = c.LeftTo(parts.chargeGrab);
            // The hand is pinned to the magazine from reach until just after seat, then to the
            // charging handle from rack until rackDone, with cross-fades between.
            toMag.Key(0, 0f).Key(S(0.06f), 0f).Key(S(reach), 1f).Key(S(seat + 0.12f), 1f).Key(S(seat + 0.24f), 0f);
            toCharge.Key(0, 0f).Key(S(seat + 0.2f), 0f).Key(S(rack), 1f).Key(S(rackGo + 0.02f), 1f).Key(S(rackDone), 0f);

            // Root-space point of the charge grab with the handle fully back, so the hand's free
            // pose sits close to where the pinned hand was when the handle weight fades out.
            Vector3 chargeOut = _chargeRest + parts.chargeTravel + parts.chargeGrab.localPosition;
            Vector3 handUp = new(-0.06f, 0.17f, 0.02f);
            Vector3 handRot = LeftRot(Quaternion.LookRotation(Vector3.forward, Vector3.right));
            c.leftPos.Key(0, Vector3.zero).Key(S(seat + 0.1f), Vector3.zero).Key(S(seat + 0.28f), LeftAt(handUp))
                .Key(S(rackGo + 0.02f), LeftAt(chargeOut + new Vector3(-0.01f, 0.02f, 0f)))
                .Key(S(rackGo + 0.1f), LeftAt(chargeOut + new Vector3(-0.06f, 0.05f, 0.03f))).Key(S(rackDone + 0.18f), Vector3.zero);
            c.leftRot.Key(0, Vector3.zero).Key(S(seat + 0.1f), Vector3.zero).Key(S(seat + 0.28f), handRot)
                .Key(S(rackGo + 0.1f), handRot).Key(S(rackDone + 0.18f), Vector3.zero);
            // Handle travel from 0 to 1, scaled by parts.chargeTravel in UpdatePose. It snaps
            // forward within 0.035 authored seconds of rackGo.
            c.charge.Key(0, 0f).Key(S(rack), 0f).Key(S(rackBack), 1f).Key(S(rackGo - 0.01f), 1f).Key(S(rackGo + 0.025f), 0f);

            c.rot.Key(0, Vector3.zero).Key(S(0.2f), tiltRot).Key(S(seat - 0.02f), tiltRot + new Vector3(-1f, 0f, 2f))
                .Key(S(rack - 0.04f), rackRot).Key(S(rackBack), rackRot + new Vector3(-2f, 2f, -2f))
                .Key(S(rackGo + 0.04f), rackRot + new Vector3(-6f, 3f, -5f)).Key(S(rackDone + 0.1f), new Vector3(0.8f, 0.6f, -2f))
                .Key(S(rackDone + 0.4f), Vector3.zero).Key(length, Vector3.zero);
            c.pos.Key(0, Vector3.zero).Key(S(0.2f), tiltPos).Key(S(seat), tiltPos).Key(S(rack - 0.04f), rackPos)
                .Key(S(rackGo), rackPos + new Vector3(0f, 0f, -0.012f)).Key(S(rackDone + 0.3f), Vector3.zero).Key(length, Vector3.zero);
            c.cam.Key(0, Vector3.zero).Key(S(0.25f), tiltLook).Key(S(seat + 0.1f), tiltLook).Key(S(rack), rackLook)
                .Key(S(rackGo + 0.05f), rackLook).Key(S(rackDone + 0.2f), Vector3.zero);

            c.On(S(release), () =>
            {
                Sound("dryfire", 0.25f, 1.3f);
                Jolt(new Vector3(-4f, 0f, 2f), Vector3.zero, Vector3.zero);
            });
            c.On(S(release + 0.04f), () => Sound("magOut", 0.55f, 1f));
            // Empty: the old magazine is thrown at release. Tactical: it is hidden at the bottom
            // of the pull. In both, the new one appears at swap.
            if (empty) c.On(S(release + 0.05f), () => DropMagazine(_cam.TransformDirection(new Vector3(-0.2f, -1.4f, 0.15f))));
            else c.On(S(low - 0.02f), () => { ShowMag(false); Sound("draw", 0.35f, 0.8f); });
            c.On(S(swap), () => { ShowMag(true); Sound("draw", 0.3f, 1.1f); });
            c.On(S(nearA), () => Sound("shellIn", 0.3f, 0.8f));
            // Rounds are counted here, so cutting the reload before seat leaves Ammo and Reserve
            // untouched.
            c.On(S(seat), () =>
            {
                Sound("magIn", 0.7f, 1f);
                Jolt(new Vector3(-26f, 4f, 8f), new Vector3(0f, 0.1f, 0f), new Vector3(3f, 0f, -2f));
                RefillMagazine();
            });
            c.On(S(seat + 0.06f), () =>
            {
                Sound("magIn", 0.3f, 1.2f);
                Jolt(new Vector3(-10f, 0f, 3f), new Vector3(0f, 0.05f, 0f), Vector3.zero);
            });
            c.On(S(rack + 0.03f), () => Sound("boltBack", 0.6f, 1f));
            // A tactical reload racks a live round out of the chamber.
            if (!empty) c.On(S(rackBack - 0.01f), () => EjectCasing(CasingKind.LiveRifle, 0.8f));
            // Clearing the lock lets the bolt spring return forward once the clip no longer holds
            // it.
            c.On(S(rackGo), () =>
            {
                _boltLocked = false;
                Sound("boltForward", 0.8f, 1f);
                Jolt(new Vector3(-18f, -8f, -14f), new Vector3(0.05f, 0.03f, 0.08f), new Vector3(2.5f, 1f, 1.5f));
            });
            // Firing and aiming may cut in only after the rack is done; equipment may cut any
            // reload at any time.
            c.interruptibleAfter = S(rackDone);
            return c;
        }

        ProcClip ClipLeverReload(bool empty)
        {
            // The empty version is longer because every mark shifts by a 0.6 s lead, in which the
            // lever is thrown open first.
            float authored = empty ? 2.85f : 2.25f;
            float length = empty ? stats.emptyReloadTime : stats.reloadTime;
            float scale = length / authored;
            float S(float x) => x * scale;
            var c = new ProcClip(empty ? "ReloadEmpty" : "Reload", length);

            Vector3 leverRot = new(-6f, -14f, -20f);
            Vector3 leverPos = new(-0.02f, 0.05f, -0.16f);
            Vector3 tiltRot = new(-6f, -3f, -20f);
            Vector3 tiltPos = new(-0.015f, 0.075f, 0.03f);
            Vector3 leverLook = new(4f, -2f, 0f);
            Vector3 tiltLook = new(4.5f, -1f, 0f);
            Vector3 magLow = new(-0.13f, -0.3f, -0.08f);
            Vector3 magLowRot = new(35f, 0f, 15f);

            Track toLever = c.LeftTo(parts.chargeGrab);
            Track toMag = c.LeftTo(parts.magGrab);
            // An empty gun first throws the lever open.
            float lead = empty ? 0.6f : 0f;
            float reach = lead + 0.2f;
            float release = lead + 0.24f;
            float pull = lead + 0.38f;
            float low = lead + 0.56f;
            float swap = lead + 0.62f;
            float rise = lead + 0.8f;
            float nearA = lead + 0.94f;
            float nearB = lead + 1.04f;
            float seat = lead + 1.08f;

            // Empty: the left hand pins to the lever grab, the handle travels back and the lever
            // lifts, then it locks with a jolt at 0.5 authored seconds.
            if (empty)
            {
                toLever.Key(0, 0f).Key(S(0.04f), 0f).Key(S(0.26f), 1f).Key(S(0.52f), 1f).Key(S(0.64f), 0f);
                c.charge.Key(0, 0f).Key(S(0.28f), 0f).Key(S(0.42f), 1f);
                c.lift.Key(0, 0f).Key(S(0.44f), 0f).Key(S(0.5f), 1f);
                c.On(S(0.3f), () => Sound("boltBack", 0.6f, 1f));
                c.On(S(0.5f), () =>
                {
                    Sound("leverLock", 0.7f, 1f);
                    Jolt(new Vector3(-8f, 3f, 4f), new Vector3(0f, 0.03f, 0f), new Vector3(1f, 0f, 0f));
                });
            }

            c.magPos.Key(0, Vector3.zero).Key(S(release), Vector3.zero).Key(S(release + 0.06f), new Vector3(0f, -0.03f, 0.006f))
                .Key(S(pull), new Vector3(-0.02f, -0.12f, -0.01f)).Key(S(low), magLow).Key(S(swap + 0.02f), magLow)
                .Key(S(rise), new Vector3(0f, -0.13f, 0.025f)).Key(S(nearA), new Vector3(0f, -0.05f, 0.012f))
                .Key(S(nearB), new Vector3(0f, -0.012f, 0.002f)).Key(S(seat), Vector3.zero)
                .Key(S(seat + 0.04f), new Vector3(0f, -0.004f, 0f)).Key(S(seat + 0.1f), Vector3.zero);
            c.magRot.Key(0, Vector3.zero).Key(S(release), Vector3.zero).Key(S(pull), new Vector3(12f, 0f, 4f)).Key(S(low), magLowRot)
                .Key(S(swap + 0.02f), magLowRot * 0.9f).Key(S(rise), new Vector3(14f, 0f, 5f)).Key(S(nearA), new Vector3(8f, 0f, 0f))
                .Key(S(nearB), new Vector3(3f, 0f, 0f)).Key(S(seat), Vector3.zero);
            toMag.Key(0, 0f).Key(S(lead + 0.04f), 0f).Key(S(reach), 1f).Key(S(seat + 0.1f), 1f).Key(S(seat + 0.22f), 0f);

            c.On(S(release), () =>
            {
                Sound("dryfire", 0.25f, 1.2f);
                Jolt(new Vector3(-3f, 0f, 2f), Vector3.zero, Vector3.zero);
            });
            c.On(S(release + 0.04f), () => Sound("magOut", 0.55f, 1f));
            if (empty) c.On(S(pull), () => DropMagazine(_cam.TransformDirection(new Vector3(-1.2f, -0.8f, 0.4f))));
            else c.On(S(low - 0.02f), () => { ShowMag(false); Sound("draw", 0.35f, 0.8f); });
            c.On(S(swap), () => { ShowMag(true); Sound("draw", 0.3f, 1.1f); });
            c.On(S(nearA), () => Sound("shellIn", 0.3f, 0.8f));
            c.On(S(seat), () =>
            {
                Sound("magIn", 0.7f, 1f);
                Jolt(new Vector3(-24f, 4f, 8f), new Vector3(0f, 0.1f, 0f), new Vector3(3f, 0f, -2f));
                RefillMagazine();
            });
            c.On(S(seat + 0.06f), () =>
            {
                Sound("magIn", 0.3f, 1.2f);
                Jolt(new Vector3(-10f, 0f, 3f), new Vector3(0f, 0.05f, 0f), Vector3.zero);
            });

            // A tactical reload ends here with only the tilt pose. The rest of the method adds the
            // lever slap for the empty case.
            if (!empty)
            {
                c.rot.Key(0, Vector3.zero).Key(S(0.2f), tiltRot).Key(S(seat), tiltRot + new Vector3(-1f, 0f, 2f))
                    .Key(S(seat + 0.45f), new Vector3(0.8f, 0.6f, -2f)).Key(S(seat + 0.75f), Vector3.zero).Key(length, Vector3.zero);
                c.pos.Key(0, Vector3.zero).Key(S(0.2f), tiltPos).Key(S(seat), tiltPos).Key(S(seat + 0.55f), Vector3.zero).Key(length, Vector3.zero);
                c.cam.Key(0, Vector3.zero).Key(S(0.25f), tiltLook).Key(S(seat + 0.1f), tiltLook).Key(S(seat + 0.5f), Vector3.zero);
                c.interruptibleAfter = S(seat + 0.3f);
                return c;
            }

            // Empty: slap the lever home after the mag is seated.
            float slap = seat + 0.34f;
            // Lever grab point when fully open (travelled and turned by liftEuler) and when home.
            // The hand slaps from the first toward the second.
            Vector3 leverOut = _chargeRest + parts.chargeTravel + Quaternion.Euler(parts.liftEuler) * parts.chargeGrab.localPosition;
            Vector3 leverHome = _chargeRest + parts.chargeGrab.localPosition;
            Vector3 slapRot = LeftRot(Quaternion.LookRotation(Vector3.forward, Vector3.right) * Quaternion.Euler(0f, 0f, 20f));
            c.leftPos.Key(0, Vector3.zero).Key(S(seat + 0.12f), Vector3.zero)
                .Key(S(slap - 0.1f), LeftAt(leverOut + new Vector3(-0.07f, 0.012f, 0.03f)))
                .Key(S(slap - 0.01f), LeftAt(leverOut + new Vector3(-0.012f, 0.014f, 0f)))
                .Key(S(slap + 0.04f), LeftAt(leverHome + new Vector3(0f, -0.01f, 0.05f))).Key(S(slap + 0.26f), Vector3.zero);
            c.leftRot.Key(0, Vector3.zero).Key(S(seat + 0.12f), Vector3.zero).Key(S(slap - 0.1f), slapRot)
                .Key(S(slap + 0.06f), slapRot).Key(S(slap + 0.26f), Vector3.zero);
            // These keys follow the empty block's earlier keys, which left lift and charge at 1,
            // so the lever stays open through the magazine change and shuts within a few
            // hundredths of a second of the slap.
            c.lift.Key(S(slap - 0.01f), 1f).Key(S(slap + 0.02f), 0f);
            c.charge.Key(S(slap - 0.01f), 1f).Key(S(slap + 0.03f), 0f);
            c.On(S(slap), () =>
            {
                Sound("leverSlap", 0.9f, 1f);
                Jolt(new Vector3(14f, -6f, 10f), new Vector3(0.02f, -0.12f, 0.06f), new Vector3(-2.5f, 1f, 2f));
            });

            // The weapon first turns toward the lever, then to the magazine tilt, then back to the
            // lever for the slap.
            c.rot.Key(0, Vector3.zero).Key(S(0.22f), leverRot).Key(S(0.5f), leverRot + new Vector3(-2f, 1f, -1f))
                .Key(S(lead + 0.18f), tiltRot).Key(S(seat), tiltRot + new Vector3(-1f, 0f, 2f)).Key(S(slap - 0.08f), leverRot)
                .Key(S(slap + 0.03f), leverRot + new Vector3(6f, -2f, -4f)).Key(S(slap + 0.35f), new Vector3(0.8f, 0.6f, -2f))
                .Key(S(slap + 0.6f), Vector3.zero).Key(length, Vector3.zero);
            Vector3 slapPos = leverPos + new Vector3(0.01f, -0.06f, 0.05f);
            c.pos.Key(0, Vector3.zero).Key(S(0.22f), leverPos).Key(S(lead + 0.18f), tiltPos).Key(S(seat), tiltPos)
                .Key(S(slap - 0.08f), slapPos).Key(S(slap + 0.4f), Vector3.zero).Key(length, Vector3.zero);
            c.cam.Key(0, Vector3.zero).Key(S(0.2f), leverLook).Key(S(lead + 0.1f), tiltLook).Key(S(seat + 0.1f), tiltLook)
                .Key(S(slap - 0.1f), leverLook).Key(S(slap + 0.3f), Vector3.zero);
            // Cuttable 0.2 scaled seconds after the slap.
            c.interruptibleAfter = S(slap + 0.2f);
            return c;
        }

        ProcClip ClipBoltCycle()
        {
            // Authored at 0.95 s and scaled to def.cycleTime. The right hand pins to the bolt
            // handle, lifts it, pulls it back, ejects the casing at the rear, then pushes it
            // forward and turns it down. Firing may cut in after 0.66 authored seconds.
            float length = def.cycleTime;
            float scale = length / 0.95f;
            float S(float x) => x * scale;
            var c = new ProcClip("Cycle", length) { interruptibleAfter = S(0.66f) };
            // The right hand is on the bolt from 0.17 to 0.64 authored seconds.
            c.RightTo(parts.chargeGrab).Key(0, 0f).Key(S(0.04f), 0f).Key(S(0.17f), 1f).Key(S(0.64f), 1f).Key(S(0.82f), 0f);
            // Lift (handle rotation) runs inside the grab window, and charge (travel) runs inside
            // the lift window, so the handle is only pulled while raised.
            c.lift.Key(0, 0f).Key(S(0.18f), 0f).Key(S(0.25f), 1f).Key(S(0.56f), 1f).Key(S(0.62f), 0f);
            c.charge.Key(0, 0f).Key(S(0.26f), 0f).Key(S(0.38f), 1f).Key(S(0.44f), 1f).Key(S(0.54f), 0f);
            c.rightPos.Key(0, Vector3.zero).Key(S(0.66f), new Vector3(0.01f, 0.02f, -0.02f)).Key(S(0.85f), Vector3.zero);
            c.rot.Key(0, Vector3.zero).Key(S(0.16f), new Vector3(-3f, -3f, 10f)).Key(S(0.6f), new Vector3(-4f, -3f, 11f)).Key(S(0.88f), Vector3.zero);
            c.pos.Key(0, Vector3.zero).Key(S(0.16f), new Vector3(-0.005f, 0.012f, 0.02f)).Key(S(0.6f), new Vector3(-0.005f, 0.012f, 0.018f)).Key(S(0.88f), Vector3.zero);
            c.cam.Key(0, Vector3.zero).Key(S(0.2f), new Vector3(1.5f, 1.5f, 0f)).Key(S(0.8f), Vector3.zero);
            c.On(S(0.2f), () => Sound("boltUp", 0.6f, 1f));
            c.On(S(0.3f), () => Sound("boltBack", 0.65f, 0.9f));
            c.On(S(0.36f), () => EjectCasing(CasingKind.Magnum, 1.2f));
            c.On(S(0.5f), () => Sound("boltForward", 0.7f, 0.9f));
            c.On(S(0.6f), () =>
            {
                Sound("boltDown", 0.7f, 1f);
                Jolt(new Vector3(-6f, 0f, -6f), new Vector3(0f, 0.02f, 0f), new Vector3(0.8f, 0f, 0f));
            });
            return c;
        }

        ProcClip ClipBoltReload(bool empty)
        {
            // As in ClipLeverReload, empty reloads get a lead (here 0.56 s) in which the bolt is
            // opened; the bolt is closed again after the magazine seats.
            float authored = empty ? 2.9f : 2.3f;
            float length = empty ? stats.emptyReloadTime : stats.reloadTime;
            float scale = length / authored;
            float S(float x) => x * scale;
            var c = new ProcClip(empty ? "ReloadEmpty" : "Reload", length);

            Vector3 boltRot = new(-4f, -4f, 12f);
            Vector3 boltPos = new(-0.01f, 0.04f, 0.03f);
            Vector3 tiltRot = new(-5f, -3f, -18f);
            Vector3 tiltPos = new(-0.015f, 0.075f, 0.04f);
            Vector3 boltLook = new(3f, 1.5f, 0f);
            Vector3 tiltLook = new(4.5f, -1f, 0f);
            Vector3 magLow = new(-0.13f, -0.3f, -0.08f);
            Vector3 magLowRot = new(35f, 0f, 15f);

            // An empty gun first opens the bolt.
            float lead = empty ? 0.56f : 0f;
            float reach = lead + 0.2f;
            float release = lead + 0.24f;
            float pull = lead + 0.38f;
            float low = lead + 0.54f;
            float swap = lead + 0.6f;
            float rise = lead + 0.78f;
            float near = lead + 0.9f;
            float seat = lead + 0.98f;

            // The left hand pins to the magazine from reach until just after seat.
            c.LeftTo(parts.magGrab).Key(0, 0f).Key(S(lead + 0.04f), 0f).Key(S(reach), 1f).Key(S(seat + 0.1f), 1f).Key(S(seat + 0.24f), 0f);
            c.magPos.Key(0, Vector3.zero).Key(S(release), Vector3.zero).Key(S(release + 0.06f), new Vector3(0f, -0.03f, 0.004f));
            if (!empty) c.magPos.Key(S(pull), new Vector3(-0.01f, -0.1f, -0.01f));
            c.magPos.Key(S(low), magLow).Key(S(swap + 0.02f), magLow).Key(S(rise), new Vector3(0f, -0.11f, 0.02f))
                .Key(S(near), new Vector3(0f, -0.035f, 0.008f)).Key(S(seat), Vector3.zero)
                .Key(S(seat + 0.04f), new Vector3(0f, -0.003f, 0f)).Key(S(seat + 0.1f), Vector3.zero);
            c.magRot.Key(0, Vector3.zero).Key(S(release), Vector3.zero).Key(S(low), magLowRot).Key(S(swap + 0.02f), magLowRot * 0.9f)
                .Key(S(rise), new Vector3(14f, 0f, 4f)).Key(S(near), new Vector3(6f, 0f, 0f)).Key(S(seat), Vector3.zero);

            c.On(S(release), () =>
            {
                Sound("dryfire", 0.25f, 1.2f);
                Jolt(new Vector3(-3f, 0f, 2f), Vector3.zero, Vector3.zero);
            });
            c.On(S(release + 0.04f), () => Sound("magOut", 0.55f, 1f));
            // Empty: the old magazine is thrown out. Tactical: it is hidden at the low point.
            if (empty) c.On(S(release + 0.06f), () => DropMagazine(_cam.TransformDirection(new Vector3(-0.2f, -1.4f, 0.1f))));
            else c.On(S(low - 0.02f), () => { ShowMag(false); Sound("draw", 0.35f, 0.8f); });
            c.On(S(swap), () => { ShowMag(true); Sound("draw", 0.3f, 1.1f); });
            c.On(S(seat), () =>
            {
                Sound("magIn", 0.7f, 1f);
                Jolt(new Vector3(-20f, 3f, 6f), new Vector3(0f, 0.08f, 0f), new Vector3(2.5f, 0f, -1.5f));
                RefillMagazine();
            });

            // The tactical path stops here; the empty path adds the bolt work below.
            if (!empty)
            {
                c.rot.Key(0, Vector3.zero).Key(S(0.2f), tiltRot).Key(S(seat), tiltRot + new Vector3(-1f, 0f, 2f))
                    .Key(S(seat + 0.45f), new Vector3(0.8f, 0.6f, -2f)).Key(S(seat + 0.75f), Vector3.zero).Key(length, Vector3.zero);
                c.pos.Key(0, Vector3.zero).Key(S(0.2f), tiltPos).Key(S(seat), tiltPos).Key(S(seat + 0.6f), Vector3.zero).Key(length, Vector3.zero);
                c.cam.Key(0, Vector3.zero).Key(S(0.25f), tiltLook).Key(S(seat + 0.1f), tiltLook).Key(S(seat + 0.5f), Vector3.zero);
                c.interruptibleAfter = S(seat + 0.3f);
                return c;
            }

            // Empty: bolt open before the swap, closed after it.
            Track toBolt = c.RightTo(parts.chargeGrab);
            float rack = seat + 0.08f;
            // The right hand takes the bolt twice: once to open it before the swap, and again
            // after seat to close it.
            toBolt.Key(0, 0f).Key(S(0.04f), 0f).Key(S(0.22f), 1f).Key(S(0.5f), 1f).Key(S(0.64f), 0f)
                .Key(S(rack), 0f).Key(S(rack + 0.18f), 1f).Key(S(rack + 0.46f), 1f).Key(S(rack + 0.62f), 0f);
            c.lift.Key(0, 0f).Key(S(0.24f), 0f).Key(S(0.32f), 1f).Key(S(rack + 0.34f), 1f).Key(S(rack + 0.42f), 0f);
            c.charge.Key(0, 0f).Key(S(0.34f), 0f).Key(S(0.48f), 1f).Key(S(rack + 0.2f), 1f).Key(S(rack + 0.32f), 0f);
            c.On(S(0.26f), () => Sound("boltUp", 0.6f, 1f));
            c.On(S(0.38f), () => Sound("boltBack", 0.6f, 0.9f));
            c.On(S(rack + 0.3f), () => Sound("boltForward", 0.7f, 0.9f));
            c.On(S(rack + 0.4f), () =>
            {
                Sound("boltDown", 0.7f, 1f);
                Jolt(new Vector3(-8f, 0f, -6f), new Vector3(0f, 0.02f, 0f), new Vector3(1f, 0f, 0f));
            });
            c.rot.Key(0, Vector3.zero).Key(S(0.2f), boltRot).Key(S(0.5f), boltRot).Key(S(lead + 0.2f), tiltRot)
                .Key(S(seat), tiltRot + new Vector3(-1f, 0f, 2f)).Key(S(rack + 0.12f), boltRot)
                .Key(S(rack + 0.44f), boltRot + new Vector3(-2f, 0f, -2f)).Key(S(rack + 0.75f), Vector3.zero).Key(length, Vector3.zero);
            c.pos.Key(0, Vector3.zero).Key(S(0.2f), boltPos).Key(S(0.5f), boltPos).Key(S(lead + 0.2f), tiltPos)
                .Key(S(seat), tiltPos).Key(S(rack + 0.12f), boltPos).Key(S(rack + 0.75f), Vector3.zero).Key(length, Vector3.zero);
            c.cam.Key(0, Vector3.zero).Key(S(0.2f), boltLook).Key(S(lead + 0.1f), tiltLook).Key(S(seat + 0.05f), tiltLook)
                .Key(S(rack + 0.12f), boltLook).Key(S(rack + 0.6f), Vector3.zero);
            // Cuttable once the bolt is nearly closed.
            c.interruptibleAfter = S(rack + 0.5f);
            return c;
        }

        ProcClip ClipPistolReload(bool empty)
        {
            // Both variants share the 1.7 s authored timing. Only the slide motion and the
            // live-round ejection differ, and the magazine is dropped in both.
            float length = empty ? stats.emptyReloadTime : stats.reloadTime;
            float scale = length / 1.7f;
            float S(float x) => x * scale;
            var c = new ProcClip(empty ? "ReloadEmpty" : "Reload", length);

            Vector3 tiltRot = new(-24f, -2f, -16f);
            Vector3 tiltPos = new(-0.035f, 0.09f, 0.02f);
            Vector3 slideRot = new(-8f, -6f, 26f);
            Vector3 slidePos = new(-0.03f, 0.06f, 0.03f);
            Vector3 tiltLook = new(2f, -1f, 0f);
            Vector3 slideLook = new(1.5f, -1f, 0f);
            Vector3 magLow = new(-0.07f, -0.33f, -0.06f);

            // Old magazine out and down by 0.32, new one rising from 0.38 and seated at 0.66
            // authored seconds.
            c.magPos.Key(0, Vector3.zero).Key(S(0.14f), Vector3.zero).Key(S(0.18f), new Vector3(0f, -0.04f, 0f))
                .Key(S(0.32f), magLow).Key(S(0.38f), magLow).Key(S(0.52f), new Vector3(0f, -0.07f, 0.01f))
                .Key(S(0.6f), new Vector3(0f, -0.035f, 0.004f)).Key(S(0.66f), Vector3.zero);
            c.magRot.Key(0, Vector3.zero).Key(S(0.18f), Vector3.zero).Key(S(0.32f), new Vector3(30f, 0f, 15f))
                .Key(S(0.52f), new Vector3(10f, 0f, 0f)).Key(S(0.6f), new Vector3(4f, 0f, 0f)).Key(S(0.66f), Vector3.zero);
            // The left hand is on the magazine through the change, then on the slide grab for the
            // release or the rack.
            c.LeftTo(parts.magGrab).Key(0, 0f).Key(S(0.16f), 0f).Key(S(0.32f), 1f).Key(S(0.68f), 1f).Key(S(0.78f), 0f);
            // The slide grab follows the magazine grab, starting as it fades, so the two weights
            // never overlap.
            c.LeftTo(parts.slideGrab).Key(0, 0f).Key(S(0.74f), 0f).Key(S(0.9f), 1f).Key(S(1.02f), 1f).Key(S(1.1f), 0f);
            // Empty: the slide starts locked back.
            if (empty) c.bolt.Key(0, 1f).Key(S(0.9f), 1f).Key(S(0.98f), 1.12f).Key(S(1.01f), 1.12f).Key(S(1.04f), 0f);
            else c.bolt.Key(0, 0f).Key(S(0.9f), 0f).Key(S(0.98f), 1f).Key(S(1.01f), 1f).Key(S(1.04f), 0f);

            // Hand rotation used while holding the slide, kept from 0.84 to 1.14 authored seconds.
            Vector3 pinch = LeftRot(Quaternion.LookRotation(Vector3.right, Vector3.back));
            c.leftPos.Key(0, Vector3.zero).Key(S(0.76f), Vector3.zero).Key(S(0.84f), LeftAt(new Vector3(-0.04f, 0.13f, -0.02f)))
                .Key(S(1.02f), LeftAt(new Vector3(-0.04f, 0.1f, -0.05f))).Key(S(1.14f), LeftAt(new Vector3(-0.08f, 0.06f, -0.04f)))
                .Key(S(1.4f), Vector3.zero);
            c.leftRot.Key(0, Vector3.zero).Key(S(0.76f), Vector3.zero).Key(S(0.84f), pinch).Key(S(1.14f), pinch).Key(S(1.4f), Vector3.zero);

            c.rot.Key(0, Vector3.zero).Key(S(0.14f), tiltRot).Key(S(0.7f), tiltRot + new Vector3(-3f, -1f, 2f)).Key(S(0.88f), slideRot)
                .Key(S(1f), slideRot + new Vector3(-2f, -2f, 3f)).Key(S(1.08f), slideRot + new Vector3(-6f, -3f, 6f))
                .Key(S(1.4f), new Vector3(0.5f, 0.6f, -1.5f)).Key(S(1.6f), Vector3.zero).Key(length, Vector3.zero);
            c.pos.Key(0, Vector3.zero).Key(S(0.14f), tiltPos).Key(S(0.72f), tiltPos).Key(S(0.88f), slidePos)
                .Key(S(1f), slidePos + new Vector3(0f, 0f, -0.008f)).Key(S(1.4f), Vector3.zero).Key(length, Vector3.zero);
            c.cam.Key(0, Vector3.zero).Key(S(0.2f), tiltLook).Key(S(0.75f), tiltLook).Key(S(0.9f), slideLook).Key(S(1.35f), Vector3.zero);

            c.On(S(0.12f), () =>
            {
                Sound("dryfire", 0.25f, 1.4f);
                Jolt(new Vector3(-5f, 0f, 2f), Vector3.zero, Vector3.zero);
            });
            c.On(S(0.15f), () => Sound("magOut", 0.5f, 1f));
            // The magazine is dropped on every pistol reload, empty or not.
            c.On(S(0.18f), () => DropMagazine(_cam.TransformDirection(new Vector3(0f, -1.6f, 0f))));
            c.On(S(0.36f), () => { ShowMag(true); Sound("draw", 0.3f, 1.1f); });
            c.On(S(0.66f), () =>
            {
                Sound("magIn", 0.65f, 1f);
                Jolt(new Vector3(-24f, 2f, 6f), new Vector3(0f, 0.1f, 0f), new Vector3(2.5f, 0f, -1.5f));
                RefillMagazine();
            });
            c.On(S(0.7f), () => Jolt(new Vector3(-8f, 0f, 2f), new Vector3(0f, 0.04f, 0f), Vector3.zero));
            c.On(S(0.94f), () => Sound("boltBack", 0.5f, 1f));
            // Only a tactical reload ejects a live round; an empty gun has none chambered.
            if (!empty) c.On(S(0.99f), () => EjectCasing(CasingKind.LivePistol, 0.8f));
            c.On(S(1.03f), () =>
            {
                _boltLocked = false;
                // Zeroing the spring along with the lock keeps the slide from easing forward out
                // of its locked position once the clip's bolt track stops overriding the spring.
                _boltSpring.value = 0f;
                Sound("boltForward", 0.7f, 1f);
                Jolt(new Vector3(-16f, 8f, 10f), new Vector3(0f, 0.03f, 0.05f), new Vector3(2f, -1f, 1f));
            });
            c.interruptibleAfter = S(1.2f);
            return c;
        }

        /// <summary>
        /// Left anchor position with the barrels opened by fraction open, rotating the anchor
        /// offset about breakPivot's local x by breakAngle times open; 1 means fully open.
        /// </summary>
        Vector3 OpenAnchor(float open) =>
            parts.breakPivot.localPosition + Quaternion.Euler(parts.breakAngle * open, 0f, 0f) * parts.leftAnchor.localPosition;

        ProcClip ClipBreakReload()
        {
            // A break action has one reload for any state, timed from stats.reloadTime against 1.8
            // authored seconds.
            float length = stats.reloadTime;
            float scale = length / 1.8f;
            float S(float x) => x * scale;
            var c = new ProcClip("Reload", length);

            Vector3 openRot = new(10f, -4f, -16f);
            Vector3 openPos = new(-0.02f, 0.07f, 0.11f);
            Vector3 openLook = new(5f, -1f, 0f);
            // Low hand point measured from the opened anchor, so the hand drops relative to where
            // it sits with the action open.
            Vector3 handLow = new Vector3(-0.1f, -0.3f, -0.05f) - OpenAnchor(1f);
            // Shared by two event closures: set when rounds are taken in hand, then used when they
            // are seated.
            int need = 0;

            // The top lever swings over while the barrels open.
            c.lever.Key(0, 0f).Key(S(0.02f), 0f).Key(S(0.1f), 1f).Key(S(0.3f), 1f).Key(S(0.36f), 0f);
            // The barrels open with a small overshoot to 1.05, stay open, and close at 1.3
            // authored seconds.
            c.open.Key(0, 0f).Key(S(0.1f), 0f).Key(S(0.24f), 1.05f).Key(S(0.3f), 1f).Key(S(1.22f), 1f).Key(S(1.3f), 0f);
            c.rot.Key(0, Vector3.zero).Key(S(0.24f), openRot).Key(S(1.2f), openRot + new Vector3(2f, 1f, 0f))
                .Key(S(1.3f), new Vector3(-9f, 1f, -4f)).Key(S(1.6f), Vector3.zero).Key(length, Vector3.zero);
            c.pos.Key(0, Vector3.zero).Key(S(0.24f), openPos).Key(S(1.2f), openPos).Key(S(1.6f), Vector3.zero).Key(length, Vector3.zero);
            c.cam.Key(0, Vector3.zero).Key(S(0.28f), openLook).Key(S(1.25f), openLook).Key(S(1.55f), Vector3.zero);
            c.leftPos.Key(0, Vector3.zero).Key(S(0.34f), Vector3.zero).Key(S(0.56f), handLow).Key(S(0.68f), handLow)
                .Key(S(0.9f), handLow * 0.25f).Key(S(1.18f), Vector3.zero);
            c.leftRot.Key(0, Vector3.zero).Key(S(0.34f), Vector3.zero).Key(S(0.56f), new Vector3(-30f, 20f, 40f))
                .Key(S(0.8f), new Vector3(-10f, 0f, 10f)).Key(S(1.18f), Vector3.zero);
            // The hand pins to the breech seat while pushing rounds in, with attach offsets
            // sliding down and settling.
            c.LeftTo(parts.breechSeat).Key(0, 0f).Key(S(0.7f), 0f).Key(S(0.9f), 1f).Key(S(1.04f), 1f).Key(S(1.16f), 0f);
            c.leftAttachPos.Key(0, new Vector3(0f, -0.06f, 0f)).Key(S(0.9f), new Vector3(0f, -0.05f, 0f)).Key(S(0.98f), Vector3.zero)
                .Key(S(1.04f), Vector3.zero).Key(S(1.1f), new Vector3(0f, -0.03f, 0f));

            c.On(S(0.06f), () => Sound("dryfire", 0.3f, 0.8f));
            c.On(S(0.14f), () => Sound("breakOpen", 0.75f, 1f));
            // Ejects spent hulls and hides those chamber models.
            c.On(S(0.26f), () =>
            {
                // Spent shells fly out of the fired barrels.
                int spent = Mathf.Clamp(2 - Ammo, 0, 2);
                // Barrels fire in the order 0 then 1, so the fired ones are the first 2 - Ammo
                // chambers. With Ammo 1, chamber 0 throws a hull and the live round in chamber 1
                // stays.
                for (int i = 0; i < spent; i++)
                {
                    GameObject round = parts.chambers[i];
                    if (!round.activeSelf) continue;
                    Transform t = round.transform;
                    SketchFX.DropCasing(t.position, t.rotation,
                        _cam.TransformDirection(new Vector3(0.6f + i * 0.3f, 2.2f, -1.6f)) + _motor.Velocity, CasingKind.Shell);
                    round.SetActive(false);
                }
                Sound("pumpBack", 0.5f, 1.15f);
                Jolt(new Vector3(-8f, 2f, 4f), new Vector3(0f, 0.03f, 0f), Vector3.zero);
            });
            c.On(S(0.58f), () =>
            {
                // Rounds to load are the empty barrels capped by Reserve: Ammo 0 with Reserve 1
                // gives need 1. The held round models show exactly that many.
                need = Mathf.Min(Mathf.Clamp(2 - Ammo, 0, 2), Reserve);
                for (int i = 0; i < parts.heldRounds.Length; i++) parts.heldRounds[i].SetActive(i < need);
                parts.shellInHand.SetActive(true);
                Sound("draw", 0.25f, 1.3f);
            });
            c.On(S(0.95f), () => Sound("shellIn", 0.55f, 1f));
            // Ammo and Reserve change only here, so a cut before this point loads nothing, and
            // Stop resyncs the chamber models to Ammo.
            c.On(S(0.99f), () =>
            {
                parts.shellInHand.SetActive(false);
                // Fills the lowest chambers, which the firing order leaves as the empty ones.
                for (int i = 0; i < need; i++) parts.chambers[i].SetActive(true);
                Ammo += need;
                Reserve -= need;
                if (need > 1) Sound("shellIn", 0.5f, 1.1f);
                Jolt(new Vector3(-6f, 0f, 2f), new Vector3(0f, 0.02f, 0.02f), Vector3.zero);
            });
            c.On(S(1.3f), () =>
            {
                Sound("breakClose", 0.9f, 1f);
                Jolt(new Vector3(-22f, 4f, 8f), new Vector3(0f, 0.08f, 0.04f), new Vector3(3f, -0.5f, 1f));
            });
            c.interruptibleAfter = S(1.42f);
            return c;
        }

        ProcClip ClipRevolverReload()
        {
            // A revolver always empties every chamber and reloads from scratch, timed from
            // stats.reloadTime against 2.6 authored seconds.
            float length = stats.reloadTime;
            float scale = length / 2.6f;
            float S(float x) => x * scale;
            var c = new ProcClip("Reload", length);

            Vector3 tiltRot = new(-8f, -4f, -20f);
            Vector3 tiltPos = new(-0.035f, 0.08f, 0.02f);
            Vector3 dumpRot = new(-38f, -5f, -12f);
            Vector3 dumpPos = new(-0.03f, 0.01f, 0f);
            Vector3 loadRot = new(22f, -4f, -14f);
            Vector3 loadPos = new(-0.035f, 0.035f, 0.09f);
            Vector3 handLow = new(-0.1f, -0.3f, -0.06f);
            // Shared by the take and commit events, as with need in the break reload.
            int loaded = 0;

            Track toCrane = c.LeftTo(parts.craneGrab);
            Track toEjector = c.LeftTo(parts.ejectorGrab);
            Track toLoader = c.LeftTo(parts.loaderSeat);
            toCrane.Key(0, 0f).Key(S(0.04f), 0f).Key(S(0.2f), 1f).Key(S(0.4f), 1f).Key(S(0.5f), 0f)
                .Key(S(1.6f), 0f).Key(S(1.72f), 1f).Key(S(1.9f), 1f).Key(S(2.02f), 0f);
            toEjector.Key(0, 0f).Key(S(0.44f), 0f).Key(S(0.52f), 1f).Key(S(0.66f), 1f).Key(S(0.76f), 0f);
            toLoader.Key(0, 0f).Key(S(1f), 0f).Key(S(1.2f), 1f).Key(S(1.5f), 1f).Key(S(1.6f), 0f);
            c.leftAttachPos.Key(0, Vector3.zero).Key(S(0.9f), new Vector3(0f, -0.05f, 0f)).Key(S(1.2f), new Vector3(0f, -0.04f, 0f))
                .Key(S(1.3f), Vector3.zero).Key(S(1.42f), Vector3.zero).Key(S(1.52f), new Vector3(0f, -0.07f, 0f)).Key(S(1.6f), Vector3.zero);
            c.leftAttachRot.Key(0, Vector3.zero).Key(S(1.32f), Vector3.zero).Key(S(1.4f), new Vector3(0f, 40f, 0f))
                .Key(S(1.52f), new Vector3(0f, 40f, 0f)).Key(S(1.6f), Vector3.zero);
            c.leftPos.Key(0, Vector3.zero).Key(S(0.74f), Vector3.zero).Key(S(0.92f), LeftAt(handLow)).Key(S(1f), LeftAt(handLow))
                .Key(S(1.62f), LeftAt(new Vector3(-0.08f, -0.05f, 0.05f))).Key(S(2.1f), Vector3.zero);
            c.leftRot.Key(0, Vector3.zero).Key(S(0.74f), Vector3.zero).Key(S(0.92f), new Vector3(-40f, 10f, 30f))
                .Key(S(1f), new Vector3(-40f, 10f, 30f)).Key(S(1.3f), Vector3.zero);
            // The crane opens with a small overshoot and stays open until 1.74, then closes by
            // 1.84.
            c.open.Key(0, 0f).Key(S(0.2f), 0f).Key(S(0.32f), 1.04f).Key(S(0.36f), 1f).Key(S(1.74f), 1f).Key(S(1.84f), 0f);
            // The cylinder spins to 300 while open and finishes at 360 on close. UpdatePose adds
            // this track to the cylinder spring angle, so ending on a whole turn leaves the
            // cylinder at its prior index.
            c.cylinder.Key(0, 0f).Key(S(0.3f), 0f).Key(S(0.62f), 300f).Key(S(1.84f), 300f).Key(S(1.94f), 360f);
            c.ejector.Key(0, 0f).Key(S(0.54f), 0f).Key(S(0.58f), 1f).Key(S(0.62f), 1f).Key(S(0.68f), 0f);

            c.rot.Key(0, Vector3.zero).Key(S(0.16f), tiltRot).Key(S(0.36f), tiltRot + new Vector3(-4f, 0f, 2f)).Key(S(0.5f), dumpRot)
                .Key(S(0.66f), dumpRot + new Vector3(-3f, 0f, 0f)).Key(S(0.82f), loadRot).Key(S(1.45f), loadRot + new Vector3(3f, 0f, 2f))
                .Key(S(1.68f), tiltRot).Key(S(1.86f), tiltRot + new Vector3(-5f, 2f, 3f)).Key(S(2.2f), new Vector3(0.5f, 0.5f, -1.5f))
                .Key(S(2.45f), Vector3.zero).Key(length, Vector3.zero);
            c.pos.Key(0, Vector3.zero).Key(S(0.16f), tiltPos).Key(S(0.36f), tiltPos).Key(S(0.5f), dumpPos).Key(S(0.66f), dumpPos)
                .Key(S(0.82f), loadPos).Key(S(1.45f), loadPos).Key(S(1.68f), tiltPos).Key(S(2.2f), Vector3.zero).Key(length, Vector3.zero);
            c.cam.Key(0, Vector3.zero).Key(S(0.2f), new Vector3(3f, -2f, 0f)).Key(S(0.5f), new Vector3(1f, -2f, 0f))
                .Key(S(0.82f), new Vector3(8f, -3f, 0f)).Key(S(1.5f), new Vector3(8f, -3f, 0f)).Key(S(1.75f), new Vector3(3f, -2f, 0f))
                .Key(S(2.1f), Vector3.zero);

            c.On(S(0.16f), () => Sound("dryfire", 0.3f, 1.5f));
            c.On(S(0.22f), () =>
            {
                Sound("cylinderOpen", 0.7f, 1f);
                Jolt(new Vector3(-4f, -4f, 6f), new Vector3(-0.02f, 0f, 0f), Vector3.zero);
            });
            // Dump event: every round comes out, live or spent.
            c.On(S(0.58f), () =>
            {
                // Every round comes out; live ones go back to the reserve.
                for (int i = 0; i < parts.chambers.Length; i++)
                {
                    // Each active chamber drops as a casing. Afterwards all of Ammo goes back to
                    // Reserve, so a reload cut between here and the load event leaves Ammo at 0
                    // with those rounds in Reserve.
                    GameObject round = parts.chambers[i];
                    if (!round.activeSelf) continue;
                    Transform t = round.transform;
                    Vector3 vel = _cam.TransformDirection(new Vector3(Random.Range(-0.4f, 0.2f), -1.6f, Random.Range(-0.5f, 0.1f)));
                    SketchFX.DropCasing(t.position, t.rotation, vel + _motor.Velocity, CasingKind.Revolver);
                    round.SetActive(false);
                }
                Reserve += Ammo;
                Ammo = 0;
                Sound("ejectCasings", 0.7f, 1f);
                Jolt(new Vector3(-10f, 0f, 3f), new Vector3(0f, 0.04f, 0.02f), new Vector3(1f, 0f, 0f));
            });
            c.On(S(0.9f), () =>
            {
                // Rounds in the loader: a full cylinder, or whatever Reserve holds. magSize 6 with
                // Reserve 4 gives 4.
                loaded = Mathf.Min(stats.magSize, Reserve);
                for (int i = 0; i < parts.heldRounds.Length; i++) parts.heldRounds[i].SetActive(i < loaded);
                parts.shellInHand.SetActive(true);
                Sound("draw", 0.25f, 1.25f);
            });
            c.On(S(1.3f), () => Sound("shellIn", 0.35f, 1.3f));
            c.On(S(1.38f), () => Sound("speedloader", 0.7f, 1f));
            c.On(S(1.4f), () =>
            {
                foreach (GameObject held in parts.heldRounds) held.SetActive(false);
                // Commit: the first loaded chambers show rounds and the counts move together.
                for (int i = 0; i < parts.chambers.Length; i++) parts.chambers[i].SetActive(i < loaded);
                Ammo = loaded;
                Reserve -= loaded;
            });
            c.On(S(1.56f), () =>
            {
                Transform loader = parts.shellInHand.transform;
                // The empty loader is thrown only if a mesh exists for it; the held object hides
                // either way.
                if (parts.heldMesh != null)
                    SketchFX.DropMagazine(loader.position, loader.rotation, parts.heldMesh,
                        _cam.TransformDirection(new Vector3(-0.6f, -1.2f, 0f)) + _motor.Velocity);
                parts.shellInHand.SetActive(false);
            });
            c.On(S(1.84f), () =>
            {
                Sound("cylinderClose", 0.85f, 1f);
                Jolt(new Vector3(-12f, 4f, -8f), new Vector3(0.02f, 0.03f, 0f), new Vector3(1.5f, 0.5f, 0.5f));
            });
            c.interruptibleAfter = S(2.05f);
            return c;
        }

        ProcClip ClipPump(bool ejectShell)
        {
            // ejectShell is true after a shot and false for the pump that follows an empty tube
            // reload, which has no hull to throw. Interior keys are in absolute seconds; only the
            // final rot and pos keys sit at def.pumpTime.
            float length = def.pumpTime;
            // Firing may cut in after 82% of the pump.
            var c = new ProcClip("Pump", length) { interruptibleAfter = length * 0.82f };
            c.bolt.Key(0, Vector3.zero).Key(0.13f, Vector3.zero).Key(0.25f, Vector3.right).Key(0.29f, Vector3.right).Key(0.41f, Vector3.zero);
            c.rot.Key(0, Vector3.zero).Key(0.13f, Vector3.zero).Key(0.25f, new Vector3(-4f, 2f, -7f)).Key(0.41f, new Vector3(-6f, 1f, -3f)).Key(length, Vector3.zero);
            c.pos.Key(0, Vector3.zero).Key(0.13f, Vector3.zero).Key(0.25f, new Vector3(-0.006f, -0.01f, -0.012f)).Key(0.41f, new Vector3(0f, -0.004f, 0.006f)).Key(length, Vector3.zero);
            c.On(0.17f, () => Sound("pumpBack", 0.7f, 1f));
            c.On(0.25f, () =>
            {
                // The hull leaves at the rearmost point of the stroke.
                if (ejectShell) EjectCasing(CasingKind.Shell, 1f);
                _impulseRot.Kick(new Vector3(6f, 0f, -8f));
            });
            c.On(0.38f, () => Sound("pumpForward", 0.75f, 1f));
            c.On(0.41f, () => _impulseRot.Kick(new Vector3(-16f, 2f, 6f)));
            return c;
        }

        // Left hand at the loading port, holding a shell.
        Vector3 PortHand => LeftAt(parts.magWell.localPosition + new Vector3(0f, -0.012f, -0.012f) - _leftRestRot * _shellRest);

        ProcClip ClipShellStart()
        {
            // A tube reload is a loop: one start clip, one insert clip per shell, then an end
            // clip. Each stage's onComplete decides the next, and all lengths scale by
            // stats.reloadMul.
            float length = def.shellStart * stats.reloadMul;
            var c = new ProcClip("ShellStart", length);
            c.rot.Key(0, Vector3.zero).Key(length * 0.8f, LoadRot + new Vector3(-2f, 0f, -3f)).Key(length, LoadRot);
            c.pos.Key(0, Vector3.zero).Key(length, LoadPos);
            c.cam.Key(0, Vector3.zero).Key(length, LoadLook);
            // PortHand is the left-hand offset that puts the held shell at the loading port,
            // allowing for the shell model's rest offset.
            c.leftPos.Key(0, Vector3.zero).Key(length * 0.5f, PortHand + new Vector3(-0.03f, -0.06f, -0.02f)).Key(length, PortHand);
            c.leftRot.Key(0, Vector3.zero).Key(length, new Vector3(0f, 0f, 10f));
            // AdvanceClip runs onComplete after Stop, so NextShell starts the next stage from
            // idle.
            c.onComplete = NextShell;
            return c;
        }

        void NextShell()
        {
            // Ends the loop when the tube is full, Reserve is out, or firing asked for a stop with
            // at least one shell loaded. With magSize 6, Ammo 4 and Reserve 10, two inserts run
            // and Ammo 6 then ends it.
            if (Ammo >= stats.magSize || Reserve <= 0 || (_shellInterrupt && Ammo > 0))
            {
                Play(Act.ShellEnd, ClipShellEnd());
                return;
            }
            // Otherwise another shell goes in, and its clip calls back here when it finishes.
            Play(Act.ShellInsert, ClipShellInsert());
        }

        ProcClip ClipShellInsert()
        {
            // One shell: the hand drops to the pouch, shows the shell at 38%, pushes it in at 80%
            // (where Ammo and Reserve each move by one), then returns to the port.
            float length = def.shellInsert * stats.reloadMul;
            var c = new ProcClip("ShellInsert", length);
            Vector3 port = PortHand;
            Vector3 pouch = port + new Vector3(-0.07f, -0.16f, -0.06f);
            Vector3 portRot = new Vector3(0f, 0f, 10f);
            c.rot.Key(0, LoadRot).Key(length * 0.7f, LoadRot).Key(length * 0.8f, LoadRot + new Vector3(-4f, 1f, 2f)).Key(length, LoadRot);
            c.pos.Key(0, LoadPos).Key(length * 0.7f, LoadPos).Key(length * 0.8f, LoadPos + new Vector3(0f, 0.006f, 0.004f)).Key(length, LoadPos);
            c.cam.Key(0, LoadLook).Key(length, LoadLook);
            c.leftPos.Key(0, port).Key(length * 0.3f, pouch).Key(length * 0.42f, pouch)
                .Key(length * 0.64f, port + new Vector3(0f, -0.012f, -0.02f)).Key(length * 0.8f, port + new Vector3(0f, 0.014f, 0.03f)).Key(length, port);
            c.leftRot.Key(0, portRot).Key(length * 0.36f, new Vector3(-25f, 10f, 35f)).Key(length * 0.64f, portRot + new Vector3(-6f, 0f, 0f)).Key(length, portRot);
            c.shell.Key(0, Vector3.zero).Key(length * 0.64f, Vector3.zero).Key(length * 0.8f, new Vector3(0.006f, 0.055f, 0f));
            c.On(length * 0.38f, () =>
            {
                if (parts.shellInHand) parts.shellInHand.SetActive(true);
                GameAudio.Play2D("draw", 0.2f, 0.1f, 1.4f);
            });
            // The shell track lifts the held shell into the port just before this event hides it.
            c.On(length * 0.8f, () =>
            {
                if (parts.shellInHand) parts.shellInHand.SetActive(false);
                // Counted per shell, so a cut during an insert keeps every shell already pushed
                // in.
                Ammo++;
                Reserve--;
                Sound("shellIn", 0.65f, 1f);
                Jolt(new Vector3(-10f, 0f, 4f), new Vector3(0f, 0.03f, 0.03f), new Vector3(0.8f, 0f, 0f));
            });
            c.onComplete = NextShell;
            return c;
        }

        ProcClip ClipShellEnd()
        {
            float length = def.shellEnd * stats.reloadMul;
            // When the reload began empty, the end clip is not cuttable by TryFire, so the pump
            // that follows always plays before a shot.
            var c = new ProcClip("ShellEnd", length) { interruptibleAfter = _chamberEmpty ? float.MaxValue : length * 0.6f };
            c.rot.Key(0, LoadRot).Key(length * 0.8f, new Vector3(1f, 0.5f, 2.5f)).Key(length, Vector3.zero);
            c.pos.Key(0, LoadPos).Key(length, Vector3.zero);
            c.cam.Key(0, LoadLook).Key(length, Vector3.zero);
            c.leftPos.Key(0, PortHand).Key(length, Vector3.zero);
            c.leftRot.Key(0, new Vector3(0f, 0f, 10f)).Key(length, Vector3.zero);
            c.onComplete = () =>
            {
                // Pumps only when the loop began on an empty chamber; the flag is cleared first so
                // the pump plays once.
                if (!_chamberEmpty) return;
                _chamberEmpty = false;
                Play(Act.Pump, ClipPump(false));
            };
            return c;
        }

        // ================= Inspect =================
        ProcClip ClipInspect()
        {
            // Fixed 3.4 s regardless of stats. HandleInput starts it only when idle and barely
            // aiming, and stops it on fire, aim or reload input.
            var c = new ProcClip("Inspect", 3.4f);
            // Sidearms turn to the side and back, while long guns roll one way and then the other;
            // both end at zero at 3.4 s.
            if (def.sidearm)
            {
                c.pos.Key(0, Vector3.zero).Key(0.6f, new Vector3(-0.085f, 0.04f, 0.045f)).Key(1.5f, new Vector3(-0.09f, 0.045f, 0.05f))
                    .Key(2.05f, new Vector3(-0.06f, 0.06f, 0.03f)).Key(2.75f, new Vector3(-0.055f, 0.062f, 0.032f)).Key(3.4f, Vector3.zero);
                c.rot.Key(0, Vector3.zero).Key(0.6f, new Vector3(-8f, 40f, -16f)).Key(1.5f, new Vector3(-11f, 44f, -13f))
                    .Key(2.05f, new Vector3(-17f, -22f, 26f)).Key(2.75f, new Vector3(-15f, -25f, 23f)).Key(3.4f, Vector3.zero);
            }
            else
            {
                c.pos.Key(0, Vector3.zero).Key(0.6f, new Vector3(-0.02f, 0.065f, 0.06f)).Key(1.5f, new Vector3(-0.022f, 0.07f, 0.062f))
                    .Key(2.05f, new Vector3(0f, 0.055f, 0.06f)).Key(2.75f, new Vector3(0f, 0.058f, 0.06f)).Key(3.4f, Vector3.zero);
                c.rot.Key(0, Vector3.zero).Key(0.6f, new Vector3(-10f, 10f, -42f)).Key(1.5f, new Vector3(-12f, 12f, -38f))
                    .Key(2.05f, new Vector3(-6f, -6f, 34f)).Key(2.75f, new Vector3(-5f, -8f, 30f)).Key(3.4f, Vector3.zero);
            }
            c.cam.Key(0, Vector3.zero).Key(0.6f, new Vector3(2f, -1.5f, 0f)).Key(2.05f, new Vector3(2.5f, 1f, 0f)).Key(3.4f, Vector3.zero);

            // Each fire mode shows its own mechanism. The default branch plays a magazine check
            // and, for slide guns, a partial slide pull, each only when its parts exist.
            switch (def.mode)
            {
                case FireMode.Revolver:
                    c.LeftTo(parts.craneGrab).Key(0, 0f).Key(0.5f, 0f).Key(0.7f, 1f).Key(0.85f, 1f).Key(0.95f, 0f)
                        .Key(1.85f, 0f).Key(1.95f, 1f).Key(2.1f, 1f).Key(2.3f, 0f);
                    c.open.Key(0, 0f).Key(0.72f, 0f).Key(0.82f, 1.04f).Key(0.86f, 1f).Key(1.98f, 1f).Key(2.06f, 0f);
                    // Ends at 720, two whole turns, so the cylinder returns to its prior index.
                    c.cylinder.Key(0, 0f).Key(0.95f, 0f).Key(1.15f, 260f).Key(1.85f, 660f).Key(2.06f, 720f);
                    c.On(0.68f, () => Sound("dryfire", 0.3f, 1.5f));
                    c.On(0.8f, () => Sound("cylinderOpen", 0.6f, 1f));
                    c.On(1f, () => Sound("ejectCasings", 0.12f, 0.8f));
                    c.On(2.06f, () =>
                    {
                        Sound("cylinderClose", 0.8f, 1f);
                        Jolt(new Vector3(-12f, 4f, -8f), Vector3.zero, new Vector3(1f, 0f, 0f));
                    });
                    break;
                case FireMode.Break:
                    c.lever.Key(0, 0f).Key(0.62f, 0f).Key(0.7f, 1f).Key(0.86f, 1f).Key(0.92f, 0f);
                    c.open.Key(0, 0f).Key(0.7f, 0f).Key(0.82f, 1.04f).Key(0.86f, 1f).Key(2.1f, 1f).Key(2.18f, 0f);
                    c.On(0.72f, () => Sound("breakOpen", 0.6f, 1f));
                    c.On(2.18f, () =>
                    {
                        Sound("breakClose", 0.8f, 1f);
                        Jolt(new Vector3(-16f, 2f, 6f), new Vector3(0f, 0.05f, 0f), new Vector3(1.5f, 0f, 0f));
                    });
                    break;
                case FireMode.Bolt:
                    c.RightTo(parts.chargeGrab).Key(0, 0f).Key(0.6f, 0f).Key(0.8f, 1f).Key(1.75f, 1f).Key(1.95f, 0f);
                    c.lift.Key(0, 0f).Key(0.84f, 0f).Key(0.92f, 1f).Key(1.66f, 1f).Key(1.72f, 0f);
                    c.charge.Key(0, 0f).Key(0.95f, 0f).Key(1.05f, 0.3f).Key(1.55f, 0.3f).Key(1.64f, 0f);
                    c.On(0.86f, () => Sound("boltUp", 0.5f, 1f));
                    c.On(1f, () => Sound("boltBack", 0.35f, 1.1f));
                    c.On(1.6f, () => Sound("boltForward", 0.4f, 1.1f));
                    c.On(1.7f, () => Sound("boltDown", 0.5f, 1f));
                    break;
                case FireMode.Pump:
                    c.bolt.Key(0, 0f).Key(1f, 0f).Key(1.15f, 0.35f).Key(1.5f, 0.35f).Key(1.6f, 0f);
                    c.On(1.05f, () => Sound("pumpBack", 0.35f, 1.1f));
                    c.On(1.58f, () => Sound("pumpForward", 0.4f, 1.1f));
                    break;
                default:
                    // Skipped for rigs without a magazine part or grab point.
                    if (parts.mag != null && parts.magGrab != null)
                    {
                        Track toMag = c.LeftTo(parts.magGrab);
                        // The nudge runs 3.5 cm along the magazine's own down axis.
                        Vector3 nudge = parts.mag.localRotation * new Vector3(0f, -0.035f, 0f);
                        toMag.Key(0, 0f).Key(0.6f, 0f).Key(0.82f, 1f).Key(1.45f, 1f).Key(1.7f, 0f);
                        c.magPos.Key(0, Vector3.zero).Key(0.85f, Vector3.zero).Key(1f, nudge).Key(1.25f, nudge).Key(1.4f, Vector3.zero);
                        c.On(0.95f, () => Sound("magOut", 0.35f, 1f));
                        c.On(1.4f, () =>
                        {
                            Sound("magIn", 0.45f, 1f);
                            _impulseRot.Kick(new Vector3(-12f, 0f, 0f));
                        });
                    }
                    // The slide is pulled only to 0.35 of its travel.
                    if (def.charge == ChargeStyle.Slide && parts.slideGrab != null)
                    {
                        c.LeftTo(parts.slideGrab).Key(0, 0f).Key(2f, 0f).Key(2.15f, 1f).Key(2.55f, 1f).Key(2.7f, 0f);
                        c.bolt.Key(0, 0f).Key(2.2f, 0f).Key(2.3f, 0.35f).Key(2.45f, 0.35f).Key(2.52f, 0f);
                        c.On(2.25f, () => Sound("boltBack", 0.3f, 1.2f));
                        c.On(2.52f, () => Sound("boltForward", 0.35f, 1.2f));
                    }
                    break;
            }
            return c;
        }

        /// <summary>Knife and grenade cut the current action (see
        /// CanStartEquipment) and cap aim.</summary>
        public void SetEquipment(KnifeDef knife, Transform knifeObj, GameObject grenadeInHand)
        {
            // Stores the equipment. Clip events show each object only while it is in use.
            _knife = knife;
            _knifeObj = knifeObj;
            _grenadeInHand = grenadeInHand;
            // Both start hidden.
            if (_knifeObj != null) _knifeObj.gameObject.SetActive(false);
            if (_grenadeInHand != null) _grenadeInHand.SetActive(false);
        }

        bool CanStartEquipment()
        {
            // Equipment cannot start over a draw, a holster, another swing, or a grenade in hand.
            if (_act == Act.Draw || _act == Act.Holster || _act == Act.Melee || HoldingGrenade) return false;
            // Reloads and inspect can always be cut; pump and bolt cycle only
            // once they are interruptible.
            if (_act == Act.ShellStart || _act == Act.ShellInsert || _act == Act.ShellEnd
                || _act == Act.Reload || _act == Act.Inspect) return true;
            // Pump and bolt cycle block equipment until their interrupt point; every other state
            // allows it.
            if ((_act == Act.Pump || _act == Act.Cycle) && _clip != null && _clipTime < _clip.interruptibleAfter) return false;
            return true;
        }

        void CutAction()
        {
            // Stop also runs StopEquipment, dropping any primed grenade live.
            if (_act != Act.None) Stop();
            // Aim is capped at 0.3, so the view backs out of the sights.
            _aim = Mathf.Min(_aim, 0.3f);
        }

        // ================= Knife =================
        public bool BeginMelee()
        {
            // Returns false when no knife is set or the current action cannot be cut; otherwise
            // the swing starts at once.
            if (_knife == null || !CanStartEquipment()) return false;
            CutAction();
            Play(Act.Melee, ClipMelee());
            return true;
        }

        void MeleeStrike()
        {
            // Reach and damage come from the knife definition.
            float range = _knife.reach;
            Vector3 origin = _cam.position, dir = _cam.forward;
            // A sphere of radius 0.28 swept along the view out to the knife's reach against shot
            // layers, ignoring triggers.
            var hits = Physics.SphereCastAll(origin, 0.28f, dir, range, Layers.ShotMask, QueryTriggerInteraction.Ignore);
            Hitbox best = null;
            RaycastHit bestHit = default;
            float bestDist = float.MaxValue;
            // SphereCastAll is unordered: keep the nearest living hitbox and the
            // nearest other hit, and only let the wall win if it is in front.
            RaycastHit wallHit = default;
            bool wall = false;
            foreach (var h in hits)
            {
                var box = h.collider.GetComponent<Hitbox>();
                // Living hitboxes compete for nearest target. Anything else, a dead enemy's hitbox
                // included, is a wall candidate.
                if (box != null && box.owner != null && !box.owner.IsDead)
                {
                    if (h.distance < bestDist)
                    {
                        bestDist = h.distance;
                        best = box;
                        bestHit = h;
                    }
                    continue;
                }
                // The nearest wall candidate is kept.
                if (!wall || h.distance < wallHit.distance)
                {
                    wallHit = h;
                    wall = true;
                }
            }
            // The enemy wins unless the wall is more than 0.05 closer. With the enemy at 1.0 and a
            // wall at 0.97, 0.97 > 0.95, so the stab lands.
            if (best != null && (!wall || wallHit.distance > bestDist - 0.05f))
            {
                var who = best.owner;
                Vector3 to = who.transform.position - _motor.transform.position;
                to.y = 0;
                // A backstab counts when the enemy's forward points along the flat line from
                // player to enemy, meaning the enemy faces away. A dot above 0.35 is within about
                // 70 degrees.
                bool backstab = Vector3.Dot(who.transform.forward, to.normalized) > 0.35f;
                // A backstab deals 999; otherwise knife damage, times 1.4 on a head hitbox.
                float amount = backstab ? 999f : _knife.damage * (best.isHead ? 1.4f : 1f);
                // Sphere casts report a zero point for colliders already overlapping at the start,
                // so the hitbox position is used then.
                Vector3 point = bestHit.point == Vector3.zero ? best.transform.position : bestHit.point;
                // Knife hits use a fixed impact force of 90.
                bool killed = who.TakeDamage(amount, point, dir, best, 90f, _owner);
                SketchFX.InkHit(point, -dir, dir, killed);
                Sound("stab", 0.85f, 1f);
                _pcam.Punch(new Vector3(4f, -2f, 3f));
                _impulseRot.Kick(new Vector3(18f, -6f, 8f));
                // Melee hits raise their own event, separate from OnHitReport.
                OnMeleeHit?.Invoke(new HitReport { hit = true, kill = killed, head = best.isHead });
            }
            else if (wall)
            {
                SketchFX.Impact(wallHit.point, wallHit.normal, dir, wallHit.collider);
                Sound("melee", 0.5f, 1.3f);
                _impulseRot.Kick(new Vector3(20f, 4f, -6f));
                _pcam.Punch(new Vector3(3f, 1f, -2f));
            }
            else Sound("swing", 0.45f, 1.2f);
        }

        public static event System.Action<HitReport> OnMeleeHit;

        // Camera-space hand targets → left-hand offsets, measured against the
        // dipped hip pose the equipment clips hold the weapon in.
        void DippedRoot(out Vector3 pos, out Quaternion rot)
        {
            // Rebuilds UpdatePose's base hip pose with the dip added, using the same pivot
            // correction, so the dip rotation turns about parts.pivot. Bob, sway, recoil and
            // sprint are left out.
            Quaternion hipE = Quaternion.Euler(def.hipRotation);
            rot = Quaternion.Euler(def.hipRotation + _dipRot);
            pos = def.hipPosition + _dipPos + (hipE * parts.pivot - rot * parts.pivot);
        }
        /// <summary>
        /// Converts a camera-space point into root space under the dipped pose, then into an offset
        /// from the left rest position.
        /// </summary>
        Vector3 HandAt(Vector3 camPoint)
        {
            DippedRoot(out Vector3 pos, out Quaternion rot);
            return LeftAt(Quaternion.Inverse(rot) * (camPoint - pos));
        }
        /// <summary>
        /// Same conversion for a camera-space rotation.
        /// </summary>
        Vector3 HandRot(Quaternion camRot)
        {
            DippedRoot(out _, out Quaternion rot);
            return LeftRot(Quaternion.Inverse(rot) * camRot);
        }

        ProcClip ClipMelee()
        {
            // Authored at 0.5 s and scaled to the knife's swing time.
            float length = _knife.swingTime;
            float scale = length / 0.5f;
            float S(float x) => x * scale;
            // The weapon dips out of the way while the off hand swings.
            _dipPos = def.sidearm ? new Vector3(0.05f, -0.07f, -0.04f) : new Vector3(0.035f, -0.085f, -0.03f);
            // _dipPos and _dipRot are set before any HandAt call below, which reads them.
            _dipRot = def.sidearm ? new Vector3(22f, 8f, -6f) : new Vector3(16f, 10f, -10f);

            // Cuttable after 0.42 authored seconds; the knife model hides at 0.44.
            var c = new ProcClip("Melee", length) { interruptibleAfter = S(0.42f) };
            c.pos.Key(0, Vector3.zero).Key(S(0.08f), _dipPos).Key(S(0.30f), _dipPos).Key(length, Vector3.zero);
            c.rot.Key(0, Vector3.zero).Key(S(0.08f), _dipRot).Key(S(0.30f), _dipRot).Key(length, Vector3.zero);

            // Base knife grip in camera space, modified by both styles.
            Quaternion grip = Quaternion.AngleAxis(16f, Vector3.up) * Quaternion.AngleAxis(-22f, Vector3.right)
                            * Quaternion.LookRotation(Vector3.down, Vector3.forward);
            if (_knife.style == KnifeStyle.Slash)
            {
                // Reverse grip on the way in, then the cut.
                Quaternion reverse = Quaternion.AngleAxis(-25f, Vector3.right) * grip;

                // Slash hand marks in camera space: up and in, out forward, a slight pull back,
                // then back low.
                Vector3 pbUp = HandAt(new Vector3(-0.13f, -0.2f, 0.26f));
                Vector3 pbUp2 = HandAt(new Vector3(-0.01f, -0.1f, 0.6f));
                Vector3 pbUp3 = HandAt(new Vector3(-0.01f, -0.11f, 0.57f));
                Vector3 pbBack = HandAt(new Vector3(-0.1f, -0.26f, 0.32f));

                c.leftPos.Key(0, Vector3.zero).Key(S(0.11f), pbUp).Key(S(0.19f), pbUp2)
                    .Key(S(0.27f), pbUp3).Key(S(0.4f), pbBack).Key(length, Vector3.zero);
                c.leftRot.Key(0, Vector3.zero).Key(S(0.11f), HandRot(reverse))
                    .Key(S(0.19f), HandRot(grip)).Key(S(0.3f), HandRot(grip)).Key(length, Vector3.zero);
                // The hit check runs at 0.18 authored seconds for a slash and 0.19 for a thrust,
                // mid-swing.
                c.On(S(0.18f), MeleeStrike);
            }
            else
            {
                // Thrust: wind up rolled one way, strike rolled the other.
                Quaternion preStab = Quaternion.AngleAxis(50f, Vector3.forward) * Quaternion.AngleAxis(-20f, Vector3.up) * grip;
                // The thrust rolls 50 degrees one way on the wind-up and 40 the other way on the
                // strike.
                Quaternion stab = Quaternion.AngleAxis(-40f, Vector3.forward) * Quaternion.AngleAxis(25f, Vector3.up) * grip;

                Vector3 lpRest = HandAt(new Vector3(-0.22f, -0.03f, 0.36f));
                Vector3 lpCoil = HandAt(new Vector3(-0.02f, -0.1f, 0.55f));
                Vector3 lpCommit = HandAt(new Vector3(0.17f, -0.21f, 0.45f));
                Vector3 lpHold = HandAt(new Vector3(-0.06f, -0.3f, 0.3f));

                c.leftPos.Key(0, Vector3.zero).Key(S(0.12f), lpRest).Key(S(0.2f), lpCoil)
                    .Key(S(0.28f), lpCommit).Key(S(0.42f), lpHold).Key(length, Vector3.zero);
                c.leftRot.Key(0, Vector3.zero).Key(S(0.12f), HandRot(preStab)).Key(S(0.2f), HandRot(grip))
                    .Key(S(0.28f), HandRot(stab)).Key(length, Vector3.zero);
                c.On(S(0.19f), MeleeStrike);
            }

            // Weight transfer on the swing; the slash also rolls the view.
            c.cam.Key(0, Vector3.zero).Key(S(0.18f), new Vector3(-1.5f, 0, _knife.style == KnifeStyle.Slash ? 3 : 0)).Key(length, Vector3.zero);
            // The knife shows at 0.04 and hides at 0.44 authored seconds.
            c.On(S(0.04f), () =>
            {
                if (_knifeObj != null) _knifeObj.gameObject.SetActive(true);
                Sound("draw", 0.30f, 1.4f);
            });
            if (_knife.style == KnifeStyle.Slash) c.On(S(0.12f), () => Sound("swing", 0.5f, 0.9f));
            else c.On(S(0.12f), () => Sound("swing", 0.5f, 1.15f));
            c.On(S(0.44f), () => { if (_knifeObj != null) _knifeObj.gameObject.SetActive(false); });
            return c;
        }

        // ================= Grenade =================
        public bool BeginThrow(System.Action onPinPulled)
        {
            // Returns false without a grenade object, or when the action cannot be cut.
            if (_grenadeInHand == null || !CanStartEquipment()) return false;
            CutAction();
            // Resets the release latch and pin state from any earlier throw before the ready clip
            // starts.
            _throwReleased = false;
            _pinPulledAt = -1f;
            _onPinPulled = onPinPulled;
            Play(Act.ThrowReady, ClipThrowReady());
            return true;
        }

        void UpdateThrowInput()
        {
            if (_act != Act.ThrowReady) return;
            // Release is latched, so a tap is remembered until the arm is ready.
            if (!GInput.GrenadeHeld) _throwReleased = true;
            // Before the pin event at 0.27 s, neither cook nor throw can happen.
            if (_pinPulledAt < 0) return; // pin not pulled yet
            // The fuse is 3.2 s from the pin, the same 3.2 that thrown grenades get as 3.2 minus
            // CookTime.
            if (CookTime >= 3.2f)
            {
                // Cooked too long: it goes off in the hand.
                Vector3 at = _grenadeInHand != null ? _grenadeInHand.transform.position : _cam.position;
                if (_grenadeInHand) _grenadeInHand.SetActive(false);
                // The pin is cleared before Stop so StopEquipment does not also drop a live
                // grenade.
                _pinPulledAt = -1f;
                Stop();
                Grenade.Explode(at, _owner, null);
                return;
            }
            // A release throws only once ThrowReadyTime is reached; a tap released at 0.1 s throws
            // at 0.38 s.
            if (_throwReleased && _clipTime >= ThrowReadyTime) Play(Act.Throw, ClipThrow());
        }

        void ThrowDip()
        {
            // One dip shared by the ready and throw clips, so the throw starts from the held pose.
            _dipPos = new Vector3(0.05f, -0.1f, -0.05f);
            _dipRot = new Vector3(22f, 14f, -12f);
        }

        ProcClip ClipThrowReady()
        {
            ThrowDip();
            // With the pin pulled at 0.27 s, holding the button ends this clip through the in-hand
            // explosion at about 3.47 s, well before 60.
            var c = new ProcClip("ThrowReady", 60f); // holds until release
            c.pos.Key(0, Vector3.zero).Key(0.16f, _dipPos).Key(60, _dipPos);
            c.rot.Key(0, Vector3.zero).Key(0.16f, _dipRot).Key(60, _dipRot);

            // Grab, bring up, then cock the arm back and hold.
            Quaternion wrap = Quaternion.LookRotation(Vector3.right, Vector3.forward);
            // Hand marks in camera space, converted against the dipped pose. The last key drifts 4
            // mm up over the hold.
            c.leftPos.Key(0, Vector3.zero).Key(0.12f, HandAt(GrabMark)).Key(0.25f, HandAt(ReadyMark)).Key(ThrowReadyTime, HandAt(CockedMark))
                .Key(60, HandAt(CockedMark + new Vector3(0, 0.004f, 0)));
            c.leftRot.Key(0, Vector3.zero).Key(0.12f, HandRot(wrap)).Key(0.25f, HandRot(wrap))
                .Key(ThrowReadyTime, HandRot(CockedRot)).Key(60, HandRot(CockedRot));

            c.cam.Key(0, Vector3.zero).Key(0.3f, new Vector3(0, -1.5f, -1f)).Key(60, new Vector3(0, -1.5f, -1f));
            // The grenade model appears at 0.12 s, when the hand reaches it.
            c.On(0.12f, () => { if (_grenadeInHand) _grenadeInHand.SetActive(true); Sound("draw", 0.3f, 1.3f); });
            // Pin pulled: the cook timer starts.
            c.On(0.27f, () => { _pinPulledAt = Time.time; Sound("pin", 0.6f, 1f); _onPinPulled?.Invoke(); _impulseRot.Kick(new Vector3(-4, 3, 2)); });
            return c;
        }

        ProcClip ClipThrow()
        {
            ThrowDip();
            // Release happens at 0.11 s, and the clip can be cut after 0.3 s.
            var c = new ProcClip("Throw", 0.46f) { interruptibleAfter = 0.3f };
            c.pos.Key(0, _dipPos).Key(0.18f, _dipPos).Key(0.46f, Vector3.zero);
            c.rot.Key(0, _dipRot).Key(0.08f, _dipRot + new Vector3(-4, -4, 3)).Key(0.18f, _dipRot).Key(0.46f, Vector3.zero);

            Quaternion throwG = Quaternion.LookRotation(new Vector3(0, -0.5f, 1f), Vector3.up) * Quaternion.AngleAxis(-80f, Vector3.right);
            c.leftPos.Key(0, HandAt(CockedMark)).Key(0.07f, HandAt(new Vector3(-0.17f, 0, 0.36f)))
                .Key(0.13f, HandAt(new Vector3(-0.03f, -0.07f, 0.6f))).Key(0.24f, HandAt(new Vector3(0.04f, -0.32f, 0.45f)))
                .Key(0.46f, Vector3.zero);
            c.leftRot.Key(0, HandRot(CockedRot)).Key(0.13f, HandRot(throwG))
                .Key(0.26f, HandRot(throwG)).Key(0.46f, Vector3.zero);

            c.cam.Key(0, new Vector3(0, -1.5f, -1f)).Key(0.12f, new Vector3(1.5f, 0.5f, 0.5f)).Key(0.46f, Vector3.zero);
            c.On(0.02f, () => Sound("swing", 0.55f, 0.95f));
            // The grenade leaves the hand partway through the forward swing.
            c.On(0.11f, ReleaseGrenade);
            return c;
        }

        void ReleaseGrenade()
        {
            // Returns if the grenade is missing or already hidden.
            if (_grenadeInHand == null || !_grenadeInHand.activeSelf) return;
            Vector3 from = _grenadeInHand.transform.position;
            // Don't spawn inside a wall — pull back toward the eye if so
            Vector3 camPos = _cam.position;
            // If world geometry lies between eye and hand, the grenade spawns 8 cm back from the
            // hit point toward the eye.
            if (Physics.Linecast(camPos, from, out var wall, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                from = wall.point - (from - camPos).normalized * 0.08f;
            _grenadeInHand.SetActive(false);
            // 13.5 along the view, 3.2 up, plus 60% of the player's velocity.
            Vector3 vel = _cam.forward * 13.5f + _cam.up * 3.2f + _motor.Velocity * 0.6f;
            // The fuse left is 3.2 minus cook time: cooked for 2 s, it has 1.2 s.
            Grenade.Throw(from, vel, 3.2f - CookTime, _owner);
            _pinPulledAt = -1f;
            _impulseRot.Kick(new Vector3(12, -8, 6));
            _pcam.Punch(new Vector3(2, -1, 1));
        }

        void StopEquipment()
        {
            // Runs on every Stop and on disable: a primed grenade is dropped live before the hand
            // model is hidden.
            DropLiveGrenade();
            if (_grenadeInHand != null) _grenadeInHand.SetActive(false);
            if (_knifeObj != null) _knifeObj.gameObject.SetActive(false);
        }

        // A primed grenade is dropped live when the action is cut.
        void DropLiveGrenade()
        {
            // Only with a pulled pin; an unprimed grenade just disappears with the hand model.
            if (_pinPulledAt < 0 || _grenadeInHand == null) return;
            Vector3 from = _grenadeInHand.transform.position;
            _grenadeInHand.SetActive(false);
            // Falls with the player's velocity plus 1 unit per second downward, keeping its
            // remaining fuse.
            Grenade.Throw(from, _motor.Velocity + Vector3.down, 3.2f - CookTime, _owner);
            _pinPulledAt = -1f;
        }

        // ================= State queries =================
        public bool IsDrawn => _act != Act.Holster && gameObject.activeSelf;
        /// <summary>
        /// Holster clips never complete, so this reports once the clip has reached its length.
        /// </summary>
        public bool HolsterComplete => _act == Act.Holster && _clip != null && _clipTime >= _clip.length;
        /// <summary>
        /// Eased version of the linear _aim blend.
        /// </summary>
        public float AimAmount => Ease.InOut(_aim);
        public bool IsReloading => _act == Act.Reload || _act == Act.ShellStart || _act == Act.ShellInsert || _act == Act.ShellEnd;
        /// <summary>
        /// Blocks sprint while reloading, pumping, cycling, holding a grenade ready, holding fire,
        /// or within 0.22 s of a shot.
        /// </summary>
        public bool BlocksSprint => IsReloading || _act == Act.Pump || _act == Act.Cycle || _act == Act.ThrowReady || GInput.Fire
            || Time.time - _lastShot < 0.22f;
        /// <summary>
        /// Inspect is not counted, so it never blocks callers that check Busy.
        /// </summary>
        public bool Busy => _act != Act.None && _act != Act.Inspect;
        public string ActName => _act.ToString();
        public float ClipTime => _clipTime;
        public float CurrentSpread { get; private set; } // exposed for the crosshair
        public int MagSize => stats.magSize;
        public bool Handgun => def.sidearm;
        /// <summary>
        /// Ramps over AimAmount 0.82..0.98 for scoped weapons: 0.9 gives 0.5. Above 0.5 the muzzle
        /// flash and laser hide and breath holding becomes possible.
        /// </summary>
        public float ScopeAmount => stats.scopeOverlay ? Mathf.Clamp01((AimAmount - 0.82f) / 0.16f) : 0f;
        public float Breath => _breath;
        public bool HoldingBreath => _holdingBreath;

        // ================= Lifecycle =================
        public void Init(WeaponDef definition, WeaponStats weaponStats, WeaponParts weaponParts, WeaponHolder holder)
        {
            // Must run before Draw or Update: it caches holder references, fills magazine and
            // reserve, and records rest poses.
            def = definition;
            stats = weaponStats;
            parts = weaponParts;
            _holder = holder;
            _pcam = holder.pcam;
            _motor = holder.motor;
            _cam = holder.cam.transform;
            Ammo = stats.magSize;
            Reserve = stats.startReserve;

            // Current local positions become the rest poses that UpdatePose offsets from, so these
            // parts must sit at rest when Init runs.
            if (parts.bolt != null) _boltRest = parts.bolt.localPosition;
            if (parts.charge != null) _chargeRest = parts.charge.localPosition;
            if (parts.shellInHand != null) _shellRest = parts.shellInHand.transform.localPosition;
            if (parts.mag != null) { _magRest = parts.mag.localPosition; _magRestRot = parts.mag.localRotation; }

            // Left anchor pose in root space, the basis for every LeftAt and LeftRot offset.
            RootPose(parts.leftAnchor, out _leftRestPos, out _leftRestRot);
            _rightRestPos = parts.rightHandRest;
            _owner = holder.GetComponentInParent<PlayerHealth>();
            _flash = MuzzleFlash.Create(parts.muzzle, stats.flashScale);
            if (parts.muzzle2 != null) _flash2 = MuzzleFlash.Create(parts.muzzle2, stats.flashScale);
            // The cylinder starts at its zero index.
            _cylSpring.value = _cylTarget = 0f;

            // Puts the viewmodel and all its children on layer 2.
            Layers.SetLayerRecursive(gameObject, 2);
            if (stats.laser && parts.laser != null) BuildLaser();
            // Shows as many chamber models as there are rounds.
            SyncChambers(Ammo);

            // Collects every renderer under the root, inactive ones included.
            parts.renderers.Clear();
            parts.root.GetComponentsInChildren(true, parts.renderers);
        }

        public void Draw()
        {
            // Resets aim and all six weapon springs, so nothing carries over from the last time
            // the weapon was out.
            gameObject.SetActive(true);
            _aim = 0f;
            _recoilPos.Reset();
            _recoilRot.Reset();
            _swayPos.Reset();
            _swayRot.Reset();
            _impulsePos.Reset();
            _impulseRot.Reset();
            // A gun holstered empty stays locked back; one with ammo returns to battery.
            if (Ammo > 0) _boltLocked = false;
            Play(Act.Draw, ClipDraw());
            // Pose once now so the first rendered frame is already lowered.
            UpdatePose(Time.deltaTime > 0f ? Time.deltaTime : 1f / 60f);
        }

        public void Holster()
        {
            // Clears any action, dropping a live grenade, before lowering.
            Stop();
            Play(Act.Holster, ClipHolster());
        }

        public void Refill()
        {
            // Draw and Holster keep running; any other action stops first.
            if (_act != Act.None && _act != Act.Draw && _act != Act.Holster) Stop();
            _chamberEmpty = false;
            _shellInterrupt = false;
            Ammo = stats.magSize;
            Reserve = stats.startReserve;
            _boltLocked = false;
            SyncChambers(Ammo);
        }

        public void AddReserve(int amount, int cap = -1)
        {
            // A positive cap overrides stats.maxReserve. With max 90, Reserve 80 and amount 30,
            // Reserve becomes 90.
            int max = cap > 0 ? cap : stats.maxReserve;
            // At or above the max, nothing changes and Reserve is not lowered.
            if (Reserve >= max) return;
            Reserve = Mathf.Min(max, Reserve + amount);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // Nothing runs while time is paused.
            if (dt <= 0f) return;
            // Input may start or stop clips before they advance, state reads the updated action,
            // and the pose uses the advanced clip time.
            HandleInput();
            AdvanceClip(dt);
            UpdateState(dt);
            UpdatePose(dt);
            UpdateLaser();
        }

        // ================= Input =================
        void HandleInput()
        {
            // Releasing fire resets both the semi-automatic gate and the dry-click latch.
            bool fire = GInput.Fire;
            if (!fire)
            {
                _triggerHeld = false;
                _dryClicked = false;
            }
            // Draw and Holster block reload and inspect requests.
            bool ready = _act != Act.Draw && _act != Act.Holster;
            // Inspect yields to any fire, aim or reload input.
            if (_act == Act.Inspect && (fire || GInput.Aim || GInput.ReloadPressed)) Stop();
            if (ready && GInput.ReloadPressed) TryReload();
            // Inspect starts only when idle and aim is under 0.1.
            if (ready && GInput.InspectPressed && _act == Act.None && _aim < 0.1f) Play(Act.Inspect, ClipInspect());
            // Grenade release and cook checks run every frame, regardless of fire input.
            UpdateThrowInput();
            // Fire input during knife or grenade actions is ignored.
            if (fire && _act != Act.Melee && _act != Act.ThrowReady && _act != Act.Throw) TryFire();
        }

        /// <summary>
        /// Called every frame that fire is held; the gates below decide whether a shot or dry click
        /// happens.
        /// </summary>
        void TryFire()
        {
            // Shell loop: finish the current shell, then stop.
            if (_act == Act.ShellInsert || _act == Act.ShellStart)
            {
                // Fire during shell loading asks for a stop after the current shell. With an empty
                // tube it is ignored and loading continues.
                if (Ammo > 0) _shellInterrupt = true;
                return;
            }
            // These actions are cut by fire once past their interrupt point. Stop leaves _act as
            // None, so the shot can go ahead this frame.
            if (_clip != null && _clipTime >= _clip.interruptibleAfter
                && (_act == Act.Reload || _act == Act.Draw || _act == Act.ShellEnd || _act == Act.Pump || _act == Act.Cycle))
                Stop();
            if (_act == Act.Inspect) Stop();
            // Any other action in progress blocks the shot.
            if (_act != Act.None) return;
            if (Time.time < _nextFire) return;
            // No shooting while sprinting, blocked by a wall close in front, or mantling.
            if (_sprint > 0.3f || _obstruct > 0.65f || _motor.Mantling) return;
            // Modes other than Auto need the trigger released since the last shot.
            if (def.mode != FireMode.Auto && _triggerHeld) return;

            if (Ammo <= 0)
            {
                if (!_dryClicked)
                {
                    _dryClicked = true;
                    _triggerHeld = true;
                    // A revolver clicks its hammer and turns the cylinder even when empty.
                    GameAudio.Play2D(def.mode == FireMode.Revolver ? "hammer" : "dryfire", 0.6f, 0.04f, 1f);
                    if (def.mode == FireMode.Revolver)
                    {
                        _hammerSpring.value = 1f;
                        _cylTarget += 60f;
                    }
                    _impulseRot.Kick(new Vector3(-6f, 0f, 0f));
                    // An empty click with rounds in reserve starts a reload on the same press.
                    if (Reserve > 0) TryReload();
                }
                return;
            }
            Fire();
        }

        void TryReload()
        {
            // A reload can start only from idle or inspect.
            if (_act != Act.None && _act != Act.Inspect) return;
            // Nothing to do with a full weapon or an empty reserve.
            if (Ammo >= stats.magSize || Reserve <= 0) return;
            // Aim is capped at halfway during a reload.
            _aim = Mathf.Min(_aim, 0.5f);
            // Ammo of zero selects the empty variants, which drop the magazine or open the action
            // first.
            bool empty = Ammo == 0;
            switch (def.reload)
            {
                case ReloadStyle.Tube:
                    _shellInterrupt = false;
                    _chamberEmpty = empty;
                    Play(Act.ShellStart, ClipShellStart());
                    break;
                case ReloadStyle.Break:
                    Play(Act.Reload, ClipBreakReload());
                    break;
                case ReloadStyle.Revolver:
                    Play(Act.Reload, ClipRevolverReload());
                    break;
                case ReloadStyle.Pistol:
                    Play(Act.Reload, ClipPistolReload(empty));
                    break;
                default:
                    // Magazine rifles choose their clip by charge style.
                    if (def.charge == ChargeStyle.SideLever) Play(Act.Reload, ClipLeverReload(empty));
                    else if (def.charge == ChargeStyle.Bolt) Play(Act.Reload, ClipBoltReload(empty));
                    else Play(Act.Reload, ClipRifleReload(empty));
                    break;
            }
        }

        // ================= Firing =================
        void Fire()
        {
            // For break actions, Ammo 2 gives barrel 0 and Ammo 1 gives barrel 1; the barrel
            // selects the muzzle and flash.
            int barrel = def.mode == FireMode.Break ? 2 - Ammo : 0;
            // The round is spent before the rays are cast.
            Ammo--;
            _nextFire = Time.time + stats.FireInterval;
            _lastShot = Time.time;
            _triggerHeld = true;

            Vector3 origin = _cam.position, fwd = _cam.forward, up = _cam.up, right = _cam.right;
            float spread = CurrentSpread;
            Transform muzzle = barrel == 1 && parts.muzzle2 != null ? parts.muzzle2 : parts.muzzle;
            var report = default(HitReport);
            // The gore list is rebuilt for each shot.
            _goreHits.Clear();

            // At least one ray, even if pellets is zero.
            int pellets = Mathf.Max(1, stats.pellets);
            for (int i = 0; i < pellets; i++)
            {
                // Unit-circle offset. Multi-pellet shots move each offset 40% toward radius
                // sqrt(r), so a pellet at 0.25 ends at 0.35.
                Vector2 r = Random.insideUnitCircle;
                // Pellets are pushed toward the rim for a fuller pattern.
                if (pellets > 1) r = Vector2.Lerp(r, r.normalized * Mathf.Sqrt(r.magnitude), 0.4f);
                // Spread is the cone half-angle in degrees; scaling the unit offset by its tangent
                // puts an offset of 1 exactly on the cone edge.
                float tan = Mathf.Tan(spread * Mathf.Deg2Rad);
                Vector3 dir = (fwd + right * (r.x * tan) + up * (r.y * tan)).normalized;
                Vector3 end = origin + dir * 300f;
                // A 300 m ray against shot layers; the tracer ends at the hit point or at full
                // range.
                if (Physics.Raycast(origin, dir, out RaycastHit hit, 300f, Layers.ShotMask, QueryTriggerInteraction.Ignore))
                {
                    end = hit.point;
                    ProcessHit(hit, dir, ref report);
                }
                // One tracer for a single shot, every other pellet otherwise: eight pellets draw
                // four.
                if (pellets == 1 || i % 2 == 0)
                    SketchFX.Tracer(muzzle.position, end, pellets > 1 ? 0.6f : stats.suppressed ? 0.7f : 1f);
            }

            // Gore runs only if an enemy was noted and gore is enabled.
            if (_goreHits.Count > 0 && SketchFX.GoreOn) Gore();
            // The hit event fires only when some ray damaged a living enemy; OnShotFired follows
            // for every shot.
            if (report.hit) OnHitReport?.Invoke(report);
            OnShotFired?.Invoke(this);

            (barrel == 1 && _flash2 != null ? _flash2 : _flash).Fire(!_holder.ViewmodelHidden && ScopeAmount < 0.5f);
            // Suppressed shots use one sound with a pitch per weapon type; the rest use the
            // weapon's sound, scaled by loudness clamped to 0.5..1.2.
            if (stats.suppressed)
                GameAudio.Play2D("suppressed", 0.75f, 0.06f, def.sidearm ? 1.1f : def.kind == WeaponKind.Sniper ? 0.8f : 1f);
            else
                GameAudio.Play2D(def.fireSound, 0.85f * Mathf.Clamp(stats.loudness, 0.5f, 1.2f), 0.05f, 1f);
            // Smoke puffs: 3 for pellet guns, 1 unsuppressed, none suppressed.
            SketchFX.MuzzleSmoke(muzzle.position, muzzle.forward, stats.pellets > 1 ? 3 : !stats.suppressed ? 1 : 0);

            // Camera recoil
            float aimDamp = Mathf.Lerp(1f, 0.8f, AimAmount);
            // Camera recoil falls to 80% at full aim, and to 85% of that while holding breath.
            float breathDamp = _holdingBreath ? 0.85f : 1f;
            _pcam.AddRecoil(stats.recoilUp * aimDamp * breathDamp * Random.Range(0.85f, 1.15f),
                Random.Range(-1f, 1f) * stats.recoilSide * aimDamp,
                new Vector3(-def.cameraKick.x, Random.Range(-1f, 1f) * def.cameraKick.y, Random.Range(-1f, 1f) * def.cameraKick.z) * 14f * stats.kickMul,
                def.fovPunch * 12f);
            // Shake falls to 60% at full aim and scales with kickMul.
            _pcam.AddTrauma(def.shake * Mathf.Lerp(1f, 0.6f, AimAmount) * stats.kickMul);

            // Viewmodel recoil
            float kick = Mathf.Lerp(1f, 0.45f, AimAmount) * stats.kickMul;
            // Viewmodel kick falls to 45% at full aim, and all recoil scales with kickMul.
            _recoilPos.Kick(new Vector3(Random.Range(-0.3f, 0.3f) * def.kickPosition.z * 0.3f, def.kickPosition.y, def.kickPosition.z) * 16f * kick);
            _recoilRot.Kick(new Vector3(-def.kickRotation.x, Random.Range(-1f, 1f) * def.kickRotation.y, Random.Range(-1f, 1f) * def.kickRotation.z) * 16f * kick);
            // Each shot widens later shots up to the bloom cap.
            _bloom = Mathf.Min(stats.maxBloom, _bloom + stats.spreadPerShot);

            // Per-mode follow-up: pump and bolt start their cycling clip, which blocks fire until
            // cuttable; revolvers cock the hammer and turn the cylinder.
            switch (def.mode)
            {
                case FireMode.Pump:
                    Play(Act.Pump, ClipPump(true));
                    break;
                case FireMode.Bolt:
                    Play(Act.Cycle, ClipBoltCycle());
                    break;
                case FireMode.Revolver:
                    _hammerSpring.value = 1f;
                    _hammerSpring.velocity = -60f;
                    _cylTarget += 60f;
                    break;
                case FireMode.Break:
                    break;
                default:
                    // Other modes snap the bolt back, eject a casing, and may lock open.
                    _boltSpring.value = 1f;
                    _boltSpring.velocity = 0f;
                    EjectCasing(parts.casing, 1f);
                    // The lock is set only when this shot emptied the weapon.
                    _boltLocked = Ammo == 0 && LocksOpen;
                    break;
            }
        }

        /// <summary>
        /// Rear-handle and slide guns hold open when empty.
        /// </summary>
        bool LocksOpen => def.charge == ChargeStyle.RearHandle || def.charge == ChargeStyle.Slide;

        void EjectCasing(CasingKind kind, float speed = 1f)
        {
            // Casing velocity is the eject port's forward times speed, with the player's velocity
            // passed separately.
            SketchFX.EjectCasing(parts.eject.position, parts.eject.rotation, parts.eject.forward * speed, _motor.Velocity, kind);
        }

        void ProcessHit(RaycastHit hit, Vector3 dir, ref HitReport report)
        {
            float falloff = 1f;
            // Linear falloff. With start 20, end 50 and min 0.5, a hit at 35 gives 0.75; past the
            // end it stays at min.
            if (hit.distance > stats.falloffStart)
                falloff = Mathf.Lerp(1f, stats.falloffMin, Mathf.InverseLerp(stats.falloffStart, stats.falloffEnd, hit.distance));

            var box = hit.collider.GetComponent<Hitbox>();
            // Headshots on corpses still count for gore.
            if (box != null && box.owner != null && box.owner.IsDead && box.isHead)
                NoteGore(box.owner, true, false, hit, dir);
            // A living enemy takes damage, flags the report, shows an ink hit and notes gore; the
            // return skips the world impact.
            if (box != null && box.owner != null && !box.owner.IsDead)
            {
                // Head hits use stats.headMultiplier, while body hits use the hitbox's own
                // multiplier.
                float damage = stats.damage * falloff * (box.isHead ? stats.headMultiplier : box.multiplier);
                bool killed = box.owner.TakeDamage(damage, hit.point, dir, box, stats.impactForce, _owner);
                report.hit = true;
                // OR keeps a kill or head flag from any earlier pellet in this shot.
                report.kill |= killed;
                report.head |= box.isHead;
                SketchFX.InkHit(hit.point, hit.normal, dir, killed);
                NoteGore(box.owner, box.isHead, killed, hit, dir);
                return;
            }
            // Anything else gets an impact effect, and a non-kinematic body is pushed at 60% of
            // impact force.
            SketchFX.Impact(hit.point, hit.normal, dir, hit.collider);
            if (hit.rigidbody != null && !hit.rigidbody.isKinematic)
                hit.rigidbody.AddForceAtPosition(dir * stats.impactForce * 0.6f, hit.point, ForceMode.Impulse);
        }

        // One entry per enemy per shot, pellets merged.
        void NoteGore(EnemyAI who, bool head, bool killed, RaycastHit hit, Vector3 dir)
        {
            // Linear search, since a shot's list holds one entry per enemy.
            for (int i = 0; i < _goreHits.Count; i++)
            {
                if (_goreHits[i].who != who) continue;
                var g = _goreHits[i];
                g.head |= head;
                g.killed |= killed;
                g.dist = Mathf.Min(g.dist, hit.distance);
                // A killing pellet sets the point and direction used for the head pop and spatter.
                if (killed)
                {
                    g.point = hit.point;
                    g.dir = dir;
                }
                _goreHits[i] = g;
                return;
            }
            _goreHits.Add(new GoreHit { who = who, head = head, killed = killed, dist = hit.distance, point = hit.point, dir = dir });
        }

        // Range within which a killing headshot pops the head.
        float PopRange
        {
            // Shotguns pop heads out to 10 m, the sniper at 1000, heavy rifles and revolvers at 6,
            // and everything else only at 1.6.
            get
            {
                switch (def.kind)
                {
                    case WeaponKind.PumpShotgun:
                    case WeaponKind.DoubleBarrel:
                        return 10f;
                    case WeaponKind.Sniper:
                        return 1000f;
                    case WeaponKind.BattleRifle:
                    case WeaponKind.DMR:
                    case WeaponKind.Revolver:
                        return 6f;
                    default:
                        return 1.6f;
                }
            }
        }

        void Gore()
        {
            float strongest = 0f;
            Vector3 at = Vector3.zero;
            foreach (var g in _goreHits)
            {
                // A pop needs a kill, a head hit, a distance within PopRange, and a body.
                bool pop = g.killed && g.head && g.dist <= PopRange && g.who != null && g.who.Body != null;
                if (pop)
                {
                    // Pop strength goes from 1.2 at contact to 0.8 at 12 m and beyond.
                    SketchFX.PopHead(g.who.Body, g.dir, Mathf.Lerp(1.2f, 0.8f, g.dist / 12f));
                    _pcam.AddTrauma(Mathf.Lerp(0.25f, 0.08f, g.dist / 8f));
                }
                // Screen spatter by distance. A pop is full within 1.2 and none beyond 6.5, so
                // 3.85 gives 0.5; kills without a pop peak at 0.65 and plain hits at 0.35, over
                // shorter ranges.
                float spatter = pop ? Mathf.InverseLerp(6.5f, 1.2f, g.dist)
                    : g.killed ? Mathf.InverseLerp(3.2f, 0.9f, g.dist) * 0.65f
                    : Mathf.InverseLerp(2.2f, 0.8f, g.dist) * 0.35f;
                if (spatter > strongest)
                {
                    strongest = spatter;
                    at = g.point;
                }
            }
            // Only the strongest hit of the shot splashes, at its viewport position, or at the
            // center without a camera.
            if (strongest > 0.05f && _cam != null)
            {
                Camera cam = _pcam.cam;
                Vector3 vp = cam != null ? cam.WorldToViewportPoint(at) : new Vector3(0.5f, 0.5f, 1f);
                ScreenGore.Spatter(strongest, new Vector2(vp.x, vp.y));
            }
            _goreHits.Clear();
        }

        // ================= Clip playback =================
        void Play(Act act, ProcClip clip)
        {
            // Replaces the current action without Stop, so equipment and magazine visibility stay
            // as they were. Running events from -1 to 0 covers those keyed at time zero, such as
            // draw sounds.
            _act = act;
            _clip = clip;
            _clipTime = 0f;
            clip.FireEvents(-1f, 0f);
        }

        /// <summary>
        /// Clears the action, drops equipment, hides the held shell, shows the magazine, and
        /// resyncs chamber models after a cut Reload.
        /// </summary>
        void Stop()
        {
            bool wasReload = _act == Act.Reload;
            StopEquipment();
            _act = Act.None;
            _clip = null;
            _clipTime = 0f;
            if (parts.shellInHand != null) parts.shellInHand.SetActive(false);
            ShowMag(true);
            if (wasReload) SyncChambers(Ammo);
        }

        void AdvanceClip(float dt)
        {
            if (_clip == null) return;
            float from = _clipTime;
            _clipTime += dt;
            ProcClip clip = _clip;
            clip.FireEvents(from, _clipTime);
            // If an event replaced the clip, completion must not apply to the new one.
            if (_clip != clip) return; // an event started another clip
            // Holster holds its last pose until the holder swaps weapons.
            if (_clipTime >= clip.length && _act != Act.Holster)
            {
                // onComplete is read before Stop clears _clip and run after it, so a handler that
                // calls Play starts cleanly.
                System.Action done = clip.onComplete;
                Stop();
                done?.Invoke();
            }
        }

        void ShowMag(bool show)
        {
            // No-op for weapons without a magazine part.
            if (parts.mag == null) return;
            _magHidden = !show;
            parts.mag.gameObject.SetActive(show);
        }

        void RefillMagazine()
        {
            // Fills up to magSize from Reserve: magSize 30, Ammo 12 and Reserve 10 give Ammo 22
            // and Reserve 0.
            int moved = Mathf.Min(stats.magSize - Ammo, Reserve);
            Ammo += moved;
            Reserve -= moved;
        }

        void DropMagazine(Vector3 velocity)
        {
            // Needs both the magazine part and its mesh. The drop inherits the player's velocity,
            // and the part stays hidden until ShowMag(true).
            if (parts.mag == null || parts.magMesh == null) return;
            SketchFX.DropMagazine(parts.mag.position, parts.mag.rotation, parts.magMesh, velocity + _motor.Velocity);
            ShowMag(false);
        }

        void SyncChambers(int loaded)
        {
            // Shows the first loaded chamber models and hides the rest.
            if (parts.chambers == null) return;
            for (int i = 0; i < parts.chambers.Length; i++)
                if (parts.chambers[i] != null) parts.chambers[i].SetActive(i < loaded);
        }

        // ================= State =================
        void UpdateState(float dt)
        {
            // Aim is allowed when idle, pumping, or during a reload or bolt cycle past its
            // interrupt point.
            bool canAim = _act == Act.None || _act == Act.Pump
                || ((_act == Act.Reload || _act == Act.Cycle) && _clipTime > (_clip?.interruptibleAfter ?? 99f));
            bool wantAim = GInput.Aim && canAim && !_motor.Sprinting;
            // adsTime is floored at 0.05 s; a full aim transition takes adsTime.
            _aim = Mathf.MoveTowards(_aim, wantAim ? 1f : 0f, dt / Mathf.Max(0.05f, stats.adsTime));
            _sprint = Mathf.MoveTowards(_sprint, _motor.Sprinting && _act != Act.Inspect ? 1f : 0f, dt / 0.2f);
            // Bloom recovers at 20% speed within 0.15 s of a shot.
            _bloom = Mathf.MoveTowards(_bloom, 0f, stats.bloomRecovery * dt * (Time.time - _lastShot > 0.15f ? 1f : 0.2f));

            float aim = AimAmount;
            // Hip spread 3, movement spread 2 at full speed and bloom 1, at zero aim, give 6.
            // Aiming weakens the movement and bloom terms.
            float spread = Mathf.Lerp(stats.hipSpread, stats.adsSpread, aim)
                + stats.moveSpread * Mathf.Clamp01(_motor.MoveAmount) * (1f - aim * 0.7f)
                + _bloom * (1f - aim * 0.6f);
            // Airborne adds 2 at zero aim, for 8 in that example; a crouch that is not a slide
            // scales the total by 0.85.
            if (!_motor.Grounded) spread += 2f * (1f - aim * 0.5f);
            if (_motor.Crouching && !_motor.Sliding) spread *= 0.85f;
            CurrentSpread = spread;

            _pcam.aimAmount = aim;
            _pcam.aimFov = stats.adsFov;
            UpdateScopeSway(dt);

            float obstruct = 0f;
            // A wall at 0.3 or closer gives 1 and one at 0.85 or beyond gives 0, so 0.575 gives
            // 0.5. TryFire refuses above 0.65.
            if (Physics.SphereCast(_cam.position, 0.06f, _cam.forward, out RaycastHit hit, 0.9f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                obstruct = 1f - Mathf.Clamp01((hit.distance - 0.3f) / 0.55f);
            _obstruct = Mathf.Lerp(_obstruct, obstruct, Ease.Damp(10f, dt));
        }

        void UpdateScopeSway(float dt)
        {
            float scope = ScopeAmount;
            // Breath holding uses the sprint input while scoped past half, and not during the
            // lockout.
            bool wantHold = scope > 0.5f && GInput.Sprint && Time.time > _breathLock;
            _holdingBreath = wantHold && _breath > 0f;
            if (_holdingBreath)
            {
                // Full breath drains in 4.5 s. Running out starts a 2.5 s lockout; refilling takes
                // 3 s, or 6 s during the lockout.
                _breath = Mathf.Max(0f, _breath - dt / 4.5f);
                if (_breath <= 0f)
                {
                    _breathLock = Time.time + 2.5f;
                    GameAudio.Play2D("hurt", 0.25f, 0.05f, 1.6f);
                }
            }
            else _breath = Mathf.Min(1f, _breath + dt / (Time.time < _breathLock ? 6f : 3f));

            // Sway grows from 0.05 to 0.42 with the scope, and up to 2.5 times at full movement.
            // It is 1.8 times larger during the lockout and 12% while holding.
            float amount = Mathf.Lerp(0.05f, 0.42f, scope) * (1f + Mathf.Clamp01(_motor.MoveAmount) * 1.5f);
            if (Time.time < _breathLock) amount *= 1.8f;
            if (_holdingBreath) amount *= 0.12f;
            // Non-overlay sights replace all of that: sights with adsFov under 40 get a small
            // sway, and others none.
            if (!stats.scopeOverlay) amount = stats.adsFov < 40f ? 0.08f * AimAmount : 0f;

            // Perlin noise on two offset axes gives each axis an independent, smooth -1..1 drift.
            _swayT += dt * (Time.time < _breathLock ? 1.4f : 0.55f);
            Vector2 sway = new Vector2((Mathf.PerlinNoise(_swayT, 3.1f) - 0.5f) * 2f, (Mathf.PerlinNoise(7.7f, _swayT * 0.8f) - 0.5f) * 2f) * amount;
            _pcam.scopeSway = Vector2.Lerp(_pcam.scopeSway, sway, Ease.Damp(6f, dt));
        }

        // ================= Pose =================
        void UpdatePose(float dt)
        {
            // Layers are summed in order: base pose, sprint and crouch, bob, idle breathing, look
            // sway, inertia, slide, mantle, wall-run roll, wall pull-back, springs, then the clip.
            // The root is written before the moving parts and hands, so RootPose reads the new
            // root.
            float aim = AimAmount;
            float sprint = Ease.InOut(_sprint);
            float hip = 1f - aim;

            // Places the sight on the camera axis at eyeRelief in front.
            Vector3 adsPos = new Vector3(0f, 0f, stats.eyeRelief) - parts.sight.localPosition;
            Vector3 pos = Vector3.Lerp(def.hipPosition, adsPos, aim);
            Vector3 rot = Vector3.Lerp(def.hipRotation, Vector3.zero, aim);

            // Sprint pose
            if (def.sidearm)
            {
                pos += new Vector3(-0.05f, -0.01f, -0.09f) * sprint;
                rot += new Vector3(-38f, -12f, 14f) * sprint;
            }
            else
            {
                pos += new Vector3(-0.045f, -0.04f, -0.035f) * sprint;
                rot += new Vector3(12f, -34f, 18f) * sprint;
            }
            // Crouch rolls and lowers only the hip pose.
            rot.z += 5f * _motor.CrouchAmount * hip;
            pos.y -= 0.008f * _motor.CrouchAmount * hip;

            // Walk and run bob
            float phase = _motor.StepPhase;
            // Walk bob fades to 10% when aiming and to nothing when sprinting, which has its own
            // run bob.
            float walk = Mathf.Clamp01(_motor.MoveAmount) * Mathf.Lerp(1f, 0.1f, aim) * (1f - sprint);
            pos += new Vector3(Mathf.Sin(phase) * 0.0095f, -Mathf.Abs(Mathf.Sin(phase)) * 0.013f + 0.0065f, 0f) * walk;
            rot += new Vector3(Mathf.Sin(phase * 2f) * 0.9f, Mathf.Sin(phase) * 1f, Mathf.Sin(phase) * 1.6f) * walk;
            float run = sprint * Mathf.Clamp01(_motor.MoveAmount);
            pos += new Vector3(Mathf.Sin(phase) * 0.03f, Mathf.Sin(phase * 2f) * 0.016f, 0f) * run;
            rot += new Vector3(Mathf.Sin(phase * 2f) * 3.2f, Mathf.Sin(phase) * 4.5f, Mathf.Sin(phase) * 6f) * run;

            // Idle breathing
            float idleT = Time.time * 1.25f;
            float idle = Mathf.Lerp(1f, 0.3f, aim);
            pos.y += Mathf.Sin(idleT) * 0.0024f * idle;
            rot.x += Mathf.Sin(idleT * 0.9f + 1.1f) * 0.55f * idle;
            rot.y += Mathf.Sin(idleT * 0.6f + 0.3f) * 0.35f * idle;

            // Look sway
            Vector2 look = _pcam.LookDelta / Mathf.Max(dt, 0.0001f);
            // Look sway shrinks to 28% when aiming and is stronger for low-mobility weapons.
            float swayScale = Mathf.Lerp(1f, 0.28f, aim) * Mathf.Lerp(1.15f, 0.85f, Mathf.InverseLerp(0.85f, 1.05f, stats.mobility));
            Vector3 swayRot = new Vector3(Mathf.Clamp(look.y * 0.014f, -6f, 6f), Mathf.Clamp(-look.x * 0.014f, -7f, 7f), Mathf.Clamp(-look.x * 0.02f, -8f, 8f)) * swayScale;
            Vector3 swayPos = new Vector3(Mathf.Clamp(-look.x * 7e-05f, -0.02f, 0.02f), Mathf.Clamp(-look.y * 7e-05f, -0.016f, 0.016f), 0f) * swayScale;
            _swayRot.Step(swayRot, 120f, 13f, dt);
            _swayPos.Step(swayPos, 120f, 13f, dt);
            pos += _swayPos.value;
            rot += _swayRot.value;

            // Movement inertia
            Vector3 vel = _motor.transform.InverseTransformDirection(_motor.HorizontalVelocity);
            // Inertia counters the player's velocity, reduced to 30% when aiming.
            float inertia = Mathf.Lerp(1f, 0.3f, aim);
            pos += new Vector3(-vel.x * 0.0017f, Mathf.Clamp(-_motor.Velocity.y * 0.0028f, -0.03f, 0.03f), -vel.z * 0.001f) * inertia;
            rot.z += -vel.x * 0.55f * inertia;

            if (_motor.Sliding)
            {
                rot += new Vector3(-4f, 0f, -12f) * hip;
                pos += new Vector3(-0.01f, 0.01f, 0f) * hip;
            }

            // Mantling raises the pose over 0.1 s and lowers it over 0.22 s.
            _mantle = Mathf.MoveTowards(_mantle, _motor.Mantling ? 1f : 0f, dt / (_motor.Mantling ? 0.1f : 0.22f));
            float mantle = Ease.InOut(_mantle);
            pos += new Vector3(0.03f, -0.13f, -0.06f) * mantle;
            rot += new Vector3(38f, -14f, 22f) * mantle;

            // Wall-run roll applies only at the hip.
            _wallTilt = Mathf.Lerp(_wallTilt, _motor.WallRunSide, Ease.Damp(8f, dt));
            rot.z += _wallTilt * 9f * hip;

            // Pull back from walls
            pos += new Vector3(0f, -0.025f, -0.13f) * _obstruct;
            // A wall close in front pulls the weapon back and turns it away, in proportion to
            // _obstruct.
            rot += new Vector3(-36f, 14f, -16f) * _obstruct;

            // Recoil springs are stiffer than impulse springs, so shots settle faster than clip
            // jolts.
            _recoilPos.Step(Vector3.zero, 260f, 21f, dt);
            _recoilRot.Step(Vector3.zero, 210f, 17f, dt);
            _impulsePos.Step(Vector3.zero, 140f, 13f, dt);
            _impulseRot.Step(Vector3.zero, 140f, 13f, dt);
            pos += _recoilPos.value + _impulsePos.value;
            rot += _recoilRot.value + _impulseRot.value;

            float t = _clipTime;
            ProcClip clip = _clip;
            // A track with no keys reads zero, and so does any track when no clip runs.
            float X(Track tr) => clip == null || tr.Count <= 0 ? 0f : tr.Eval(t).x;
            bool Keyed(Track tr) => clip != null && tr.Count > 0;

            Vector3 leftPos = Vector3.zero, leftRot = Vector3.zero;
            Vector3 magPos = Vector3.zero, magRot = Vector3.zero;
            Vector3 rightPos = Vector3.zero, rightRot = Vector3.zero;
            if (clip != null)
            {
                // Clip rotation turns about the pivot, not the root.
                Vector3 clipRot = clip.rot.Eval(t);
                // Turns the clip rotation about parts.pivot by correcting the root position for
                // the rotation change.
                pos += clip.pos.Eval(t) + (Quaternion.Euler(rot) * parts.pivot - Quaternion.Euler(rot + clipRot) * parts.pivot);
                rot += clipRot;
                leftPos = clip.leftPos.Eval(t);
                leftRot = clip.leftRot.Eval(t);
                rightPos = clip.rightPos.Eval(t);
                rightRot = clip.rightRot.Eval(t);
                magPos = clip.magPos.Eval(t);
                magRot = clip.magRot.Eval(t);
            }
            parts.root.localPosition = pos;
            parts.root.localRotation = Quaternion.Euler(rot);

            // Moving parts
            _boltSpring.Step(_boltLocked ? 1f : 0f, 900f, 40f, dt);
            // Charge travel is clamped to -0.05..1.15, allowing a small overshoot.
            float charge = Mathf.Clamp(X(clip?.charge), -0.05f, 1.15f);
            // A keyed clip bolt track overrides everything; otherwise the bolt follows the higher
            // of its spring and the charging handle.
            float bolt = Keyed(clip?.bolt) ? X(clip.bolt) : Mathf.Max(Mathf.Clamp(_boltSpring.value, -0.1f, 1.1f), charge);
            if (parts.bolt != null) parts.bolt.localPosition = _boltRest + parts.boltTravel * bolt;
            if (parts.charge != null)
            {
                parts.charge.localPosition = _chargeRest + parts.chargeTravel * charge;
                if (parts.chargeLift != null && parts.chargeLift != parts.charge)
                    parts.chargeLift.localRotation = Quaternion.Euler(parts.liftEuler * Mathf.Clamp01(X(clip?.lift)));
            }
            if (parts.breakPivot != null)
                parts.breakPivot.localRotation = Quaternion.Euler(parts.breakAngle * Mathf.Clamp(X(clip?.open), -0.05f, 1.08f), 0f, 0f);
            if (parts.topLever != null)
                parts.topLever.localRotation = Quaternion.Euler(0f, 34f * Mathf.Clamp01(X(clip?.lever)), 0f);
            if (parts.crane != null)
                parts.crane.localRotation = Quaternion.Euler(parts.craneOpen * Mathf.Clamp(X(clip?.open), -0.03f, 1.06f));
            if (parts.ejector != null)
                parts.ejector.localPosition = parts.ejectorTravel * Mathf.Clamp01(X(clip?.ejector));
            if (parts.cylinder != null)
            {
                // The cylinder angle is the spring value plus the clip's cylinder track.
                _cylSpring.Step(_cylTarget, 700f, 30f, dt);
                parts.cylinder.localRotation = Quaternion.Euler(0f, 0f, _cylSpring.value + X(clip?.cylinder));
            }
            if (parts.hammer != null)
            {
                _hammerSpring.Step(0f, 1400f, 60f, dt);
                // A keyed hammer track overrides the spring.
                float hammer = Keyed(clip?.hammer) ? X(clip.hammer) : Mathf.Clamp01(_hammerSpring.value);
                parts.hammer.localRotation = Quaternion.Euler(parts.hammerCocked * hammer);
            }
            if (parts.shellInHand != null)
                parts.shellInHand.transform.localPosition = _shellRest + (clip != null ? clip.shell.Eval(t) : Vector3.zero);
            // Clip camera keys drive the action look; no clip, or a clip without camera keys,
            // resets it.
            _pcam.actionLook = clip != null && clip.cam.Count > 0 ? clip.cam.Eval(t) : Vector3.zero;
            if (parts.mag != null)
            {
                parts.mag.localPosition = _magRest + magPos;
                parts.mag.localRotation = _magRestRot * Quaternion.Euler(magRot);
            }

            // Hands
            RootPose(parts.leftAnchor, out Vector3 anchorPos, out Quaternion anchorRot);
            // Hands start at their rest grip plus clip offsets, then Pin blends them onto attach
            // targets.
            Vector3 leftHandPos = anchorPos + leftPos;
            Quaternion leftHandRot = anchorRot * Quaternion.Euler(leftRot);
            if (clip != null) Pin(clip.leftAttach, clip.leftAttachPos, clip.leftAttachRot, t, ref leftHandPos, ref leftHandRot);
            parts.leftHand.SetLocalPositionAndRotation(leftHandPos, leftHandRot);

            Vector3 rightHandPos = parts.rightHandRest + rightPos;
            Quaternion rightHandRot = parts.rightHandRestRot * Quaternion.Euler(rightRot);
            if (clip != null) Pin(clip.rightAttach, clip.rightAttachPos, clip.rightAttachRot, t, ref rightHandPos, ref rightHandRot);
            parts.rightHand.SetLocalPositionAndRotation(rightHandPos, rightHandRot);

            KeepOffLens(leftHandPos, rightHandPos, aim);
        }

        // Pushes the whole viewmodel forward (and sideways for long guns) so
        // hands, sight and stock never clip the near plane.
        void KeepOffLens(Vector3 leftLocal, Vector3 rightLocal, float aimE)
        {
            Transform root = parts.root;
            Vector3 rp = root.localPosition;
            Quaternion rq = root.localRotation;
            float need = 0f;
            void Keep(Vector3 local, float minZ, float minDist)
            {
                Vector3 p = rp + rq * local;
                // The point must be at least minZ in front of the camera.
                need = Mathf.Max(need, minZ - p.z);
                float off = new Vector2(p.x, p.y).magnitude;
                // A point close to the view axis also needs extra depth. A left hand at (0.02,
                // 0.03, 0.12) needs 0.05 from the depth rule; the axis rule gives only 0.0034.
                if (off < minDist) need = Mathf.Max(need, (minDist - off) * 0.6f + minZ * 0.5f - p.z);
            }
            // Both hands are always checked, and the sight only at the hip.
            Keep(leftLocal, 0.17f, 0.1f);
            Keep(rightLocal, 0.15f, 0.1f);
            float hip = 1f - aimE;
            if (hip > 0.01f) Keep(parts.sight.localPosition, 0.14f * hip, 0f);

            float side = 0f;
            if (!def.sidearm && hip > 0.01f)
            {
                Vector3 stock = rp + rq * new Vector3(0f, 0.08f, -0.3f);
                // If the stock, 0.3 behind the root, comes forward of -0.04 and above -0.22, long
                // guns shift right so its x reaches 0.085, scaled by hip.
                if (stock.z > -0.04f && stock.y > -0.22f) side = Mathf.Max(0f, 0.085f - stock.x) * hip;
            }

            float dt = Time.deltaTime;
            // Pushes rise at once and ease back, so the weapon never clips on the frame a push is
            // needed.
            _lensPush = Mathf.Max(need, Mathf.Lerp(_lensPush, need, Ease.Damp(12f, dt)));
            _sidePush = Mathf.Max(side, Mathf.Lerp(_sidePush, side, Ease.Damp(12f, dt)));
            if (_lensPush > 0.0001f || _sidePush > 0.0001f)
                root.localPosition = rp + new Vector3(_sidePush, 0f, _lensPush);
        }

        // Blends a hand onto its attach targets by their weight tracks.
        void Pin(List<ProcClip.Attach> list, Track offPos, Track offRot, float t, ref Vector3 pos, ref Quaternion rot)
        {
            for (int i = 0; i < list.Count; i++)
            {
                ProcClip.Attach attach = list[i];
                // Weights are clamped to 0..1; later attachments blend on top of earlier ones.
                float weight = Mathf.Clamp01(attach.weight.Eval(t).x);
                if (weight <= 0.0001f) continue;
                RootPose(attach.target, out Vector3 targetPos, out Quaternion targetRot);
                // Attach offsets are applied in the target's own frame.
                if (offPos.Count > 0) targetPos += targetRot * offPos.Eval(t);
                if (offRot.Count > 0) targetRot *= Quaternion.Euler(offRot.Eval(t));
                pos = Vector3.Lerp(pos, targetPos, weight);
                rot = Quaternion.Slerp(rot, targetRot, weight);
            }
        }

        void RootPose(Transform t, out Vector3 pos, out Quaternion rot)
        {
            Transform root = parts.root;
            // Target world pose converted into the viewmodel root's space.
            pos = root.InverseTransformPoint(t.position);
            rot = Quaternion.Inverse(root.rotation) * t.rotation;
        }

        // ================= Laser =================
        void BuildLaser()
        {
            // Builds a world-space line and a small sphere dot, both children of this weapon, with
            // shadows off.
            var line = new GameObject("LaserLine");
            line.transform.SetParent(transform, false);
            _laserLine = line.AddComponent<LineRenderer>();
            _laserLine.sharedMaterial = GraphiteAssets.I.tracer;
            _laserLine.positionCount = 2;
            _laserLine.useWorldSpace = true;
            _laserLine.shadowCastingMode = ShadowCastingMode.Off;
            _laserLine.receiveShadows = false;
            _laserLine.alignment = LineAlignment.View;
            _laserLine.widthCurve = new AnimationCurve(new Keyframe(0f, 0.0025f), new Keyframe(1f, 0.006f));
            _laserLine.startColor = new Color(1f, 1f, 1f, 0.55f);
            _laserLine.endColor = new Color(1f, 1f, 1f, 0.15f);

            var dot = new GameObject("LaserDot");
            dot.transform.SetParent(transform, false);
            var filter = dot.AddComponent<MeshFilter>();
            var mesh = new MeshBuilder(1);
            mesh.Sphere(Vector3.zero, 0.022f, 10, 6);
            filter.sharedMesh = mesh.ToMesh("LaserDot");
            var dotRenderer = dot.AddComponent<MeshRenderer>();
            dotRenderer.sharedMaterial = GraphiteAssets.I.weaponDark;
            dotRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _laserDot = dot.transform;
        }

        void UpdateLaser()
        {
            if (_laserLine == null) return;
            // The laser hides while drawing or holstering, when sprinting past half, and when
            // scoped past half.
            bool show = _act != Act.Holster && _act != Act.Draw && _sprint < 0.5f && ScopeAmount < 0.5f;
            _laserLine.enabled = show;
            _laserDot.gameObject.SetActive(show);
            if (!show) return;

            Vector3 from = parts.laser.position;
            Vector3 dir = parts.laser.forward;
            float length = 90f;
            // The ray starts 5 cm ahead of the emitter, and those 5 cm are added back to the line
            // length.
            if (Physics.Raycast(from + dir * 0.05f, dir, out RaycastHit hit, length, Layers.ShotMask, QueryTriggerInteraction.Ignore))
            {
                length = hit.distance + 0.05f;
                _laserDot.position = hit.point + hit.normal * 0.01f;
                // The dot scales with hit distance, clamped to 0.25..1.6, so at 10 m it is 0.5.
                _laserDot.localScale = Vector3.one * Mathf.Clamp(hit.distance * 0.05f, 0.25f, 1.6f);
                _laserDot.gameObject.SetActive(true);
            }
            else _laserDot.gameObject.SetActive(false);
            _laserLine.SetPosition(0, from);
            _laserLine.SetPosition(1, from + dir * length);
        }

        void OnDisable()
        {
            // Disabling drops any primed grenade live, hides flashes and laser, and clears the
            // camera offsets this weapon was driving.
            StopEquipment();
            if (_flash != null) _flash.Hide();
            if (_flash2 != null) _flash2.Hide();
            if (_pcam != null) { _pcam.actionLook = Vector3.zero; _pcam.scopeSway = Vector2.zero; }
            if (_laserLine != null) _laserLine.enabled = false;
            if (_laserDot != null) _laserDot.gameObject.SetActive(false);
        }
    }
}
