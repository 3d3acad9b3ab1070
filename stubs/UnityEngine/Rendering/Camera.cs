// Stand-in for UnityEngine.Camera and Light: their settings, Camera.main, and the camera's perspective projection
// of world points onto the screen (its viewport rect on Screen's pixels).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        internal static readonly List<Camera> s_All = new List<Camera>();

        Rect m_Rect = new Rect(0f, 0f, 1f, 1f);

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        // The normalized viewport, clamped to the screen.
        public Rect rect
        {
            get => m_Rect;
            set
            {
                float x0 = Mathf.Clamp01(value.xMin), y0 = Mathf.Clamp01(value.yMin);
                m_Rect = Rect.MinMaxRect(x0, y0, Mathf.Clamp(value.xMax, x0, 1f), Mathf.Clamp(value.yMax, y0, 1f));
            }
        }

        Rect pixelRect => new Rect(m_Rect.x * Screen.width, m_Rect.y * Screen.height, m_Rect.width * Screen.width, m_Rect.height * Screen.height);
        public float aspect => pixelRect.height > 0f ? pixelRect.width / pixelRect.height : 1f;

        // The first enabled camera on an active object tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var c in s_All)
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        internal override void OnAdded() => s_All.Add(this);
        internal override void OnRemoved() => s_All.Remove(this);

        // Unity copies the settings and also the other camera's place and layer.
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            depth = other.depth;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            m_Rect = other.m_Rect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        // x, y in 0..1 across the viewport, z the distance in front of the camera in world units.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = transform.InverseTransformPoint(position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(0.5f + 0.5f * p.x / (p.z * t * aspect), 0.5f + 0.5f * p.y / (p.z * t), p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }

        // Whether a world box may show: no plane of the view's frustum has all eight corners outside it.
        internal bool Sees(Bounds b)
        {
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var toLocal = transform.worldToLocalMatrix;
            Vector3 c = b.center, e = b.extents;
            int left = 0, right = 0, below = 0, above = 0, near = 0, far = 0;
            for (int i = 0; i < 8; i++)
            {
                var p = toLocal.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z));
                float h = p.z * t, w = h * aspect;
                if (p.x < -w) left++;
                if (p.x > w) right++;
                if (p.y < -h) below++;
                if (p.y > h) above++;
                if (p.z < nearClipPlane) near++;
                if (p.z > farClipPlane) far++;
            }
            return left < 8 && right < 8 && below < 8 && above < 8 && near < 8 && far < 8;
        }

        // The ray from the near plane through a screen pixel (the inverse of WorldToScreenPoint).
        internal (Vector3 origin, Vector3 direction) ScreenPointToRay(Vector3 pos)
        {
            var r = pixelRect;
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((2f * (pos.x - r.x) / r.width - 1f) * t * aspect, (2f * (pos.y - r.y) / r.height - 1f) * t, 1f);
            var origin = transform.TransformPoint(local * nearClipPlane);
            return (origin, (transform.TransformPoint(local * (nearClipPlane + 1f)) - origin).normalized);
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
    }
}
