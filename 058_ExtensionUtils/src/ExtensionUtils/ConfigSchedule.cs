/*
 * Holds one schedule for resetting queue statistics (frequency, a single weekday and a time of
 * day) and converts it to and from a small task XML. ToXML writes the id the instance was created
 * or parsed with, so parsing and then serializing keeps the task's id.
 */
using GenericUtilsNet;
using System.Globalization;
using System.Xml.Linq;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

public record ConfigSchedule
{
    /// <summary>
    /// A new id is made for each new instance. Record equality compares this field too, so two
    /// schedules with the same values differ unless one was parsed from the other's XML.
    /// </summary>
    private Guid _taskId = Guid.NewGuid();

    public ConfigSchedule()
    {
        Day = DayOfWeek.Monday;
        TimeAt = DateTime.Now.TimeOfDay;
        Frequency = ResetQueueStatisticsFrequency.Daily;
    }

    ///<summary>Schedule type</summary>
    public ResetQueueStatisticsFrequency Frequency { get; set; }

    ///<summary>Day of the week</summary>
    public DayOfWeek Day { get; set; }

    ///<summary>Time at which the configuration should be applied</summary>
    public TimeSpan TimeAt { get; set; }

    /// <summary>
    /// Serializes the schedule as xml for the specified task (<paramref name="name"/>) and target (<paramref name="target"/>).
    /// </summary>
    /// <param name="name">Task name.</param>
    /// <param name="target">Task target.</param>
    /// <returns>XML in string format.</returns>
    public string ToXML(string name, string target)
    {
        var doc = new XDocument();

        var task = new XElement("task");
        task.Add(new XElement("id", _taskId));
        task.Add(new XElement("name", name));
        task.Add(new XElement("description", $"Reseting of queue statistics for Queue: {name}"));
        task.Add(new XElement("target", target));
        // Only the hours, minutes and seconds parts are written; 9 h 5 min gives "09:05:00".
        task.Add(new XElement("startAt", TimeAt.ToString(@"hh\:mm\:ss")));
        task.Add(new XElement("tasktype", (int)Frequency));

        // Only the single Day is written, as its numeric value; Monday becomes 1.
        var days = new XElement("days", new XElement("day", (int)Day));

        task.Add(days);
        doc.Add(task);

        return doc.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Parses and creates a new <see cref="ConfigSchedule"/> by <paramref name="xml" /> XML in string format.
    /// </summary>
    /// <param name="xml">String with XML formated schedule.</param>
    /// <returns>New <see cref="ConfigSchedule"/></returns>
    public static ConfigSchedule ParseXML(string xml)
    {
        // The root element's name is not checked; only its children are read.
        var root = SafeXDocument.Parse(xml).Root ?? throw new Exception("root required");

        var timeString = root.Element("startAt")?.Value ?? throw new Exception("startAt required");
        var timeAt = DateTime.Now.TimeOfDay;
        // A failed TryParseExact overwrites timeAt with zero, so when neither format matches, the
        // start time becomes 00:00:00 rather than the current time. The second format keeps only
        // the time of day from a full date-time string.
        if (!TimeSpan.TryParseExact(timeString, @"hh\:mm\:ss", DateTimeFormatInfo.InvariantInfo, out timeAt))
        {
            if (DateTime.TryParseExact(timeString, @"yyyy/MM/dd HH\:mm\:ss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeLocal, out var date))
                timeAt = date.TimeOfDay;
        }
        var days = root.Element("days") ?? throw new Exception("days required");

        return new ConfigSchedule
        {
            _taskId = Guid.Parse(root.Element("id")?.Value ?? throw new Exception("id required")),
            TimeAt = timeAt,
            Frequency = (ResetQueueStatisticsFrequency)int.Parse(root.Element("tasktype")?.Value ?? throw new Exception("tasktype required")),
            Day = days.Elements("day").Select(x => (DayOfWeek)int.Parse(x.Value)).FirstOrDefault()
        };
    }
}
