// Stand-in for the Unity engine's Time, Application and Debug: replacement,
// frame-stepped game time, wall-clock real time, logging to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine {
    public static class Time {
        internal static double t, ut, ft, sinceLoad;
        internal static float dt = 1f / 60f, udt = 1f / 60f;
        internal static int frames;
        internal static bool inFixed;
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        public static float time => (float)(inFixed ? ft : t);
        public static float deltaTime => inFixed ? fixedDeltaTime : dt;
        public static float unscaledTime => (float)ut;
        public static float unscaledDeltaTime => udt;
        /// <summary>
        /// Returns the raw scaled frame step; Unity smooths this value over recent frames.
        /// </summary>
        public static float smoothDeltaTime => dt;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => timeScale > 0f ? fixedDeltaTime / timeScale : fixedDeltaTime;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => frames;
        public static float timeSinceLevelLoad => (float)sinceLoad;
        public static float maximumParticleDeltaTime { get; set; } = 0.03f;

        internal static void Advance(float step) {
            frames++;
            udt = step; dt = step * timeScale;
            ut += udt; t += dt; sinceLoad += dt;
        }
        internal static void ResetState() {
            t = ut = ft = sinceLoad = 0; frames = 0; inFixed = false;
            dt = udt = Engine.deltaTime; timeScale = 1f; fixedDeltaTime = 0.02f;
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum StackTraceLogType { None = 0, ScriptOnly = 1, Full = 2 }

    public static class Application {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        static readonly Dictionary<LogType, StackTraceLogType> traceTypes = new Dictionary<LogType, StackTraceLogType>();

        public static bool isEditor => false;
        public static bool isBatchMode => Engine.args.Contains("-batchmode");
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        public static string productName => "Game";
        /// <summary>
        /// A fixed string; Unity reports the version of the engine actually running.
        /// </summary>
        public static string unityVersion => "2019.2.0f1";
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
        public static string persistentDataPath {
            get {
                // The folder is LocalApplicationData plus the fixed product name, created on every
                // read; Unity's path varies by platform and includes the company name.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), productName);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Only logs the address; Unity opens it in the system's browser or handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
        public static void Quit() {
            if (Engine.quitRequested) return;
            Engine.quitRequested = true;
            Engine.QuitMessages();
        }
        /// <summary>
        /// The choice is only stored, and nothing in this stub reads it, so logged stack traces are
        /// not changed as they are in Unity.
        /// </summary>
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => traceTypes[logType] = stackTraceType;

        [ThreadStatic] static bool inHandler;
        internal static void RaiseLog(string condition, string stackTrace, LogType type) {
            if (inHandler) return;
            inHandler = true;
            try {
                if (Environment.CurrentManagedThreadId == Engine.mainThread || Engine.mainThread < 0) Engine.Raise(logMessageReceived, condition, stackTrace, type);
            } finally { inHandler = false; }
        }
    }

    public static class Debug {
        static readonly object gate = new object();
        public static bool isDebugBuild => false;
        /// <summary>Set while the server console window is open: the game's log handler writes the main thread's lines there.</summary>
        internal static bool consoleWindow;

        internal static void Write(LogType type, string message, string stackTrace) {
            if (!consoleWindow || (Environment.CurrentManagedThreadId != Engine.mainThread && Engine.mainThread >= 0))
            lock (gate) {
                Console.Out.WriteLine("[" + type + "] " + message);
                if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) Console.Out.WriteLine(stackTrace);
                Console.Out.Flush();
            }
            Application.RaiseLog(message, stackTrace ?? "", type);
        }
        static string Str(object message) => message?.ToString() ?? "Null";

        public static void Log(object message) => Write(LogType.Log, Str(message), "");
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, Str(message), "");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, Str(message), "");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) =>
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }
    }
}
