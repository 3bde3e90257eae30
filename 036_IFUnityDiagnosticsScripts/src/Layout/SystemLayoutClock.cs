/*
 * Current UTC wall-clock time as Unix-epoch milliseconds, read on each access.
 */
using System;

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    public sealed class SystemLayoutClock : ILayoutClock
    {
        public long UtcNowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
