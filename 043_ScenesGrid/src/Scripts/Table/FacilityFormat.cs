namespace Scenes.Grid.Scripts.Table
{
    /// <summary>
    /// Pure text-formatters for the facility dashboard cells, plus the status
    /// label and color.
    /// </summary>
    static class FacilityFormat
    {
        /// <summary>
        /// Human-readable operation count: "" for zero, plain number under 1k,
        /// otherwise K / M / B suffixes.
        /// </summary>
        public static string FormatOperationCount(long count)
        {
            if (count == 0) return string.Empty;

            // count is a by-value copy local to this call, so the interlocked read has no shared
            // field to guard.
            var value = System.Threading.Interlocked.Read(ref count);
            // Division truncates rather than rounds, so 1_999_999 shows as "1M" and 999_999 as
            // "999K".
            return value switch
            {
                >= 1_000_000_000 => $"{value / 1_000_000_000}B",
                >= 1_000_000 => $"{value / 1_000_000}M",
                >= 1_000 => $"{value / 1_000}K",
                _ => value.ToString()
            };
        }

        /// <summary>
        /// Calls/min "from callers". For a phantom with nothing in the last
        /// minute, says how long ago the last call (or publish) was instead.
        /// </summary>
        public static string FormatCallerRate(long callsLastMinute, bool everCalled,
            bool isPhantom = false, double? secondsSinceLastCall = null, bool isQueue = false)
        {
            // A phantom ignores everCalled and shows nothing until a last-call time is known.
            if (isPhantom)
            {
                if (secondsSinceLastCall == null) return string.Empty;
                // With no calls this minute the rate gives way to idle time, e.g. 125 seconds
                // reads "last call 2m ago".
                if (callsLastMinute <= 0)
                    return $"last {(isQueue ? "publish" : "call")} {FormatIdleSeconds((float)secondsSinceLastCall.Value)}";
                return $"{FormatOperationCount(callsLastMinute)}/m (from {(isQueue ? "publishers" : "callers")})";
            }

            if (!everCalled) return string.Empty;
            // A live facility that has been called before shows an explicit "0/m" rather than
            // going blank.
            var n = callsLastMinute <= 0 ? "0" : FormatOperationCount(callsLastMinute);
            return $"{n}/m (from callers)";
        }

        /// <summary>
        /// A phantom's standing sentence: "unanswered for 4s" or "unread for 4m"
        /// depending on role, escalating units from seconds to minutes to hours.
        /// </summary>
        public static string FormatStanding(bool isQueue, double seconds)
        {
            // Each unit is truncated, so 119 seconds reads "1m" and 7199 reads "1h".
            var dur = seconds < 1 ? "0s"
                : seconds < 60 ? $"{(int)seconds}s"
                : seconds < 3600 ? $"{(int)(seconds / 60)}m"
                : $"{(int)(seconds / 3600)}h";
            return $"{(isQueue ? "unread" : "unanswered")} for {dur}";
        }

        /// <summary>
        /// The phantom label's two lines, collapsed when either is absent.
        /// </summary>
        public static string FormatPhantomLabel(string standing, string count)
        {
            // Either part may be null or empty; the result is never null and carries no stray
            // newline.
            if (string.IsNullOrEmpty(standing)) return count ?? string.Empty;
            if (!string.IsNullOrEmpty(count)) return standing + "\n" + count;
            return standing;
        }

        public static string FormatDurationMs(double durationMs)
        {
            // Zero and negative durations also land here as "<1ms".
            if (durationMs < 1) return "<1ms";
            if (durationMs < 1000) return $"{(int)durationMs}ms";
            // 1500 ms gives "1.5s" and 90000 ms gives "1.5m"; anything from 60000 ms up stays in
            // minutes, even past an hour.
            if (durationMs < 60000) return $"{durationMs / 1000:F1}s";
            return $"{durationMs / 60000:F1}m";
        }

        public static string FormatIdleSeconds(float idleSeconds)
        {
            // Negative idle times also read "now".
            if (idleSeconds < 1f) return "now";
            if (idleSeconds < 60f) return $"{(int)idleSeconds}s ago";
            if (idleSeconds < 3600f) return $"{(int)(idleSeconds / 60f)}m ago";
            return $"{(int)(idleSeconds / 3600f)}h ago";
        }
    }

    /// <summary>
    /// The Status header cell's label+color, resolved in
    /// <see cref="Resolve"/> from a fixed set of constants. Precedence:
    /// phantom first, then an active error, then idle.
    /// </summary>
    readonly struct FacilityStatus
    {
        public readonly string Label;
        public readonly UnityEngine.Color Color;
        /// <summary>
        /// Phantom 3, Error 2, Active 1, Idle 0 rank the states independently of the order Resolve
        /// checks them.
        /// </summary>
        public readonly int Severity;

        private FacilityStatus(string label, UnityEngine.Color color, int severity)
        {
            Label = label; Color = color; Severity = severity;
        }

        public static FacilityStatus Resolve(Scenes.Process.Scripts.GenericFacilityControl facility)
        {
            if (facility.ShowsAsPhantom) return Phantom;
            // An error only counts while its neon object exists and is active.
            if (facility.ErrorNeon != null && facility.ErrorNeon.activeSelf) return Error;
            // Reaching the threshold exactly already counts as idle.
            if (facility.IdleSeconds >= facility.MaxSecondsBeforeIdle) return Idle;
            return Active;
        }

        static readonly FacilityStatus Active = new FacilityStatus("Active", new UnityEngine.Color(0.4f, 1f, 0.4f), 1);
        static readonly FacilityStatus Idle = new FacilityStatus("Idle", new UnityEngine.Color(0.6f, 0.6f, 0.6f), 0);
        static readonly FacilityStatus Error = new FacilityStatus("Error", new UnityEngine.Color(1f, 0.3f, 0.3f), 2);
        static readonly FacilityStatus Phantom = new FacilityStatus("Phantom", new UnityEngine.Color(0.75f, 0.5f, 1f), 3);
    }
}
