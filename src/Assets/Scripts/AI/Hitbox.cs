/*
 * Unity component that stores an owning EnemyAI, a head flag and a multiplier that defaults to 1.
 */
using Graphite;
using UnityEngine;

namespace Graphite.AI
{
    public class Hitbox : MonoBehaviour
    {
        public EnemyAI owner;

        public bool isHead = false;

        public float multiplier = 1f;

    }
}
