// Stand-in for the Unity engine (the host program, which is not rebuilt): the base object, the log,
// the application paths and the clock.
using System;
using System.IO;

namespace UnityEngine
{
    public partial class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        /// <summary>
        /// The identity hash code can repeat between live objects, unlike Unity's instance IDs,
        /// which are unique.
        /// </summary>
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : (o == null && this == null);
        public override int GetHashCode() => GetInstanceID();
        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    /// <summary>Writes to standard output and to persistentDataPath/Player.log, as a player does.</summary>
    public static class Debug
    {
        static readonly object gate = new object();
        static StreamWriter logFile;

        static void Write(LogType type, object message)
        {
            string text = (type == LogType.Log ? "" : type + ": ") + (message ?? "Null");
            lock (gate)
            {
                Console.Out.WriteLine(text);
                Console.Out.Flush();
                try
                {
                    if (logFile == null)
                    {
                        Directory.CreateDirectory(Application.persistentDataPath);
                        logFile = new StreamWriter(new FileStream(Path.Combine(Application.persistentDataPath, "Player.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
                    }
                    logFile.WriteLine(text);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
    }

    public static partial class Application
    {
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>The folder of the program, plus "Oblevan_Data", as a Unity player names it.</summary>
        public static string dataPath =>
            Environment.GetEnvironmentVariable("OBLEVAN_DATA_PATH") ??
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Oblevan_Data").Replace('\\', '/');

        /// <summary>A folder under the user's home; OBLEVAN_PERSISTENT_PATH points it elsewhere for tests and tries.</summary>
        public static string persistentDataPath =>
            Environment.GetEnvironmentVariable("OBLEVAN_PERSISTENT_PATH") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "OblevanAnalytics", "Oblevan").Replace('\\', '/');
    }

    public static partial class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// This counts from when the Time type is first initialized, not from program start as
        /// Unity's does.
        /// </summary>
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Setting timeScale changes no other value in this stub: deltaTime and time are not
        /// scaled, and the unscaled ones equal them, whereas Unity multiplies deltaTime by
        /// timeScale.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }
}
