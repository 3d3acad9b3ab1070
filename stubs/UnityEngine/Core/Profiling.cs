// Stand-in for UnityEngine.Profiling.Profiler and FrameTimingManager: the process's memory and the measured
// CPU time of each frame; nothing is rendered, so render-thread and GPU times are zero.
using System;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled { get; set; }
        public static bool enableBinaryLog { get; set; }
        public static string logFile { get; set; } = "";
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
    }
}

namespace UnityEngine
{
    public struct FrameTiming
    {
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        static FrameTiming s_Captured;

        public static void CaptureFrameTimings() => s_Captured = new FrameTiming { cpuMainThreadFrameTime = EngineLoop.LastFrameMs };

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (timings == null || timings.Length == 0 || numFrames == 0) return 0;
            timings[0] = s_Captured;
            return 1;
        }
    }
}
