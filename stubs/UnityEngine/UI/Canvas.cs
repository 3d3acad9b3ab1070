// Stand-in for UnityEngine.Canvas, CanvasGroup, CanvasRenderer and UnityEngine.UI.CanvasScaler/GraphicRaycaster:
// the canvas a UI hangs under, its scale, and the mesh each graphic last built.
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode m_RenderMode;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; Refresh(); } }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        // The root canvas's scale; a nested canvas takes its root's.
        public float scaleFactor
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent) root = t.GetComponent<Canvas>() ?? root;
                var scaler = root.GetComponent<CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.Factor() : 1f;
            }
        }

        internal override void OnAdded() => Refresh();
        internal void Refresh() => (transform as RectTransform)?.Changed();
    }

    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;
        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>Holds the mesh its graphic last built and the tint selectables put on it.</summary>
    public sealed class CanvasRenderer : Component
    {
        public bool cullTransparentMesh { get; set; }
        internal Vector3[] m_Positions = new Vector3[0];
        internal Color32[] m_Colors = new Color32[0];
        internal int[] m_Indices = new int[0];
        internal Color m_Tint = Color.white;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        ScaleMode m_Mode;
        Vector2 m_Reference = new Vector2(800f, 600f);
        float m_Match;

        public ScaleMode uiScaleMode { get => m_Mode; set { m_Mode = value; Refresh(); } }
        public Vector2 referenceResolution { get => m_Reference; set { m_Reference = value; Refresh(); } }
        public float matchWidthOrHeight { get => m_Match; set { m_Match = value; Refresh(); } }

        // ScaleWithScreenSize: blend of the width and height ratios to the reference, in log space.
        internal float Factor()
        {
            if (m_Mode != ScaleMode.ScaleWithScreenSize) return 1f;
            float w = System.MathF.Log2(Screen.width / m_Reference.x), h = System.MathF.Log2(Screen.height / m_Reference.y);
            return System.MathF.Pow(2f, Mathf.Lerp(w, h, m_Match));
        }

        void Refresh() => GetComponent<Canvas>()?.Refresh();
        internal override void OnEnable() => Refresh();
        protected override void OnDisable() => Refresh();
    }

    /// <summary>Marks a canvas as hit by pointer events; the stand-in has no pointer raycasts.</summary>
    public class GraphicRaycaster : MonoBehaviour { }
}
