/*
 * Pairs a schedule category with its options, with value equality over both parts.
 */
using System;

namespace ProductUpdater.Schedule;

public class ScheduledOptionsForCategory
{
    public ScheduledOptionsForCategory(ScheduleCategory key, ScheduleOptions value)
    {
        Key = key;
        Value = value;
    }

    public ScheduleCategory Key { get; set; }
    public ScheduleOptions Value { get; set; }

    public override bool Equals(object obj)
    {
        if (obj is not ScheduledOptionsForCategory role)
        {
            return false;
        }

        return Key.Equals(role.Key) && Value.Equals(role.Value);
    }

    public override int GetHashCode()
    {
        // Hashing uses the key alone, which stays consistent with Equals because equal pairs
        // always share a key.
        return Key.GetHashCode();
    }
}
