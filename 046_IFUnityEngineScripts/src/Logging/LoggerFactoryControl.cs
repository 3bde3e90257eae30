using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;
using UnityEngine;
using Path = System.IO.Path;

namespace IF.Unity.Engine.Scripts.Logging
{
    public partial class LoggerFactoryControl : StrictMonoBehaviour
    {
        // A total, not per day; rotation is by size as well, so a single busy day cannot fill the disk in one file.
        public const long LogFileSizeLimitBytes = 32L * 1024 * 1024;
        /// <summary>
        /// With the size limit, this bounds the directory to at most 90 files of 32 MiB each.
        /// </summary>
        public const int LogFileCountLimit = 90;

        /// <summary>How long a log is kept before start up removes it.</summary>
        public static readonly TimeSpan LogRetention = TimeSpan.FromDays(30);

        private ILoggerFactory _loggerFactory;
        private IConfiguration _configuration;

        public ILoggerFactory Factory => _loggerFactory;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Provision()
        {
            // Runs before the first scene loads, so GetLogger in any Awake finds a factory; a
            // scene copy then meets the registry check in its own Awake.
            if (FindFirstObjectByType<LoggerFactoryControl>() != null) return;

            new GameObject(nameof(LoggerFactoryControl)).AddComponent<LoggerFactoryControl>();
        }

        protected override void Awake()
        {
            base.Awake();

            // Registration must come before the lookup below, or the lookup could return a scene
            // instance found by search.
            this.RegisterAsSingleInstanceComponent<LoggerFactoryControl>(dontDestroyOnLoad: true);

            // The registry decides which instance is 'the' one; any other instance removes itself.
            if (this != this.GetSingleInstanceComponent<LoggerFactoryControl>(dontDestroyOnLoad: true, autoCreate: false))
            {
                // Destroys only this component, not its GameObject.
                Destroy(this);
                return;
            }

            LoadConfiguration();
            CreateFactory();
        }

        private void LoadConfiguration()
        {
            var candidatePaths = new[]
            {
                Path.Combine(Application.persistentDataPath, "logsettings.json"),
                Path.Combine(Application.dataPath, "logsettings.json")
            };

            var configBuilder = new ConfigurationBuilder();

            // persistentDataPath is tried first, so a user copy overrides the one in the data
            // folder; only the first existing file is read.
            foreach (var path in candidatePaths)
            {
                if (!File.Exists(path)) continue;

                configBuilder.AddJsonFile(path, optional: true, reloadOnChange: false);
                Debug.Log($"[LoggerFactory] Loaded settings from {path}");
                _configuration = configBuilder.Build();
                return;
            }

            // Fallback defaults - written to persistentDataPath so the immutable _Data folder stays clean.
            var configPath = candidatePaths[0];
            const string defaultJson = @"{
  ""Logging"": {
    ""LogLevel"": {
      ""Default"": ""Information"",
      ""Microsoft"": ""Warning"",
      ""System"": ""Warning""
    }
  }
}";

            try
            {
                // If writing fails, the configuration is built with no sources and the factory's
                // own defaults apply.
                File.WriteAllText(configPath, defaultJson);
                Debug.Log($"[LoggerFactory] Created default settings at {configPath}");
                configBuilder.AddJsonFile(configPath, optional: true, reloadOnChange: false);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[LoggerFactory] Could not write default settings: {ex.Message}");
            }

            _configuration = configBuilder.Build();
        }

        /// <summary>
        /// Removes <c>dc-*.log</c> files written before retention and the single size limit existed.
        /// </summary>
        /// <remarks>
        /// Limits bound what is written from now on; they cannot shrink what is already on disk. Only the hyphenated
        /// daily names are matched, since those are the files that predate the limits; other log files are left alone.
        /// </remarks>
        private void SweepLegacyLogs(string logDir)
        {
            try
            {
                var legacy = new LegacyLogFiles();
                var removed = 0;
                // The wildcard pre-filter is broader than the regex; the regex decides what is
                // deleted.
                foreach (var file in Directory.GetFiles(logDir, "dc-*.log"))
                {
                    if (!legacy.IsLegacy(Path.GetFileName(file))) continue;

                    // One file that cannot be deleted does not stop the sweep of the rest.
                    try { File.Delete(file); removed++; }
                    catch (Exception ex) { Debug.LogWarning($"[LoggerFactory] Could not remove old log {file}: {ex.Message}"); }
                }

                if (removed > 0)
                    Debug.Log($"[LoggerFactory] Removed {removed} log file(s) written before retention existed.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[LoggerFactory] Could not sweep old logs: {ex.Message}");
            }
        }

        public ILogger<T> CreateLogger<T>()
        {
            return _loggerFactory.CreateLogger<T>();
        }

        public ILogger CreateLogger(string categoryName)
        {
            return _loggerFactory.CreateLogger(categoryName);
        }

        // Cleanup
        protected override void OnDestroy()
        {
            // The null check makes a second OnDestroy, or a duplicate destroyed before setup, do
            // nothing.
            if (_loggerFactory != null)
            {
                _loggerFactory.Dispose();
                _loggerFactory = null;

                // Closes the static Serilog logger so buffered lines reach the file before exit.
                Serilog.Log.CloseAndFlush(); // Flush Serilog buffers
            }

            base.OnDestroy();
        }
    }
}
