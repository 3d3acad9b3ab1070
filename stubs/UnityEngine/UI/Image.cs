// Stand-in for UnityEngine.UI.Image: a sprite graphic; Filled images build only the filled part of their rect.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Filled }
        public enum FillMethod { Horizontal, Radial360 }
        public enum Origin360 { Left = 3 }

        Sprite m_Sprite;
        Type m_Type;
        FillMethod m_FillMethod = FillMethod.Radial360;
        float m_FillAmount = 1f;
        bool m_FillClockwise = true, m_PreserveAspect;
        int m_FillOrigin;

        public Sprite sprite { get => m_Sprite; set => Set(ref m_Sprite, value); }
        public Type type { get => m_Type; set => Set(ref m_Type, value); }
        public FillMethod fillMethod { get => m_FillMethod; set => Set(ref m_FillMethod, value); }
        public float fillAmount { get => m_FillAmount; set => Set(ref m_FillAmount, Mathf.Clamp01(value)); }
        public bool fillClockwise { get => m_FillClockwise; set => Set(ref m_FillClockwise, value); }
        public int fillOrigin { get => m_FillOrigin; set => Set(ref m_FillOrigin, value); }
        /// <summary>
        /// preserveAspect is stored but never read when the mesh is built here, whereas Unity fits
        /// Simple and Filled images to the sprite's aspect when it is set.
        /// </summary>
        public bool preserveAspect { get => m_PreserveAspect; set => Set(ref m_PreserveAspect, value); }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Sliced falls through to the plain rect here, with no nine-slicing, unlike Unity,
            // which slices a Sliced image by its sprite's borders when it has them.
            if (m_Type != Type.Filled) { base.OnPopulateMesh(vh); return; }
            vh.Clear();
            var r = rectTransform.rect;
            if (m_FillAmount <= 0f) return;
            if (m_FillMethod == FillMethod.Horizontal)
            {
                // origin 0 fills from the left, 1 from the right
                float w = r.width * m_FillAmount, x = m_FillOrigin == 1 ? r.xMax - w : r.xMin;
                vh.AddQuad(new Vector2(x, r.yMin), new Vector2(x + w, r.yMax), color);
                return;
            }
            // Radial360: a fan from the centre over fillAmount of a turn, starting at the origin side, clipped to the rect
            float start = (m_FillOrigin * 90f + 270f) % 360f, sweep = (m_FillClockwise ? -360f : 360f) * m_FillAmount;
            int steps = Mathf.CeilToInt(36f * m_FillAmount);
            vh.AddVert(r.center, color, new Vector2(0.5f, 0.5f));
            for (int i = 0; i <= steps; i++)
            {
                float a = (start + sweep * i / steps) * Mathf.Deg2Rad;
                var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                float k = Mathf.Min(0.5f / Mathf.Max(Mathf.Abs(d.x), 1e-6f), 0.5f / Mathf.Max(Mathf.Abs(d.y), 1e-6f));
                vh.AddVert(r.center + new Vector2(d.x * k * r.width, d.y * k * r.height), color, new Vector2(0.5f + d.x * k, 0.5f + d.y * k));
                if (i > 0) vh.AddTriangle(0, i, i + 1);
            }
        }
    }
}
