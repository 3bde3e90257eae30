namespace IF.Unity.Assistant.Scripts
{
    using IF.AI.Assistant.Abstractions.Tools;

    /// <summary>
    ///     The words the user is shown about a request, so every place that shows one says it once.
    /// </summary>
    public static class ToolApprovalWords
    {
        /// <summary>
        ///     What is said when the name of what would be run is not usable.
        /// </summary>
        public const string RunsAnUnnamedTool = "Tessa wants to run a tool.";

        /// <summary>
        ///     What is shown in place of details that are missing.
        /// </summary>
        public const string NoDetails = "(no details given)";

        /// <summary>
        ///     The title of the dialog asking whether something may be saved to memory.
        /// </summary>
        public const string SaveToMemoryTitle = "Save to your memory?";

        /// <summary>
        ///     Who is asking, when it is the chat rather than something running out of sight.
        /// </summary>
        public const string AskedByThisConversation = "Asked by: this conversation";

        /// <summary>
        ///     Why a request cannot be allowed, when its full details are not available.
        /// </summary>
        public const string CannotAllowIncomplete = "The full details of this request are not available, so it can only be denied.";

        /// <summary>
        ///     Why a request cannot be allowed, when its details are too long to be shown in full.
        /// </summary>
        public const string CannotAllowTooLong = "This request is too long to show in full, so it can only be denied.";

        /// <summary>
        ///     Announces a new request.
        /// </summary>
        public const string NewRequest = "New request.";

        /// <summary>
        ///     The question asked about running a tool, or the unnamed one when the name is not usable.
        /// </summary>
        public static string Runs(string toolName)
        {
            // Covers a name that was blank or turned empty once cleaned and trimmed.
            return string.IsNullOrWhiteSpace(toolName) ? RunsAnUnnamedTool : $"Tessa wants to run {toolName}.";
        }

        /// <summary>
        ///     Who is asking, when the request came from something running out of sight.
        /// </summary>
        public static string AskedByBackgroundTask(string agentContext)
        {
            return $"Asked by: a background task, \"{agentContext}\"";
        }

        /// <summary>
        ///     How dangerous the request was judged to be.
        /// </summary>
        public static string RiskIs(OperationRisk risk)
        {
            return $"Risk: {RiskName(risk)}";
        }

        /// <summary>
        ///     What is said about the requests queued behind the one shown.
        /// </summary>
        public static string Waiting(int count)
        {
            // 1 gives "1 more request waiting."; 3 gives "3 more requests waiting.".
            return count == 1 ? "1 more request waiting." : $"{count} more requests waiting.";
        }

        /// <summary>
        ///     Makes clear that the text is Tessa's rather than the user's.
        /// </summary>
        public static string FromTessa(string text)
        {
            return $"Tessa: {text}";
        }

        private static string RiskName(OperationRisk risk)
        {
            // Values without a name here, including ones added to OperationRisk later, read as
            // "unknown" rather than throwing.
            return risk switch
            {
                OperationRisk.None     => "none",
                OperationRisk.Low      => "low",
                OperationRisk.Medium   => "medium",
                OperationRisk.High     => "high",
                _                      => "unknown",
            };
        }
    }
}
