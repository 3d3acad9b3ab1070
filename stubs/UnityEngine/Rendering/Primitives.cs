// Stand-in for UnityEngine.GameObject.CreatePrimitive: Unity's built-in shapes (1 m cube, 0.5 m radius sphere,
// cylinder 2 m high, 1 m quad facing -z) as real meshes, with a renderer, the default material and their collider.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only four shapes exist here, unlike Unity, which also has Capsule and Plane.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3, Quad = 5 }

    public sealed partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Primitives.MeshOf(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    var box = go.AddComponent<BoxCollider>();
                    box.center = Vector3.zero;
                    box.size = Vector3.one;
                    break;
                case PrimitiveType.Sphere:
                    var ball = go.AddComponent<SphereCollider>();
                    ball.center = Vector3.zero;
                    ball.radius = 0.5f;
                    break;
                case PrimitiveType.Cylinder:
                    var cap = go.AddComponent<CapsuleCollider>();
                    cap.center = Vector3.zero;
                    cap.radius = 0.5f;
                    cap.height = 2f;
                    cap.direction = 1;
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }
    }

    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_Default;

        // Unity's built-in lit material, white.
        internal static Material DefaultMaterial
        {
            get
            {
                if (s_Default == null)
                {
                    s_Default = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
                    s_Default.SetColor("_BaseColor", Color.white);
                }
                return s_Default;
            }
        }

        // One shared mesh per shape, as Unity's built-in ones are.
        internal static Mesh MeshOf(PrimitiveType type)
        {
            if (!s_Meshes.TryGetValue(type, out var m) || m == null) s_Meshes[type] = m = Build(type);
            return m;
        }

        static Mesh Build(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            int Vert(Vector3 p, Vector3 normal, float s, float t)
            {
                v.Add(p);
                n.Add(normal);
                uv.Add(new Vector2(s, t));
                return v.Count - 1;
            }
            // Wound clockwise seen from outside, Unity's front face: (b - a) x (c - a) points out.
            void Tri(int a, int b, int c, Vector3 outward)
            {
                var f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (f.sqrMagnitude < 1e-12f) return;
                if (Vector3.Dot(f, outward) < 0f) (b, c) = (c, b);
                tris.Add(a);
                tris.Add(b);
                tris.Add(c);
            }
            void Quad(int a, int b, int c, int d, Vector3 outward)
            {
                Tri(a, b, c, outward);
                Tri(a, c, d, outward);
            }

            switch (type)
            {
                case PrimitiveType.Quad:
                    Quad(Vert(new Vector3(-0.5f, -0.5f, 0f), Vector3.back, 0f, 0f), Vert(new Vector3(0.5f, -0.5f, 0f), Vector3.back, 1f, 0f),
                        Vert(new Vector3(0.5f, 0.5f, 0f), Vector3.back, 1f, 1f), Vert(new Vector3(-0.5f, 0.5f, 0f), Vector3.back, 0f, 1f), Vector3.back);
                    break;
                case PrimitiveType.Cube:
                    foreach (var f in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 a = f.y != 0f ? Vector3.forward : Vector3.up, b = Vector3.Cross(f, a);
                        Quad(Vert((f - a - b) * 0.5f, f, 0f, 0f), Vert((f - a + b) * 0.5f, f, 1f, 0f),
                            Vert((f + a + b) * 0.5f, f, 1f, 1f), Vert((f + a - b) * 0.5f, f, 0f, 1f), f);
                    }
                    break;
                case PrimitiveType.Sphere:
                    const int rings = 16, segs = 24;
                    for (int i = 0; i <= rings; i++)
                        for (int j = 0; j <= segs; j++)
                        {
                            float th = Mathf.PI * i / rings, ph = 2f * Mathf.PI * j / segs;
                            var d = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                            Vert(d * 0.5f, d, (float)j / segs, 1f - (float)i / rings);
                        }
                    for (int i = 0; i < rings; i++)
                        for (int j = 0; j < segs; j++)
                        {
                            int a = i * (segs + 1) + j, c = a + segs + 2;
                            Quad(a, a + 1, c, c - 1, v[a] + v[c]);
                        }
                    break;
                default:
                    const int sides = 20;
                    for (int j = 0; j <= sides; j++)
                    {
                        float ph = 2f * Mathf.PI * j / sides;
                        var d = new Vector3(Mathf.Cos(ph), 0f, Mathf.Sin(ph));
                        Vert(d * 0.5f + Vector3.down, d, (float)j / sides, 0f);
                        Vert(d * 0.5f + Vector3.up, d, (float)j / sides, 1f);
                    }
                    for (int j = 0; j < sides; j++) Quad(2 * j, 2 * j + 2, 2 * j + 3, 2 * j + 1, v[2 * j] + v[2 * j + 3]);
                    foreach (var y in new[] { Vector3.down, Vector3.up })
                    {
                        int centre = Vert(y, y, 0.5f, 0.5f);
                        for (int j = 0; j <= sides; j++)
                        {
                            float c = Mathf.Cos(2f * Mathf.PI * j / sides), s = Mathf.Sin(2f * Mathf.PI * j / sides);
                            Vert(y + new Vector3(c, 0f, s) * 0.5f, y, 0.5f + 0.5f * c, 0.5f + 0.5f * s);
                        }
                        for (int j = 0; j < sides; j++) Tri(centre, centre + 1 + j, centre + 2 + j, y);
                    }
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            return mesh;
        }
    }
}
