using UnityEngine;

namespace Graphite.Game
{
    /// <summary>One map's name, description, spawn, play bounds and lighting.</summary>
    public class MapInfo
    {
        /// <summary>
        /// A plain field; MapInfo is not a Unity Object, so this is not Object.name.
        /// </summary>
        public string name;
        public string blurb;
        public Vector3 playerStart;
        public float playerYaw;
        public Rect bounds;
        public Vector3 sunEuler;
        public float sunIntensity;
        public float ambient;
    }
}
