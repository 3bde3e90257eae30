using IF.APM.Inference;

namespace Scenes.Grid.Scenes.Process.Scripts.Phantom
{
    public partial class PhantomDetectorControl
    {
        /// <summary>
        /// Shows a phantom mark on the service map: a node the inference added (nothing drawn for it yet) is
        /// created as a phantom facility wired to its referrers; an instrumented service that stopped consuming
        /// or answering goes dark in place; any other drawn node is marked in place as a phantom dependency.
        /// False when the map declined (no room, server-owned grid, node gone or already a phantom).
        /// </summary>
        private bool TryShow(PhantomScan scan, PhantomMark mark, PhantomReason reason, string stateTag)
        {
            var map = ServiceDiagnostics;
            if (map == null || string.IsNullOrEmpty(mark.NodeId)) return false;

            if (mark.IsAdded || !map.TryGetFacility(mark.NodeId, out _))
            {
                var tags = _presentation.MintedTagsFor(mark.NodeId, mark.Name, reason, stateTag);
                return map.CreatePhantomFacility(mark.NodeId, tags, _presentation.ReferrersOf(scan.Edges, mark.NodeId)) != null;
            }

            if (reason == PhantomReason.StoppedConsuming || reason == PhantomReason.StoppedAnswering)
            {
                var evidence = _presentation.DestinationReadBy(scan.Edges, mark.NodeId);
                var silentSeconds = (float)(_pipeline?.Options.Threshold.TotalSeconds ?? InferenceOptions.DefaultThreshold.TotalSeconds);
                return map.TryMarkSilentServicePhantom(mark.NodeId, map.BuildInPlacePhantomTags(mark.NodeId, stateTag, evidence),
                    reason == PhantomReason.StoppedConsuming, silentSeconds);
            }

            return map.TryMarkDependencyPhantom(mark.NodeId, map.BuildInPlacePhantomTags(mark.NodeId, stateTag));
        }
    }
}
