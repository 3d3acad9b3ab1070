using Graphite.AI;
using UnityEngine;

namespace Graphite.Game
{
    /// <summary>
    /// Keeps play inside the built area: invisible walls and a lid around the map's
    /// area, and a kill height for anyone who gets past them.
    /// </summary>
    public class MapBounds : MonoBehaviour
    {
        public const float KillY = -12f;

        /// <summary>World-space XZ area of the running map, widened to cover every
        /// barrier the map placed. Zero-sized means only the kill height applies.</summary>
        public static Rect Area { get; private set; }

        public static MapBounds Create(Transform parent, int mapIndex)
        {
            var go = new GameObject("Map Bounds");
            go.transform.SetParent(parent, false);
            var b = go.AddComponent<MapBounds>();
            b.Build(mapIndex);
            return b;
        }

        private const float WallHeight = 260f;

        private const float WallThickness = 3f;

        private GameDirector _d;

        private float _nextEnemyCheck;

        private void Build(int mapIndex)
        {
            _d = GetComponent<GameDirector>() ?? GetComponentInParent<GameDirector>();
            // Map 0 uses a fixed square footprint; every other map brings its own bounds.
            var area = mapIndex == 0
                ? Rect.MinMaxRect(-41.7f, -41.7f, 41.7f, 41.7f)
                : MapLibrary.Get(mapIndex).bounds;
            // Invisible barriers the map placed (MapKit.Barrier) widen the fenced area.
            if (mapIndex != 0)
                foreach (var c in FindObjectsByType<BoxCollider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    if (c.gameObject.name == "Barrier" && c.GetComponent<Renderer>() == null)
                    {
                        var cb = c.bounds;
                        area = Rect.MinMaxRect(
                            Mathf.Min(area.xMin, cb.min.x), Mathf.Min(area.yMin, cb.min.z),
                            Mathf.Max(area.xMax, cb.max.x), Mathf.Max(area.yMax, cb.max.z));
                        c.gameObject.layer = 2; // Ignore Raycast
                    }
            // Area is static, so the most recently built MapBounds defines it for OutOfWorld.
            Area = area;
            // Walls centred at 110 with height 260 span y -20 to 240, reaching below KillY. The
            // lid spans 240 to 243.
            const float h = 110f, t = WallThickness, wh = WallHeight;
            // Adding a thickness at each end makes the walls meet over the corners, so an
            // 83.4-wide area gives walls 89.4 long.
            float w = area.width + t * 2f, d = area.height + t * 2f;
            Wall("Bound N", new Vector3(area.center.x, h, area.yMax + t * 0.5f), new Vector3(w, wh, t));
            Wall("Bound S", new Vector3(area.center.x, h, area.yMin - t * 0.5f), new Vector3(w, wh, t));
            Wall("Bound E", new Vector3(area.xMax + t * 0.5f, h, area.center.y), new Vector3(t, wh, d));
            Wall("Bound W", new Vector3(area.xMin - t * 0.5f, h, area.center.y), new Vector3(t, wh, d));
            // Ceiling
            Wall("Bound Lid", new Vector3(area.center.x, h + wh * 0.5f + t * 0.5f, area.center.y),
                new Vector3(w, t, d));

            void Wall(string name, Vector3 centre, Vector3 size)
            {
                var go = new GameObject(name) { layer = 2 };
                go.transform.SetParent(transform, false);
                go.transform.position = centre;
                go.AddComponent<BoxCollider>().size = size;
                go.isStatic = true;
            }
        }

        public static bool OutOfWorld(Vector3 p)
        {
            if (p.y < KillY) return true;
            var a = Area;
            if (a.width <= 0f) return false; // no area: kill height only
            // The 4-unit margin lies past the walls' outer face. With xMax 41.7 the east wall
            // spans 41.7 to 44.7, so the kill line sits at 45.7.
            return p.x < a.xMin - 4f || p.x > a.xMax + 4f || p.z < a.yMin - 4f || p.z > a.yMax + 4f;
        }

        private void Update()
        {
            // Falls back to the global director when Build found none on this object or its
            // parents.
            if (_d == null) _d = GameDirector.I;
            var p = _d != null ? _d.Player : null;
            if (p != null && p.IsAlive && OutOfWorld(p.transform.position))
                p.FellOutOfWorld();

            // Enemies are checked at most twice a second, while the player is checked every frame.
            if (Time.time < _nextEnemyCheck) return;
            _nextEnemyCheck = Time.time + 0.5f;
            // Iterating backwards keeps indices valid if killing an enemy removes it from
            // EnemyAI.All during the loop.
            for (int i = EnemyAI.All.Count - 1; i >= 0; i--)
            {
                var e = EnemyAI.All[i];
                if (e != null && !e.IsDead && OutOfWorld(e.transform.position))
                    e.TakeDamage(100000f, e.AimPoint, Vector3.down, null, 0f, null);
            }
        }
    }
}
