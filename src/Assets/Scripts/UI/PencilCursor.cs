/*
 * Draws a pencil-shaped cursor on a UI canvas that follows a screen point every frame. Create
 * builds a container that fills the canvas and holds a PencilTrail child and a PencilGraphic
 * child, neither of which takes raycasts. LateUpdate reads the point from VirtualScreenPos, the
 * mouse or the screen centre, puts the pencil's tip there, leans the pencil against horizontal
 * speed, shrinks it while the left button is held, and feeds each position to the trail.
 * PencilGraphic builds the pencil from flat-coloured triangles and quads, with the tip at its
 * local origin.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Graphite.UI
{
    public class PencilCursor : MonoBehaviour
    {
        /// <summary>
        /// When this is set, it replaces the mouse position for every cursor. When it is null, the
        /// mouse is used, or the screen centre if there is no mouse.
        /// </summary>
        public static System.Nullable<Vector2> VirtualScreenPos;
        private RectTransform _canvas, _pencil;
        private PencilTrail _trail;
        private Vector2 _pos, _prev;
        private float _lean, _press;
        private bool _hasPos;

        public static PencilCursor Create(RectTransform canvas, Material material)
        {
            GameObject go = new GameObject("PencilCursor", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            RectTransform rt = (RectTransform)go.transform;
            // Stretched to cover the whole canvas.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero;
            PencilCursor c = go.AddComponent<PencilCursor>();
            c._canvas = canvas;

            GameObject trailGo = new GameObject("Trail", typeof(RectTransform));
            trailGo.transform.SetParent(rt, false);
            RectTransform trtf = (RectTransform)trailGo.transform;
            trtf.anchorMin = trtf.anchorMax = new Vector2(0.5f, 0.5f); trtf.sizeDelta = Vector2.zero;
            c._trail = trailGo.AddComponent<PencilTrail>();
            // With raycastTarget off, the trail and pencil don't catch pointer events meant for
            // the UI beneath them.
            c._trail.material = material; c._trail.color = SketchUIBehaviour.Ink; c._trail.raycastTarget = false;

            GameObject pencilGo = new GameObject("Pencil", typeof(RectTransform));
            pencilGo.transform.SetParent(rt, false);
            c._pencil = (RectTransform)pencilGo.transform;
            c._pencil.anchorMin = c._pencil.anchorMax = new Vector2(0.5f, 0.5f);
            // The rect is only 10 by 10, but the mesh is drawn about 80 units out from the origin,
            // well past this rect.
            c._pencil.sizeDelta = new Vector2(10f, 10f);
            PencilGraphic pg = pencilGo.AddComponent<PencilGraphic>();
            pg.material = material; pg.raycastTarget = false;
            return c;
        }

        /// <summary>
        /// Runs inside AddComponent, before Create has assigned _trail, hence the null check.
        /// Clearing _hasPos makes the next frame snap into place instead of reading a jump from a
        /// stale position as speed.
        /// </summary>
        private void OnEnable() { _hasPos = false; if (_trail != null) _trail.Clear(); }

        private void LateUpdate()
        {
            Vector2 sp = VirtualScreenPos ?? (Mouse.current != null ? Mouse.current.position.ReadValue()
                        : new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
            // Passing a null camera suits an overlay canvas. If the conversion fails, the frame is
            // skipped and the pencil stays where it was.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvas, sp, null, out Vector2 target)) return;
            // Floored so a zero frame time cannot divide by zero below.
            float dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
            // On the first frame _prev equals _pos, so the speed is zero.
            if (!_hasPos) { _pos = _prev = target; _hasPos = true; }
            _prev = _pos; _pos = target;
            Vector2 vel = (_pos - _prev) / dt;
            // Moving right at 500 units/s gives -6 degrees of lean. The clamp at 16 is reached at
            // about 1333 units/s.
            float wantLean = Mathf.Clamp(-vel.x * 0.012f, -16f, 16f);
            // Frame-rate independent smoothing: at 60 fps, 1 - e^(-10/60) ≈ 0.15 of the remaining
            // gap is closed each frame.
            _lean = Mathf.Lerp(_lean, wantLean, 1f - Mathf.Exp(-10f * dt));
            // This reads the real mouse button even while VirtualScreenPos sets the position.
            bool held = Mouse.current != null && Mouse.current.leftButton.isPressed;
            // Ramps between 0 and 1 over 0.1 seconds.
            _press = Mathf.MoveTowards(_press, held ? 1f : 0f, dt * 10f);
            _pencil.anchoredPosition = _pos;
            _pencil.localRotation = Quaternion.Euler(0f, 0f, _lean);
            // At full press the pencil is scaled to 0.88.
            _pencil.localScale = Vector3.one * (1f - 0.12f * _press);
            // Passes 1.6 while the button is held and 1 otherwise.
            _trail.Add(_pos, held ? 1.6f : 1f);
        }
    }

    public class PencilGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // The mesh is rebuilt from scratch on every call. Shapes are painted in order, so each
            // one covers those added before it.
            vh.Clear();
            Color metal = new Color(0.10f, 0.10f, 0.11f), brass = new Color(0.93f, 0.92f, 0.90f),
                  wood = new Color(0.86f, 0.85f, 0.83f), graphite = new Color(0.14f, 0.14f, 0.15f);
            // A dark outline comes first, then the lighter cone, a highlight and the graphite tip
            // from 0 to 7 go over it.
            Tri (vh, P(-2.2f, 0f),  P(17f, 9.5f),  P(17f, -9.5f),  metal);
            Quad(vh, P(16f, 9.5f),  P(80f, 9.5f),  P(80f, -9.5f),  P(16f, -9.5f), metal);
            Tri (vh, P(7f, 2.7f),   P(17f, 7.5f),  P(17f, -7.5f),  brass);
            Quad(vh, P(7f, 2.7f),   P(17f, 7.5f),  P(17f, 2.25f),  P(7f, 0.8f),   wood);
            Tri (vh, P(0f, 0f),     P(7f, 2.7f),   P(7f, -2.7f),   graphite);
            // Three shaded bands along the body from 17 to 60, then two dark lines at about ±2.5
            // across.
            Quad(vh, P(17f, 7.5f),  P(60f, 7.5f),  P(60f, 2.5f),   P(17f, 2.5f),  new Color(0.90f, 0.90f, 0.89f));
            Quad(vh, P(17f, 2.5f),  P(60f, 2.5f),  P(60f, -2.5f),  P(17f, -2.5f), new Color(0.74f, 0.74f, 0.74f));
            Quad(vh, P(17f, -2.5f), P(60f, -2.5f), P(60f, -7.5f),  P(17f, -7.5f), new Color(0.55f, 0.55f, 0.56f));
            Quad(vh, P(17f, 2.9f),  P(60f, 2.9f),  P(60f, 2.1f),   P(17f, 2.1f),  new Color(0.30f, 0.30f, 0.31f));
            Quad(vh, P(17f, -2.1f), P(60f, -2.1f), P(60f, -2.9f),  P(17f, -2.9f), new Color(0.30f, 0.30f, 0.31f));
            Quad(vh, P(60f, 8.1f),  P(68f, 8.1f),  P(68f, -8.1f),  P(60f, -8.1f), new Color(0.50f, 0.50f, 0.51f));
            // Two strips 0.9 wide, at 62 and 65.2, cross the 60 to 68 band.
            for (int i = 0; i < 2; i++)
            {
                float x = 62f + i * 3.2f;
                Quad(vh, P(x, 8.1f), P(x + 0.9f, 8.1f), P(x + 0.9f, -8.1f), P(x, -8.1f), metal);
            }
            // This quad and the triangle after it form the end cap from 68 to 78.5, narrowing to a
            // point on the axis.
            Quad(vh, P(68f, 7.5f), P(76f, 7.5f),  P(78.5f, 0f),  P(68f, -7.5f), new Color(0.82f, 0.82f, 0.82f));
            Tri (vh, P(68f, -7.5f), P(78.5f, 0f), P(76f, -7.5f), new Color(0.82f, 0.82f, 0.82f));
        }
        /// <summary>
        /// Unit vectors at 45 degrees (0.7071 ≈ 1/√2), so the drawing points down-left to its tip
        /// at the origin.
        /// </summary>
        private static readonly Vector2 Axis = new Vector2( 0.7071f,  0.7071f);
        private static readonly Vector2 Side = new Vector2(-0.7071f,  0.7071f);
        /// <summary>
        /// Converts pencil-space coordinates to local ones: P(10, 0) = (7.07, 7.07) and P(0, 5) =
        /// (-3.54, 3.54).
        /// </summary>
        private static Vector2 P(float along, float across) { return Axis * along + Side * across; }
        private static void Tri(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Color col)
        {
            // The indices are offset by the current count so the triangle refers to the vertices
            // just added.
            int i = vh.currentVertCount;
            vh.AddVert(a, col, Vector2.zero); vh.AddVert(b, col, Vector2.zero); vh.AddVert(c, col, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
        }
        private static void Quad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color col)
        {
            int i = vh.currentVertCount;
            vh.AddVert(a, col, Vector2.zero); vh.AddVert(b, col, Vector2.zero);
            vh.AddVert(c, col, Vector2.zero); vh.AddVert(d, col, Vector2.zero);
            // The quad is split along the a–c diagonal, so a to d must be given in order around
            // the outline, as every call does.
            vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
