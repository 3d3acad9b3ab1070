// Stand-in for UnityEngine.RectTransform and RectTransformUtility: a rect from anchors in the parent's rect;
// a root overlay canvas spans the screen (scaled by its CanvasScaler), so its world units are screen pixels.
using UnityEngine.UI;

namespace UnityEngine
{
    public partial class RectTransform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_Anchored, m_SizeDelta = new Vector2(100f, 100f);
        Vector3 m_Synced;   // the localPosition last placed from the anchors

        public Vector2 anchorMin { get => m_AnchorMin; set { Sync(); m_AnchorMin = value; Changed(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { Sync(); m_AnchorMax = value; Changed(); } }
        public Vector2 pivot { get => m_Pivot; set { Sync(); m_Pivot = value; Changed(); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { Sync(); m_SizeDelta = value; Changed(); } }

        public Vector2 anchoredPosition
        {
            get { Sync(); return m_Anchored; }
            set { Sync(); m_Anchored = value; Sync(); }
        }

        public Rect rect
        {
            get
            {
                var canvas = DrivingCanvas();
                Vector2 size;
                if (canvas != null) size = new Vector2(Screen.width, Screen.height) / canvas.scaleFactor;
                else
                {
                    var p = ParentRect();
                    size = new Vector2(p.width * (m_AnchorMax.x - m_AnchorMin.x), p.height * (m_AnchorMax.y - m_AnchorMin.y)) + m_SizeDelta;
                }
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            SyncChain();
            var r = rect;
            corners[0] = TransformPoint(r.xMin, r.yMin, 0f);
            corners[1] = TransformPoint(r.xMin, r.yMax, 0f);
            corners[2] = TransformPoint(r.xMax, r.yMax, 0f);
            corners[3] = TransformPoint(r.xMax, r.yMin, 0f);
        }

        Rect ParentRect() => parent is RectTransform p ? p.rect : default;

        // A root screen-space canvas on this object drives the rect: it covers the screen.
        Canvas DrivingCanvas()
        {
            // Only an overlay root canvas sizes its rect to the screen here; in Unity a root
            // canvas in Screen Space - Camera mode is driven to the screen size too, while here it
            // keeps its anchors and sizeDelta.
            var c = GetComponent<Canvas>();
            return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay && c.isRootCanvas ? c : null;
        }

        // Places localPosition from the anchors; a move made through the Transform API since is taken in first.
        internal void Sync()
        {
            if (m_GameObject == null) return;
            var canvas = DrivingCanvas();
            if (canvas != null)
            {
                float s = canvas.scaleFactor;
                m_Pivot = new Vector2(0.5f, 0.5f);
                localScale = new Vector3(s, s, s);
                localPosition = m_Synced = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                return;
            }
            var p = ParentRect();
            var at = new Vector2(p.x + p.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                p.y + p.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
            var lp = localPosition;
            if (lp != m_Synced) m_Anchored = new Vector2(lp.x - at.x, lp.y - at.y);
            localPosition = m_Synced = new Vector3(at.x + m_Anchored.x, at.y + m_Anchored.y, lp.z);
        }

        internal void SyncChain()
        {
            (parent as RectTransform)?.SyncChain();
            Sync();
        }

        // The rect changed: children are placed again and graphics redrawn.
        internal void Changed()
        {
            Sync();
            foreach (var c in m_Children) (c as RectTransform)?.Changed();
            GetComponent<Graphic>()?.SetVerticesDirty();
        }

        internal override void OnCloned(Component original)
        {
            var o = (RectTransform)original;
            (m_AnchorMin, m_AnchorMax, m_Pivot, m_Anchored, m_SizeDelta) = (o.m_AnchorMin, o.m_AnchorMax, o.m_Pivot, o.m_Anchored, o.m_SizeDelta);
            m_Synced = localPosition;
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            rect.SyncChain();
            Vector3 world = screenPoint;
            if (cam != null)
            {
                // the point on the rect's plane under the screen point
                var ray = cam.ScreenPointToRay(screenPoint);
                Vector3 n = rect.forward;
                float d = Vector3.Dot(ray.direction, n);
                if (Mathf.Abs(d) < 1e-6f) { localPoint = Vector2.zero; return false; }
                world = ray.origin + ray.direction * (Vector3.Dot(rect.position - ray.origin, n) / d);
            }
            var local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            var p = cam != null ? cam.WorldToScreenPoint(worldPoint) : worldPoint;
            return new Vector2(p.x, p.y);
        }
    }
}
