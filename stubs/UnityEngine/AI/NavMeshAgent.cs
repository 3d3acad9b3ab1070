// Stand-in for UnityEngine.AI.NavMeshAgent: each frame it walks its path over the baked surfaces at its speed.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    // It accelerates toward each corner and brakes to stop within stoppingDistance; agents do not avoid each other.
    public class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> s_Agents = new List<NavMeshAgent>();
        readonly List<Vector3> m_Corners = new List<Vector3>();
        int m_Next;
        bool m_HasPath;
        Vector3 m_Destination;

        static NavMeshAgent() { EngineLoop.Updated += Tick; }

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        /// <summary>
        /// The radius and height, like avoidancePriority and obstacleAvoidanceType below, are only
        /// held by this stub, while Unity uses them when steering agents around each other.
        /// </summary>
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool autoBraking { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public bool isStopped { get; set; }
        public bool pathPending { get; private set; }
        /// <summary>
        /// Velocity can only be read here, while Unity's NavMeshAgent also lets a script set it.
        /// </summary>
        public Vector3 velocity { get; private set; }

        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.Sample(transform.position, NavMesh.Probe, NavMesh.AllAreas, out _, out _, out _, out _);

        public float remainingDistance
        {
            get
            {
                if (!m_HasPath) return 0f;
                var p = transform.position;
                float d = 0f;
                for (int i = m_Next; i < m_Corners.Count; i++)
                {
                    d += Vector3.Distance(p, m_Corners[i]);
                    p = m_Corners[i];
                }
                return d;
            }
        }

        // The path is worked out on the agent's next step, as Unity works it out over the coming frames.
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            m_Destination = target;
            pathPending = true;
            return true;
        }

        public void ResetPath()
        {
            m_HasPath = pathPending = false;
            m_Corners.Clear();
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.Sample(newPosition, NavMesh.Probe, NavMesh.AllAreas, out _, out var at, out _, out _)) return false;
            transform.position = at;
            velocity = Vector3.zero;
            ResetPath();
            return true;
        }

        internal override void OnAdded()
        {
            s_Agents.Add(this);
            if (isActiveAndEnabled) Place();
        }

        internal override void OnRemoved() => s_Agents.Remove(this);

        internal override void OnEnabledChanged(bool value)
        {
            if (value && isActiveAndEnabled) Place();
        }

        internal override void OnActiveChanged(bool nowActive)
        {
            if (nowActive && enabled) Place();
        }

        // An agent coming into play is put onto the walkable area near it.
        void Place()
        {
            if (NavMesh.Sample(transform.position, NavMesh.Probe, NavMesh.AllAreas, out _, out var at, out _, out _)) transform.position = at;
        }

        static void Tick()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            foreach (var a in s_Agents.ToArray())
                if (!a.m_Destroyed && a.isActiveAndEnabled) a.Walk(dt);
        }

        void Walk(float dt)
        {
            var pos = transform.position;
            if (!NavMesh.Sample(pos, NavMesh.Probe, NavMesh.AllAreas, out var grid, out var here, out _, out int cell))
            {
                velocity = Vector3.zero;
                return;
            }
            if (pathPending)
            {
                pathPending = false;
                m_HasPath = grid.Sample(m_Destination, NavMesh.Probe, out var to, out _, out int goal);
                if (m_HasPath) grid.Path(here, cell, to, goal, m_Corners);
                m_Next = 1;
            }

            var want = Vector3.zero;
            if (m_HasPath && !isStopped)
            {
                while (m_Next < m_Corners.Count - 1 && Flat(m_Corners[m_Next] - pos).magnitude <= Mathf.Max(0.1f, speed * dt)) m_Next++;
                float left = remainingDistance;
                if (left < 0.05f) ResetPath();
                else if (left > stoppingDistance)
                {
                    float top = autoBraking ? Mathf.Min(speed, Mathf.Sqrt(2f * acceleration * (left - stoppingDistance))) : speed;
                    want = Flat(m_Corners[m_Next] - pos).normalized * top;
                }
            }
            velocity = Vector3.MoveTowards(velocity, want, acceleration * dt);
            if (velocity.sqrMagnitude < 1e-8f) return;

            // stay on the walkable area: slide along its border, or stop at it
            var step = velocity * dt;
            int j = -1;
            foreach (var s in new[] { step, new Vector3(step.x, 0f, 0f), new Vector3(0f, 0f, step.z) })
                if ((j = grid.At(here + s, here.y)) >= 0) { step = s; break; }
            if (j < 0)
            {
                velocity = Vector3.zero;
                return;
            }
            var next = here + step;
            next.y = grid.HeightAt(j, next.x, next.z);
            velocity = Flat(next - here) / dt;
            transform.position = next;
            if (updateRotation && velocity.sqrMagnitude > 0.01f)
            {
                var look = Vector3.RotateTowards(transform.forward, velocity, angularSpeed * Mathf.Deg2Rad * dt, 0f);
                if (Flat(look).sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(Flat(look));
            }
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
