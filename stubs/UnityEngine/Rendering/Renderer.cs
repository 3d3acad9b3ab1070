// Stand-in for UnityEngine.Renderer, MeshRenderer, LineRenderer, MaterialPropertyBlock, StaticBatchingUtility:
// what a renderer holds (materials, per-renderer values, shadow flags) and its world bounds; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        MaterialPropertyBlock m_Block = new MaterialPropertyBlock();
        internal bool m_StaticBatched;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        // Seen by a camera that renders: in its view, as Unity's culling finds it.
        public bool isVisible => enabled && m_GameObject != null && m_GameObject.activeInHierarchy
            && Camera.s_All.Exists(c => c.isActiveAndEnabled && c.Sees(bounds));

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(m_Block);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) m_Block.Clear();
            else m_Block.CopyFrom(properties);
        }

        // The world-space box around what the renderer shows.
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        internal override void OnCloned(Component original)
        {
            m_Materials = (Material[])m_Materials.Clone();
            m_Block = new MaterialPropertyBlock();
            m_Block.CopyFrom(((Renderer)original).m_Block);
        }

        // The eight corners of a local box through a matrix, boxed again.
        internal static Bounds ToWorld(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh == null ? base.WorldBounds() : ToWorld(mesh.bounds, transform.localToWorldMatrix);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// Only float values are kept in this stub, unlike Unity's MaterialPropertyBlock, which
        /// also holds colours, vectors, matrices and textures.
        /// </summary>
        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();

        public void SetFloat(int nameID, float value) => m_Floats[nameID] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(Shader.PropertyToID(name), out var v) ? v : 0f;

        internal void Clear() => m_Floats.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            if (ReferenceEquals(other, this)) return;
            m_Floats.Clear();
            foreach (var kv in other.m_Floats) m_Floats[kv.Key] = kv.Value;
        }
    }

    public enum LineAlignment { View }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => m_Positions.Length;
            set => System.Array.Resize(ref m_Positions, System.Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if ((uint)index >= (uint)m_Positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            m_Positions[index] = position;
        }

        /// <summary>
        /// The box covers the points alone, with no room for the line's width, unlike Unity, whose
        /// LineRenderer bounds include the width of the drawn line.
        /// </summary>
        internal override Bounds WorldBounds()
        {
            if (m_Positions.Length == 0) return base.WorldBounds();
            Vector3 World(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
            var b = new Bounds(World(m_Positions[0]), Vector3.zero);
            foreach (var p in m_Positions) b.Encapsulate(World(p));
            return b;
        }

        internal override void OnCloned(Component original)
        {
            base.OnCloned(original);
            m_Positions = (Vector3[])m_Positions.Clone();
        }
    }

    public static class StaticBatchingUtility
    {
        // Unity merges the meshes under the root into static batches; the objects stay as they are, marked batched.
        public static void Combine(GameObject staticBatchRoot)
        {
            foreach (var r in staticBatchRoot.GetComponentsInChildren<MeshRenderer>(true))
                if (r.GetComponent<MeshFilter>()?.sharedMesh != null) r.m_StaticBatched = true;
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// TwoSided is not defined in this stub, unlike Unity's enum, which has it at 2, between On and
    /// ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off, On, ShadowsOnly = 3 }
}
