// Stand-in for UnityEngine.Application and Debug: quitting, the log and its callback, the player's settings.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static RuntimePlatform platform => OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;

        // The player's settings (the player program may set them before the first frame).
        public static string version { get; set; } = "1.0";
        /// <summary>
        /// Unity's Application.version and cloudProjectId can only be read; this stub gives both
        /// setters.
        /// </summary>
        public static string cloudProjectId { get; set; } = "";

        /// <summary>Where the player keeps its files (PlayerPrefs, saved sessions): GRAPHITE_DATA, else the user's config.</summary>
        internal static string DataPath
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("GRAPHITE_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "Graphite", "Graphite");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static void Quit()
        {
            if (wantsToQuit != null)
                foreach (Func<bool> ask in wantsToQuit.GetInvocationList())
                    if (!ask()) return;
            quitting?.Invoke();
            foreach (var b in Object.FindAll<MonoBehaviour>(false)) b.SendMessageInternal("OnApplicationQuit", null);
            PlayerPrefs.Save();
            EngineLoop.QuitRequested = true;
        }

        /// <summary>No browser here: the address is written to the log.</summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var handlers = logMessageReceived;
            if (handlers == null) return;
            foreach (LogCallback h in handlers.GetInvocationList())
            {
                try { h(condition, stackTrace, type); }
                catch (Exception ex) { Console.Error.WriteLine("[Exception] in a log handler: " + ex); }
            }
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Fixed at false here, while Unity reports true in development builds and in the editor.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", null);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", null);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", Environment.StackTrace);
        public static void LogException(Exception exception)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        }

        static void Write(LogType type, string text, string stack)
        {
            var line = type == LogType.Log ? text : "[" + type + "] " + text;
            if (type == LogType.Exception && !string.IsNullOrEmpty(stack)) line += "\n" + stack;
            lock (typeof(Debug)) (type == LogType.Log || type == LogType.Warning ? Console.Out : Console.Error).WriteLine(line);
            Application.RaiseLog(text, stack ?? "", type);
        }
    }
}
