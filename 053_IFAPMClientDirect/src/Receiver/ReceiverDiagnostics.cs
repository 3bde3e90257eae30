namespace IF.APM.Client.Direct.Receiver
{
    /// <summary>Process-wide receiver settings.</summary>
    public static class ReceiverDiagnostics
    {
        /// <summary>
        /// Whether a receiver whose channel the broker or library closes ends the process, so the host is recycled.
        /// Hosts that cannot be recycled, such as the desktop app, turn it off.
        /// </summary>
        public static bool FailFastOnUnexpectedShutdown { get; set; } = true;
    }
}
