/*
 * Converts a time into the given client time zone.
 */
namespace XAPI.Extensions;

using System;

internal static class DateTimeExtensions
{
    internal static DateTime ToClientTime(this DateTime dateTime, TimeZoneInfo clientZoneInfo)
    {
        return TimeZoneInfo.ConvertTime(dateTime, clientZoneInfo);
    }
}
