/*
 * Holds the node names, property names and date format shared by timer-task code, and the
 * recurrence kinds a task can have.
 */
namespace _torreLin.TaskScheduler;

internal static class TimerTaskConst
{
    internal const string NameNode = "name";
    internal const string DescNode = "description";
    internal const string RecurNode = "recur";
    internal const string IDNode = "id";
    internal const string StartAtNode = "startAt";
    internal const string TargetNode = "target";
    internal const string TaskTypeNode = "tasktype";
    internal const string DaysNode = "days";
    internal const string MonthsNode = "months";
    internal const string ConfPin = "pin";
    internal const string StatID = "idstat";
    internal const string FKIDDN = "fkiddn";
    /// <summary>
    /// HH is the 24-hour clock, so 1 PM is written as 13, not 01.
    /// </summary>
    internal const string DateTimeFormat = "yyyy/MM/dd HH:mm:ss";
    /// <summary>
    /// This evaluates to 60, and a ushort limits it to the range 0 to 65535.
    /// </summary>
    internal const ushort MaximumDelayInterval = 1 * 60;

    internal const string ResetQStatPropName = "RESET_STATS";

    internal const string QResetScheduledTasks = "QUEUESCHEDULEDTASKS";
    internal const string QResetScheduledTasksEn = "QUEUESCHEDULEDTASKSEN";

    internal const string TempConfDnPropName = "TEMPCONF";
    internal const string TempConfDnPropDescription = "Temporary property used to show that the parent dn conference should be deleted after the last call is removed";
}

/// <summary>
/// The values are fixed integers from 0 to 3, so a stored number maps back to the same kind.
/// </summary>
internal enum TimerTaskType
{
    OneTime = 0,
    Dayly = 1,
    Weekly = 2,
    Monthly =3
}
