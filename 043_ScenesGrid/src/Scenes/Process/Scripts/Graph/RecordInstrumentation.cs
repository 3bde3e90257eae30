namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     One node of a server-owned grid record and whether the server marks it as a dependency.
    ///     <para>Pure, so the boundary is testable without Unity.</para>
    /// </summary>
    public readonly struct ServerGridNode
    {
        public readonly string Id;
        public readonly bool IsDependency;

        public ServerGridNode(string id, bool isDependency)
        {
            Id = id;
            IsDependency = isDependency;
        }
    }

    public static class RecordInstrumentation
    {
        /// <summary>
        ///     Whether <paramref name="node"/> is instrumented: true for every node the server does not
        ///     mark as a dependency.
        /// </summary>
        public static bool IsInstrumented(ServerGridNode node)
        {
            // There is no other test: every non-dependency node counts as instrumented.
            return !node.IsDependency;
        }
    }
}
