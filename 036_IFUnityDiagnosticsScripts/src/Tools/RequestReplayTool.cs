using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.APM.Analytics.Messages;
using IF.APM.Client.Abstractions;
using IF.APM.Client.Direct;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RabbitMQ.Client;
using UnityEngine;

namespace IF.Unity.Diagnostics.Scripts.Tools
{
	/// <summary>
	/// Plans how a replay request is carried out.
	///
	/// <para>
	/// Two limits apply, measured separately: the window itself may span several segments
	/// (<see cref="MaxSegmentSpan"/> each), and the number of segments run for one request
	/// is capped (<see cref="MaxSegments"/>). A window whose segment count exceeds the cap
	/// is refused outright rather than silently clipped: "here are the first forty of your
	/// seventy minutes" is a failure dressed up as a success.
	/// </para>
	/// </summary>
	public sealed class ReplaySegmentPlanner
	{
		/// <summary>Longest span a single <see cref="ReplayRequestMessage"/> may cover.</summary>
		public TimeSpan MaxSegmentSpan { get; } = TimeSpan.FromMinutes(15);

		/// <summary>Most segments a single accepted request may be split into.</summary>
		public int MaxSegments { get; } = 48;

		/// <summary>Pause between successive segments, so they are not all in flight at once.</summary>
		public TimeSpan SegmentSpacing { get; } = TimeSpan.FromSeconds(20);

		/// <summary>A planner with the default limits.</summary>
		public ReplaySegmentPlanner() { }

		/// <summary>A planner with explicit limits; each must be a positive value.</summary>
		public ReplaySegmentPlanner(TimeSpan maxSegmentSpan, int maxSegments, TimeSpan segmentSpacing)
		{
			// Each guard runs before any field is set, so a planner is never built with a bad
			// limit. A spacing of zero is allowed and means back-to-back segments.
			if (maxSegmentSpan <= TimeSpan.Zero)
				throw new ArgumentOutOfRangeException(nameof(maxSegmentSpan), "A segment must cover some time, or the plan never advances.");
			if (maxSegments < 1)
				throw new ArgumentOutOfRangeException(nameof(maxSegments), "A plan of zero segments would refuse every window, including a valid short one.");
			if (segmentSpacing < TimeSpan.Zero)
				throw new ArgumentOutOfRangeException(nameof(segmentSpacing), "Spacing runs forward in time.");

			MaxSegmentSpan = maxSegmentSpan;
			MaxSegments = maxSegments;
			SegmentSpacing = segmentSpacing;
		}

		/// <summary>Splits <c>[fromUtc, toUtc)</c> into consecutive segments.</summary>
		public ReplayPlan Plan(DateTime fromUtc, DateTime toUtc)
		{
			if (toUtc <= fromUtc)
				throw new ArgumentException($"The window must run forwards: {fromUtc:O} to {toUtc:O} does not.", nameof(toUtc));

			var window = toUtc - fromUtc;

			// Ceiling, not floor: 30 minutes is two 15-minute segments, not one and a remainder.
			var required = (int)Math.Ceiling((double)window.Ticks / MaxSegmentSpan.Ticks);

			// A refused plan carries no segments but still reports the required count and the
			// window, so the caller can word the refusal with real numbers. With the defaults, any
			// window over 12 hours (48 × 15 minutes) is refused.
			if (required > MaxSegments)
				return new ReplayPlan(Array.Empty<ReplaySegment>(), required, window, SegmentSpacing);

			var segments = new System.Collections.Generic.List<ReplaySegment>(required);
			var cursor = fromUtc;
			// The loop runs exactly `required` times. Because of the ceiling, the last pass
			// reaches toUtc, and the segments cover the window end to end with no gap or overlap.
			for (var ordinal = 1; ordinal <= required; ordinal++)
			{
				var end = cursor + MaxSegmentSpan;
				if (end > toUtc)
					end = toUtc; // the last segment is usually shorter; never invents time past toUtc
				segments.Add(new ReplaySegment(ordinal, cursor, end));
				// The next segment starts exactly where this one ended. Ranges are half-open, so
				// the boundary instant is replayed once.
				cursor = end;
			}

			return new ReplayPlan(segments, required, window, SegmentSpacing);
		}
	}

	/// <summary>
	/// Parameters for the <see cref="RequestReplayTool"/>.
	/// </summary>
	public class ReplayParameters
	{
		[Required]
		[Description("Start of the window to replay, as an ISO-8601 timestamp. Must be in the past.")]
		public DateTimeOffset RangeStart { get; set; }

		[Required]
		[Description("End of the window to replay, as an ISO-8601 timestamp. Must be after RangeStart. Any length is accepted: a window longer than 15 minutes is split into consecutive 15-minute segments and played in order automatically, so pass the whole window the user asked for rather than one segment of it.")]
		public DateTimeOffset RangeEnd { get; set; }
	}

	/// <summary>
	/// Asks APM to replay a window of persisted telemetry back onto live streaming subjects.
	///
	/// <para>
	/// The request is a fire-and-forget publish; the server streams the replayed data back
	/// on a per-session reply routing key that is bound to the diagnostics receiver. Each
	/// segment puts the receiver into replay mode for that segment's window, and a failed
	/// request or sequence takes it out of replay mode again so live data is not suppressed
	/// for the remainder of the session.
	/// </para>
	/// </summary>
	[Description("Replays historical telemetry for a time window so it appears on the grid again. Use this when the user asks to see, revisit or investigate a past moment, for example 'show me what happened at 2pm' or 'replay the last hour'. Any window length is accepted: anything longer than 15 minutes is split into consecutive 15-minute segments and played in order automatically, so ask for the whole window in one call instead of one call per segment.")]
	public sealed class RequestReplayTool : ToolBase<ReplayParameters>, IToolWithActionSummary
	{
		#region Constants

		const string GridSecondaryIdHeader = "gsid";

		#endregion

		#region Fields

		readonly IDiagnosticsReceiverControl _receiver;
		readonly IF.Unity.APM.ResourceAffinity.Scripts.IGridAffinity _gridAffinity;
		readonly ReplaySegmentPlanner _planner;
		readonly ILogger _logger;
		readonly Func<DateTime> _utcNow;

		/// <summary>
		/// Names and binds the per-session reply routing key on first use.
		/// </summary>
		/// <remarks>
		/// Naming it and binding it are one operation; see <see cref="SessionReplyRoutingKey"/>.
		/// </remarks>
		readonly SessionReplyRoutingKey _replyKey;

		/// <summary>
		/// The bound reply routing key; the key every segment of this request is published
		/// with, so they all reply on the same channel rather than each segment opening its
		/// own reply path.
		/// </summary>
		string _replyRoutingKey;

		/// <summary>Cancels the previous request's remaining segments when a new one arrives.</summary>
		CancellationTokenSource _sequence;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="RequestReplayTool"/> class.
		/// </summary>
		/// <param name="receiver">The diagnostics receiver; supplies the connection and the live exchange.</param>
		/// <param name="gridAffinity">Supplies the secondary (grid) id that replayed data must be tagged with.</param>
		/// <param name="logger">Optional logger.</param>
		/// <param name="planner">Optional replay planner; defaults to a 15-minute, 48-segment plan.</param>
		/// <param name="utcNow">Clock used to reject future windows; defaults to <see cref="DateTime.UtcNow"/>.</param>
		public RequestReplayTool(
			IDiagnosticsReceiverControl receiver,
			IF.Unity.APM.ResourceAffinity.Scripts.IGridAffinity gridAffinity,
			ILogger logger = null,
			ReplaySegmentPlanner planner = null,
			Func<DateTime> utcNow = null)
		{
			_replyKey = new SessionReplyRoutingKey();
			_receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
			_gridAffinity = gridAffinity ?? throw new ArgumentNullException(nameof(gridAffinity));
			_logger = logger ?? NullLogger.Instance;
			_planner = planner ?? new ReplaySegmentPlanner();
			_utcNow = utcNow ?? (() => DateTime.UtcNow);
		}

		#endregion

		#region ToolBase

		/// <inheritdoc />
		public override string Name => "RequestReplay";

		/// <inheritdoc />
		public override string Description => "Replays historical telemetry for a time window so it appears on the grid again. Use this when the user asks to see, revisit or investigate a past moment. Any window length is accepted: anything longer than 15 minutes is split into consecutive 15-minute segments and played in order, automatically and without further calls.";

		/// <summary>
		/// The consecutive segments still to be played after the first, or <c>null</c> when the
		/// accepted window fits in one segment.
		/// </summary>
		/// <remarks>
		/// Held on the tool rather than returned, so the awaited execution contract never has to
		/// block for a replay that runs for a quarter of an hour.
		/// </remarks>
		internal Task PendingSegments { get; private set; }

		/// <inheritdoc />
		public override async Task<ToolResult> ExecuteAsync(ReplayParameters parameters, CancellationToken cancellationToken = default)
		{
			try
			{
				// Both ends are converted to UTC before comparing, so offsets given in different
				// zones still compare as the same instants.
				var beginUtc = parameters.RangeStart.UtcDateTime;
				var endUtc = parameters.RangeEnd.UtcDateTime;

				if (endUtc <= beginUtc)
					return ToolResult.Failure($"RangeEnd ({endUtc:O}) must be after RangeStart ({beginUtc:O}).");

				var now = _utcNow();
				// Only the start is checked against the clock. A window that starts in the past
				// but ends in the future is accepted as is.
				if (beginUtc >= now)
					// Say what "now" is, not merely that the window is wrong. Without the
					// current time in the message a model that has drifted from it has nothing
					// to recompute against and simply re-asks with a fresh invented deadline.
					return ToolResult.Failure(
						$"The requested window starts at {beginUtc:O}, which is in the future: it is " +
						$"now {now:O}. Nothing has been recorded yet for that period. Recompute " +
						$"the window from the current time above -- for the last N minutes, that is " +
						$"{now:O} minus N minutes to {now:O}.");

				// Check the whole window against the segment cap here, once, so a request that
				// cannot be fully honoured is refused *before* anything is published.
				var plan = _planner.Plan(beginUtc, endUtc);

				if (!plan.IsAccepted)
					return ToolResult.Failure(
						$"Requested window is {Describe(plan.Window)}, which needs " +
						$"{plan.RequiredSegments} consecutive " +
						$"{_planner.MaxSegmentSpan.TotalMinutes:F0}-minute segments, more than the " +
						$"{_planner.MaxSegments}-segment maximum " +
						$"({Describe(TimeSpan.FromTicks(_planner.MaxSegmentSpan.Ticks * _planner.MaxSegments))}). " +
						$"Ask for a narrower window.");

				// This is checked after planning, so an over-long window is refused on its size
				// even while the bus is still disconnected.
				if (_receiver?.Connection == null || _receiver.TraceReceiver?.Channel == null)
					return ToolResult.Failure("The diagnostics bus is not connected yet, so there is nowhere for the replay to be delivered. Wait for the grid to connect and try again.");

				// Must match the GridSecondaryId carried by live messages, otherwise the replayed
				// data cannot be attributed to the grid. Guid.Empty is the grid-not-yet-resolved
				// sentinel.
				if (_gridAffinity.GridSecondaryId == Guid.Empty)
					return ToolResult.Failure("No grid is resolved for this session yet, so a replay cannot be attributed to one. Wait for the grid to finish connecting and try again.");

				// Name the session's reply routing key and bind it on the trace receiver.
				var replyRoutingKey = await _replyKey.EnsureBoundAsync(
						(key, ct) => _receiver.TraceReceiver.BindToAdditionalRoutingKeyAsync(key, ct),
						cancellationToken, _receiver.TraceReceiver)
					.ConfigureAwait(false);
				// This is stored on the tool because the background sequence and DispatchAsync
				// read the key from the field rather than from a parameter.
				_replyRoutingKey = replyRoutingKey;

				// A fresh request supersedes whatever sequence is still running: overlapping
				// replays of overlapping windows is exactly the flooding this cap exists to stop.
				CancelPendingSequence();

				// Publish the first segment before returning, so this call reports on something
				// actually sent rather than on an intention. The rest are paced by a background
				// sequence this call does not wait for.
				await DispatchAsync(plan.Segments[0], cancellationToken).ConfigureAwait(false);

				// A single-segment plan starts no background sequence. PendingSegments then stays
				// null, because CancelPendingSequence above has already cleared it if an earlier
				// sequence existed.
				if (plan.IsSegmented)
				{
					_sequence = new CancellationTokenSource();
					// The task is not awaited. Its failures are handled inside
					// RunRemainingSegmentsAsync, so nothing here observes it.
					PendingSegments = RunRemainingSegmentsAsync(plan, _sequence.Token);
				}

				return ToolResult.Success(DescribeAccepted(plan, beginUtc, endUtc));
			}
			catch (Exception e)
			{
				// The request may already have been sent. Leave replay mode so live data is not
				// suppressed for the rest of the session.
				CancelPendingSequence();
				// EndReplay runs even if the failure happened before any segment was sent; the
				// null-conditional only guards against a missing receiver.
				_receiver?.EndReplay();
				return ToolResult.Failure($"Failed to request replay: {e.Message}");
			}
		}

		/// <summary>
		/// Plays the segments after the first, each spanning what its predecessor could not.
		/// </summary>
		async Task RunRemainingSegmentsAsync(ReplayPlan plan, CancellationToken cancellationToken)
		{
			try
			{
				// Index 0 was already dispatched by ExecuteAsync, so the sequence starts at the
				// second segment. Each segment waits one spacing first, so segment 2 goes out one
				// spacing after segment 1.
				for (var index = 1; index < plan.Segments.Count; index++)
				{
					// When a newer request cancels the token, this delay throws
					// OperationCanceledException, which is treated as supersession rather than
					// failure. Replay mode is then left on for the new request to take over.
					await Task.Delay(plan.Spacing, cancellationToken).ConfigureAwait(false);
					await DispatchAsync(plan.Segments[index], cancellationToken).ConfigureAwait(false);
				}
				// The last segment's replies get one spacing to arrive; then live flow resumes.
				await Task.Delay(plan.Spacing, cancellationToken).ConfigureAwait(false);
				_receiver?.EndReplay();
			}
			catch (OperationCanceledException)
			{
				_logger.LogInformation("[Tool] {ToolName} segment sequence superseded by a newer replay request.", Name);
			}
			catch (Exception e)
			{
				// Detach even a partial sequence, so a dead stream cannot leave live data
				// suppressed for the rest of the session.
				_logger.LogError(e, "[Tool] {ToolName} segment sequence failed; leaving replay mode.", Name);
				_receiver?.EndReplay();
			}
		}

		/// <summary>Marks one segment on the wire and publishes its request message.</summary>
		async Task DispatchAsync(ReplaySegment segment, CancellationToken cancellationToken)
		{
			// The wire window always starts where the segment starts, never where the caller's
			// window did: a later segment that re-sent the caller's start would replay the same
			// minutes again rather than stepping forward.
			_receiver.BeginReplay(segment.From, segment.To);

			// Reply on the per-session routing key bound for this session.
			using (var client = new ReplayRequestClient(_logger, _receiver.Connection, _receiver.TraceReceiver.ExchangeName))
			{
				// The message uses the field value of the reply key. Every segment of every
				// request on this tool therefore shares the same reply key.
				await client.SendAsync(
					new ReplayRequestMessage
					{
						TrackedOn = DateTime.UtcNow,
						BeginDateTime = segment.From,
						EndDateTime = segment.To,
						ReplyToRoutingKey = _replyRoutingKey
					},
					GridHeaders(),
					cancellationToken: cancellationToken)
					.ConfigureAwait(false);
			}

			_logger.LogInformation(
				"[Tool] {ToolName} requested replay segment {Ordinal}: {Begin:O}..{End:O} (UTC) on reply key {Key}",
				Name, segment.Ordinal, segment.From, segment.To, _replyRoutingKey);
		}

		/// <summary>Headers that attribute the replayed messages to this grid.</summary>
		IMessageHeaders GridHeaders()
		{
			var headers = new MessageHeaders();
			// The header carries the same grid id that was checked against Guid.Empty in
			// ExecuteAsync.
			headers[GridSecondaryIdHeader] = _gridAffinity.GridSecondaryId.ToString();
			return headers;
		}

		/// <summary>Stops pacing the previous request's remaining segments.</summary>
		void CancelPendingSequence()
		{
			// The field is swapped to null before cancelling, so a second call in a row finds
			// nothing and returns.
			var previous = _sequence;
			_sequence = null;
			if (previous == null)
				return;

			previous.Cancel();
			previous.Dispose();
			// Left pointing at a sequence that has been cancelled, with nothing waiting on it,
			// this reads as a replay still under way.
			PendingSegments = null;
		}

		/// <summary>
		/// Wording of the accepted result. Says the plain sentence when the window needed one
		/// segment -- nothing about segmenting to narrate there -- and says, with real numbers,
		/// that the window was split otherwise: a model given a vague success relays one
		/// segment and reports the rest as done without it.
		/// </summary>
		string DescribeAccepted(ReplayPlan plan, DateTime beginUtc, DateTime endUtc)
		{
			// Accepted plans always hold at least one segment, because the window is positive and
			// the ceiling is at least 1, so index 0 exists.
			var first = plan.Segments[0];

			if (!plan.IsSegmented)
				return $"Replay requested for {beginUtc:O} to {endUtc:O} (UTC), " +
					$"{Describe(plan.Window)}. " +
					$"Telemetry will stream onto the grid shortly; it is not instantaneous.";

			// The window is longer than one request may cover. Say so and say how it is being
			// handled, or the caller reports the whole span as if it were imminent.
			return $"Replay requested for {beginUtc:O} to {endUtc:O} (UTC), {Describe(plan.Window)}. " +
				$"That is longer than the {_planner.MaxSegmentSpan.TotalMinutes:F0}-minute " +
				$"server limit per request, so it was split into {plan.Segments.Count} " +
				$"consecutive segments. Segment 1 ({first.From:HH:mm}-{first.To:HH:mm} UTC) is on " +
				$"its way; the remaining {plan.Segments.Count - 1} follow in chronological order, " +
				$"one every {plan.Spacing.TotalSeconds:F0} seconds, over about " +
				$"{Describe(plan.EstimatedPlaybackTime)}. Telemetry streams onto the grid shortly; " +
				$"it is not instantaneous. The remaining segments are already scheduled - do not " +
				$"request them again.";
		}

		/// <summary>Human wording for a span, for the result message.</summary>
		static string Describe(TimeSpan span)
		{
			if (span.TotalMinutes < 1)
				return $"{span.TotalSeconds:F0} seconds";
			// Spans up to 90 minutes read as minutes, for example "75 minutes". Longer spans
			// switch to hours with one decimal, for example 135 minutes becomes "2.3 hours".
			if (span.TotalMinutes < 90)
				return $"{span.TotalMinutes:F0} minutes";
			return $"{span.TotalHours:F1} hours";
		}

		/// <inheritdoc />
		public AssistantAction GetActionSummary(object parameters, ToolResult result)
		{
			// The cast yields null for other parameter types, and the `?.` accesses then leave the
			// dates blank instead of throwing.
			var request = parameters as ReplayParameters;
			return new AssistantAction
			{
				Description = result.IsSuccess
					? $"Requested replay of {request?.RangeStart:u} to {request?.RangeEnd:u}"
					: "Failed to request replay",
				Category = ActionCategory.DataAccess,
				Success = result.IsSuccess,
			};
		}

		#endregion

		#region Nested types

		/// <summary>
		/// A throwaway request publisher on the diagnostics receiver's connection.
		///
		/// <para>
		/// Constructed and disposed once per segment by <see cref="RequestReplayTool.DispatchAsync"/>.
		/// It reuses <see cref="SparseDiagnosticClient"/> only for its protobuf publish; the
		/// connection belongs to the receiver, so disposing it tears nothing down.
		/// </para>
		/// </summary>
		sealed class ReplayRequestClient : SparseDiagnosticClient
		{
			public ReplayRequestClient(ILogger log, IConnection connection, string exchangeName)
				: base(log, connection, exchangeName)
			{
			}

			/// <summary>
			/// This is empty on purpose. The connection is the receiver's, and the per-segment
			/// `using` in DispatchAsync must not close it.
			/// </summary>
			public override void Dispose()
			{
			}
		}

		#endregion
	}
}
