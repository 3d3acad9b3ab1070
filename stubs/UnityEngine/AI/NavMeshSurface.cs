// Stand-in for Unity.AI.Navigation.NavMeshSurface: BuildNavMesh bakes the walkable tops of the colliders it collects.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public class NavMeshSurface : Behaviour
    {
        internal static readonly List<NavMeshSurface> s_Surfaces = new List<NavMeshSurface>();
        internal NavGrid m_Grid;

        public CollectObjects collectObjects { get; set; } = CollectObjects.All;
        public LayerMask layerMask { get; set; } = ~0;
        // Colliders are what it bakes; the setting is held.
        public NavMeshCollectGeometry useGeometry { get; set; } = NavMeshCollectGeometry.PhysicsColliders;

        public void BuildNavMesh()
        {
            var found = collectObjects == CollectObjects.Children ? GetComponentsInChildren<Collider>() : Object.FindObjectsByType<Collider>();
            var sources = new List<Collider>();
            int mask = layerMask.m_Mask;
            foreach (var c in found)
                if (!(c is CharacterController) && (mask & (1 << c.gameObject.layer)) != 0 && c.Live()) sources.Add(c);
            m_Grid = new NavGrid(sources);
        }

        internal override void OnAdded() => s_Surfaces.Add(this);
        internal override void OnRemoved() => s_Surfaces.Remove(this);
    }

    /// <summary>
    /// Only All and Children are defined here, while the package's CollectObjects also has a volume
    /// option and a modifier option.
    /// </summary>
    public enum CollectObjects { All = 0, Children = 2 }
}
