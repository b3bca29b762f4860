/*
 * Converts a DateTimeOffset to milliseconds since the Unix epoch, as a double.
 */
using System;

namespace Braroro.Elvovia.TrafficEventManagerClient
{
    internal static class DateTimeOffsetExtensions
    {
        internal static double ToUnixTimeMilliseconds(this DateTimeOffset dt)
        {
            // The DateTime operand converts to an offset of zero. Fractional milliseconds are
            // kept, and instants before 1970 give negative values; for example,
            // 1970-01-01T00:00:01+02:00 gives -7199000.
            return (dt.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}
