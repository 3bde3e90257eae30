namespace Scenes.Grid.Scripts
{
	using System;

	using IF.Unity.Engine.Scripts;

	using UnityEngine;

	using TMPro;


	public class TimelineClockControl
		:StrictMonoBehaviour, IUpdateBehaviour, IDrawGizmosBehaviour
	{
		[Header("References")]
		[Tooltip("The hand/playhead object that moves along the timeline.")]
		public GameObject	 Realtime;

		[Header("Position")]
		[Tooltip("Must match StackBlockXShift from DiagnosticsManager")]
		public float		XShift = 2f;

		[Header("Values")]
		public TMP_Text	   RealtimeValue;

		/// <summary>
		/// The current x position of the playhead.
		/// </summary>
		public float		CurrentX
		{
			get
			{
				var			now = DateTime.Now;

				// Position tracks seconds within the minute and wraps to zero each minute; at 42.5
				// s with XShift 2 the playhead sits at x = 85.
				return (now.Second + now.Millisecond / 1000f) * this.XShift;
			}
		}

		/// <summary>
		/// The x position of the playhead at whole seconds.
		/// </summary>
		public int		  CurrentXInt
		{
			get
			{
				// XShift is truncated before multiplying, so a shift of 2.5 gives the same steps
				// as 2.
				return DateTime.Now.Second * (int)XShift;
			}
		}

		public void Update()
		{
			// With no playhead assigned there is nothing to move.
			if (this.Realtime == null)
			{
				return;
			}
			var			localPos              = this.Realtime.transform.localPosition;
			// Only x changes; the playhead keeps its y and z.
			localPos.x = this.CurrentX;
			this.Realtime.transform.localPosition    = localPos;

			// The hand's label reads the time it marks.
			if (this.RealtimeValue != null)
			{
				this.RealtimeValue.text = DateTime.Now.ToLongTimeString();
			}
		}

		[Header("Debug")]
		public bool	    ShowGizmos = true;
		public float	   GizmoHeight = 2f;

		public void OnDrawGizmos()
		{
		}
	}
}
