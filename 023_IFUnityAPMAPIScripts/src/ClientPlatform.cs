using System;
using UnityEngine;

namespace IF.Unity.APM.API.Scripts
{
    /// <summary>
    /// Identifies the client's performance platform for a performance record.
    ///
    /// A desktop build is indistinguishable from an offline build at the platform level, so — on
    /// standalone Windows — the process's own launch context disambiguates it: a session launched
    /// by the platform carries its identity, while a raw offline launch does not. A build
    /// distributed through Steam is recognised from the directory it is installed in (a Steam
    /// library folder), because a Steam reinstallation does not guarantee the identifiers the
    /// platform passed at first launch.
    ///
    /// Determining launch context is environment access, so it sits behind a seam injected at the
    /// composition root rather than inside the resolution logic.
    /// </summary>
    public class ClientPlatform
    {
        /// <summary>
        /// The client platform identifier for a Steam desktop client.
        /// </summary>
        public const string SteamPC = "steampc";

        /// <summary>
        /// This variable's presence is taken as a Steam launch; its value itself is not examined.
        /// </summary>
        const string SteamAppIdVariable = "SteamAppId";
        /// <summary>
        /// The path is normalised to forward slashes before this match, so Windows backslash paths
        /// also hit.
        /// </summary>
        const string SteamLibraryFolder = "/steamapps/common/";

        readonly RuntimePlatform _platform;
        readonly Func<string, string> _environment;
        readonly string _dataPath;

        /// <summary>
        /// The platform the engine reports, and seams where the launch context and install
        /// location come from — injectable so resolution is exercised without a desktop session
        /// or a Steam library.
        /// </summary>
        public ClientPlatform(RuntimePlatform platform, Func<string, string> environment, string dataPath)
        {
            // The environment seam may be null, which counts as not launched by Steam rather than
            // throwing.
            _platform = platform;
            _environment = environment;
            _dataPath = dataPath;
        }

        /// <summary>
        /// The live resolver: the running platform, process environment, and data directory.
        /// </summary>
        public ClientPlatform()
            : this(Application.platform, System.Environment.GetEnvironmentVariable, Application.dataPath)
        {
        }

        /// <summary>
        /// The platform name the release service knows the client by: <see cref="SteamPC"/> for a Steam build,
        /// else the engine's platform in lower case (e.g. "windowsplayer").
        /// </summary>
        public string Name => IsSteam ? SteamPC : _platform.ToString().ToLowerInvariant();

        /// <summary>
        /// True when this desktop build was launched by Steam or is installed in a Steam library.
        /// </summary>
        public bool IsSteam
            => _platform == RuntimePlatform.WindowsPlayer
                && (LaunchedBySteam || InstalledBySteam);

        /// <summary>
        /// Steam discloses its client identifier to every session it launches.
        /// </summary>
        bool LaunchedBySteam => !string.IsNullOrWhiteSpace(_environment?.Invoke(SteamAppIdVariable));

        /// <summary>
        /// A Steam-installed build lives beneath a Steam library's common directory.
        /// </summary>
        bool InstalledBySteam
            => _dataPath != null
               && _dataPath.Replace('\\', '/').IndexOf(SteamLibraryFolder, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
