/*
 * Declares the shared contracts and value types used across the game: a combatant interface, AI
 * enums, online message ids and session states, flag bits for player state, an auth result, pose
 * and takedown structs, and weapon enums.
 */
using System;
using System.Buffers;
using Unity.Collections;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UI = UnityEngine.UI;
using Graphite.Game;
using Graphite.Online;
using Graphite.Weapons;
using Graphite.AI;

namespace Graphite
{
    /// <summary>
    /// Hit delivery passes damage, source position and the attacker, so a receiver can credit the
    /// attacker.
    /// </summary>
    public interface ICombatant
    {
        string Name { get; }
        bool IsAlive { get; }
        Vector3 Position { get; }
        Vector3 AimPoint { get; }
        Vector3 EyePoint { get; }
        Vector3 Velocity { get; }
        MatchEntry Entry { get; }
        void TakeHit(float damage, Vector3 from, ICombatant attacker);
    }
}

namespace Graphite.AI
{
    public enum EnemyType { Grunt, Rusher }
    public enum GruntRole { Rifleman, Marksman, Shotgunner }
}

namespace Graphite.Online
{
    /// <summary>
    /// Ids are explicit byte values starting at 1, so 0 is never an id. Renumbering changes what
    /// existing byte values map to.
    /// </summary>
    public enum Msg : byte
    {
        Hello = 1, Welcome = 2, Reject = 3, Room = 4, Ready = 5, Team = 6, Chat = 7, Ping = 8, Pong = 9,
        StartMatch = 10, Loaded = 11, Go = 12, State = 13, States = 14, Fire = 15, ShotFx = 16, Damage = 17,
        HitConfirm = 18, HitFx = 19, Death = 20, Respawn = 21, Score = 22, MatchOver = 23, BackToRoom = 24,
        Grenade = 25, Boom = 26, Melee = 27, Settings = 28, Look = 29
    }
    public enum OnlineMode : byte { FreeForAll, TeamDeathmatch }
    public enum VoiceMode { PushToTalk, OpenMic }
    public enum SessionPhase { Offline, Connecting, Room, Loading, Playing }
    /// <summary>
    /// Each flag is its own bit, and all eight bits of the byte are used. For example, Alive,
    /// Sprinting and Grounded pack to 1+2+64=67. Another flag would not fit in a byte.
    /// </summary>
    [Flags] public enum StateFlags : byte
    {
        None = 0, Alive = 1, Sprinting = 2, Crouching = 4, Sliding = 8, Aiming = 16, Reloading = 32,
        Grounded = 64, Talking = 128
    }
    public enum AccountState { SignedOut, NeedsSignupCode, NeedsLoginCode, SignedIn }
    public struct AuthResult
    {
        public bool ok;
        public long status;
        public string code;
        public string error;
        public SupabaseSession session;
        public string body;
    }
}

namespace Graphite.Game
{
    public struct BodyPose
    {
        public Vector3 root;
        public float yaw;
        public Vector3 hips, hipRot, chest, head, footL, footR, footRotL, footRotR, kneeL, kneeR;
    }
    public struct TakedownHit
    {
        public Vector3 point, dir;
        public float force;
        public bool head;
    }
}

namespace Graphite.Weapons
{
    public enum WeaponKind { Carbine, BattleRifle, SMG, DMR, Sniper, PumpShotgun, DoubleBarrel, Pistol, MachinePistol, Revolver }
    public enum FireMode { Auto, Semi, Pump, Bolt, Break, Revolver }
    public enum ReloadStyle { Rifle, Pistol, Tube, Break, Revolver }
    public enum CasingKind { Pistol, Rifle, Magnum, Shell, LivePistol, LiveRifle, Revolver }
    public enum ChargeStyle { None, RearHandle, SideLever, Bolt, Slide }
    public enum AttachmentSlot { Optic, Muzzle, Barrel, Magazine, Underbarrel, Stock }
    public enum KnifeStyle { Stab, Slash }
}
