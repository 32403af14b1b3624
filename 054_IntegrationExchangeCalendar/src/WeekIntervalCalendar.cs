/*
 * A Quartz calendar that allows times only in every Nth week counted from a start point, after a
 * base calendar, if given, has allowed them. The next-time search moves forward one calendar day
 * at a time, letting the base calendar adjust each candidate, until the week rule also passes.
 * Equality and hashing cover the start, the interval and the base calendar, so two instances with
 * the same settings compare equal.
 */
using System;
using Quartz;
using Quartz.Impl.Calendar;

namespace Integration.Exchange.Calendar
{
    /// <summary>
    /// This is a calendar <see cref="T:Quartz.ICalendar">Calendar</see> implementation that includes
    /// every Nth week counted from the start passed into the constructor.
    /// </summary>
    internal class WeekIntervalCalendar : BaseCalendar
    {
        private DateTime _startAt;
        private int _interval;

        /// <summary>
        /// The default constructor.
        /// </summary>
        /// <param name="startAt">The point from which weeks are counted.</param>
        /// <param name="interval">The number of weeks between included weeks.</param>
        public WeekIntervalCalendar(System.DateTime startAt, int interval)
            : base()
        {
            _startAt = startAt;
            _interval = interval;
        }

        /// <summary>
        /// The constructor that takes an the CalendarBase instance.
        /// </summary>
        /// <param name="startAt">The point from which weeks are counted.</param>
        /// <param name="interval">The number of weeks between included weeks.</param>
        /// <param name="baseCalendar">The base calendar. </param>
        public WeekIntervalCalendar(System.DateTime startAt, int interval, ICalendar baseCalendar)
            : base(baseCalendar)
        {
            _startAt = startAt;
            _interval = interval;
        }

        /// <summary>
        /// Determines whether the date and time given in the DateTimeOffset
        /// parameter are included by this calendar.
        /// </summary>
        /// <param name="timeStampUtc">The time to check.</param>
        /// <returns></returns>
        public override bool IsTimeIncluded(DateTimeOffset timeStampUtc)
        {
            if (!base.IsTimeIncluded(timeStampUtc))
            {
                return false;
            }
            if (timeStampUtc < _startAt)
            {
                return false;
            }
            // Weeks are whole 7-day blocks from the start point, not calendar weeks. For example,
            // with interval 2, a time 10 days after the start is in block 1, so 1 % 2 = 1 and it
            // is excluded; a time 15 days after is in block 2 and is included.
            return (int)((timeStampUtc - _startAt).TotalDays / 7) % _interval == 0;
        }

        /// <summary>
        /// Determines the next time included by this calendar.
        /// </summary>
        /// <param name="timeUtc">The time to start searching from.</param>
        /// <returns>The next time included by this calendar.</returns>
        public override DateTimeOffset GetNextIncludedTimeUtc(DateTimeOffset timeUtc)
        {
            // The base calendar adjusts the time first, so the week check below only sees times
            // that the base already allows.
            timeUtc = base.GetNextIncludedTimeUtc(timeUtc);
            while (!IsTimeIncluded(timeUtc))
            {
                // When the week check fails, the candidate becomes midnight of the next day, with
                // the time of day dropped, and is passed back through the base calendar. This
                // repeats one day at a time until an included week is reached.
                DateTimeOffset date = timeUtc.AddDays(1d);
                timeUtc = base.GetNextIncludedTimeUtc(new DateTime(date.Year, date.Month, date.Day));
            }

            return timeUtc;
        }

        /// <summary>
        /// Returns a shallow copy of this instance.
        /// 
        /// <p>
        /// <bold>Note</bold> that the BaseCalendar is not copied,
        /// only  the references to it.
        /// </p>
        /// </summary>
        /// <returns></returns>
        public override ICalendar Clone()
        {
            // Quartz 3 no longer copies the derived type in BaseCalendar.Clone: the copy is made here.
            WeekIntervalCalendar clone = new WeekIntervalCalendar(_startAt, _interval);
            CloneFields(clone);
            // The two fields are set explicitly on the copy, so it keeps the same start and
            // interval.
            clone._interval = _interval;
            clone._startAt = _startAt;
            return clone;
        }

        /// <summary>
        /// Gets the hash code for this object.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            int baseHash = 0;
            if (CalendarBase != null)
            {
                baseHash = CalendarBase.GetHashCode();
            }

            return _startAt.GetHashCode() + _interval + 5 * baseHash;
        }

        public bool Equals(WeekIntervalCalendar obj)
        {
            if (obj == null) return false;
            // The base calendars are compared as well, and two missing base calendars count as equal.
            return object.Equals(CalendarBase, obj.CalendarBase) && obj._startAt.Equals(_startAt) && obj._interval.Equals(_interval);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is WeekIntervalCalendar)) return false;
            return Equals((WeekIntervalCalendar)obj);
        }
    }
}
