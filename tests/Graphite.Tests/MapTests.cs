/*
 * Checks the built maps through physics queries. A spawn counts as grounded when a ray from 0.5 m
 * above it hits something within 3 m. The range's four lanes must be clear from the player's eye,
 * every other map's spawns must lie inside its play area, a player must be able to walk up the
 * ruins ramp, and map 5's birds, hens and rotors must move. EngineLoop.Reset clears the scene
 * before each build so earlier colliders do not count.
 */
using System.Collections.Generic;
using System.Linq;
using Graphite.Game;
using UnityEngine;
using Xunit;

namespace Graphite.Tests
{
    [Collection("engine")]
    public class MapTests
    {
        /// <summary>
        /// Trigger colliders are ignored, so only solid colliders count as ground or as blockers.
        /// </summary>
        const QueryTriggerInteraction NoTriggers = QueryTriggerInteraction.Ignore;

        [Fact]
        public void RangeHasGroundUnderItsSpawnsAndClearLanes()
        {
            EngineLoop.Reset();
            var spawns = MapLibrary.Build(MapLibrary.RangeIndex);
            Assert.NotEmpty(spawns);
            foreach (var s in spawns)
                Assert.True(Physics.Raycast(s + Vector3.up * 0.5f, Vector3.down, 3f, ~0, NoTriggers), "no ground under " + s);

            var range = MapLibrary.Range;
            // The player's start gets the same ground check as the spawns.
            Assert.True(Physics.Raycast(range.playerStart + Vector3.up * 0.5f, Vector3.down, 3f, ~0, NoTriggers));
            var eye = range.playerStart + Vector3.up * 1.6f;
            float[] dist = { 10f, 25f, 50f, 100f };
            for (int i = 0; i < 4; i++)
            {
                // The stand is where ShootingRange puts lane i's dummy.
                var stand = GameObject.Find("Stand " + dist[i]).transform.position;
                // Lane i's stand sits at x = -7.5 + 5i, one metre past its distance. For example,
                // the 50 m lane (i = 2) is at (2.5, 0, 51). These values are exact in floats, so
                // an exact Vector3 match holds.
                Assert.Equal(new Vector3(-7.5f + i * 5f, 0f, dist[i] + 1f), stand);
                Assert.True(range.bounds.Contains(new Vector2(stand.x, stand.z)));
                // Sight line from a 1.6 m eye to 1.2 m above the stand; any hit on any layer fails
                // the lane.
                Assert.False(Physics.Linecast(eye, stand + Vector3.up * 1.2f, ~0, NoTriggers), "lane " + dist[i] + " m is blocked");
            }
            // The walker's crossing at z 35.5 is open.
            Assert.False(Physics.Linecast(new Vector3(-11f, 1f, 35.5f), new Vector3(11f, 1f, 35.5f), ~0, NoTriggers));
        }

        [Fact]
        public void EveryBuiltMapHasItsSpawnsOnGroundInsideItsBounds()
        {
            // Maps 1 up to, but not including, RangeIndex; map 0 is skipped, and the range is
            // covered by the test above.
            for (int map = 1; map < MapLibrary.RangeIndex; map++)
            {
                EngineLoop.Reset();
                var spawns = MapLibrary.Build(map);
                Assert.NotEmpty(spawns);
                // the play area: the map's bounds widened by the barriers it placed, as the game fences it
                MapBounds.Create(new GameObject("Game").transform, map);
                var b = MapBounds.Area;
                foreach (var s in spawns)
                {
                    // The area is two-dimensional, so spawns are tested on x and z only.
                    Assert.True(b.Contains(new Vector2(s.x, s.z)), $"map {map}: spawn {s} outside {b}");
                    Assert.True(Physics.Raycast(s + Vector3.up * 0.5f, Vector3.down, 3f, ~0, NoTriggers), $"map {map}: no ground under {s}");
                }
            }
        }

        [Fact]
        public void APlayerWalkingUpTheRuinsRubbleRampStandsOnItsTop()
        {
            Game.BootToMenu();
            var d = Game.Start(GameDirector.GameMode.Waves, 3);
            d.Player.Invulnerable = true;
            // the ramp's mesh rises along its -x to the slab: from a step before its foot, walk that way past its top edge
            var ramp = GameObject.Find("RubbleRamp").transform;
            // The mesh bounds are in the ramp's local space, which is why the start point and the
            // stop test are worked out through the ramp's transform.
            var b = ramp.GetComponent<MeshFilter>().sharedMesh.bounds;
            var up = ramp.TransformDirection(Vector3.left);
            // World heading of the ramp's local -x, in the Atan2(x, z) convention: if that axis
            // points along world +x, yaw is Atan2(1, 0) = 90°.
            float yaw = Mathf.Atan2(up.x, up.z) * Mathf.Rad2Deg;
            // Starts 0.6 m past the foot (local max.x), 0.05 m up, on the ramp's centre line.
            d.Motor.Teleport(ramp.TransformPoint(new Vector3(b.max.x + 0.6f, 0.05f, b.center.z)), yaw);
            d.PCam.SetYawPitch(yaw, 0f);
            GInput.Virtual = new GInput.VirtualInput { active = true, move = new Vector2(0f, 1f) };
            // Walks forward until the player is 0.3 m past the top edge (local min.x), or for at
            // most 5 s.
            Game.RunUntil(() => ramp.InverseTransformPoint(d.Player.transform.position).x < b.min.x - 0.3f, 5f);
            // Input stays active with no movement, so the player stops and settles for 0.5 s
            // before the virtual input is handed back.
            GInput.Virtual = new GInput.VirtualInput { active = true };
            Game.Run(0.5f);
            GInput.Virtual = default;

            var at = ramp.InverseTransformPoint(d.Player.transform.position);
            // Passes only if the player is grounded, past the top edge, and within 0.1 m of the
            // ramp's highest point.
            Assert.True(d.Motor.Grounded && at.x < b.min.x && Mathf.Abs(at.y - b.max.y) < 0.1f,
                $"at {at} by the ramp, its top {b.max.y} at x {b.min.x}");
        }

        [Fact]
        public void MapLifeMovesOverFrames()
        {
            EngineLoop.Reset();
            MapLibrary.Build(5);
            var life = MapLife.Create(new GameObject("Director").transform, 5);
            Assert.NotNull(life);
            var moving = life.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name == "Bird" || t.name == "Hen" || t.name == "Rotor").ToList();
            Assert.Contains(moving, t => t.name == "Bird");
            Assert.Contains(moving, t => t.name == "Hen");
            Assert.Contains(moving, t => t.name == "Rotor");
            var before = moving.Select(t => (t.position, t.rotation)).ToList();
            // Sixty frames of 0.05 s make 3 s of game time; each object must have changed position
            // or turned by more than a degree.
            for (int f = 0; f < 60; f++) EngineLoop.RunFrame(0.05f);
            for (int i = 0; i < moving.Count; i++)
                Assert.True(moving[i].position != before[i].position || Quaternion.Angle(moving[i].rotation, before[i].rotation) > 1f,
                    moving[i].name + " never moved");
        }
    }
}
