// Stand-in for the Unity engine's Time, Application, Debug, SystemInfo and PlayerPrefs: replacement,
// frame-stepped game time, wall-clock real time, logging to standard output, prefs kept in a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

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
        public static float smoothDeltaTime => dt;
        public static float fixedTime => (float)ft;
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
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        static readonly Dictionary<LogType, StackTraceLogType> traceTypes = new Dictionary<LogType, StackTraceLogType>();

        public static bool isEditor => false;
        public static bool isBatchMode => Engine.args.Contains("-batchmode");
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string productName => "Game";
        public static string companyName => "DefaultCompany";
        public static string version => "1.0";
        public static string unityVersion => "2019.2.0f1";
        public static RuntimePlatform platform => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath {
            get {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), productName);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) {
            if (Engine.quitRequested) return;
            Engine.quitRequested = true;
            Engine.QuitMessages();
        }
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => traceTypes[logType] = stackTraceType;

        [ThreadStatic] static bool inHandler;
        internal static void RaiseLog(string condition, string stackTrace, LogType type) {
            if (inHandler) return;
            inHandler = true;
            try {
                if (Environment.CurrentManagedThreadId == Engine.mainThread || Engine.mainThread < 0) Engine.Raise(logMessageReceived, condition, stackTrace, type);
                Engine.Raise(logMessageReceivedThreaded, condition, stackTrace, type);
            } finally { inHandler = false; }
        }
    }

    public static class Debug {
        static readonly object gate = new object();
        public static bool isDebugBuild => false;

        internal static void Write(LogType type, string message, string stackTrace) {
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

    public static class SystemInfo {
        static string id;
        public static string deviceUniqueIdentifier {
            get {
                if (id != null) return id;
                string seed = Environment.MachineName + "/" + Environment.UserName;
                try { if (File.Exists("/etc/machine-id")) seed = File.ReadAllText("/etc/machine-id").Trim() + "/" + Environment.UserName; } catch (IOException) { }
                var hash = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(seed));
                return id = Convert.ToHexString(hash).ToLowerInvariant();
            }
        }
        public static string operatingSystem => RuntimeInformation.OSDescription;
    }

    public static class PlayerPrefs {
        static Dictionary<string, object> prefs;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, object> Prefs {
            get {
                if (prefs != null) return prefs;
                try { prefs = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) : null; }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: " + e.Message); }
                return prefs ??= new Dictionary<string, object>();
            }
        }
        public static void Save() {
            if (prefs == null) return;
            try { File.WriteAllText(FilePath, JsonConvert.SerializeObject(prefs)); } catch (Exception e) { Debug.LogWarning("PlayerPrefs: " + e.Message); }
        }
        public static void SetInt(string key, int value) => Prefs[key] = (long)value;
        public static void SetFloat(string key, float value) => Prefs[key] = (double)value;
        public static void SetString(string key, string value) => Prefs[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => Prefs.TryGetValue(key, out var v) && v is long l ? (int)l : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) =>
            Prefs.TryGetValue(key, out var v) && (v is double || v is long) ? Convert.ToSingle(v) : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Prefs.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
    }
}
