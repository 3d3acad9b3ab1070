using UnityEngine;

namespace Graphite
{
    public static class Layers
    {
        public const int Default = 0, IgnoreRaycast = 2, Player = 6, Enemy = 7, Debris = 8, Ragdoll = 9, Pickup = 10;
        /// <summary>
        /// Listed in layer order 6 through 10, so a layer's name is Names[layer - Player].
        /// </summary>
        public static readonly string[] Names = { "Player", "Enemy", "Debris", "Ragdoll", "Pickup" };
        /// <summary>Every layer except IgnoreRaycast, Player, Debris and Pickup.</summary>
        public static int ShotMask => ~((1 << IgnoreRaycast) | (1 << Player) | (1 << Debris) | (1 << Pickup));
        public static int WorldMask => 1 << Default;

        /// <summary>Debris ignores players, enemies and ragdolls; ragdolls ignore players and enemies; pickups ignore
        /// players, enemies, ragdolls and debris.</summary>
        public static void ConfigureCollisionMatrix()
        {
            // Layer pairs are symmetric, so each pair appears once; the settings are global to the
            // physics scene.
            Physics.IgnoreLayerCollision(Debris, Player, true);
            Physics.IgnoreLayerCollision(Debris, Enemy, true);
            Physics.IgnoreLayerCollision(Debris, Ragdoll, true);
            Physics.IgnoreLayerCollision(Ragdoll, Player, true);
            Physics.IgnoreLayerCollision(Ragdoll, Enemy, true);
            Physics.IgnoreLayerCollision(Pickup, Player, true);
            Physics.IgnoreLayerCollision(Pickup, Enemy, true);
            Physics.IgnoreLayerCollision(Pickup, Ragdoll, true);
            Physics.IgnoreLayerCollision(Pickup, Debris, true);
        }

        /// <summary>Sets layer on a GameObject and all its transform descendants.</summary>
        public static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            // Recursion follows every descendant; a null go throws before any layer changes.
            foreach (Transform c in go.transform) SetLayerRecursive(c.gameObject, layer);
        }
    }
}
