using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     Per-frame control of the server-layout adapter's flush: whether to run solver iterations,
    ///     whether to sync before them, and whether to apply positions.
    ///     <para>
    ///     A warm layout iterates every frame. A cold layout with phantom occupancy iterates only until it
    ///     has held still for <see cref="PhantomSettleIterations"/> consecutive iterations, after which it
    ///     stops until the layout is disturbed again.
    ///     </para>
    /// </summary>
    public class LayoutSettlePacer
    {
        /// <summary>Minimum movement for a settled position to be written over the current one.</summary>
        public float WriteEpsilon = 0.001f;

        /// <summary>
        ///     Largest per-iteration step that still counts as "still". Any larger step, the layout
        ///     becoming warm, or <see cref="MarkChanged"/> resets the still count.
        /// </summary>
        public float PhantomSettleStep = 0.001f;

        /// <summary>Consecutive still iterations after which a cold layout counts as settled.</summary>
        public int PhantomSettleIterations = 60;

        /// <summary>
        /// Starts dirty so that a cold first frame with no iterations still applies once.
        /// </summary>
        private bool _positionsChanged = true; // Nothing applied yet — the first frame always applies.
        private bool _appliedLastFrame;

        private bool _countingStill;
        private int _stillIterations;

        /// <summary>
        ///     True once a cold layout has been still for <see cref="PhantomSettleIterations"/> consecutive
        ///     iterations. Always false when PhantomSettleIterations is not positive.
        /// </summary>
        public bool PhantomSettled => PhantomSettleIterations > 0 && _stillIterations >= PhantomSettleIterations;

        /// <summary>
        /// The three flags are independent inputs; any one of occupied or phantom keeps a cold
        /// layout iterating until it is still.
        /// </summary>
        public LayoutFramePlan PlanFrame(bool warm, bool occupied, bool anyPhantom)
        {
            // Count still iterations only while the layout is cold; a warm layout starts over.
            _countingStill = !warm;
            if (warm) _stillIterations = 0;

            // A warm layout always runs. A cold one runs only while something is occupied or
            // phantom and it is not yet settled.
            var runIterations = warm || ((occupied || anyPhantom) && !PhantomSettled);
            // Sync is requested on the first running frame after a frame that did not apply, so
            // iterations start from the current positions.
            var writeOnAppearance = runIterations && !_appliedLastFrame;
            // Even without iterations, a pending MarkChanged forces one apply, after which applies
            // stop until the next change.
            var writePositions = runIterations || _positionsChanged;
            _appliedLastFrame = writePositions;
            if (writePositions) _positionsChanged = false;

            return new LayoutFramePlan(runIterations, writeOnAppearance, writePositions);
        }

        /// <summary>Called per solver iteration with the largest step any node moved.</summary>
        public void RecordIteration(float maxStep)
        {
            // Iterations reported while warm never count, and any step above the threshold
            // restarts the run of still iterations.
            if (!_countingStill || maxStep > PhantomSettleStep)
            {
                _stillIterations = 0;
                return;
            }

            // The count saturates at the threshold, so it cannot overflow during long idle runs.
            if (_stillIterations < PhantomSettleIterations) _stillIterations++;
        }

        /// <summary>Called when what the layout is settled to changes: re-settle and re-apply.</summary>
        public void MarkChanged()
        {
            _positionsChanged = true;
            // Resetting the count makes PlanFrame run iterations again for a cold occupied or
            // phantom layout.
            _stillIterations = 0;
        }

        /// <summary>
        ///     Whether a node's settled position is worth WRITING over its current one: only when it
        ///     moved by more than <see cref="WriteEpsilon"/>.
        /// </summary>
        public bool ShouldWrite(Vector3 current, Vector3 computed)
        {
            var movedBy = computed - current;
            // Squared comparison avoids a square root. The default 0.001 means moves under 1 mm
            // are not written.
            return movedBy.sqrMagnitude > WriteEpsilon * WriteEpsilon;
        }
    }
}
