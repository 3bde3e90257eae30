using System;
using Microsoft.Extensions.Logging;

namespace Scenes.Grid.Scenes.Process.Scripts.Phantom
{
    /// <summary>
    /// Where a detector is pointed: the grid its findings belong to, compared by
    /// RebindIfTheGridChanged.
    /// </summary>
    public sealed class PhantomGridBinding
    {
        private readonly string _pendingGrid;
        private string _grid;

        public PhantomGridBinding(string pendingGrid, string grid)
        {
            _pendingGrid = pendingGrid ?? throw new ArgumentNullException(nameof(pendingGrid));
            _grid = grid;
        }

        /// <summary>
        /// Whether the facility has a grid and a grid this does not already watch, recorded
        /// when it does; an empty or pending grid is never a move.
        /// </summary>
        public bool MovedTo(string grid, Microsoft.Extensions.Logging.ILogger logger = null)
        {
            // Same-grid checks make repeated calls cheap and keep a rebind to at most once per
            // change.
            if (string.IsNullOrEmpty(grid) || grid == _pendingGrid || grid == _grid)
            {
                return false;
            }

            logger?.LogInformation(
                "[PhantomDetector] Rebinding to another grid, from {OldGrid} to {NewGrid}.",
                IF.Unity.Engine.Scripts.RichTextSafe.LogValue(_grid),
                IF.Unity.Engine.Scripts.RichTextSafe.LogValue(grid));
            // Recorded only after the log, so the message names the old grid.
            _grid = grid;
            return true;
        }
    }
}
