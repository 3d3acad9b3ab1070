// Stand-in for UnityEngine.AnimationCurve and Keyframe: a curve kept as its keys (the game only hands curves over).
namespace UnityEngine
{
    public struct Keyframe
    {
        internal float time;
        internal float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public class AnimationCurve
    {
        internal readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])keys.Clone();
        }

        // Unity builds both keys with flat tangents, which Keyframe(time, value) has too.
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            timeStart == timeEnd
                ? new AnimationCurve(new Keyframe(timeStart, valueStart))
                : new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }
}
