/*
 * Converts between DateTimeOffset and the protobuf Timestamp at millisecond precision, using whole
 * Unix seconds plus milliseconds scaled to nanos. Sub-millisecond digits are lost and missing
 * fields read as zero. Example: nanos 1,500,000 yields 1 ms.
 */
namespace MyPhoneServer;

using global::MyPhone.Notifications;
using System;
using System.Runtime.CompilerServices;

internal static class TimestampExtensions
{
    public static Timestamp ToTimestamp(this DateTimeOffset dateTimeOffset)
    {
        return new Timestamp
        {
            seconds = dateTimeOffset.ToUnixTimeSeconds(),
            nanos = (dateTimeOffset.Millisecond * 1000000)
        };
    }
    public static DateTimeOffset ToDateTimeOffset(this Timestamp timestamp)
    {
        var seconds = timestamp.seconds ?? 0;
        var dateTimeOffset = DateTimeOffset.FromUnixTimeSeconds(seconds);
        var millis = (timestamp.nanos ?? 0) / 1000000;
        dateTimeOffset = dateTimeOffset.AddMilliseconds(millis);
        return dateTimeOffset;
    }
}
