/*
 * Stores the update schedule as one XML string in a phone system parameter and turns it back into
 * per-category options. Reading keeps only the categories listed as actual and fills any missing
 * ones from built-in defaults. It falls back to all defaults when the parameter is empty or is not
 * XML. Phone system notifications for that parameter are passed on as this class's own Updated
 * event, which ScheduledUpdateService uses to rebuild its trigger.
 */
using ExtensionUtils;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SOLLAVEX.Configuration;

namespace ProductUpdater.Schedule;

internal class UpdateScheduleRepository : IUpdateScheduleRepository, IDisposable
{
    private const string ScheduleOptionsParamName = "UPDATE_SCHEDULE_OPTIONS";

    private const string XmlOptionsNode = "Options";
    private const string XmlScheduleType = "ScheduleType";
    private const string XmlOptionsScheduleEnabled = "ScheduleEnabled";
    private const string XmlOptionsScheduleTime = "ScheduleTime";
    private const string XmlOptionsScheduleInterval = "ScheduleInterval";
    private const string XmlOptionsScheduleDays = "ScheduleDays";

    /// <summary>
    /// Only these categories are read back from XML; any others in the stored document,
    /// GeneralCheck included, are skipped.
    /// </summary>
    private static readonly ImmutableArray<ScheduleCategory> ActualCategories = [ScheduleCategory.UpdatesPbx];

    private readonly IPhoneSystem _phoneSystemAccessor;

    public event EventHandler<ScheduleChangedNotificationEventArgs> Updated;

    public UpdateScheduleRepository(IPhoneSystem phoneSystemAccessor)
    {
        _phoneSystemAccessor = phoneSystemAccessor;
        // Stays subscribed for the repository's lifetime; Dispose removes the handler.
        _phoneSystemAccessor.Updated += PhoneSystem_Updated;
    }

    public void Dispose()
    {
        _phoneSystemAccessor.Updated -= PhoneSystem_Updated;
    }

    private void PhoneSystem_Updated(object sender, NotificationEventArgs e)
    {
        try
        {
            // The cast runs only for PARAMETER notifications. A failing cast, and any exception
            // from Updated subscribers, is swallowed so it never reaches the phone system's
            // notifier.
            if (e.EntityName == "PARAMETER" && ((Parameter)e.ConfObject).Name == ScheduleOptionsParamName)
            {
                Updated?.Invoke(this, new ScheduleChangedNotificationEventArgs(null));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// For the default PBX options this produces e.g. &lt;Options&gt;&lt;UpdatesPbx
    /// ScheduleType="Daily" ScheduleEnabled="false" ScheduleDays="Sunday" ScheduleTime="3:0"
    /// /&gt;&lt;/Options&gt;.
    /// </summary>
    public static string ScheduleOptionsToXml(AutoUpdateSchedule schedule)
    {
        var doc = new XDocument();
        var root = new XElement(XmlOptionsNode);

        doc.Add(root);

        foreach (var keyValue in schedule.Options)
        {
            root.Add(ScheduleOptionsToXml(keyValue.Key, keyValue.Value));
        }

        return doc.ToString(SaveOptions.DisableFormatting);
    }

    private static XElement ScheduleOptionsToXml(ScheduleCategory category, ScheduleOptions options)
    {
        // The category name becomes the element name, which ScheduleOptionsFromXml parses back
        // with Enum.TryParse.
        var element = new XElement(category.ToString());

        element.Add(new XAttribute(XmlScheduleType, options.ScheduleType));
        element.Add(new XAttribute(XmlOptionsScheduleEnabled, options.Enabled));

        switch (options.ScheduleType)
        {
            case ScheduleType.None:
                {
                    break;
                }
            case ScheduleType.Interval:
                {
                    // The g format with invariant culture gives e.g. 2:00:00 for two hours, which
                    // TimeSpan.Parse in OptionsFromXml reads back.
                    element.Add(new XAttribute(XmlOptionsScheduleInterval, options.Interval.ToString("g", CultureInfo.InvariantCulture)));
                    break;
                }
            case ScheduleType.Daily:
            case ScheduleType.Monthly:
                {
                    element.Add(new XAttribute(XmlOptionsScheduleDays, string.Join(",", options.Days.Select(d => d.ToString()))));
                    element.Add(new XAttribute(XmlOptionsScheduleTime, options.Time.ToString()));
                    break;
                }
            default:
                {
                    // Any other type value aborts the whole write.
                    throw new ArgumentException("ScheduleType invalid");
                }
        }

        return element;
    }

    private static bool IsCategoryActual(ScheduleCategory category)
    {
        return ActualCategories.Contains(category);
    }

    private static IEnumerable<ScheduledOptionsForCategory> ScheduleOptionsFromXml(XDocument doc)
    {
        // A null document, which comes from an empty or unparseable parameter, takes the
        // all-defaults branch.
        var rootNode = doc?.Root;

        if (rootNode != null)
        {
            var remainingActualCategories = ActualCategories.ToList();

            foreach (var node in rootNode.Elements())
            {
                // Unknown element names and categories that are not actual are skipped; a category
                // that appears twice is yielded twice.
                if (Enum.TryParse<ScheduleCategory>(node.Name.LocalName, out var cat) && IsCategoryActual(cat))
                {
                    remainingActualCategories.Remove(cat);
                    var value = OptionsFromXml(node);

                    yield return new ScheduledOptionsForCategory(cat, value);
                }
            }

            // Defaults are added only for actual categories the XML lacked, so a document without
            // UpdatesPbx still yields its default.
            if (remainingActualCategories.Count > 0)
            {
                foreach (var def in GetDefaultScheduleOptions())
                {
                    if (remainingActualCategories.Contains(def.Key))
                    {
                        yield return def;
                    }
                }
            }
        }
        else
        {
            // Here GeneralCheck is yielded too, because no category filtering applies.
            foreach (var def in GetDefaultScheduleOptions())
            {
                yield return def;
            }
        }
    }

    private static ScheduleOptions OptionsFromXml(XElement element)
    {
        // A missing ScheduleType attribute or an unknown name throws. ReadSchedule forces this
        // iterator with ToArray, so the exception leaves ReadSchedule.
        var type = Enum.Parse<ScheduleType>(element.Attribute(XmlScheduleType).Value);

        ScheduleOptions options;

        switch (type)
        {
            case ScheduleType.None:
                {
                    options = new ScheduleOptions();
                    break;
                }
            case ScheduleType.Interval:
                {
                    options = new ScheduleOptions(TimeSpan.Parse(element.Attribute(XmlOptionsScheduleInterval).Value, CultureInfo.InvariantCulture));
                    break;
                }
            case ScheduleType.Daily:
            case ScheduleType.Monthly:
                {
                    var time = Time.Parse(element.Attribute(XmlOptionsScheduleTime).Value);
                    // Days are parsed by name, e.g. Monday,Friday; an unknown name throws when the
                    // constructor adds the days.
                    var days = element.Attribute(XmlOptionsScheduleDays).Value.Split(',').Select(d => Enum.Parse<DayOfWeek>(d));
                    options = new ScheduleOptions(type, days, time);
                    break;
                }
            default:
                {
                    throw new ArgumentException("ScheduleType invalid");
                }
        }

        var enabledVal = element.Attribute(XmlOptionsScheduleEnabled)?.Value;

        // A missing attribute means disabled; any value other than true or false, in any case,
        // throws.
        options.Enabled = enabledVal == null ? false : bool.Parse(enabledVal);

        return options;
    }

    public static IEnumerable<ScheduledOptionsForCategory> GetDefaultScheduleOptions()
    {
        yield return new ScheduledOptionsForCategory(ScheduleCategory.GeneralCheck, new ScheduleOptions(TimeSpan.FromHours(2)) { Enabled = true });
        // PBX installs default to disabled, on Sundays at 3:00.
        yield return new ScheduledOptionsForCategory(ScheduleCategory.UpdatesPbx, new ScheduleOptions(ScheduleType.Daily, [DayOfWeek.Sunday], new Time(3, 0)) { Enabled = false });
    }

    public AutoUpdateSchedule ReadSchedule()
    {
        var optionsValue = _phoneSystemAccessor.GetParameterValue(ScheduleOptionsParamName);

        XDocument doc = null;
        try
        {
            // Parse errors are swallowed, so a damaged value falls back to defaults instead of
            // failing.
            doc = string.IsNullOrEmpty(optionsValue) ? null : GenericUtilsNet.SafeXDocument.Parse(optionsValue);
        }
        catch
        {
        }

        var data = new AutoUpdateSchedule()
        {
            Options = ScheduleOptionsFromXml(doc).ToArray()
        };

        // When the accessor's hosted check returns true, PBX updates are reported as enabled
        // whatever is stored. The change is made only on the returned object and is never written
        // back.
        if (_phoneSystemAccessor.IsHosted3CX())
        {
            foreach (var item in data.Options.Where(x => x.Key == ScheduleCategory.UpdatesPbx))
            {
                item.Value.Enabled = true;
            }
        }

        return data;
    }

    public void WriteSchedule(AutoUpdateSchedule schedule)
    {
        // Writes the whole document, replacing every stored category.
        var optionsValue = ScheduleOptionsToXml(schedule);

        _phoneSystemAccessor.SetParameter(ScheduleOptionsParamName, optionsValue);
    }
}
