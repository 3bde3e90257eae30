// Stand-in for the Unity engine: Application (paths from settings, version, platform, Quit, OpenURL) and Debug.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum SystemLanguage { English = 10, Unknown = 42 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string _persistentDataPath;
        private static string _dataPath;

        /// <summary>Settings: UNITY_PERSISTENT_DATA_PATH and UNITY_DATA_PATH, else folders under the working directory.</summary>
        public static string persistentDataPath
        {
            // The setter here has no counterpart in Unity, where persistentDataPath and dataPath
            // are read-only. The getter also creates the folder each time it is read.
            get => Ensure(_persistentDataPath ??= Setting("UNITY_PERSISTENT_DATA_PATH", "PersistentData"));
            set => _persistentDataPath = value;
        }

        public static string dataPath
        {
            get => _dataPath ??= Setting("UNITY_DATA_PATH", "Data");
            set => _dataPath = value;
        }

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Ensure(Path.Combine(Path.GetTempPath(), productName));
        public static string version { get; set; } = Environment.GetEnvironmentVariable("UNITY_APP_VERSION") ?? "1.0.0";
        public static string unityVersion => "6000.0.0f1";
        public static string productName { get; set; } = "Program";
        public static string companyName { get; set; } = "Program";
        public static string identifier => companyName + "." + productName;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static string absoluteURL => "";
        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.HasScene(levelName);

        /// <summary>What OpenURL was asked to open, in order (nothing is launched).</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

        public static void Quit() => Quit(0);

        /// <summary>
        /// Unlike Unity, this does not end the process. If any wantsToQuit handler returns false,
        /// nothing changes; otherwise it only records exitCode in ExitCode and sets
        /// Engine.QuitRequested.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            ExitCode = exitCode;
            Engine.QuitRequested = true;
        }

        public static int ExitCode { get; private set; }

        public static void OpenURL(string url)
        {
            OpenedUrls.Add(url);
            Console.WriteLine("[OpenURL] " + url);
            Browser.Open(url);
        }

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void RaiseLog(string message, string stack, LogType type)
        {
            // Both events are raised on whatever thread logged. In Unity, logMessageReceived fires
            // only on the main thread.
            logMessageReceived?.Invoke(message, stack, type);
            logMessageReceivedThreaded?.Invoke(message, stack, type);
        }

        private static string Setting(string variable, string folder)
            => Environment.GetEnvironmentVariable(variable) is { Length: > 0 } v ? Path.GetFullPath(v) : Path.Combine(Directory.GetCurrentDirectory(), folder);

        private static string Ensure(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static class Debug
    {
        private static readonly object Gate = new object();
        public static bool developerConsoleVisible { get; set; }
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
        /// <summary>
        /// Both draw methods do nothing here, where Unity draws the line in the scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }

        private static void Write(LogType type, object message, Object context)
        {
            var text = message?.ToString() ?? "Null";
            lock (Gate)
            {
                var writer = type == LogType.Log ? Console.Out : Console.Error;
                writer.WriteLine(type == LogType.Log ? text : $"{type}: {text}");
            }
            Application.RaiseLog(text, message is Exception e ? e.StackTrace ?? "" : "", type);
        }
    }
}
