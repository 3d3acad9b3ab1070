/*
 * Procedural geometry is accumulated into parallel vertex, normal and UV lists plus one index list
 * per submesh, with Sub choosing which submesh new triangles go to. Every shape is reduced to the
 * four private emitters (flat or smooth quads and triangles). Each emitter appends its own fresh
 * vertices, so shapes never share vertices with each other. Each emitter also picks its winding by
 * comparing the geometric face normal with the supplied normal, which means callers may list
 * corners in either order. ToMesh turns the accumulated data into a Unity Mesh, and Build wraps
 * that mesh in a parented GameObject with a MeshRenderer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Graphite
{
    /// <summary>Procedural mesh builder with one triangle list per submesh.</summary>
    public class MeshBuilder
    {
        readonly List<Vector3> _verts = new List<Vector3>();
        readonly List<Vector3> _normals = new List<Vector3>();
        readonly List<Vector2> _uvs = new List<Vector2>();
        readonly List<List<int>> _subs = new List<List<int>>();
        /// <summary>
        /// Submesh that later shapes write into; it may be changed between calls to split geometry
        /// across materials, and out-of-range values are clamped rather than rejected.
        /// </summary>
        public int Sub;

        /// <summary>
        /// Zero or negative counts still create one submesh, so Tris always has a list to index.
        /// </summary>
        public MeshBuilder(int submeshes = 1) { for (int i = 0; i < Mathf.Max(1, submeshes); i++) _subs.Add(new List<int>()); }
        public int VertexCount => _verts.Count;
        /// <summary>
        /// Clamped lookup: with 2 submeshes, Sub = 5 writes into submesh 1 and Sub = -1 into
        /// submesh 0.
        /// </summary>
        List<int> Tris => _subs[Mathf.Clamp(Sub, 0, _subs.Count - 1)];

        void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector3 n)
        {
            // Swapping b and c reverses the winding, so the triangle's cross-product normal ends
            // up on the same side as n.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) < 0) { var t = b; b = c; c = t; } // flat normal agrees with winding
            // i is the index of the first vertex appended here; the triangle owns its three
            // vertices and shares none.
            int i = _verts.Count;
            _verts.Add(a); _verts.Add(b); _verts.Add(c);
            _normals.Add(n); _normals.Add(n); _normals.Add(n);
            _uvs.Add(new Vector2(0, 0)); _uvs.Add(new Vector2(1, 0)); _uvs.Add(new Vector2(0, 1));
            Tris.Add(i); Tris.Add(i + 1); Tris.Add(i + 2);
        }
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n)
        {
            int i = _verts.Count;
            _verts.Add(a); _verts.Add(b); _verts.Add(c); _verts.Add(d);
            for (int k = 0; k < 4; k++) _normals.Add(n);
            _uvs.Add(new Vector2(0, 0)); _uvs.Add(new Vector2(1, 0)); _uvs.Add(new Vector2(1, 1)); _uvs.Add(new Vector2(0, 1));
            // A degenerate quad gives a zero cross product, so the test yields true and the
            // forward order is used.
            bool forward = Vector3.Dot(Vector3.Cross(b - a, c - a), n) >= 0; // face-normal winding agrees with the given normal
            AddQuadIndices(i, forward);
        }
        /// <summary>Single quad with one normal per vertex — wraps a curved (cylinder/sphere) surface as one face instead of many separately shaded strips.</summary>
        void QuadSmooth(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd)
        {
            int i = _verts.Count;
            _verts.Add(a); _verts.Add(b); _verts.Add(c); _verts.Add(d);
            _normals.Add(na); _normals.Add(nb); _normals.Add(nc); _normals.Add(nd);
            _uvs.Add(new Vector2(0, 0)); _uvs.Add(new Vector2(1, 0)); _uvs.Add(new Vector2(1, 1)); _uvs.Add(new Vector2(0, 1));
            // The sum is left unnormalized because only its sign against faceN matters.
            Vector3 nAvg = na + nb + nc + nd;
            Vector3 faceN = Vector3.Cross(b - a, c - a);
            if (faceN.sqrMagnitude < 1e-12f) faceN = Vector3.Cross(c - a, d - a); // first tri degenerate (pole sliver) — use the other
            bool forward = Vector3.Dot(faceN, nAvg) >= 0;
            AddQuadIndices(i, forward);
        }
        void AddQuadIndices(int i, bool forward)
        {
            // Both orders split the quad along the a–c diagonal; the reverse order flips each of
            // the two triangles.
            if (forward) { Tris.Add(i); Tris.Add(i + 1); Tris.Add(i + 2); Tris.Add(i); Tris.Add(i + 2); Tris.Add(i + 3); }
            else { Tris.Add(i); Tris.Add(i + 2); Tris.Add(i + 1); Tris.Add(i); Tris.Add(i + 3); Tris.Add(i + 2); }
        }

        /// <summary>Chamfered (hard-beveled) box — 6 inset faces, 12 angled edge strips and 8 corner triangles.</summary>
        public void Box(Vector3 center, Vector3 size, Quaternion rotation, float bevel = 0)
        {
            Vector3 half = size * 0.5f;
            // The bevel is clamped to 90% of the smallest half-extent so inset faces keep a
            // positive size; for size (2,1,4) the half-extents are (1,0.5,2) and the bevel caps at
            // 0.45.
            float b = Mathf.Clamp(bevel, 0f, Mathf.Min(half.x, Mathf.Min(half.y, half.z)) * 0.9f);
            float[] ext = { half.x, half.y, half.z };
            // P maps a local box coordinate through the rotation and then offsets it by center; N
            // rotates a local direction and normalizes it.
            Vector3 P(float x, float y, float z) => center + rotation * new Vector3(x, y, z);
            Vector3 N(float x, float y, float z) => (rotation * new Vector3(x, y, z)).normalized;
            for (int axis = 0; axis < 3; axis++)
            {
                // j and k are the other two axes taken cyclically, e.g. axis 2 gives j = 0 and k =
                // 1.
                int j = (axis + 1) % 3, k = (axis + 2) % 3;
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 Corner(float r, float sk)
                    {
                        // The face sits at full extent on its own axis and is inset by b on the
                        // other two, leaving room for the edge strips.
                        float[] p = new float[3]; p[axis] = s * ext[axis]; p[j] = r * (ext[j] - b); p[k] = sk * (ext[k] - b);
                        return P(p[0], p[1], p[2]);
                    }
                    float[] n = new float[3]; n[axis] = s;
                    Quad(Corner(-1, -1), Corner(1, -1), Corner(1, 1), Corner(-1, 1), N(n[0], n[1], n[2]));
                }
            }
            // With no bevel, the six full-size faces already close the box, so strips and corners
            // are skipped.
            if (b <= 1e-5f) return;
            // The axis pairs (0,1), (0,2) and (1,2), each with four sign combinations, give the 12
            // edge strips.
            for (int i = 0; i < 3; i++) for (int j = i + 1; j < 3; j++)
            {
                // k is the remaining axis, since the indices 0, 1 and 2 sum to 3.
                int k = 3 - i - j;
                for (int si = -1; si <= 1; si += 2) for (int sj = -1; sj <= 1; sj += 2)
                    {
                        Vector3 V(bool onI, float sk)
                        {
                            // onI = true puts the vertex on the face of axis i (full extent on i,
                            // inset on j); false puts it on the face of axis j. sk runs the strip
                            // along k.
                            float[] p = new float[3]; p[i] = si * (onI ? ext[i] : ext[i] - b); p[j] = sj * (onI ? ext[j] - b : ext[j]); p[k] = sk * (ext[k] - b);
                            return P(p[0], p[1], p[2]);
                        }
                        // The local normal (si, sj, 0), normalized by N, tilts 45° between the two
                        // faces the strip joins.
                        float[] n = new float[3]; n[i] = si; n[j] = sj;
                        Quad(V(true, -1), V(true, 1), V(false, 1), V(false, -1), N(n[0], n[1], n[2]));
                    }
            }
            // Each of the eight corners closes the gap left by three strip ends with one triangle
            // whose normal points along the diagonal (±1, ±1, ±1).
            for (int sx = -1; sx <= 1; sx += 2) for (int sy = -1; sy <= 1; sy += 2) for (int sz = -1; sz <= 1; sz += 2)
                    Triangle(P(sx * half.x, sy * (half.y - b), sz * (half.z - b)), P(sx * (half.x - b), sy * half.y, sz * (half.z - b)),
                        P(sx * (half.x - b), sy * (half.y - b), sz * half.z), N(sx, sy, sz));
        }
        public void Box(Vector3 center, Vector3 size, float bevel = 0) => Box(center, size, Quaternion.identity, bevel);
        public void Hexa(params Vector3[] c) // c[0..3] bottom CCW, c[4..7] top CCW — winding auto-corrected outward vs centroid
        {
            Vector3 centroid = Vector3.zero; for (int i = 0; i < 8; i++) centroid += c[i]; centroid /= 8f;
            void Face(int a, int h, int cc, int d)
            {
                // Crossing the two diagonals gives a face normal for a slightly non-planar quad
                // without favouring either of its triangles.
                Vector3 n = Vector3.Cross(c[cc] - c[a], c[d] - c[h]).normalized;
                Vector3 fc = (c[a] + c[h] + c[cc] + c[d]) * 0.25f;
                // Flipping the normal to point away from the centroid assumes the centroid lies
                // inside the solid, as it does for convex blocks.
                if (Vector3.Dot(n, fc - centroid) < 0) n = -n;
                Quad(c[a], c[h], c[cc], c[d], n);
            }
            // The faces are built in this order: bottom, top, then the four sides, each pairing a
            // bottom edge with the top edge above it.
            Face(0, 1, 2, 3); Face(4, 5, 6, 7); Face(0, 1, 5, 4); Face(1, 2, 6, 5); Face(2, 3, 7, 6); Face(3, 0, 4, 7);
        }
        public void Taper(Vector3 bottomCenter, Vector2 bottomSize, Vector3 topCenter, Vector2 topSize, Quaternion rotation)
        {
            // Only the corner offsets are rotated; bottomCenter and topCenter are used as given,
            // so the two ends may be offset or tilted relative to each other.
            Vector3 R(Vector3 v) => rotation * v;
            var c = new Vector3[8];
            c[0] = bottomCenter + R(new Vector3(-bottomSize.x, 0, -bottomSize.y) * 0.5f); c[1] = bottomCenter + R(new Vector3(bottomSize.x, 0, -bottomSize.y) * 0.5f);
            c[2] = bottomCenter + R(new Vector3(bottomSize.x, 0, bottomSize.y) * 0.5f); c[3] = bottomCenter + R(new Vector3(-bottomSize.x, 0, bottomSize.y) * 0.5f);
            c[4] = topCenter + R(new Vector3(-topSize.x, 0, -topSize.y) * 0.5f); c[5] = topCenter + R(new Vector3(topSize.x, 0, -topSize.y) * 0.5f);
            c[6] = topCenter + R(new Vector3(topSize.x, 0, topSize.y) * 0.5f); c[7] = topCenter + R(new Vector3(-topSize.x, 0, topSize.y) * 0.5f);
            Hexa(c);
        }
        /// <summary>Straight pipe, ra at a tapering to rb at b. Side is a single smooth-shaded quad per segment,
        /// so lighting reads as rounded at any segment count.</summary>
        public void Cylinder(Vector3 a, Vector3 b, float ra, float rb, int segments = 14, bool caps = true)
        {
            Vector3 axis = b - a; float len = axis.magnitude;
            // A zero-length axis has no direction, so nothing is emitted.
            if (len < 1e-6f) return;
            Vector3 dir = axis / len;
            // Crossing with up fails when dir is nearly vertical, so right is used once |dir.y|
            // reaches 0.95.
            Vector3 t1 = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            // dir and t1 are perpendicular unit vectors, so t2 completes an orthonormal frame
            // around the axis.
            Vector3 t2 = Vector3.Cross(dir, t1);
            segments = Mathf.Max(3, segments);
            for (int i = 0; i < segments; i++)
            {
                float aa = (float)i / segments * Mathf.PI * 2, ab = (float)(i + 1) / segments * Mathf.PI * 2;
                Vector3 rad0 = t1 * Mathf.Cos(aa) + t2 * Mathf.Sin(aa), rad1 = t1 * Mathf.Cos(ab) + t2 * Mathf.Sin(ab);
                // Cone surface normal: for ra = 1, rb = 0 and len = 1 it is (rad + dir)/√2, tilted
                // 45° toward b; when ra = rb it reduces to rad.
                Vector3 n0 = (rad0 * len + dir * (ra - rb)).normalized, n1 = (rad1 * len + dir * (ra - rb)).normalized;
                // Both ends of each radial line share its normal, so shading varies only around
                // the axis.
                QuadSmooth(a + rad0 * ra, a + rad1 * ra, b + rad1 * rb, b + rad0 * rb, n0, n1, n1, n0);
            }
            if (!caps) return;
            for (int i = 0; i < segments; i++)
            {
                float aa = (float)i / segments * Mathf.PI * 2, ab = (float)(i + 1) / segments * Mathf.PI * 2;
                Vector3 rad0 = t1 * Mathf.Cos(aa) + t2 * Mathf.Sin(aa), rad1 = t1 * Mathf.Cos(ab) + t2 * Mathf.Sin(ab);
                // The caps fan out from the axis end points; a radius near zero (a cone tip) has
                // no cap.
                if (ra > 1e-5f) Triangle(a, a + rad0 * ra, a + rad1 * ra, -dir);
                if (rb > 1e-5f) Triangle(b, b + rad1 * rb, b + rad0 * rb, dir);
            }
        }
        /// <summary>Open-ended ring — two concentric cylinders joined at the ends by annuli.</summary>
        public void Tube(Vector3 a, Vector3 b, float rOuter, float rInner, int segments = 18)
        {
            // Outer wall without caps; the inner wall and the two end rings are added below.
            Cylinder(a, b, rOuter, rOuter, segments, false);
            Vector3 axis = b - a; float len = axis.magnitude;
            if (len < 1e-6f) return;
            Vector3 dir = axis / len;
            Vector3 t1 = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            Vector3 t2 = Vector3.Cross(dir, t1);
            for (int i = 0; i < segments; i++)
            {
                float aa = (float)i / segments * Mathf.PI * 2, ab = (float)(i + 1) / segments * Mathf.PI * 2;
                Vector3 r0 = t1 * Mathf.Cos(aa) + t2 * Mathf.Sin(aa), r1 = t1 * Mathf.Cos(ab) + t2 * Mathf.Sin(ab);
                // The inner wall uses inward radial normals so it shades as the inside of the
                // tube.
                QuadSmooth(a + r0 * rInner, a + r1 * rInner, b + r1 * rInner, b + r0 * rInner, -r0, -r1, -r1, -r0);
                // The annuli between rInner and rOuter close each end, facing -dir at a and +dir
                // at b.
                Quad(a + r0 * rInner, a + r1 * rInner, a + r1 * rOuter, a + r0 * rOuter, -dir);
                Quad(b + r0 * rInner, b + r1 * rInner, b + r1 * rOuter, b + r0 * rOuter, dir);
            }
        }
        /// <summary>N-gon extrusion with flat-shaded sides and capped ends.</summary>
        public void Prism(Vector3 a, Vector3 b, float r, int sides)
        {
            Vector3 axis = b - a; float len = axis.magnitude;
            if (len < 1e-6f) return;
            Vector3 dir = axis / len;
            Vector3 t1 = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            Vector3 t2 = Vector3.Cross(dir, t1);
            for (int i = 0; i < sides; i++)
            {
                float aa = (float)i / sides * Mathf.PI * 2, ab = (float)(i + 1) / sides * Mathf.PI * 2;
                Vector3 rad0 = (t1 * Mathf.Cos(aa) + t2 * Mathf.Sin(aa)) * r, rad1 = (t1 * Mathf.Cos(ab) + t2 * Mathf.Sin(ab)) * r;
                // Each side's flat normal points through the midpoint of its edge, halfway between
                // its two radial directions.
                Vector3 n = ((rad0 + rad1) * 0.5f).normalized;
                Quad(a + rad0, a + rad1, b + rad1, b + rad0, n);
                // One fan triangle per side on each cap, so the ends close without a separate
                // polygon pass.
                Triangle(a, a + rad0, a + rad1, -dir);
                Triangle(b, b + rad1, b + rad0, dir);
            }
        }
        /// <summary>UV-sphere/ellipsoid shell — radii component-wise scaled, can orient via rotation. Side faces are single
        /// smooth-shaded quads (one per segment), so lighting interpolates smoothly across the curved surface.</summary>
        public void Sphere(Vector3 center, Vector3 radii, Quaternion rotation, int lon = 16, int lat = 10)
        {
            // Maps a grid position to a surface point: th runs from 0 at j = 0 (the +Y pole) to π
            // at j = lat, and fi runs once around the Y axis as i goes from 0 to lon.
            Vector3 P(int i, int j, out Vector3 n)
            {
                float th = (float)j / lat * Mathf.PI, fi = (float)i / lon * Mathf.PI * 2;
                Vector3 u = new Vector3(Mathf.Sin(th) * Mathf.Cos(fi), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(fi));
                Vector3 over = Vector3.Scale(u, radii);
                // The ellipsoid normal follows the gradient, u divided component-wise by the
                // radii; radii are floored at 1e-5 to avoid division by zero. For radii (2,1,1)
                // and u = (1,1,0)/√2, the normal leans toward y.
                Vector3 unknit = new Vector3(u.x / Mathf.Max(radii.x, 1e-5f), u.y / Mathf.Max(radii.y, 1e-5f), u.z / Mathf.Max(radii.z, 1e-5f));
                n = (rotation * unknit).normalized;
                return center + rotation * over;
            }
            for (int j = 0; j < lat; j++) for (int i = 0; i < lon; i++)
                {
                    Vector3 a = P(i, j, out var na), b = P(i + 1, j, out var nb), c = P(i + 1, j + 1, out var nc), d = P(i, j + 1, out var nd);
                    // On the first row a and b both sit at the pole, so the cell collapses to the
                    // triangle a, c, d; Scale by one leaves na unchanged.
                    if (j == 0) // top cap row
                    { Vector3 n = (Vector3.Scale(na, Vector3.one) + nc + nd).normalized; TriangleSmooth(a, c, d, na, nc, nd, n); continue; }
                    // On the last row c and d both sit at the opposite pole, leaving the triangle
                    // a, b, c.
                    if (j == lat - 1) { Vector3 n = (Vector3.Scale(na, Vector3.one) + nb + nc).normalized; TriangleSmooth(a, b, c, na, nb, nc, n); continue; }
                    QuadSmooth(a, b, c, d, na, nb, nc, nd);
                }
        }
        public void Sphere(Vector3 center, float radius, int lon = 16, int lat = 10) => Sphere(center, Vector3.one * radius, Quaternion.identity, lon, lat);

        void TriangleSmooth(Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Vector3 facing)
        {
            // The normals are swapped together with the positions so each normal stays attached to
            // its own vertex.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), facing) < 0) { var t = b; b = c; c = t; var tn = nb; nb = nc; nc = tn; }
            int i = _verts.Count;
            _verts.Add(a); _verts.Add(b); _verts.Add(c);
            _normals.Add(na); _normals.Add(nb); _normals.Add(nc);
            _uvs.Add(Vector2.zero); _uvs.Add(Vector2.right); _uvs.Add(Vector2.up);
            Tris.Add(i); Tris.Add(i + 1); Tris.Add(i + 2);
        }

        /// <summary>Tapered smooth-sided limb segment: an open cylinder plus a round sphere cap at each joint, so
        /// segments meeting at an angle leave no gap.</summary>
        public void Limb(Vector3 a, Vector3 b, float ra, float rb, int segments = 12)
        {
            // The caps are full spheres with 8 latitude rows, overlapping the cylinder ends so
            // angled joints show no crack.
            Cylinder(a, b, ra, rb, segments, false);
            Sphere(a, ra, segments, 8);
            Sphere(b, rb, segments, 8);
        }

        /// <summary>Closed convex polygon drawn as a flat, double-sided triangle fan from its center. The outline lies in
        /// rotation's XY plane, shifted along rotation's +Z by zOffset.</summary>
        public void Polygon(Vector3 center, IList<Vector2> outline, Quaternion rotation, float zOffset = 0)
        {
            Vector3 normal = rotation * Vector3.forward;
            Vector3 c0 = center + normal * zOffset;
            for (int i = 0; i < outline.Count; i++)
            {
                // The modulo joins the last outline point back to the first.
                Vector2 o1 = outline[i], o2 = outline[(i + 1) % outline.Count];
                Vector3 v1 = c0 + rotation * new Vector3(o1.x, o1.y, 0), v2 = c0 + rotation * new Vector3(o2.x, o2.y, 0);
                // Two triangles per edge, one facing each way, make the fan visible from both
                // sides; Triangle sets their winding from the given normal.
                Triangle(c0, v1, v2, -normal);
                Triangle(c0, v2, v1, normal);
            }
        }

        public Mesh ToMesh(string name)
        {
            var m = new Mesh { name = name };
            // 16-bit indices can address only 65535 vertices, so larger meshes switch to 32-bit
            // indices.
            if (_verts.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(_verts); m.SetNormals(_normals); m.SetUVs(0, _uvs);
            var cols = new Color32[_verts.Count];
            // Every vertex is colored opaque white.
            for (int i = 0; i < cols.Length; i++) cols[i] = new Color32(255, 255, 255, 255);
            m.SetColors(cols);
            // subMeshCount must be set before the per-submesh SetTriangles calls; submesh i later
            // uses materials[i] in Build.
            m.subMeshCount = _subs.Count;
            for (int i = 0; i < _subs.Count; i++) m.SetTriangles(_subs[i], i);
            m.RecalculateBounds();
            return m;
        }
        public GameObject Build(string name, Transform parent, params Material[] materials)
        {
            // Passing false keeps the new object's local transform at identity under parent.
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = ToMesh(name);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = materials; mr.shadowCastingMode = ShadowCastingMode.On;
            return go;
        }
    }
}
