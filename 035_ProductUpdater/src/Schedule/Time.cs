/*
 * Holds an hour and minute of day, checked on every set. Its text form H:M is used for storage,
 * and it has helpers that place it on a date or shift it by an offset.
 */
using System;

namespace ProductUpdater.Schedule;

public sealed class Time
{
    private byte _hour;
    private byte _minute;

    public Time()
    {
    }

    public Time(byte hour, byte minute)
    {
        Hour = hour;
        Minute = minute;
    }

    public byte Hour
    {
        get => _hour;
        set
        {
            // Hours run 0–23; a larger value throws, including when it comes through the
            // constructor or Parse.
            if (value > 23)
            {
                throw new ArgumentException();
            }

            _hour = value;
        }
    }

    public byte Minute
    {
        get => _minute;
        set
        {
            if (value > 59)
            {
                throw new ArgumentException();
            }

            _minute = value;
        }
    }

    public override string ToString()
    {
        // There is no zero padding, so 3:05 becomes 3:5, which Parse reads back as the same time.
        return _hour + ":" + _minute;
    }

    public static Time Parse(string str)
    {
        var parts = str.Split(':');
        if (parts.Length != 2)
        {
            throw new ArgumentException();
        }

        // byte.Parse throws on non-numeric parts or on values over 255; the setters then reject
        // hours and minutes out of range.
        return new Time(byte.Parse(parts[0]), byte.Parse(parts[1]));
    }

    public DateTime ApplyToDate(DateTime dateTime)
    {
        var result = dateTime.Date;
        result = result.AddHours(_hour);
        return result.AddMinutes(_minute);
    }

    public Time ApplyOffset(TimeSpan timeSpan)
    {
        // Today's date only lets DateTime carry the wrap: with -02:00, 1:30 becomes 23:30, and the
        // day is dropped.
        var dt = ApplyToDate(DateTime.Now) + timeSpan;
        return new Time((byte)dt.Hour, (byte)dt.Minute);
    }

    public override bool Equals(object? obj)
    {
        if (obj is not Time other) return false;

        return _hour.Equals(other.Hour) && _minute.Equals(other.Minute);
    }

    public override int GetHashCode()
    {
        // Equal times give equal sums, which keeps this consistent with Equals.
        return _hour + _minute;
    }
}
