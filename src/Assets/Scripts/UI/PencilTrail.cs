using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Graphite.UI
{
    /// <summary>
    /// A fading pencil ribbon drawn as a UI mesh. Points are added as the
    /// pointer moves and fade out after a short life; the stroke narrows
    /// and fades with age.
    /// </summary>
    public class PencilTrail : MaskableGraphic
    {
        /// <summary>
        /// Seconds a point lives; after this it is dropped and has faded to zero.
        /// </summary>
        private const float Life = 0.7f;
        private const float Width = 3.4f;

        private readonly List<Pt> _pts = new List<Pt>();
        private bool _dirty;

        public void Clear()
        {
            _pts.Clear();
            SetVerticesDirty();
        }

        public void Add(Vector2 p, float weight)
        {
            // Points closer than 3 units to the last one (9 is 3 squared) are skipped, so slow
            // drags don't pile up vertices.
            if (_pts.Count == 0 || (p - _pts[_pts.Count - 1].pos).sqrMagnitude > 9f)
            {
                _pts.Add(new Pt { pos = p, time = Time.unscaledTime, weight = weight });
            }
        }

        private void Update()
        {
            float now = Time.unscaledTime;
            int before = _pts.Count;
            while (_pts.Count > 0 && now - _pts[0].time > Life) _pts.RemoveAt(0);
            // Keep one final frame where the graphite has all faded, so the
            // mesh clears instead of freezing on its last fade stage.
            if (_pts.Count > 0 || before > 0 || _dirty)
            {
                _dirty = _pts.Count > 0;
                SetVerticesDirty();
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            int n = _pts.Count;
            // A ribbon needs two points for one quad; with fewer, the cleared mesh stays empty.
            if (n < 2) return;
            float now = Time.unscaledTime;
            for (int i = 0; i < n; i++)
            {
                Vector2 prev = _pts[Mathf.Max(i - 1, 0)].pos;
                Vector2 next = _pts[Mathf.Min(i + 1, n - 1)].pos;
                Vector2 dir = next - prev;
                // Coincident neighbours would normalise to zero and give a zero-width edge, so any
                // direction is used instead.
                if (dir.sqrMagnitude < 0.0001f) dir = Vector2.right;
                dir.Normalize();
                Vector2 perp = new Vector2(-dir.y, dir.x);
                // 1 when fresh, 0 at Life; for example, a point 0.35 s old gives 0.5.
                float age = 1f - Mathf.Clamp01((now - _pts[i].time) / Life);
                // Index 0 gets 0.4 of full width and index 3 onward gets full width.
                float tip = Mathf.Clamp01(i / 3f); // taper at the oldest end
                float w = Width * _pts[i].weight * (0.35f + 0.65f * age) * (0.4f + 0.6f * tip);
                Color c = color;
                c.a *= Mathf.Pow(age, 1.4f) * 0.85f;
                vh.AddVert(_pts[i].pos + perp * w * 0.5f, c, Vector2.zero);
                vh.AddVert(_pts[i].pos - perp * w * 0.5f, c, Vector2.zero);
                if (i > 0)
                {
                    // Each point adds two vertices, so v is this point's first vertex and v-2, v-1
                    // are the previous pair; the two triangles make one quad.
                    int v = i * 2;
                    vh.AddTriangle(v - 2, v - 1, v + 1);
                    vh.AddTriangle(v - 2, v + 1, v);
                }
            }
        }

        private struct Pt { public Vector2 pos; public float time, weight; }
    }
}
