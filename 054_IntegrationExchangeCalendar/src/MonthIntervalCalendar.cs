/*
 * A Quartz calendar that allows times only in every Nth calendar month counted from the month of a
 * start point, after a base calendar, if given, has allowed them; the month counterpart of
 * WeekIntervalCalendar, used for monthly series repeating every n months.
 */
using System;
using Quartz;
using Quartz.Impl.Calendar;

namespace Integration.Exchange.Calendar
{
    internal class MonthIntervalCalendar : BaseCalendar
    {
        private DateTime _startAt;
        private int _interval;

        public MonthIntervalCalendar(DateTime startAt, int interval)
            : base()
        {
            _startAt = startAt;
            _interval = interval;
        }

        public MonthIntervalCalendar(DateTime startAt, int interval, ICalendar baseCalendar)
            : base(baseCalendar)
        {
            _startAt = startAt;
            _interval = interval;
        }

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
            // Months are calendar months (UTC) counted from the start's month: with interval 2, a
            // start in January includes January, March, May...
            var utc = timeStampUtc.UtcDateTime;
            var start = _startAt.ToUniversalTime();
            return ((utc.Year - start.Year) * 12 + utc.Month - start.Month) % _interval == 0;
        }

        public override DateTimeOffset GetNextIncludedTimeUtc(DateTimeOffset timeUtc)
        {
            timeUtc = base.GetNextIncludedTimeUtc(timeUtc);
            while (!IsTimeIncluded(timeUtc))
            {
                // The candidate becomes midnight of the first day of the next month and is passed
                // back through the base calendar.
                var next = timeUtc.UtcDateTime.AddMonths(1);
                timeUtc = base.GetNextIncludedTimeUtc(new DateTimeOffset(next.Year, next.Month, 1, 0, 0, 0, TimeSpan.Zero));
            }

            return timeUtc;
        }

        public override ICalendar Clone()
        {
            MonthIntervalCalendar clone = new MonthIntervalCalendar(_startAt, _interval);
            CloneFields(clone);
            clone._interval = _interval;
            clone._startAt = _startAt;
            return clone;
        }

        public override int GetHashCode()
        {
            int baseHash = 0;
            if (CalendarBase != null)
            {
                baseHash = CalendarBase.GetHashCode();
            }

            return _startAt.GetHashCode() + _interval + 5 * baseHash;
        }

        public bool Equals(MonthIntervalCalendar obj)
        {
            if (obj == null) return false;
            return object.Equals(CalendarBase, obj.CalendarBase) && obj._startAt.Equals(_startAt) && obj._interval.Equals(_interval);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is MonthIntervalCalendar)) return false;
            return Equals((MonthIntervalCalendar)obj);
        }
    }
}
