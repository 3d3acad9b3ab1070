// Stand-in for UnityEngine.UI.Graphic, MaskableGraphic, VertexHelper, Shadow and Outline: a graphic marked dirty
// builds its mesh through OnPopulateMesh (then its Shadow/Outline effects) at the end of the frame into its CanvasRenderer.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<Vector3> m_Positions = new List<Vector3>();
        readonly List<Color32> m_Colors = new List<Color32>();
        readonly List<Vector2> m_Uvs = new List<Vector2>();
        readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Positions.Count;
        internal int currentIndexCount => m_Indices.Count;

        public void Clear()
        {
            m_Positions.Clear();
            m_Colors.Clear();
            m_Uvs.Clear();
            m_Indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            m_Positions.Add(position);
            m_Colors.Add(color);
            m_Uvs.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        internal void AddQuad(Vector2 min, Vector2 max, Color32 c)
        {
            int i = currentVertCount;
            AddVert(min, c, Vector2.zero);
            AddVert(new Vector2(min.x, max.y), c, Vector2.up);
            AddVert(max, c, Vector2.one);
            AddVert(new Vector2(max.x, min.y), c, Vector2.right);
            AddTriangle(i, i + 1, i + 2);
            AddTriangle(i + 2, i + 3, i);
        }

        // A copy of the first verts/indices, moved and recoloured (alpha times the vertex's): shadows and outlines.
        internal void Echo(int verts, int indices, Vector2 offset, Color color)
        {
            // The copies are appended after the originals and so come later in draw order, unlike
            // Unity's Shadow, which puts the shadow vertices first so that the shadow lies beneath
            // the graphic.
            int start = currentVertCount;
            for (int i = 0; i < verts; i++)
            {
                var c = color;
                c.a *= m_Colors[i].a / 255f;
                AddVert(m_Positions[i] + (Vector3)offset, c, m_Uvs[i]);
            }
            for (int i = 0; i < indices; i++) m_Indices.Add(m_Indices[i] + start);
        }

        internal void FillMesh(CanvasRenderer r)
        {
            if (r == null) return;
            r.m_Positions = m_Positions.ToArray();
            r.m_Colors = m_Colors.ToArray();
            r.m_Indices = m_Indices.ToArray();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static readonly HashSet<Graphic> s_Dirty = new HashSet<Graphic>();
        Color m_Color = Color.white;
        Material m_Material;

        static Graphic() => EngineLoop.LateUpdated += RebuildDirty;

        public Color color { get => m_Color; set => Set(ref m_Color, value); }
        public Material material { get => m_Material; set => Set(ref m_Material, value); }
        public bool raycastTarget { get; set; } = true;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public RectTransform rectTransform => transform as RectTransform;

        public void SetVerticesDirty() => s_Dirty.Add(this);

        internal void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            SetVerticesDirty();
        }

        // The plain graphic: its rect in its colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            vh.AddQuad(new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMax), color);
        }

        static void RebuildDirty()
        {
            var dirty = new List<Graphic>(s_Dirty);
            s_Dirty.Clear();
            foreach (var g in dirty)
            {
                if (g == null || !g.isActiveAndEnabled) continue;
                var vh = new VertexHelper();
                g.OnPopulateMesh(vh);
                foreach (var effect in g.GetComponents<Shadow>())
                    if (effect.enabled) effect.ModifyMesh(vh);
                vh.FillMesh(g.canvasRenderer);
            }
        }

        internal override void OnEnable() => SetVerticesDirty();
        protected override void OnDisable() => new VertexHelper().FillMesh(canvasRenderer);
    }

    /// <summary>
    /// No masking or clipping in this stub, unlike Unity's MaskableGraphic, which adds stencil
    /// masking and RectMask2D clipping.
    /// </summary>
    public abstract class MaskableGraphic : Graphic { }

    public class Shadow : UIBehaviour
    {
        Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        Vector2 m_EffectDistance = new Vector2(1f, -1f);

        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; Redraw(); } }
        /// <summary>
        /// No limit is applied in this stub, unlike Unity's Shadow, which clamps each component of
        /// the distance to plus or minus 600.
        /// </summary>
        public Vector2 effectDistance { get => m_EffectDistance; set { m_EffectDistance = value; Redraw(); } }

        internal virtual void ModifyMesh(VertexHelper vh) => vh.Echo(vh.currentVertCount, vh.currentIndexCount, m_EffectDistance, m_EffectColor);

        void Redraw() => GetComponent<Graphic>()?.SetVerticesDirty();
        internal override void OnEnable() => Redraw();
        protected override void OnDisable() => Redraw();
    }

    public class Outline : Shadow
    {
        internal override void ModifyMesh(VertexHelper vh)
        {
            int verts = vh.currentVertCount, indices = vh.currentIndexCount;
            var d = effectDistance;
            foreach (var o in new[] { d, new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), -d })
                vh.Echo(verts, indices, o, effectColor);
        }
    }
}
