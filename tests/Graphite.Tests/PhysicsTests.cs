using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Graphite.Tests
{
    [Collection("engine")]
    public class PhysicsTests
    {
        static BoxCollider Box(Transform parent, Vector3 at, Vector3 size, float yaw = 0f, int layer = 0)
        {
            var go = new GameObject("box") { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            go.transform.localScale = size;
            return go.AddComponent<BoxCollider>();
        }

        [Fact]
        public void RayHitsTheNearestColliderInItsMask()
        {
            EngineLoop.Reset();
            var near = Box(null, new Vector3(0f, 0f, 5f), Vector3.one, yaw: 45f, layer: 8);
            var ball = new GameObject("ball").AddComponent<SphereCollider>();
            ball.transform.position = new Vector3(0.3f, 0f, 10f);
            var far = Box(null, new Vector3(0f, 0f, 15f), new Vector3(4f, 4f, 1f));

            Assert.True(Physics.Raycast(Vector3.zero, Vector3.forward, out var hit, 100f, ~0, QueryTriggerInteraction.Ignore));
            Assert.Same(near, hit.collider);
            Assert.Equal(5f - Mathf.Sqrt(0.5f), hit.distance, 3);

            Assert.True(Physics.Raycast(Vector3.zero, Vector3.forward, out hit, 100f, ~(1 << 8), QueryTriggerInteraction.Ignore));
            Assert.Same(ball, hit.collider);
            Assert.Equal(10f - Mathf.Sqrt(0.25f - 0.09f), hit.distance, 3);

            ball.enabled = false;
            Assert.True(Physics.Linecast(Vector3.zero, new Vector3(0f, 0f, 20f), out hit, ~(1 << 8), QueryTriggerInteraction.Ignore));
            Assert.Same(far, hit.collider);
            Assert.Equal(Vector3.back, hit.normal);
            Assert.False(Physics.Raycast(Vector3.zero, Vector3.forward, 14f, ~(1 << 8), QueryTriggerInteraction.Ignore));
        }

        [Fact]
        public void CharacterControllerStopsAtAWallAndStandsOnTheFloor()
        {
            EngineLoop.Reset();
            Box(null, new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
            Box(null, new Vector3(0f, 1.5f, 3f), new Vector3(6f, 3f, 1f));
            var player = new GameObject("player");
            player.transform.position = new Vector3(0f, 0.5f, 0f);
            var cc = player.AddComponent<CharacterController>();
            cc.radius = 0.4f;
            cc.height = 1.8f;
            cc.center = new Vector3(0f, 0.9f, 0f);

            var flags = CollisionFlags.None;
            for (int i = 0; i < 120; i++) flags = cc.Move(new Vector3(0f, -3f, 4f) / 60f);

            var p = player.transform.position;
            Assert.Equal(2.5f - 0.4f, p.z, 2);
            Assert.Equal(0f, p.y, 2);
            Assert.True(cc.isGrounded);
            Assert.Equal(CollisionFlags.Below | CollisionFlags.Sides, flags);
        }

        [Fact]
        public void AgentWalksAroundABoxToItsDestination()
        {
            EngineLoop.Reset();
            var map = new GameObject("map").transform;
            Box(map, new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
            Box(map, new Vector3(0f, 1f, 0f), new Vector3(4f, 2f, 1f));
            var surface = map.gameObject.AddComponent<NavMeshSurface>();
            surface.collectObjects = CollectObjects.Children;
            surface.layerMask = 1;
            surface.BuildNavMesh();

            var walker = new GameObject("walker");
            walker.transform.position = new Vector3(0f, 0.3f, -5f);
            var agent = walker.AddComponent<NavMeshAgent>();
            Assert.True(agent.isOnNavMesh);
            Assert.True(agent.SetDestination(new Vector3(0f, 0f, 5f)));
            float widest = 0f;
            for (int i = 0; i < 600 && (agent.pathPending || agent.remainingDistance > 0f); i++)
            {
                EngineLoop.RunFrame(1f / 60f);
                var p = walker.transform.position;
                widest = Mathf.Max(widest, Mathf.Abs(p.x));
                Assert.False(Mathf.Abs(p.x) < 2f && Mathf.Abs(p.z) < 0.5f, "walked through the box at " + p);
            }
            Assert.True(Vector3.Distance(walker.transform.position, new Vector3(0f, 0f, 5f)) < 0.1f);
            Assert.True(widest > 2f);
        }
    }
}
