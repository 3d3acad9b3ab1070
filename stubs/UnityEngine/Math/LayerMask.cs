// Stand-in for UnityEngine.LayerMask: a bit mask of the 32 layers.
namespace UnityEngine
{
    public struct LayerMask
    {
        internal int m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }
}
