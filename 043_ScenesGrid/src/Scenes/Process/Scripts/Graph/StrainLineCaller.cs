namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// One party behind a dependency line (a caller or a callee), with its idle seconds and its call count.
    /// </summary>
    public sealed class StrainLineCaller
    {
        /// <summary>
        /// Holds the values exactly as given; nothing here checks or normalises them.
        /// </summary>
        public StrainLineCaller(string key, string name, float idleSeconds, long operationCount)
        {
            Key = key;
            Name = name;
            IdleSeconds = idleSeconds;
            OperationCount = operationCount;
        }

        public string Key { get; }
        public string Name { get; }
        public float IdleSeconds { get; }

        /// <summary>The number of calls counted for this party.</summary>
        public long OperationCount { get; }
    }
}
