/*
 * Supplies the assistant with live connection status plus fixed guidance on which tools to use for
 * health questions. While enabled, it subscribes to the diagnostics receiver's connect and
 * disconnect events, keeps the latest ConnectData and calls MarkChanged on each event.
 * GetContextContent then renders the cached state into markdown.
 */
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Engine.Scripts;
using System.Text;
using UnityEngine.Events;

namespace Scenes.Grid.Scenes.Scripts
{
    /// <summary>
    /// Provides dynamic Grid status context for the assistant.
    /// Updates automatically when connection state changes.
    /// </summary>
    public class GridStatusDataContextProvider : SituationalContextProvider
    {
        public override string Key => "grid:state";
        public override int Priority => 5;

        private DiagnosticsReceiverControl _receiver;
        /// <summary>
        /// Null until the first OnConnected event, so a receiver that was already connected before
        /// this component was enabled still reads as disconnected.
        /// </summary>
        private DiagnosticsReceiverControl.ConnectData _connectData;

        protected override void OnEnable()
        {
            base.OnEnable();
            _receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>();
            // Null-checked here and in OnDisable, so a missing receiver leaves the provider
            // reporting a disconnected state.
            if (_receiver != null)
            {
                _receiver.OnConnected.AddListener(OnConnected);
                _receiver.OnDisconnected.AddListener(OnDisconnected);
            }
        }

        protected override void OnDisable()
        {
            if (_receiver != null)
            {
                // Removes the same delegates added in OnEnable, so the receiver no longer calls
                // into a disabled provider.
                _receiver.OnConnected.RemoveListener(OnConnected);
                _receiver.OnDisconnected.RemoveListener(OnDisconnected);
            }
            base.OnDisable();
        }

        private void OnConnected(DiagnosticsReceiverControl.ConnectData data)
        {
            _connectData = data;
            MarkChanged();
        }

        private void OnDisconnected()
        {
            _connectData = null;
            MarkChanged();
        }

        protected override string GetContextContent()
        {
            var sb = new StringBuilder();
            sb.AppendLine("## Grid Status");

            // Connection info
            if (_connectData != null && _connectData.Connected)
            {
                // Empty names are omitted: with GridName set and EnvironmentName empty, the output
                // has the Grid line followed by Connection: Connected.
                if (!string.IsNullOrEmpty(_connectData.GridName))
                    sb.AppendLine($"**Grid:** {_connectData.GridName}");
                if (!string.IsNullOrEmpty(_connectData.EnvironmentName))
                    sb.AppendLine($"**Environment:** {_connectData.EnvironmentName}");
                sb.AppendLine("**Connection:** Connected");
            }
            else
            {
                // Covers both a null cache and a ConnectData whose Connected flag is false.
                sb.AppendLine("**Connection:** Disconnected");
            }

            // Service map and tool guidance
            sb.AppendLine();
            // The guidance section is appended whatever the connection state.
            sb.AppendLine("## Answering Health Questions");
            sb.AppendLine();
            sb.AppendLine("When user asks about system health or status (e.g., 'Is everything ok?'), use **GetSystemHealth** for an instant overview.");
            sb.AppendLine("When user asks what's wrong or about errors (e.g., 'What's wrong?', 'What broke?'), use **GetDiagnosis** for grouped root-cause analysis.");
            sb.AppendLine("When user asks about services or topology (e.g., 'Show me the services'), use **GetServiceMap** for the dependency graph.");
            sb.AppendLine("Only use granular tools (GetTraces, GetTraceErrors, GetTraceSpans) for detailed drill-down after identifying specific traces from the composite tools.");

            return sb.ToString();
        }
    }
}
