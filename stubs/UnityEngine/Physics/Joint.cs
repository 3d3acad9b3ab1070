// Stand-in for UnityEngine.Joint and CharacterJoint: settings held; a jointed body stays within reach of its connected body.
using System.Collections.Generic;

namespace UnityEngine
{
    // A plain distance constraint: the body is kept no further from its connected body than when they were joined,
    // so a ragdoll falls as one; the limits are held.
    public class Joint : Component
    {
        static readonly List<Joint> s_Joints = new List<Joint>();

        Rigidbody m_Connected, m_Body;
        float m_Reach;

        public Vector3 axis { get; set; } = Vector3.right;
        public bool enablePreprocessing { get; set; } = true;

        public Rigidbody connectedBody
        {
            get => m_Connected;
            set
            {
                m_Connected = value;
                m_Body = GetComponent<Rigidbody>();
                m_Reach = value != null && m_Body != null ? Vector3.Distance(transform.position, value.transform.position) : 0f;
            }
        }

        internal override void OnAdded() => s_Joints.Add(this);
        internal override void OnRemoved() => s_Joints.Remove(this);

        // After the bodies moved over dt: pulls each jointed pair back within reach, sharing the move by mass; the
        // move changes their velocities as it would over the step.
        internal static void Hold(float dt)
        {
            for (int pass = 0; pass < 4; pass++)
                foreach (var j in s_Joints)
                {
                    Rigidbody a = j.m_Body, b = j.m_Connected;
                    if (a == null || b == null || !a.m_Moving) continue;
                    var d = a.m_Pos - (b.m_Moving ? b.m_Pos : b.transform.position);
                    float len = d.magnitude;
                    if (len <= j.m_Reach + 1e-4f) continue;
                    float wa = b.m_Moving ? b.mass / (a.mass + b.mass) : 1f;
                    var pull = d / len * (len - j.m_Reach);
                    a.m_Pos -= pull * wa;
                    a.linearVelocity -= pull * (wa / dt);
                    if (!b.m_Moving) continue;
                    b.m_Pos += pull * (1f - wa);
                    b.linearVelocity += pull * ((1f - wa) / dt);
                }
        }
    }

    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimit lowTwistLimit { get; set; } = new SoftJointLimit { limit = -20f };
        public SoftJointLimit highTwistLimit { get; set; } = new SoftJointLimit { limit = 70f };
        public SoftJointLimit swing1Limit { get; set; } = new SoftJointLimit { limit = 40f };
        public SoftJointLimit swing2Limit { get; set; } = new SoftJointLimit { limit = 40f };
        public bool enableProjection { get; set; }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }
}
