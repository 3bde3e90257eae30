using System;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     Selection of the layout position source for the two input modes. Server-owned selects the
    ///     server-layout adapter and never calls the client factory; otherwise the client factory is used.
    ///     Pure, so the switch is testable without a scene or a network.
    /// </summary>
    public static class NodePositionSources
    {
        public static INodePositionSource Select(
            bool serverOwnedGrid, ServerLayoutTable? table, Func<INodePositionSource> createClient)
        {
            // Server-owned mode requires a table and never calls the factory, so no client source
            // is created in that mode.
            if (serverOwnedGrid)
                return new ServerLayoutPositionSource(table ?? throw new ArgumentNullException(nameof(table)));
            // The factory is checked only on the client path, so it may be null when server-owned.
            if (createClient == null) throw new ArgumentNullException(nameof(createClient));
            return createClient();
        }
    }
}
