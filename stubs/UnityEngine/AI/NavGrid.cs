// Stand-in for the data a NavMeshSurface bakes: cells over the walkable tops of its colliders, with A* paths over them.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    // Square cells over box tops facing up within the slope, cut where colliders stand in the baking agent's way.
    sealed class NavGrid
    {
        // The baking agent: Unity's default humanoid, a little slimmer so 1.2 m doors stay open at either cell size.
        const float Climb = 0.4f, Radius = 0.35f, Height = 2f, MaxSlope = 45f, MaxCells = 600000f;
        static readonly int[] s_Dx = { 1, -1, 0, 0, 1, 1, -1, -1 }, s_Dz = { 0, 0, 1, -1, 1, -1, 1, -1 };

        readonly float m_X0, m_Z0, m_Size;   // cells of 0.25 m, or 0.5 m on large grounds
        readonly int m_W, m_H;
        readonly int[] m_Start;              // cells of column i: m_Start[i] .. m_Start[i + 1] - 1, lowest first
        readonly float[] m_A, m_B, m_C;      // each cell's top: y = a x + b z + c
        readonly bool[] m_Walk, m_Border;
        readonly int[] m_Col, m_Link;        // m_Link[i * 8 + d]: the walkable cell across side or corner d, or -1
        // A* scratch, reused
        readonly float[] m_G;
        readonly int[] m_From, m_Seen;
        int m_Search;

        internal NavGrid(List<Collider> sources)
        {
            // the tops: the face of each box whose normal is nearest up and each face of a hull, when within the slope
            // (a hull's over its bounds, keeping the cells on its surface)
            var tops = new List<(Vector3 c, Vector3 n, Vector3 u, Vector3 v, Collider src)>();
            float minSlope = Mathf.Cos(MaxSlope * Mathf.Deg2Rad);
            float x0 = float.MaxValue, z0 = float.MaxValue, x1 = float.MinValue, z1 = float.MinValue;
            foreach (var s in sources)
            {
                if (s.m_Kind != Collider.Box) continue;
                int up = 0;
                for (int i = 1; i < 3; i++) if (Mathf.Abs(Axis(s, i).y) > Mathf.Abs(Axis(s, up).y)) up = i;
                var n = Axis(s, up) * Mathf.Sign(Axis(s, up).y);
                int i1 = (up + 1) % 3, i2 = (up + 2) % 3, had = tops.Count;
                if (n.y >= minSlope) tops.Add((s.m_C + n * s.m_E[up], n, Axis(s, i1) * s.m_E[i1], Axis(s, i2) * s.m_E[i2], s));
                foreach (var (h, d) in s.m_Hull)
                    if (h.y >= minSlope)
                        tops.Add((new Vector3(s.m_C.x, (d - h.x * s.m_C.x - h.z * s.m_C.z) / h.y, s.m_C.z), h,
                            Vector3.right * (s.m_Max.x - s.m_C.x), Vector3.forward * (s.m_Max.z - s.m_C.z), s));
                if (tops.Count == had) continue;
                x0 = Mathf.Min(x0, s.m_Min.x); z0 = Mathf.Min(z0, s.m_Min.z);
                x1 = Mathf.Max(x1, s.m_Max.x); z1 = Mathf.Max(z1, s.m_Max.z);
            }
            if (tops.Count == 0) { x0 = z0 = x1 = z1 = 0f; }
            float area = 0f;
            foreach (var (_, _, u, v, _) in tops) area += 4f * Mathf.Abs(u.x * v.z - u.z * v.x);
            m_Size = area / (0.25f * 0.25f) > MaxCells ? 0.5f : 0.25f;
            m_X0 = x0 - m_Size;
            m_Z0 = z0 - m_Size;
            m_W = Mathf.CeilToInt((x1 - m_X0) / m_Size) + 2;
            m_H = Mathf.CeilToInt((z1 - m_Z0) / m_Size) + 2;

            // every cell centre inside a top, in its column, lowest first
            var keys = new List<long>();
            var cells = new List<(int col, float a, float b, float c)>();
            foreach (var (c, n, u, v, src) in tops)
            {
                float a = -n.x / n.y, b = -n.z / n.y, k = c.y - a * c.x - b * c.z;
                float det = u.x * v.z - u.z * v.x;
                if (Mathf.Abs(det) < 1e-9f) continue;
                float ex = Mathf.Abs(u.x) + Mathf.Abs(v.x), ez = Mathf.Abs(u.z) + Mathf.Abs(v.z);
                int ix0 = Mathf.FloorToInt((c.x - ex - m_X0) / m_Size), ix1 = Mathf.FloorToInt((c.x + ex - m_X0) / m_Size);
                int iz0 = Mathf.FloorToInt((c.z - ez - m_Z0) / m_Size), iz1 = Mathf.FloorToInt((c.z + ez - m_Z0) / m_Size);
                for (int iz = Mathf.Max(iz0, 0); iz <= Mathf.Min(iz1, m_H - 1); iz++)
                    for (int ix = Mathf.Max(ix0, 0); ix <= Mathf.Min(ix1, m_W - 1); ix++)
                    {
                        float px = m_X0 + (ix + 0.5f) * m_Size - c.x, pz = m_Z0 + (iz + 0.5f) * m_Size - c.z;
                        float s = (px * v.z - pz * v.x) / det, t = (u.x * pz - u.z * px) / det;
                        if (s < -1f || s > 1f || t < -1f || t > 1f) continue;
                        // the height in millimetres above -1000 m sorts a column's cells
                        float y = a * (px + c.x) + b * (pz + c.z) + k;
                        if (src.m_Hull.Length > 0 && src.Distance(new Vector3(px + c.x, y, pz + c.z), out _, out _) > 1e-3f) continue;
                        keys.Add(((long)(iz * m_W + ix) << 32) | (uint)Mathf.Clamp((y + 1000f) * 1000f, 0f, 4e9f));
                        cells.Add((iz * m_W + ix, a, b, k));
                    }
            }
            var order = cells.ToArray();
            System.Array.Sort(keys.ToArray(), order);
            // a top within a step of the one below covers it
            var kept = new List<(int col, float a, float b, float c)>();
            foreach (var cell in order)
            {
                var last = kept.Count > 0 ? kept[^1] : default;
                if (kept.Count > 0 && last.col == cell.col && Top(cell, cell.col) - Top(last, cell.col) <= Climb) kept[^1] = cell;
                else kept.Add(cell);
            }
            int count = kept.Count;
            m_Start = new int[m_W * m_H + 1];
            m_A = new float[count]; m_B = new float[count]; m_C = new float[count];
            m_Walk = new bool[count];
            m_Col = new int[count];
            for (int i = 0; i < count; i++)
            {
                var (col, a, b, c) = kept[i];
                m_Start[col + 1]++;
                m_A[i] = a; m_B[i] = b; m_C[i] = c;
                m_Col[i] = col;
                m_Walk[i] = true;
            }
            for (int i = 0; i < m_W * m_H; i++) m_Start[i + 1] += m_Start[i];
            m_G = new float[count];
            m_From = new int[count];
            m_Seen = new int[count];

            // cut where a collider stands within the agent's radius between a step and its height above the top
            foreach (var s in sources)
            {
                int ix0 = Mathf.Max(0, Mathf.FloorToInt((s.m_Min.x - Radius - m_X0) / m_Size));
                int ix1 = Mathf.Min(m_W - 1, Mathf.FloorToInt((s.m_Max.x + Radius - m_X0) / m_Size));
                int iz0 = Mathf.Max(0, Mathf.FloorToInt((s.m_Min.z - Radius - m_Z0) / m_Size));
                int iz1 = Mathf.Min(m_H - 1, Mathf.FloorToInt((s.m_Max.z + Radius - m_Z0) / m_Size));
                for (int iz = iz0; iz <= iz1; iz++)
                    for (int ix = ix0; ix <= ix1; ix++)
                        for (int i = m_Start[iz * m_W + ix]; i < m_Start[iz * m_W + ix + 1]; i++)
                        {
                            if (!m_Walk[i]) continue;
                            var p = Centre(i);
                            if (s.m_Max.y < p.y + Climb || s.m_Min.y > p.y + Height) continue;
                            if (s.Contact(p + Vector3.up * (Climb + Radius), p + Vector3.up * (Height - Radius), Radius, out _) > 0f)
                                m_Walk[i] = false;
                        }
            }
            // keep off the drops: a cell whose side neighbours are not all there within a step is not walkable
            var side = new int[count * 4];
            for (int i = 0; i < count; i++)
                for (int d = 0; d < 4; d++) side[i * 4 + d] = Side(i, d);
            var drop = new List<int>();
            for (int i = 0; i < count; i++)
                if (m_Walk[i] && (side[i * 4] < 0 || side[i * 4 + 1] < 0 || side[i * 4 + 2] < 0 || side[i * 4 + 3] < 0)) drop.Add(i);
            foreach (int i in drop) m_Walk[i] = false;
            // the ways on from each walkable cell (past a corner only when both sides beside it are open), and the
            // cells at the border of the walkable area
            m_Link = new int[count * 8];
            m_Border = new bool[count];
            for (int i = 0; i < count; i++)
            {
                for (int d = 0; d < 4; d++)
                {
                    int j = side[i * 4 + d];
                    m_Link[i * 8 + d] = m_Walk[i] && j >= 0 && m_Walk[j] ? j : -1;
                    if (m_Walk[i] && m_Link[i * 8 + d] < 0) m_Border[i] = true;
                }
                for (int d = 4; d < 8; d++)
                {
                    int sx = m_Link[i * 8 + (s_Dx[d] > 0 ? 0 : 1)], sz = m_Link[i * 8 + (s_Dz[d] > 0 ? 2 : 3)];
                    int j = sx < 0 || sz < 0 ? -1 : side[sx * 4 + (s_Dz[d] > 0 ? 2 : 3)];
                    m_Link[i * 8 + d] = j >= 0 && m_Walk[j] && j == side[sz * 4 + (s_Dx[d] > 0 ? 0 : 1)] ? j : -1;
                }
            }
        }

        float Top((int col, float a, float b, float c) cell, int col)
        {
            float x = m_X0 + (col % m_W + 0.5f) * m_Size, z = m_Z0 + (col / m_W + 0.5f) * m_Size;
            return cell.a * x + cell.b * z + cell.c;
        }

        static Vector3 Axis(Collider s, int i) => i == 0 ? s.m_U0 : i == 1 ? s.m_U1 : s.m_U2;

        internal float HeightAt(int i, float x, float z) => m_A[i] * x + m_B[i] * z + m_C[i];

        internal Vector3 Centre(int i)
        {
            float x = m_X0 + (m_Col[i] % m_W + 0.5f) * m_Size, z = m_Z0 + (m_Col[i] / m_W + 0.5f) * m_Size;
            return new Vector3(x, HeightAt(i, x, z), z);
        }

        int Column(float x, float z)
        {
            int ix = Mathf.FloorToInt((x - m_X0) / m_Size), iz = Mathf.FloorToInt((z - m_Z0) / m_Size);
            return ix < 0 || iz < 0 || ix >= m_W || iz >= m_H ? -1 : iz * m_W + ix;
        }

        // The cell across side d (0-3) whose top meets this one's nearest, within a step, or -1.
        int Side(int i, int d)
        {
            int col = m_Col[i], ix = col % m_W + s_Dx[d], iz = col / m_W + s_Dz[d], best = -1;
            if (ix < 0 || iz < 0 || ix >= m_W || iz >= m_H) return -1;
            var c = Centre(i);
            float mx = c.x + s_Dx[d] * m_Size * 0.5f, mz = c.z + s_Dz[d] * m_Size * 0.5f, y = HeightAt(i, mx, mz), near = Climb;
            int other = iz * m_W + ix;
            for (int j = m_Start[other]; j < m_Start[other + 1]; j++)
            {
                float dy = Mathf.Abs(HeightAt(j, mx, mz) - y);
                if (dy <= near) { near = dy; best = j; }
            }
            return best;
        }

        // The walkable cell under p that a walker at height y reaches within a step, or -1.
        internal int At(Vector3 p, float y)
        {
            int col = Column(p.x, p.z), best = -1;
            if (col < 0) return -1;
            float bestDy = Climb;
            for (int j = m_Start[col]; j < m_Start[col + 1]; j++)
            {
                float dy = Mathf.Abs(HeightAt(j, p.x, p.z) - y);
                if (m_Walk[j] && dy <= bestDy) { bestDy = dy; best = j; }
            }
            return best;
        }

        // The nearest point on the walkable cells within max of p.
        internal bool Sample(Vector3 p, float max, out Vector3 at, out float dist, out int cell)
        {
            at = default;
            cell = -1;
            dist = max;
            int r = Mathf.CeilToInt(max / m_Size) + 1, cx = Mathf.FloorToInt((p.x - m_X0) / m_Size), cz = Mathf.FloorToInt((p.z - m_Z0) / m_Size);
            for (int iz = Mathf.Max(0, cz - r); iz <= Mathf.Min(m_H - 1, cz + r); iz++)
                for (int ix = Mathf.Max(0, cx - r); ix <= Mathf.Min(m_W - 1, cx + r); ix++)
                {
                    float lx = m_X0 + ix * m_Size, lz = m_Z0 + iz * m_Size;
                    float qx = Mathf.Clamp(p.x, lx, lx + m_Size), qz = Mathf.Clamp(p.z, lz, lz + m_Size);
                    float flat = (qx - p.x) * (qx - p.x) + (qz - p.z) * (qz - p.z);
                    if (flat > dist * dist) continue;
                    for (int j = m_Start[iz * m_W + ix]; j < m_Start[iz * m_W + ix + 1]; j++)
                    {
                        if (!m_Walk[j]) continue;
                        var q = new Vector3(qx, HeightAt(j, qx, qz), qz);
                        float d = Vector3.Distance(p, q);
                        if (d > dist) continue;
                        dist = d;
                        at = q;
                        cell = j;
                    }
                }
            return cell >= 0;
        }

        // The nearest point of the walkable area's border to p, searched ring by ring out to max.
        internal bool Edge(Vector3 p, float max, out Vector3 at, out float dist)
        {
            at = default;
            dist = max;
            int cx = Mathf.FloorToInt((p.x - m_X0) / m_Size), cz = Mathf.FloorToInt((p.z - m_Z0) / m_Size);
            for (int r = 0; r <= Mathf.CeilToInt(max / m_Size) && (r - 1) * m_Size <= dist; r++)
                for (int iz = cz - r; iz <= cz + r; iz++)
                    for (int ix = cx - r; ix <= cx + r; ix += iz == cz - r || iz == cz + r || r == 0 ? 1 : 2 * r)
                    {
                        if (ix < 0 || iz < 0 || ix >= m_W || iz >= m_H) continue;
                        for (int j = m_Start[iz * m_W + ix]; j < m_Start[iz * m_W + ix + 1]; j++)
                        {
                            if (!m_Border[j] || Mathf.Abs(HeightAt(j, p.x, p.z) - p.y) > Height) continue;
                            for (int d = 0; d < 4; d++)
                            {
                                if (m_Link[j * 8 + d] >= 0) continue;
                                // the cell's side facing d
                                var c = Centre(j);
                                float h = m_Size * 0.5f;
                                float qx = s_Dx[d] != 0 ? c.x + s_Dx[d] * h : Mathf.Clamp(p.x, c.x - h, c.x + h);
                                float qz = s_Dz[d] != 0 ? c.z + s_Dz[d] * h : Mathf.Clamp(p.z, c.z - h, c.z + h);
                                var q = new Vector3(qx, HeightAt(j, qx, qz), qz);
                                float dd = Vector3.Distance(p, q);
                                if (dd >= dist) continue;
                                dist = dd;
                                at = q;
                            }
                        }
                    }
            return dist < max;
        }

        // A* from cell s to cell g over the 8-way links (octile distances); the corners of the path, string-pulled.
        // Reaching g: complete; else the path goes to the cell nearest g.
        internal bool Path(Vector3 from, int s, Vector3 to, int g, List<Vector3> corners)
        {
            m_Search++;
            var open = new PriorityQueue<int, float>();
            m_G[s] = 0f;
            m_From[s] = -1;
            m_Seen[s] = m_Search;
            open.Enqueue(s, Guess(s, g));
            int best = s;
            float bestH = float.MaxValue;
            while (open.TryDequeue(out int i, out float f))
            {
                float h = Guess(i, g);
                if (f > m_G[i] + h * 1.001f + 1e-4f) continue;   // a stale entry
                if (h < bestH) { bestH = h; best = i; }
                if (i == g) break;
                for (int d = 0; d < 8; d++)
                {
                    int j = m_Link[i * 8 + d];
                    if (j < 0) continue;
                    float gj = m_G[i] + (d < 4 ? m_Size : m_Size * 1.4142136f);
                    if (m_Seen[j] == m_Search && m_G[j] <= gj) continue;
                    m_Seen[j] = m_Search;
                    m_G[j] = gj;
                    m_From[j] = i;
                    open.Enqueue(j, gj + Guess(j, g) * 1.001f);
                }
            }
            var cells = new List<int>();
            for (int i = best; i >= 0; i = m_From[i]) cells.Add(i);
            cells.Reverse();
            bool complete = best == g;
            var end = complete ? to : Centre(best);

            corners.Clear();
            corners.Add(from);
            var at = from;
            int k = 0;
            while (k + 1 < cells.Count && !Clear(at, end))
            {
                int far = k + 1;
                while (far + 1 < cells.Count && Clear(at, Centre(cells[far + 1]))) far++;
                at = Centre(cells[far]);
                corners.Add(at);
                k = far;
                if (k >= cells.Count - 1) break;
            }
            corners.Add(end);
            return complete;
        }

        // The octile distance between two cells: the length of the shortest 8-way walk with nothing in the way.
        float Guess(int i, int j)
        {
            int dx = Mathf.Abs(m_Col[i] % m_W - m_Col[j] % m_W), dz = Mathf.Abs(m_Col[i] / m_W - m_Col[j] / m_W);
            return m_Size * (Mathf.Max(dx, dz) + 0.41421356f * Mathf.Min(dx, dz));
        }

        static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // Can a walker go straight from a to b over walkable cells, each within a step of the last?
        internal bool Clear(Vector3 a, Vector3 b)
        {
            float y = a.y;
            int n = Mathf.CeilToInt(Flat(a, b) / (m_Size * 0.5f));
            for (int i = 0; i <= n; i++)
            {
                var p = n == 0 ? b : Vector3.Lerp(a, b, (float)i / n);
                int j = At(p, y);
                if (j < 0) return false;
                y = HeightAt(j, p.x, p.z);
            }
            return true;
        }
    }
}
