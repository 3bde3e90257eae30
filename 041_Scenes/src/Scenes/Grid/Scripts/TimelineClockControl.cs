using System;
using IF.Unity.Engine.Scripts;
using TMPro;
using UnityEngine;

namespace Scenes.Grid.Scripts
{
    /// <summary>
    /// System responsible for controlling the timeline onto which realtime
    /// and snapshot locations are marked.
    /// </summary>
    public class TimelineClockControl : StrictMonoBehaviour
    {
        [Header("Position")]
        [Tooltip("Must match StackBlockXShift from DiagnosticsManager")]
        public float XShift = 2f;

        [Header("References")]
        /// <summary>
        /// The hand/playhead object that moves along the timeline.
        /// </summary>
        [Tooltip("The hand/playhead object that moves along the timeline.")]
        public GameObject Realtime;

        /// <summary>
        /// Marker moved to the current clock position on touch.
        /// </summary>
        [Tooltip("Prefab to instantiate as a touch marker.")]
        public GameObject Snapshot;

        [Header("Debug")]
        public bool ShowGizmos = true;
        public float GizmoHeight = 2f;

        [Header("Values")]
        /// <summary>
        /// The text component of the real-time hand.
        /// </summary>
        public TMP_Text RealtimeValue;

        /// <summary>
        /// The text component of the snapshot marker.
        /// </summary>
        public TMP_Text SnapshotValue;

        /// <summary>
        /// Clock position from seconds and millisecond net time (usually on identical minutes).  Applies x-shift to make the clock reflect a full minute.
        /// </summary>
        public float CurrentX
        {
            // Maps the second within the minute to x, for example 30.5 s with XShift 2 gives 61.
            // The hand jumps back to 0 at each new minute.
            get
            {
                var time = DateTime.Now;
                var seconds = time.Second + time.Millisecond / 1000f;
                return seconds * XShift;
            }
        }

        /// <summary>
        /// Drops milliseconds and truncates XShift, so an XShift of 2.5 is treated as 2 here.
        /// </summary>
        public int CurrentXInt => DateTime.Now.Second * (int)XShift;

        protected override void Update()
        {
            base.Update();

            // Realtime is optional; without it nothing moves.
            if (Realtime == null)
                return;

            var pos = Realtime.transform.localPosition;
            pos.x = CurrentX;
            Realtime.transform.localPosition = pos;
        }

        public void Touch()
        {
            if (Snapshot == null)
                return;

            // The label is copied only when both text components are assigned; the marker still
            // moves otherwise.
            if (SnapshotValue != null && RealtimeValue != null)
            {
                SnapshotValue.text = RealtimeValue.text;
            }

            var pos = Snapshot.transform.localPosition;
            pos.x = CurrentX;
            Snapshot.transform.localPosition = pos;
        }
    }
}
