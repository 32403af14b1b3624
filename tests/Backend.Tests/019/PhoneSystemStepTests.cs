/*
 * Drives flow components one at a time against the live phone-system configuration and checks both
 * the components' output properties and the stored objects they change. Each test builds a
 * TestFlow from the shared fixture's module, creates components through it and starts them with
 * Run. Objects made in the configuration get random numbers or GUID-based names so repeated runs
 * don't collide. Where a test creates configuration objects, they are deleted in a finally block,
 * so a failed assertion still leaves the store as it was found.
 */
using CallFlow.CFD;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part019;

/// <summary>
/// The steps over the phone system's configuration (parameters, DN properties, extension and queue
/// status) and the flow's own steps (variables, CSV text, files).
/// </summary>
public class PhoneSystemStepTests(CfdHostFixture host) : IClassFixture<CfdHostFixture>
{
    /// <summary>
    /// Every component is started with the same flow's timer, variables, temp files and prompts, so
    /// a value one step writes into flow.Variables is seen by the next step run through this
    /// helper. The returned task carries any exception the step throws, which is how the error
    /// cases are asserted.
    /// </summary>
    private static Task<EventResults> Run(TestFlow flow, AbsComponent component) => component.Start(flow.Timer, flow.Variables, flow.TempFiles, flow.Prompts);

    // Job: a global parameter and a DN property set by one step and read back by the other.
    [Fact]
    public async Task Property_steps_set_and_read_parameters_and_dn_properties()
    {
        using var flow = new TestFlow(host.Module);
        var tenant = PhoneSystem.Root.GetTenant();
        // The prefix '19' plus a six-digit random number gives an eight-digit extension number
        // from 19100000 to 19999998 (the upper bound of Next is exclusive). For example, 482113
        // gives 19482113.
        var number = "19" + Random.Shared.Next(100000, 999999);
        var extension = tenant.CreateExtension(number);
        extension.Save();
        // Eight upper-case hex characters from a new GUID make the parameter name unique per run,
        // so a leftover from an earlier run can't satisfy the read-back.
        var name = "CFD_TEST_" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        try
        {
            var setGlobal = flow.Create<SollavexSetGlobalPropertyComponent>("set global");
            setGlobal.PropertyName = name;
            // The set step takes its value through a handler delegate and its name as a plain
            // property. The get step below supplies its name through a handler instead, so both
            // ways of giving input are exercised.
            setGlobal.PropertyValueHandler = () => "night";
            await Run(flow, setGlobal);
            var getGlobal = flow.Create<SollavexGetGlobalPropertyComponent>("get global");
            getGlobal.PropertyNameHandler = () => name;
            await Run(flow, getGlobal);
            Assert.Equal("night", getGlobal.PropertyValue);

            var setDn = flow.Create<SollavexSetDnPropertyComponent>("set dn");
            setDn.ExtensionHandler = () => number;
            setDn.PropertyName = "CFD_LANGUAGE";
            setDn.PropertyValue = "de";
            await Run(flow, setDn);
            // The property is read straight from the configuration rather than through the get
            // step, so the set step is checked on its own before the get step is relied on.
            Assert.Equal("de", PhoneSystem.Root.GetDNByNumber(number).GetPropertyValue("CFD_LANGUAGE"));
            var getDn = flow.Create<SollavexGetDnPropertyComponent>("get dn");
            getDn.Extension = number;
            getDn.PropertyName = "CFD_LANGUAGE";
            await Run(flow, getDn);
            Assert.Equal("de", getDn.PropertyValue);

            // This number has eleven digits, outside the eight-digit range used above, so no
            // extension created here can match it. The error text must match exactly.
            getDn.Extension = "19000000000";
            var error = await Assert.ThrowsAsync<Exception>(() => Run(flow, getDn));
            Assert.Equal("DN '19000000000' could not be found.", error.Message);
        }
        finally
        {
            // The null-conditional calls skip an object that is not there when cleanup runs.
            PhoneSystem.Root.GetParameterByName(name)?.Delete();
            PhoneSystem.Root.GetDNByNumber(number)?.Delete();
        }
    }

    // Job: an extension's status is its forwarding profile; an unknown profile name is refused.
    [Fact]
    public async Task Extension_status_steps_switch_and_read_the_current_profile()
    {
        using var flow = new TestFlow(host.Module);
        var number = "19" + Random.Shared.Next(100000, 999999);
        var extension = PhoneSystem.Root.GetTenant().CreateExtension(number);
        extension.Save(); // profiles Available (current), Away, Out of office
        try
        {
            var set = flow.Create<SollavexSetExtensionStatusComponent>("set status");
            set.Extension = number;
            // The status is given as 'away' in lower case but read back as 'Away'. The step
            // therefore matches the profile name without regard to case, and the stored name keeps
            // its own spelling.
            set.ExtensionStatusHandler = () => "away";
            await Run(flow, set);
            var get = flow.Create<SollavexGetExtensionStatusComponent>("get status");
            get.ExtensionHandler = () => number;
            await Run(flow, get);
            Assert.Equal("Away", get.ExtensionStatus);
            // The DN found by number is cast to Extension to reach CurrentProfile. This checks the
            // stored profile and not only the get step's output.
            Assert.Equal("Away", ((Extension)PhoneSystem.Root.GetDNByNumber(number)).CurrentProfile.Name);

            // 'Lunch' is none of the three profiles the new extension has, so the same step
            // instance is reused to reach the unknown-name error.
            set.ExtensionStatusHandler = () => "Lunch";
            var error = await Assert.ThrowsAsync<Exception>(() => Run(flow, set));
            Assert.Contains("Status 'Lunch' could not be found", error.Message);
        }
        finally
        {
            PhoneSystem.Root.GetDNByNumber(number)?.Delete();
        }
    }

    // Job: an agent logged in to one queue by the set step; the queue's agents and the agent's
    // status in it read back; an extension that is no agent of the queue is refused.
    [Fact]
    public async Task Queue_steps_read_the_agents_and_their_status()
    {
        using var flow = new TestFlow(host.Module);
        var tenant = PhoneSystem.Root.GetTenant();
        // One random base gives consecutive extension numbers 19n and 19(n+1) and the queue number
        // 18n. For example, n = 123456 gives 19123456, 19123457 and 18123456.
        var n = Random.Shared.Next(100000, 999999);
        var a = tenant.CreateExtension("19" + n); a.Save();
        var b = tenant.CreateExtension("19" + (n + 1)); b.Save();
        var queue = tenant.CreateQueue("18" + n);
        // Agent a starts logged out and b logged in. Both are expected in the logged-in list
        // afterwards only because the login step moves a.
        queue.QueueAgents = [new QueueAgent { DN = a, QueueStatus = QueueStatusType.LoggedOut }, new QueueAgent { DN = b, QueueStatus = QueueStatusType.LoggedIn }];
        queue.Save();
        try
        {
            var login = flow.Create<SollavexSetQueueExtensionStatusComponent>("login");
            login.QueueExtension = queue.Number;
            login.Extension = a.Number;
            login.QueueStatus = QueueStatusType.LoggedIn;
            await Run(flow, login);

            var agents = flow.Create<SollavexGetQueueExtensionsComponent>("agents");
            agents.QueueExtensionHandler = () => queue.Number;
            await Run(flow, agents);
            // Both lists are compared in order, so the step's output must follow the queue's agent
            // order, a then b.
            Assert.Equal([a.Number, b.Number], agents.Extensions);
            Assert.Equal([a.Number, b.Number], agents.LoggedInExtensions);

            var status = flow.Create<SollavexGetQueueStatusComponent>("status");
            status.QueueExtension = queue.Number;
            status.Extension = a.Number;
            await Run(flow, status);
            Assert.Equal(QueueStatusType.LoggedIn, status.QueueStatus);

            // Extension 19(n+2) is not created by this test and is not among the queue's agents,
            // so the status step must fail.
            status.Extension = "19" + (n + 2);
            var error = await Assert.ThrowsAsync<Exception>(() => Run(flow, status));
            Assert.Contains("could not be found for Queue", error.Message);
        }
        finally
        {
            // The queue and both extensions are all found through GetDNByNumber and deleted the
            // same way; any that is missing is skipped.
            foreach (var number in new[] { queue.Number, a.Number, b.Number })
                PhoneSystem.Root.GetDNByNumber(number)?.Delete();
        }
    }

    // A group whose holidays always take the holiday route, on a day of its holiday calendar.
    [Fact]
    public void Holiday_route_is_taken_on_a_calendar_holiday_when_holidays_always_use_it()
    {
        // The empty collection gives the new group no roles.
        var group = PhoneSystem.Root.GetTenant().CreateGroup("CFD holidays " + Guid.NewGuid().ToString("N")[..8], []);
        var today = DateTime.Now.Date;
        // The holiday runs from midnight of the day before today to midnight of the day after.
        // Whatever the time of day, now falls inside it. AddDays is applied before taking Day,
        // Month and Year, so month and year boundaries come out right.
        var holiday = group.CreateOfficeHoliday("Test holiday", today.AddDays(-1).Day, today.AddDays(-1).Month, today.AddDays(-1).Year, TimeSpan.Zero,
            today.AddDays(1).Day, today.AddDays(1).Month, today.AddDays(1).Year, TimeSpan.Zero);
        group.HolidaysActivity = HolidaysHandling.useHolidayRouteAlwaysRoute;
        group.Save();
        try
        {
            // The routing info is computed from the group's saved holiday settings and the current
            // clock. The test expects the holiday-route reason and the name of the holiday that
            // caused it.
            var info = CallFlow.CommonRoutingExtensions.GetTimeBasedRoutingInfo(group);
            Assert.Equal(SOLLAVEX.PBXAPI.CallControlAPI.DivertReason.HolidayRoute, info.reason);
            Assert.Equal("Test holiday", info.holiday?.Name);
        }
        finally
        {
            group.Delete();
            // The holiday is looked up again by ID, and the null check skips the delete if
            // deleting the group already removed it.
            PhoneSystem.Root.GetByID<OfficeHoliday>(holiday.ID)?.Delete();
        }
    }

    // Job: variables stepped up and down, a CSV line split into fields, a file written, appended,
    // read and deleted; errors: an unknown variable, an unterminated quote, a missing file.
    [Fact]
    public async Task Flow_steps_count_parse_and_keep_files()
    {
        using var flow = new TestFlow(host.Module);
        // tries starts at 5; two increments and one decrement must leave 6.
        flow.Variables["tries"] = new Variable(5);
        var up = flow.Create<IncrementVariableComponent>("up");
        up.VariableName = "tries";
        var down = flow.Create<DecrementVariableComponent>("down");
        down.VariableName = "tries";
        await Run(flow, up);
        await Run(flow, up);
        await Run(flow, down);
        Assert.Equal(6, flow.Variables["tries"].Value);
        down.VariableName = "missing";
        // Decrementing a name absent from flow.Variables must throw ArgumentException rather than
        // create the variable.
        await Assert.ThrowsAsync<ArgumentException>(() => Run(flow, down));

        var csv = flow.Create<CsvParserComponent>("csv");
        // The line holds four fields: 101; a quoted field containing a comma; a quoted field whose
        // doubled quotes each stand for one quote; and an empty field after the trailing comma.
        csv.TextHandler = () => "101,\"Smith, Ann\",\"say \"\"hi\"\"\",";
        await Run(flow, csv);
        Assert.Equal(["101", "Smith, Ann", "say \"hi\"", ""], csv.Result);
        csv.Separator = ';';
        csv.Text = "a;b";
        // With the handler cleared, the step falls back to the plain Text property, which also
        // tests the separator change to ';'.
        csv.TextHandler = null;
        await Run(flow, csv);
        Assert.Equal(["a", "b"], csv.Result);
        // A quote opened and never closed must raise FormatException rather than yield a partial
        // field.
        csv.TextHandler = () => "1,\"open";
        await Assert.ThrowsAsync<FormatException>(() => Run(flow, csv));

        // The GUID folder does not exist yet, so the write step must create the missing folders
        // itself.
        var path = Path.Combine(TestEnvironment.AppData, "cfd-files", Guid.NewGuid().ToString("N"), "answers.txt");
        var file = flow.Create<FileManagementComponent>("file");
        file.FileNameHandler = () => path;
        file.Action = FileManagementActions.Write;
        file.Content = "first;";
        await Run(flow, file);
        file.Action = FileManagementActions.Append;
        // Append takes its content from the handler, while Write used the plain Content. The read
        // must show both parts joined in order, with nothing added between them.
        file.ContentHandler = () => "second;";
        await Run(flow, file);
        file.Action = FileManagementActions.Read;
        await Run(flow, file);
        Assert.Equal("first;second;", file.Result);
        file.Action = FileManagementActions.Delete;
        await Run(flow, file);
        Assert.False(File.Exists(path));
        file.Action = FileManagementActions.Read;
        // Reading the file after its deletion is the missing-file error case.
        await Assert.ThrowsAsync<FileNotFoundException>(() => Run(flow, file));
    }
}
