/*
 * Supplies the assistant with background text explaining what logs, severity levels and TraceIds
 * are. It uses the key "log:purpose" with priority 10.
 */
using IF.Unity.Assistant.Scripts;

namespace Scenes.Grid.Scenes.Log.Scripts
{
    public class LogTopicContextProvider : SituationalContextProvider
    {
        public override string Key => "log:purpose";
        public override int Priority => 10;

        protected override string GetContextContent() => @"## Understanding Logs

Logs are timestamped messages emitted by applications during execution. They have severity levels ranging from Debug (detailed diagnostic info for developers), through Information (general operational messages) and Warning (potential issues that don't stop execution), up to Error (problems that caused failures) and Critical (severe errors requiring immediate attention).

Each log carries properties like timestamp, level, message content, source service, and often a TraceId that links it to a distributed trace for correlation.

When users ask 'what am I seeing', explain the log levels and what the colors represent in plain conversational language.";
    }
}
