/*
 * TimerTask describes one job parsed from an XML block or a Statistics record (id, name, start
 * time, type, recur interval, weekdays) plus the callback to run and its user state.
 * AddUpdateTasksInScheduler parses the XML, validates it, computes the first RunDate from the
 * current time and hands the task to the scheduler, which keys pending runs by RunDate and, after
 * each run, calls ComputeNextRunDate for the following one. Equality and hashing use only the ID,
 * so a rebuilt task with the same id is treated as the same task, and CheckAndUpdateTask copies
 * the new settings into the held instance and reports whether scheduling fields changed. Parse and
 * date errors are logged, giving a null task or leaving RunDate as last set rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GenericUtilsNet;
using LoggerNet;
using SOLLAVEX.Configuration;
using _torreLin.OtherTasks;

namespace _torreLin.TaskScheduler
{
    public class TimerTask : IComparable, IEquatable<TimerTask>, IDisposable
    {
        internal Guid ID { get; private set; }
        internal string Name { get; private set; }
        internal string Description { get; private set; }
        internal string Content { get; private set; }
        /// <summary>
        /// Passed as the second argument to Action; AddUpdateTasksInScheduler replaces the XML
        /// target text with its userState when that is not null.
        /// </summary>
        internal object UserState { get; private set; }
        internal TimerTaskType Type { get; private set; }
        /// <summary>
        /// Multiplier of the interval: days for daily tasks, weeks for weekly ones on following
        /// runs; 1 when the XML has no recur element.
        /// </summary>
        internal int Recur { get; private set; }
        /// <summary>
        /// Recurring types use only its time of day; a one-time task uses the full value, and a
        /// time-only startAt takes the date of the day it was parsed.
        /// </summary>
        internal DateTime StartAt { get; private set; }
        /// <summary>
        /// Weekday numbers as DayOfWeek counts them, 0 for Sunday to 6 for Saturday, matched in
        /// GetNextRunDateWeekly.
        /// </summary>
        internal List<int> Days { get; private set; }
        /// <summary>
        /// Next time the task should fire; null means no further run, as for a one-time task asked
        /// for its following run.
        /// </summary>
        public DateTimeOffset? RunDate { get; private set; }
        public Exception Exception { get { return exception; } }
        internal Action<TimerTask, object> Action { get; private set; }
        /// <summary>
        /// True when the scheduler already knew the task's id, false when AddUpdateTask added it as
        /// new.
        /// </summary>
        internal bool Updated { get; set; }
        internal object Tag { get; set; }

        private readonly ITaskScheduler _taskScheduler;
        /// <summary>
        /// Written by the scheduler through Interlocked.Exchange when Action throws, read through
        /// Exception, and cleared when CheckAndUpdateTask finds a scheduling change.
        /// </summary>
        internal Exception exception;

        public TimerTask(ITaskScheduler taskScheduler)
        {
            _taskScheduler = taskScheduler;
        }

        /// <summary>
        /// getNextRunDate false asks for the first run, which may still be today, while true asks
        /// for the run after one that just happened; the time of day is aligned to StartAt first,
        /// then the type picks the date.
        /// </summary>
        internal void ComputeNextRunDate(DateTimeOffset currentDateTime, bool getNextRunDate)
        {
            try
            {
                bool isTaskTrigToday = false;
                // Whether today's start is still ahead is checked only for a first run; for a
                // following run it stays false so the date always moves forward.
                if (!getNextRunDate)
                {
                    isTaskTrigToday = IsTaskTrigToday(currentDateTime);
                }

                // Alignment comes after IsTaskTrigToday, which needs the unaltered time of day.
                if (currentDateTime.Hour != StartAt.Hour || currentDateTime.Minute != StartAt.Minute || currentDateTime.Second != StartAt.Second)
                {
                    currentDateTime = Utils.ChangeTime(currentDateTime, StartAt.Hour, StartAt.Minute, StartAt.Second);
                }

                switch (Type)
                {
                    case TimerTaskType.OneTime:
                        // A one-time task runs once at its full StartAt; asking for a following
                        // run gives null, which ends it.
                        RunDate = getNextRunDate ? null : StartAt;
                        return;
                    case TimerTaskType.Dayly:
                        // Example with StartAt 08:00 and Recur 1: a first run computed at 07:30
                        // gives today 08:00, while at 09:00 IsTaskTrigToday is false and it gives
                        // tomorrow 08:00.
                        if (!getNextRunDate && isTaskTrigToday)
                        {
                            RunDate = currentDateTime;
                        }
                        else
                        {
                            // Recur 2 adds 48 hours, so a task at 08:00 runs every other day.
                            RunDate = currentDateTime.AddHours(24 * Recur);
                        }

                        break;
                    case TimerTaskType.Weekly:
                        RunDate = GetNextRunDateWeekly(currentDateTime, true, isTaskTrigToday, getNextRunDate);
                        break;
                    case TimerTaskType.Monthly:
                        RunDate = GetNextRunDateMonthly(currentDateTime, isTaskTrigToday, getNextRunDate);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while computing next run date for Timer Task: {0}", ToString());
                Log.Exception(ex);
            }

            // Only a computed RunDate is aligned again to StartAt's time and logged; a null one is
            // reported as an error by IsValidRunTime.
            if (IsValidRunTime())
            {
                if (RunDate.Value.Hour != StartAt.Hour || RunDate.Value.Minute != StartAt.Minute || RunDate.Value.Second != StartAt.Second)
                {
                    RunDate = Utils.ChangeTime(RunDate.Value, StartAt.Hour, StartAt.Minute, StartAt.Second);
                }

                Log.Info("ComputeNextRunDate. runDate={0}", RunDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            }
        }

        /// <summary>
        /// Returns true only when a scheduling field changed: type, recur, start, run date or days;
        /// name, description, user state, content and tag are copied every time but never count as
        /// a change.
        /// </summary>
        internal bool CheckAndUpdateTask(TimerTask task)
        {
            bool updated = false;

            Name = task.Name;
            Description = task.Description;
            UserState = task.UserState;

            if (Type != task.Type)
            {
                updated = true;
                Type = task.Type;
            }

            if (Recur != task.Recur)
            {
                Recur = task.Recur;
                updated = true;
            }

            if (StartAt != task.StartAt)
            {
                StartAt = task.StartAt;
                updated = true;
            }

            if (RunDate != task.RunDate)
            {
                RunDate = task.RunDate;
                updated = true;
            }

            if (updated)
            {
                if (task.Days != null)
                {
                    Days = new List<int>(task.Days);
                }
            }
            else
            {
                // With no other change, days decide alone: null on one side only, or lists
                // differing in content or order, such as [1,3] against [3,1], count as a change;
                // the list is copied so the two tasks do not share it.
                if ((Days == null && task.Days != null) ||
                    (Days != null && task.Days == null) ||
                    (Days != null && !Days.SequenceEqual(task.Days)))
                {
                    if (task.Days == null)
                    {
                        Days = null;
                    }
                    else
                    {
                        Days = new List<int>(task.Days);
                    }

                    updated = true;
                }
            }

            if (updated)
            {
                // A change clears the last error from Action, so Exception refers to the new
                // settings only.
                exception = null;
            }

            Content = task.Content;
            Tag = task.Tag;

            return updated;
        }

        /// <summary>
        /// Removes the task from the scheduler it was built with; false means it had no pending run
        /// there.
        /// </summary>
        public bool Cancel()
        {
            return _taskScheduler.Remove(this);
        }

        public override string ToString()
        {
            return string.Format("Timer Task: Name: {0} Description: {1}\r\nStartAt:{2}\r\nContent: {3}", Name, Description, StartAt.ToString("HH:mm:ss"), Content);
        }

        #region IComparable implementation

        /// <summary>
        /// Tasks with a RunDate come before those without, and a later RunDate before an earlier
        /// one, because the comparison runs from other to this; an object that is not a TimerTask
        /// compares as -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is not TimerTask other)
                return -1;

            int result = other.RunDate.HasValue.CompareTo(RunDate.HasValue);
            if (result == 0)
            {
                if (RunDate.HasValue)
                {
                    return other.RunDate.Value.CompareTo(RunDate.Value);
                }
            }

            return result;

        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Nothing to release; the scheduler's Remove calls it before unscheduling.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        #region IEquatable implementation

        /// <summary>
        /// Equality by ID alone, matching GetHashCode, lets the scheduler's IndexOfValue find a
        /// task by id.
        /// </summary>
        public bool Equals(TimerTask other)
        {
            return ID == other.ID;
        }

        public override bool Equals(object obj)
        {
            if (obj is TimerTask other)
                return other.ID == ID;

            // Objects that are not a TimerTask fall back to reference equality.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        #endregion

        /// <summary>
        /// Returns the task built from the XML, or null when there is no root, validation rejects
        /// it, or parsing throws; for an id the scheduler already holds, the returned object is not
        /// the instance the scheduler keeps.
        /// </summary>
        public static TimerTask AddUpdateTasksInScheduler(ITaskScheduler taskScheduler, string xmlTask, Action<TimerTask, object> taskAction, object userState)
        {
            // A null action throws before the try, so it reaches the caller instead of being
            // logged.
            ArgumentNullException.ThrowIfNull(taskAction, nameof(taskAction));

            TimerTask newTask = null;
            try
            {
                Log.Debug("Building Timer task from xml task: {0}", xmlTask);
                var xDoc = SafeXDocument.Parse(xmlTask);
                if (xDoc.Root == null)
                    return null;

                newTask = CreteTimerTask(taskScheduler, xDoc.Root, xmlTask);

                if (newTask != null)
                {
                    newTask.Action = taskAction;
                    // A null userState keeps the XML target text as user state.
                    if (userState != null)
                        newTask.UserState = userState;

                    // DateTime.Now becomes a DateTimeOffset with the local offset; false asks for
                    // the first run, which may be today.
                    newTask.ComputeNextRunDate(DateTime.Now, false);

                    // AddUpdateTask returns true only for an id it did not hold.
                    if (!taskScheduler.AddUpdateTask(newTask))
                    {
                        newTask.Updated = true;
                    }
                    else
                    {
                        newTask.Updated = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while building a timer task from the following xml:{0}", xmlTask);
                Log.Exception(ex);
            }
            return newTask;
        }

        /// <summary>
        /// Reads the root's child elements: id (a Guid), name, optional description, target and
        /// recur, startAt, tasktype, and days with one child per weekday; a missing id, name,
        /// startAt or tasktype is logged and gives null.
        /// </summary>
        private static TimerTask CreteTimerTask(ITaskScheduler taskScheduler, XElement timerTaskNode, string xmlContent)
        {
            TimerTask task = new TimerTask(taskScheduler);
            //Task ID
            XElement node = timerTaskNode.Element("id");
            if (node != null)
            {
                // new Guid throws on malformed text, which AddUpdateTasksInScheduler catches and
                // logs.
                task.ID = new Guid(node.Value);
            }
            else
            {
                Log.Error("Could not create TimerTask from XML \r\n: {0} \r\n\r\n because the ID id missing", timerTaskNode.ToString());
                return null;
            }

            //Task Name
            node = timerTaskNode.Element("name");
            if (node != null)
            {
                task.Name = node.Value;
            }
            else
            {
                Log.Error("Could not create TimerTask from XML \r\n: {0} \r\n\r\n because the Name missing", timerTaskNode.ToString());
                return null;
            }

            //Task Description
            node = timerTaskNode.Element("description");
            if (node != null)
            {
                task.Description = node.Value;
            }

            //Task Target
            node = timerTaskNode.Element("target");
            if (node != null)
            {
                task.UserState = node.Value;
            }

            //Task Recur
            node = timerTaskNode.Element("recur");
            if (node != null)
            {
                task.Recur = Utils.StringToInt(node.Value);
            }
            else
            {
                task.Recur = 1;
            }

            node = timerTaskNode.Element("startAt");
            if (node != null)
            {
                // A time-only value such as 08:30:00 is tried first; otherwise the yyyy/MM/dd
                // HH:mm:ss form is required, and a mismatch throws.
                if (!DateTime.TryParseExact(node.Value, "HH:mm:ss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowWhiteSpaces, out DateTime timeOnlyValue))
                {
                    task.StartAt = DateTime.ParseExact(node.Value, "yyyy/MM/dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowWhiteSpaces);
                }
                else
                {
                    task.StartAt = timeOnlyValue;
                }
            }
            else
            {
                Log.Error("Could not create TimerTask from XML \r\n: {0} \r\n\r\n because StartAt is missing", timerTaskNode.ToString());
                return null;
            }

            //Task Trigger type
            node = timerTaskNode.Element("tasktype");
            if (node != null)
            {
                task.Type = (TimerTaskType)Utils.StringToInt(node.Value);
            }
            else
            {
                Log.Error("Could not create TimerTask from XML \r\n: {0} \r\n\r\n because TYPE is missing", timerTaskNode.ToString());
                return null;
            }

            //Task days
            node = timerTaskNode.Element("days");
            // A days element without children is treated as missing; weekly tasks need days, other
            // types may have none.
            if (node != null && node.Elements().Any())
            {
                task.Days = new List<int>();
                foreach (XElement item in node.Elements())
                {
                    task.Days.Add(Utils.StringToInt(item.Value));
                }

                if (task.Days.Count == 0)
                {
                    Log.Error("Could not create TimerTask from XML \r\n: {0} \r\n\r\n because days are missing is missing", timerTaskNode.ToString());
                    return null;
                }
            }
            else if (task.Type == TimerTaskType.Weekly)
            {
                Log.Error("Could not create TimerTask from XML \r\n: {0} \r\n\r\n because days are missing is missing", timerTaskNode.ToString());
                return null;
            }

            // The whole XML text is kept, so SollavexTasksController can detect edits by comparing
            // strings.
            task.Content = xmlContent;
            if (!IsValidTask(task))
                return null;

            Log.Info("Timer task is created: {0}", task);

            return task;
        }

        /// <summary>
        /// Builds a task from a Statistics record whose keys are lower case, hence "startat";
        /// idstat, name and startat are required, only the full date format is accepted, weekly and
        /// monthly types are refused, a missing tasktype leaves the type at its default, and the
        /// record is kept in Tag.
        /// </summary>
        private static TimerTask CreteTimerTask(ITaskScheduler taskScheduler, Statistics taskStat)
        {
            TimerTask task = new TimerTask(taskScheduler);
            //Task ID
            if (taskStat.Content.ContainsKey("idstat"))
            {
                task.ID = new Guid(taskStat["idstat"]);
            }
            else
            {
                Log.Error("Could not create TimerTask from Statistics: {0} because the ID id missing", taskStat);
                return null;
            }

            //Task Name
            if (taskStat.Content.ContainsKey("name"))
            {
                task.Name = taskStat["name"];
            }
            else
            {
                Log.Error("Could not create TimerTask from Statistics: {0} because the Name missing", taskStat);
                return null;
            }

            //Task Description
            if (taskStat.Content.ContainsKey("description"))
            {
                task.Description = taskStat["description"];
            }

            //Task Target
            if (taskStat.Content.ContainsKey("target"))
            {
                task.UserState = taskStat["target"];
            }

            //Task Recur
            if (taskStat.Content.ContainsKey("recur"))
            {
                task.Recur = Utils.StringToInt(taskStat["recur"]);
            }
            else
            {
                task.Recur = 1;
            }

            if (taskStat.Content.ContainsKey("startAt".ToLowerInvariant()))
            {
                task.StartAt = DateTime.ParseExact(taskStat["startAt".ToLowerInvariant()], "yyyy/MM/dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowWhiteSpaces);
            }
            else
            {
                Log.Error("Could not create TimerTask from Statistics: {0} because StartAt is missing", taskStat);
                return null;
            }

            //Task Trigger type
            if (taskStat.Content.ContainsKey("tasktype"))
            {
                task.Type = (TimerTaskType)Utils.StringToInt(taskStat["tasktype"]);
            }

            //for statistics we only allow one time tasks
            if (task.Type == TimerTaskType.Monthly || task.Type == TimerTaskType.Weekly)
            {
                Log.Error("Could not create TimerTask from Statistics: {0} because statistics supports only OneTime tasks", taskStat);
                return null;
            }

            task.Content = taskStat.ToString();
            if (!IsValidTask(task))
                return null;

            task.Tag = taskStat;
            return task;
        }

        /// <summary>
        /// Rejects one-time tasks starting more than 60 seconds in the past: a start at 10:00:00
        /// checked at 10:00:50 passes, but at 10:01:30 fails; recurring tasks always pass.
        /// </summary>
        private static bool IsValidTask(TimerTask task)
        {
            if (task.Type == TimerTaskType.OneTime)
            {
                //check if the start time is valid
                if (task.StartAt < DateTime.Now.AddSeconds(-60))
                {
                    Log.Trace("Ignore task because Start time is invalid. Task: {0}", task.Content);
                    return false;
                }
            }

            return true;
        }

        private bool IsValidRunTime()
        {
            if (!RunDate.HasValue)
            {
                Log.Error("The next computed RUN TIME for Timer trigger: {0} of TYPE: {1} is invalid", ToString(), Type);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scans from today, or tomorrow, up to Saturday for a day in Days, then wraps from Sunday
        /// up to today; null only when Days holds no value from 0 to 6.
        /// </summary>
        private DateTimeOffset? GetNextRunDateWeekly(DateTimeOffset currentDateTime, bool useRecur, bool isTaskTrigToday, bool getNextRunDate)
        {
            // For a following run with Recur 2, the base moves 7 days ahead before the day
            // search.
            if (getNextRunDate && useRecur && Recur > 1)
            {
                currentDateTime = currentDateTime.AddDays(7 * (Recur - 1));
            }

            ushort days = (ushort)currentDateTime.DayOfWeek;

            int start;
            if (!getNextRunDate && isTaskTrigToday)
            {
                // Today counts only for a first run whose start time is still ahead.
                start = days;
            }
            else
            {
                start = days + 1;
            }

            for (int i = start; i <= (int)DayOfWeek.Saturday; i++)
            {
                if (Days.Contains(i))
                {
                    // On a Wednesday (3) with Days {1,5}, a following run starts the scan at 4 and
                    // finds Friday, 2 days later.
                    return currentDateTime.AddDays(i - days);
                }
            }

            for (int i = 0; i <= days; i++)
            {
                if (Days.Contains(i))
                {
                    // On a Wednesday (3) with Days {1}, the wrap finds Monday at 7 - 3 + 1 = 5
                    // days later; a set holding only today's day gives 7 days.
                    return currentDateTime.AddDays(7 - days + i);
                }
            }

            return null;
        }

        /// <summary>
        /// Takes the first day of the current month at the same time of day; from the 15th at 08:00
        /// the result is the 1st of the next month at 08:00.
        /// </summary>
        private static DateTimeOffset GetNextRunDateMonthly(DateTimeOffset currentDateTime, bool isTaskTrigToday, bool getNextRunDate)
        {
            DateTimeOffset runDate = new(currentDateTime.Year, currentDateTime.Month, 1, currentDateTime.Hour, currentDateTime.Minute, currentDateTime.Second, currentDateTime.Offset);
            if (runDate >= currentDateTime && !getNextRunDate && isTaskTrigToday)
                return runDate;

            return runDate.AddMonths(1);
        }

        /// <summary>
        /// True when the current time of day is before StartAt's, e.g. 07:30 against 08:00, meaning
        /// today's run is still ahead.
        /// </summary>
        private bool IsTaskTrigToday(DateTimeOffset currentDate)
        {
            return currentDate.TimeOfDay < StartAt.TimeOfDay;
        }
    }
}
