// Stand-in for UnityEngine.LayerMask: a bit mask of the 32 layers.
namespace UnityEngine
{
    public struct LayerMask
    {
        int _mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };
        public static implicit operator int(LayerMask mask) => mask._mask;
    }
}
