// Stand-in for UnityEngine.Mesh and MeshFilter: vertex arrays, sub-meshes of triangles and their bounds, kept as given.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Vector2[] m_Uv = Array.Empty<Vector2>();
        Color32[] m_Colors = Array.Empty<Color32>();
        List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };

        /// <summary>
        /// Here the index format is only stored, and nothing limits the vertex count under UInt16,
        /// unlike Unity, which rejects more than 65535 vertices in that format.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        // Getters hand out copies, as Unity's do.
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = Copy(value); }
        public Color32[] colors32 { get => (Color32[])m_Colors.Clone(); set => m_Colors = Copy(value); }

        // All sub-meshes' indices one after the other; setting makes a single sub-mesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value ?? Array.Empty<int>(), 0, true);
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
            }
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetColors(Color32[] inColors) => m_Colors = Copy(inColors);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs.ToArray());

        public void SetUVs(int channel, Vector2[] uvs)
        {
            // Only UV channel 0 is stored here, and any other channel throws, unlike Unity, which
            // keeps several UV channels per mesh.
            if (channel != 0) throw new ArgumentOutOfRangeException(nameof(channel), "only uv channel 0 is kept");
            m_Uv = Copy(uvs);
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (tris.Length % 3 != 0 || Array.Exists(tris, i => i < 0 || i >= m_Vertices.Length))
            {
                Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                return;
            }
            m_SubMeshes[submesh] = tris;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            return (int[])m_SubMeshes[submesh].Clone();
        }

        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].Length;

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Unity frees the CPU copy when asked; the stand-in has no GPU copy, so the arrays stay readable.
        public void UploadMeshData(bool markNoLongerReadable) => m_NoLongerReadable |= markNoLongerReadable;
        internal bool m_NoLongerReadable;

        static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
