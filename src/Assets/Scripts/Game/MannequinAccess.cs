using Graphite.AI;
using System.Reflection;
using UnityEngine;

namespace Graphite.Game
{
    /// <summary>
    /// Reads and writes Mannequin's private fields by reflection by name. A field that isn't found
    /// leaves its FieldInfo null, and every use skips it.
    /// </summary>
    public static class MannequinAccess
    {
        private const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly FieldInfo HipsPos = typeof(Mannequin).GetField("_hipsPos", F);
        private static readonly FieldInfo HipsY = typeof(Mannequin).GetField("_hipsY", F);
        private static readonly FieldInfo SocketPos = typeof(Mannequin).GetField("_socketCur", F);
        private static readonly FieldInfo SocketRot = typeof(Mannequin).GetField("_qSocket", F);
        /// <summary>
        /// Order must match the bones array in SyncCache; index i pairs each name with its bone.
        /// </summary>
        private static readonly string[] RotNames =
        {
            "_qHips", "_qChest", "_qHead", "_qUAL", "_qUAR", "_qFAL", "_qFAR",
            "_qThL", "_qThR", "_qShL", "_qShR", "_qFtL", "_qFtR",
        };
        private static FieldInfo[] _rots;

        // The hips height is private; fall back to a typical value per body type when it isn't set yet.
        public static float HipsHeight(Mannequin m)
        {
            // A stored height of 0.5 or less counts as not set yet.
            if (HipsY != null && HipsY.GetValue(m) is float f && f > 0.5f) return f;
            return m.brute ? 1.08f : 1.03f;
        }

        // Copies the current bone pose into the mannequin's private cached pose, so it continues from
        // where the bones actually are instead of snapping back to an older frame.
        public static void SyncCache(Mannequin m)
        {
            // Looked up once and then cached for all mannequins.
            if (_rots == null)
            {
                _rots = new FieldInfo[RotNames.Length];
                for (var i = 0; i < RotNames.Length; i++) _rots[i] = typeof(Mannequin).GetField(RotNames[i], F);
            }
            var bones = new[] { m.hips, m.chest, m.head, m.upperArmL, m.upperArmR, m.foreArmL, m.foreArmR,
                                m.thighL, m.thighR, m.shinL, m.shinR, m.footL, m.footR };
            for (var i = 0; i < bones.Length; i++)
                if (_rots[i] != null && bones[i] != null) _rots[i].SetValue(m, bones[i].localRotation);
            if (HipsPos != null) HipsPos.SetValue(m, m.hips.localPosition);
            // The socket pose is only cached while the socket hangs directly off the chest.
            if (m.weaponSocket != null && m.weaponSocket.parent == m.chest)
            {
                if (SocketPos != null) SocketPos.SetValue(m, m.weaponSocket.localPosition);
                if (SocketRot != null) SocketRot.SetValue(m, m.weaponSocket.localRotation);
            }
        }
    }
}
