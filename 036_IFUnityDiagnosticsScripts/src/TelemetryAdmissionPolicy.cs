using System;

namespace IF.Unity.Diagnostics.Scripts
{
	/// <summary>
	/// What a Span may do depending on when it arrived and what the client is doing about time:
	/// whether it is <b>drawn at all</b>, whether it may run the per-span populator work, and whether
	/// time-driven work is driven while telemetry plays.
	/// </summary>
	public class TelemetryAdmissionPolicy
	{
		public bool ShouldAdmit(bool isReplay, bool isApplyingReplay, bool isPlaying)
		{
			// A replayed Span is drawn only while replay is being applied, and a live one only
			// while playing, so pausing hides live Spans but not replays under application.
			return isReplay ? isApplyingReplay : isPlaying;
		}

		public bool ShouldRunPopulator(bool isPlaying, bool isApplyingReplay)
		{
			return isPlaying || isApplyingReplay;
		}

		public bool ShouldRunTimeDrivenWork(bool isPlaying)
		{
			return isPlaying;
		}

		/// <summary>
		/// Whether a <b>live</b> Span is older than <see cref="LiveMessageMaxAge"/> and so not worth
		/// drawing. Replayed Spans are never too old.
		/// </summary>
		public bool IsTooOldToDraw(bool isReplay, DateTime messageTime, DateTime now)
		{
			if (isReplay)
			{
				return false;
			}
			// The boundary is exclusive: a live Span exactly 30 s old is still drawn.
			return messageTime + LiveMessageMaxAge < now;
		}

		/// <summary>How old a live Span may be and still be drawn.</summary>
		public TimeSpan LiveMessageMaxAge { get; } = TimeSpan.FromSeconds(30);
	}
}
