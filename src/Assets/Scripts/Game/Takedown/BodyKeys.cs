using Graphite.AI;
using UnityEngine;

namespace Graphite.Game
{
    /// <summary>
    /// Key tracks for one body in a takedown: root translation and yaw in the
    /// move's heading frame, euler rotations for hips, chest and head, and ankle
    /// targets, foot rotations and knee directions for the legs. A missing track
    /// falls back to a default.
    /// </summary>
    public sealed class BodyKeys
    {
        public Curve root, yaw;
        public Curve hips, hipRot;
        public Curve chest, head;
        /// <summary>Ankle targets and foot rotations. Null = stand on the root
        /// at ±0.11 across.</summary>
        public Curve footL, footR, footRotL, footRotR;
        /// <summary>Knee direction (heading frame), about (∓0.12, 0, 1) by default.</summary>
        public Curve kneeL, kneeR;

        /// <summary>
        /// Default knee directions when no track is given, splayed slightly outward on each side.
        /// </summary>
        static readonly Vector3 KneeL = new Vector3(-0.12f, 0, 1f), KneeR = new Vector3(0.12f, 0, 1f);

        public BodyPose Sample(float t)
        {
            var p = new BodyPose
            {
                root = root != null ? root[t] : Vector3.zero,
                yaw = yaw != null ? yaw.X(t) : 0f,
                hips = hips != null ? hips[t] : Vector3.zero,
                hipRot = hipRot != null ? hipRot[t] : Vector3.zero,
                chest = chest != null ? chest[t] : Vector3.zero,
                head = head != null ? head[t] : Vector3.zero,
                kneeL = kneeL != null ? kneeL[t] : KneeL,
                kneeR = kneeR != null ? kneeR[t] : KneeR,
            };
            // The foot defaults read p.root and p.yaw, so they must be set after the initializer
            // has filled those fields.
            p.footL = footL != null ? footL[t] : p.root + new Vector3(-0.11f, 0, 0);
            p.footR = footR != null ? footR[t] : p.root + new Vector3(0.11f, 0, 0);
            // With no rotation track, each foot turns with the body's yaw about the vertical axis
            // only.
            p.footRotL = footRotL != null ? footRotL[t] : new Vector3(0f, p.yaw, 0f);
            p.footRotR = footRotR != null ? footRotR[t] : new Vector3(0f, p.yaw, 0f);
            return p;
        }
    }
}
