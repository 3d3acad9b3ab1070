/*
 * Checks that the takedown prompt offers a frozen grunt as its candidate only when the player
 * stands close behind it. The test teleports the player around the enemy at set distances and
 * angles, then reads Takedown.I.Candidate and GInput.TakedownAvailable after a short run.
 */
using Graphite.AI;
using Graphite.Game;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Graphite.Tests
{
    [Collection("engine")]
    public class TakedownTests
    {
        [Fact]
        public void ThePromptIsOfferedOnlyFromBehindAndWithinReach()
        {
            GameDirector.TestHoldWaves = true;
            try
            {
                Game.Boot();
                var d = Game.Start(GameDirector.GameMode.Waves, 1);
                // The queue is cleared, other enemies are destroyed and the player is made
                // invulnerable, so only the grunt spawned below can be the candidate and nothing
                // interrupts the checks.
                d.TestClearQueue();
                foreach (var e in EnemyAI.All.ToArray()) Object.Destroy(e.gameObject);
                d.Player.Invulnerable = true;
                Vector3 spot = d.Player.transform.position;
                d.Motor.Teleport(spot + new Vector3(0f, 0.05f, -3f), 0f);
                var v = EnemyAI.Spawn(EnemyType.Grunt, spot, 0f, 1, null);
                Game.Run(1.4f);                           // past its spawning
                v.Freeze();
                // The agent is disabled so it does not move the transform set next, and the
                // identity rotation makes the grunt face +Z.
                v.GetComponent<NavMeshAgent>().enabled = false;
                v.transform.SetPositionAndRotation(new Vector3(spot.x, v.transform.position.y, spot.z), Quaternion.identity);

                EnemyAI OfferedFrom(float dist, float aroundDeg)
                {
                    // An aroundDeg of 0 places the player straight behind, 95 beside and 180 in
                    // front, and the yaw turns the camera to face the enemy.
                    Vector3 dir = Quaternion.Euler(0f, aroundDeg, 0f) * -v.transform.forward;
                    float yaw = Quaternion.LookRotation(-dir).eulerAngles.y;   // looking at it
                    d.Motor.Teleport(v.transform.position + dir * dist + Vector3.up * 0.05f, yaw);
                    d.PCam.SetYawPitch(yaw, 8f);
                    Game.Run(0.4f);
                    return Takedown.I.Candidate;
                }

                // Together the asserts put the reach between 1.2 and 2.6 units and the allowed
                // angle from straight behind below 95 degrees.
                Assert.Same(v, OfferedFrom(1.2f, 0f));
                Assert.True(GInput.TakedownAvailable);
                Assert.Null(OfferedFrom(2.6f, 0f));       // behind, out of reach
                Assert.Null(OfferedFrom(1.2f, 95f));      // beside it
                Assert.Null(OfferedFrom(1.2f, 180f));     // in front of it
                Assert.False(GInput.TakedownAvailable);
            }
            finally { GameDirector.TestHoldWaves = false; }
        }
    }
}
