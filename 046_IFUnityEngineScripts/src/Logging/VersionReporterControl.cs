/*
 * Logs Application.version once, at Awake, through the shared logger factory.
 */
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace IF.Unity.Engine.Scripts.Logging
{
    public class VersionReporterControl : StrictMonoBehaviour
    {
        ILogger _logger;

        protected override void Awake()
        {
            base.Awake();
            // GetLogger throws if no LoggerFactoryControl exists, so one must be present by now.
            _logger = this.GetLogger<VersionReporterControl>();
            _logger.LogInformation("Current version: {Version}", Application.version);
        }
    }
}
