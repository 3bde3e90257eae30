using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using UnityEngine;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace IF.Unity.Engine.Scripts.Logging
{
    public partial class LoggerFactoryControl
    {
        /// <summary>Log files are named dc&lt;date&gt;.log (dc&lt;date&gt;_NNN.log past the size limit).</summary>
        public static string LogDirectory => Path.Combine(Application.persistentDataPath, "Logs");

        /// <summary>
        /// Console and a rolling file under the "Logging" section's filters; the file rolls daily and by size, and
        /// keeps at most <see cref="LogFileCountLimit"/> files for at most <see cref="LogRetention"/>.
        /// </summary>
        private void CreateFactory()
        {
            var logDir = LogDirectory;
            Directory.CreateDirectory(logDir);
            SweepLegacyLogs(logDir);

            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(
                    Path.Combine(logDir, "dc.log"),
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: LogFileSizeLimitBytes,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: LogFileCountLimit,
                    retainedFileTimeLimit: LogRetention,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            _loggerFactory = LoggerFactory.Create(builder =>
            {
                builder.AddConfiguration(_configuration.GetSection("Logging"));
                builder.AddUnityConsole();
                // The provider alone: AddSerilog would add a pass-all filter, so the file would ignore the levels.
                builder.AddProvider(new Serilog.Extensions.Logging.SerilogLoggerProvider(Log.Logger));
            });
        }
    }
}
