using System;

namespace IF.Unity.Diagnostics.Scripts
{
    public static class DateTimeExtensions
    {
        /// <summary>The instant as a UTC offset time; a time of unspecified kind is taken to be UTC already (as telemetry times are).</summary>
        public static DateTimeOffset Utc(this DateTime time)
            => new DateTimeOffset(time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc));
    }
}
