/*
 * Builds a scan from its marks, the edges they were found on, a completion flag and the
 * resolutions; the lists are stored as passed.
 */
using System.Collections.Generic;
using IF.APM.Topology;

namespace Scenes.Grid.Scenes.Process.Scripts.Phantom
{
    public partial struct PhantomScan
    {
        public PhantomScan(IReadOnlyList<PhantomMark> marks, IReadOnlyList<GraphEdge> edges, bool isComplete,
            IReadOnlyList<PhantomResolution> resolutions)
        {
            Marks = marks;
            Edges = edges;
            IsComplete = isComplete;
            Resolutions = resolutions;
        }
    }
}
