using System;
using System.Collections.Generic;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// The version history the grid has read for one service, with how far that read went and why it
    /// stopped. <see cref="Items"/> may be incomplete — which is what
    /// <see cref="Truncation"/> and <see cref="Error"/> say. Never null.
    /// </summary>
    public sealed class ServiceVersionPages
    {
        /// <summary>
        /// A null item list becomes empty, so Items is never null; pagesRead defaults to 0.
        /// </summary>
        public ServiceVersionPages(
            IReadOnlyList<IF.APM.App.Http.Api.Client.ServiceVersionViewModel> items,
            ServiceVersionTruncation truncation,
            Exception error,
            int pagesRead = 0)
        {
            // Callers can iterate Items without a null check even when the read failed before any
            // page arrived.
            Items = items ?? Array.Empty<IF.APM.App.Http.Api.Client.ServiceVersionViewModel>();
            Truncation = truncation;
            Error = error;
            PagesRead = pagesRead;
        }

        public IReadOnlyList<IF.APM.App.Http.Api.Client.ServiceVersionViewModel> Items { get; }
        public ServiceVersionTruncation Truncation { get; }
        /// <summary>
        /// Set when the read stopped on an exception; Items then holds only the pages read before
        /// it.
        /// </summary>
        public Exception Error { get; }
        public int PagesRead { get; }
    }
}
