namespace IF.Unity.Diagnostics.Scripts
{
    /// <summary>
    /// A phantom found by name, with the reason for the finding.
    /// </summary>
    public sealed class PhantomFinding
    {
        /// <summary>
        /// Name and reason are stored as given, without checks.
        /// </summary>
        public PhantomFinding(string name, string reason)
        {
            Name = name;
            Reason = reason;
        }

        public string Name { get; }
        public string Reason { get; }
    }
}
