/*
 * Holds the shared state of one takedown: both bodies, the victim, its rifle, the props and the
 * placement frame. It also provides helpers that turn coordinates in that frame into world space.
 * M adds the origin, while MD and MR apply only the rotation.
 */
using UnityEngine;
using Graphite.AI;

namespace Graphite.Game
{
    public sealed class TakedownScene
    {
        public TakedownBody A, V;
        public EnemyAI victim;
        public Vector3 origin;
        public Quaternion frame;          // yaw-only
        public float actorGround;
        public Vector3 approach;
        public float approachYaw;
        public TakedownProps props;
        public Transform rifle;
        public Vector3 rifleGripLocal;
        public Quaternion rifleInHand;
        public Vector3 rifleInHandPos;
        public Vector3 startHandL, startHandR;
        public float knifeTip;

        /// <summary>
        /// With frame a 90° yaw, M(1, 0, 0) gives origin + (0, 0, −1).
        /// </summary>
        public Vector3 M(Vector3 p) => origin + frame * p;
        public Vector3 M(float x, float y, float z) => origin + frame * new Vector3(x, y, z);

        public bool victimLive = true;

        /// <summary>Direction in world space — yaw only, no position.</summary>
        public Vector3 MD(float x, float y, float z) => frame * new Vector3(x, y, z);

        /// <summary>Local rotation converted to world space.</summary>
        public Quaternion MR(Vector3 euler) => frame * Quaternion.Euler(euler);

        // Places a prop so that its grip point, not its pivot, lands on the given position.
        public static void PlaceGrip(Transform prop, Vector3 gripLocal, Vector3 grip, Quaternion rot)
        {
            prop.rotation = rot;
            // lossyScale turns the local grip offset into world length before rotating. With
            // identity rotation, a scale of 2 and a grip of (0, 0, −0.16), the pivot lands 0.32
            // ahead of the grip along z.
            prop.position = grip - rot * Vector3.Scale(gripLocal, prop.lossyScale);
        }
    }

    /// <summary>
    /// Defaults for a move's camera; a move can replace the whole profile, and EraserMove sets
    /// every field except side.
    /// </summary>
    public sealed class CamProfile
    {
        public float az = 122f;
        public float el = 9f;
        public float dist = 2.4f;
        public float push = 0.25f;
        public float orbit = 8f;
        public float fov = 55f;
        public float side = 1f;
    }
}
