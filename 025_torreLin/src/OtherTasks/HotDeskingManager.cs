/*
 * Keeps an in-memory map from each hot-desking desk extension to the user logged into it. The map
 * is seeded at start from each desk's current-user property and then updated from extension change
 * notifications. Each change of user goes onto an unbounded channel that one background loop
 * drains: it records the desk on the user extension and sends a reboot to the desk phone through
 * its provisioning template. For a fixed window after start, live registrations of users not
 * logged into any desk trigger a resync of a matching free desk device, throttled per contact.
 * When auto logout is enabled, a scheduler computes each desk's next logout in the user's primary
 * group time zone and clears the desk's current user when it is due.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using GenericUtilsNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace _torreLin.OtherTasks;

using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using ObjectModelManager;
using ExtensionUtils;
using PhoneItem = SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType;

/// <summary>
/// Handles hot desking assignments and phone reprovisioning
/// </summary>
internal class HotDeskingManager : IHostedService
{
    private readonly IPhoneSystem PhoneSystem;
    private readonly IObjectModelManager ObjectModelManager;
    private readonly ITemplatesFactory Templates;
    private readonly IHostApplicationLifetime HostLifetime;
    private readonly LocalTimeWatcher LocalTimeWatcher;

    private readonly ILogger Logger;

    /// <summary>
    /// Property names kept on extensions: the desk a user is logged into, and a flag that, when "1"
    /// on a non-hot-desking extension, asks for one forced analysis of its registrations.
    /// </summary>
    private const string HD_CURRENT_DESK = "HD_LOGGEDIN_TO";
    private const string HD_FORCE_REPROVISON = "HOTDESKING_REBOOT";

    /// <summary>
    /// The source of truth, desk number to logged in user number
    /// </summary>
    private readonly ConcurrentDictionary<string, string> Assignments;

    /// <summary>
    /// One pending reprovision: the desk number, the user being replaced ("" if none) and the
    /// incoming user ("" for a logout).
    /// </summary>
    private record HotDeskUpdate(string Desk, string CurUser, string NewUser);
    /// <summary>
    /// Unbounded, so TryWrite in AddToReprovisionQueue fails only after DeInitializeAssignments has
    /// completed the writer, and then the update is dropped.
    /// </summary>
    private readonly Channel<HotDeskUpdate> Queue;
    private Task? QueueProcessor;

    /// <summary>
    /// STOP_VERIFY_REGS is how long after start registration notifications are analysed;
    /// REBOOT_DELAY is the quiet period per contact after a resync is sent.
    /// </summary>
    private readonly TimeSpan STOP_VERIFY_REGS;
    private readonly TimeSpan REBOOT_DELAY;
    /// <summary>
    /// Maps a registration contact to a delay task that stays incomplete for REBOOT_DELAY after a
    /// resync was sent to that contact.
    /// </summary>
    private readonly Dictionary<string, Task> RebootProtection;
    private readonly IntParameter AutoLogout;
    /// <summary>
    /// The auto-logout time of day held as ticks so Interlocked.Exchange can replace it; for
    /// example "18:30" is stored as the ticks of 18 h 30 min.
    /// </summary>
    private long LogoutTimeTicks;
    private SimpleScheduler? Scheduler;

    public HotDeskingManager(ILoggerFactory loggerFactory,
        IPhoneSystem PhoneSystem, IObjectModelManager ObjectModelManager,
        ITemplatesFactory Templates, IHostApplicationLifetime ApplicationLifetime,
        LocalTimeWatcher TimeWatcher)
    {
        this.PhoneSystem = PhoneSystem;
        this.ObjectModelManager = ObjectModelManager;
        this.Templates = Templates;
        HostLifetime = ApplicationLifetime;
        LocalTimeWatcher = TimeWatcher;
        Logger = loggerFactory.CreateLogger("_BRIVOLIA.HDM");

        Assignments = new();
        Queue = Channel.CreateUnbounded<HotDeskUpdate>();
        STOP_VERIFY_REGS = TimeSpan.FromMinutes(20);
        REBOOT_DELAY = TimeSpan.FromMinutes(3);
        RebootProtection = [];
        // Auto-logout switch read from the phone system parameter, default 0; its Enabled flag and
        // Changed event drive the AutoLogout region.
        AutoLogout = new(ParameterDefinitions.HotDeskingAutoLogout.Name, PhoneSystem, 0);
    }

    /// <summary>
    /// Assignments must come first, because InitializeRegistrations skips known desks and
    /// AnalyzeRegistration looks users up in Assignments; auto logout comes last. An exception is
    /// logged and start still reports success, so the later steps may not have run.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation("Starting");
        try
        {
            using var extensions = PhoneSystem.GetExtensions().GetDisposer();

            // Materialised once so that both passes work on the same snapshot before the
            // collection is disposed.
            var arr = extensions.ToArray();
            InitializeAssignments(arr);
            InitializeRegistrations(arr);
            InitializeAutoLogout();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to start properly");
        }
        Logger.LogInformation("Started");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation("Stopping");
        DeInitializeAutoLogout();
        DeInitializeRegistrations();
        DeInitializeAssignments();
        Logger.LogInformation("Stopped");
        // The processor task ends after the channel is completed above or ApplicationStopping
        // fires; it is null if start failed before InitializeAssignments.
        return QueueProcessor ?? Task.CompletedTask;
    }

    /// <summary>
    /// Null means the desk is missing or carries no such property, and callers treat that as "not
    /// changed"; "" means no user is logged in.
    /// </summary>
    private static string? GetCurrentUser(DN? desk)
    {
        return desk?.GetPropertyValue(ParameterDefinitions.HotDeskingCurrentUser.Name);
    }

    /// <summary>
    /// Updates the source of truth and then lets the auto-logout scheduler recompute this desk's
    /// time.
    /// </summary>
    private void AssignUserToDesk(string desk, string user)
    {
        Assignments[desk] = user;
        Logger.LogTrace("{Desk} = {User}", desk, user);
        AutoLogoutUserChanged(desk);
    }

    private void AssignDeskToUser(string desk, string user)
    {
        using var dn = PhoneSystem.GetDNByNumber(user);
        if (dn is Extension extension) AssignDeskToUser(desk, extension);
    }

    /// <summary>
    /// Saves only when the stored desk differs, so repeated assignments cost no save; an empty desk
    /// clears the user's assignment.
    /// </summary>
    private void AssignDeskToUser(string desk, Extension user)
    {
        if (user.GetPropertyValue(HD_CURRENT_DESK) != desk)
        {
            user.SetProperty(HD_CURRENT_DESK, desk);
            user.Save();
            if (desk == "")
                Logger.LogTrace("User {Number} desk assignment has been reset", user.Number);
            else
                Logger.LogTrace("User {Number} has been assigned desk '{Desk}'", user.Number, desk);
        }
        else
        {
            Logger.LogTrace("User {Number} is already at desk '{Desk}'", user.Number, desk);
        }
    }

    private void InitializeAssignments(Extension[] extensions)
    {
        // Started before seeding so the items queued below are consumed at once.
        QueueProcessor = Task.Run(ReprovisionStream);
        foreach (var desk in extensions)
        {
            var curUser = GetCurrentUser(desk);
            // Example: desk 200 with user 101 gives Assignments[200]=101, user 101 marked as at
            // desk 200, and a queued ("" -> 101) reprovision; a desk with "" is mapped but its
            // ("", "") item is dropped.
            if (curUser != null)
            {
                AssignUserToDesk(desk.Number, curUser);
                if (curUser != "")
                {
                    AssignDeskToUser(desk.Number, curUser);
                }
                AddToReprovisionQueue(desk.Number, "", curUser);
            }
        }
        ObjectModelManager.ExtensionChanged += Reprovision_DeskChanged;
        Logger.LogInformation("{Count} HD desks in the system", Assignments.Count);
    }

    private void DeInitializeAssignments()
    {
        ObjectModelManager.ExtensionChanged -= Reprovision_DeskChanged;
        // Completing the writer lets ReprovisionStream finish the items already queued and then
        // leave its loop.
        Queue.Writer.TryComplete();
        Assignments.Clear();
    }

    private void Reprovision_DeskChanged(NotificationEventArgs args, UpdateOperation operation)
    {
        if (args.EntityName != "DN")
            return;
        if (args.ConfObject is not Extension desk)
            return;

        // For ordinary extensions only the force flag matters: it is cleared through a saved
        // clone, and the extension's registrations are then analysed in forced mode.
        if (!desk.IsHotdesking())
        {
            if (desk.GetPropertyValue(HD_FORCE_REPROVISON) == "1")
            {
                using (var d = (Extension)desk.Clone())
                {
                    d.SetProperty(HD_FORCE_REPROVISON, "");
                    d.Save();
                    AnalyzeRegistrations(desk);
                }
            }
            return;
        }

        if (operation == UpdateOperation.Remove)
        {
            // Removing a known desk also clears the desk property of the user who was on it.
            if (Assignments.Remove(desk.Number, out string? curUser))
            {
                if (!string.IsNullOrEmpty(curUser))
                    AssignDeskToUser("", curUser);

                Logger.LogInformation("{Number} Removed", desk.Number);
            }
        }
        else if (operation == UpdateOperation.Update)
        {
            string? newUser = GetCurrentUser(desk);
            if (newUser == null) // not changed
                return;

            // Acts only when the desk is unknown or its user differs; for example 101 -> 102
            // updates the map, queues (101 -> 102) and reports a logout for 101 and a login for
            // 102.
            if (!Assignments.TryGetValue(desk.Number, out var prevUser) ||
                prevUser != newUser)
            {
                AssignUserToDesk(desk.Number, newUser);
                AddToReprovisionQueue(desk.Number, prevUser ?? "", newUser);
                if (!string.IsNullOrEmpty(prevUser))
                {
                    ReportEvent(prevUser, "logged out from", desk);
                }
                if (newUser != "")
                {
                    ReportEvent(newUser, "logged into", desk);
                }
            }
        }
        else
        {
            // New desk?
            Logger.LogInformation("{Number} Added", desk.Number);
            // Any other operation is taken as a new desk, which starts with no user.
            AssignUserToDesk(desk.Number, "");
        }
    }

    private void ReportEvent(string user, string operation, Extension desk)
    {
        // Writes information event 10035 to the desk's primary group, with the user, the action
        // text and the desk number as arguments.
        PhoneSystem.ReportLogEvent(PhoneItem.Information, "Web Manager", 10035,
            desk.GetPrimaryGroup()?.Number, new[] { user, operation, desk.Number }, false);
    }

    private void AddToReprovisionQueue(string desk, string? curUser, string newUser)
    {
        // A change from no user to no user needs no reprovision; a null current user is queued as
        // "".
        if (curUser == "" && newUser == "") return;

        if (Queue.Writer.TryWrite(new(desk, curUser ?? "", newUser)))
        {
            Logger.LogTrace("{Desk} Pending reprovision: {CurUser} -> {NewUser}", desk, curUser, newUser);
        }
    }

    private async Task ReprovisionStream()
    {
        Logger.LogInformation("QueueProcessor started");
        try
        {
            // A single consumer, so reprovisions run one at a time in queue order; when
            // ApplicationStopping fires, the loop ends quietly and items still queued are not
            // processed.
            await foreach (var item in Queue.Reader.ReadAllAsync(HostLifetime.ApplicationStopping))
            {
                using var dn = PhoneSystem.GetDNByNumber(item.Desk);
                
                var desk = dn as Extension;
                // The desk may have been deleted since the item was queued.
                if (desk == null) continue;
                try
                {
                    // A failure is logged per item so that one bad phone does not stop the loop.
                    Reprovision(desk, item.CurUser, item.NewUser);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Exception while reprovisioning phone");
                }
            }
        }
        catch (OperationCanceledException) { }
        Logger.LogInformation("QueueProcessor stopped");
    }

    /// <summary>
    /// Needs the desk's first phone device, its template and non-empty ResyncPrms; if any is
    /// missing it returns before changing any user property.
    /// </summary>
    private void Reprovision(Extension desk, string curUser, string newUser)
    {
        var deskNumber = desk.Number;
        Logger.LogInformation("{Number} Reprovisioning...", deskNumber);

        var phone = desk.PhoneDevices.FirstOrDefault();
        if (phone == null)
        {
            Logger.LogWarning("{Number} No phone found!", deskNumber);
            return;
        }

        var template = Templates.GetPhoneTemplateOfDevice(phone);
        if (template == null)
        {
            Logger.LogWarning("Can't find a template for {Phone}!", phone);
            return;
        }
        if (template.ResyncPrms == null || template.ResyncPrms.Count == 0)
        {
            Logger.LogWarning("Reprovision in not supported for this model: {Template}!", template.Name);
            return;
        }

        if (!string.IsNullOrEmpty(newUser))
            AssignDeskToUser(deskNumber, newUser);

        using var userDn = !string.IsNullOrEmpty(curUser) && curUser != newUser ? PhoneSystem.GetDNByNumber(curUser) : null;
        Extension? user = null;
        // The old user is cleared only when it differs from the new one, so the same user logging
        // in again keeps its desk.
        if (!string.IsNullOrEmpty(curUser) && curUser != newUser)
        {
            user = userDn as Extension;
            if (user != null)
                AssignDeskToUser("", user);
        }

        if (RebootDeskPhone(deskNumber, desk, user, phone, template))
        {
            Logger.LogInformation("{Number} Reprovisioning is finished.", deskNumber);
        }
        else
        {
            Logger.LogWarning("{Number} Reprovisioning has failed.", deskNumber);
        }
    }

    /// <summary>
    /// Tries first through the old user's registrations, since the phone may still be registered as
    /// that user, and otherwise through the desk's own; false when neither has a matching
    /// registration.
    /// </summary>
    private bool RebootDeskPhone(string hdNumber, Extension desk, Extension? user, PhoneDevice phone, PhoneTemplate template)
    {
        Logger.LogTrace("{Number} Currently logged in ext {User}", hdNumber, user?.Number ?? desk.Number);

        if (user != null && Reboot(user, phone, template))
        {
            return true;
        }
        return Reboot(desk, phone, template);
    }

    /// <summary>
    /// A registration matches when its user agent contains a ModelMapping key whose value equals
    /// the phone's ProvisioningFilename2; only the first match gets a reboot.
    /// </summary>
    private bool Reboot(Extension ext, PhoneDevice phone, PhoneTemplate template)
    {
        var regs = ext.GetRegistrarContactsEx().Where(x => !x.UserAgent.StartsWith("BRIVOLIA", StringComparison.Ordinal));
        foreach (var reg in regs)
        {
            foreach (var pair in template.ModelMapping)
            {
                if (reg.UserAgent.Contains(pair.Key) &&
                    pair.Value.Equals(phone.ProvisioningFilename2))
                {
                    Logger.LogInformation("Sending reprovision to {Contact}", reg.Contact);
                    var handle = LocalPhoneDevice.GetPhoneDevice(phone);
                    Templates.SendReboot(template, reg, handle, PhoneSystem);
                    return true;
                }
            }
        }

        return false;
    }

    #region Registrations

    private void InitializeRegistrations(Extension[] extensions)
    {
        // At start only non-desk extensions are checked, and in forced mode, so throttling is
        // bypassed and every desk is a candidate.
        foreach (var ext in extensions.Where(x => !Assignments.ContainsKey(x.Number)))
        {
            AnalyzeRegistrations(ext);
        }

        StartRegistrationTimer();
        ObjectModelManager.RegistrationRecord += Registration_RegistrationChanged;
    }

    private void DeInitializeRegistrations()
    {
        ObjectModelManager.RegistrationRecord -= Registration_RegistrationChanged;
    }

    private void StartRegistrationTimer()
    {
#pragma warning disable CS4014
        // After STOP_VERIFY_REGS, or earlier on shutdown, the handler is removed; the delay's
        // cancellation is swallowed so the removal always happens.
        Task.Run(async () =>
        {
            try { await Task.Delay(STOP_VERIFY_REGS, HostLifetime.ApplicationStopping); } catch { }
            ObjectModelManager.RegistrationRecord -= Registration_RegistrationChanged;
            Logger.LogTrace("Validation of registrations is stopped");
        });
#pragma warning restore CS4014
    }

    private void Registration_RegistrationChanged(NotificationEventArgs args, UpdateOperation op)
    {
        if (args.ConfObject is RegistrarRecord reg &&
            reg.DN is Extension &&
            !reg.UserAgent.StartsWith("BRIVOLIA", StringComparison.Ordinal))
        {
            AnalyzeRegistration(reg, false);
        }
    }

    private void AnalyzeRegistrations(Extension ext)
    {
        var regs = ext.GetRegistrarContactsEx().Where(x => !x.UserAgent.StartsWith("BRIVOLIA", StringComparison.Ordinal));
        foreach (var reg in regs)
        {
            AnalyzeRegistration(reg, true);
        }
    }

    /// <summary>
    /// An expired registration is ignored, and one whose extension is logged into a desk is valid.
    /// Otherwise a desk whose template matches the registration gets a resync. Forced mode skips
    /// the throttle and also considers desks that are occupied.
    /// </summary>
    private void AnalyzeRegistration(RegistrarRecord reg, bool forced)
    {
        try
        {
            if (reg.Expires < DateTime.UtcNow)
            {
                Logger.LogTrace("Registration {Contact} is expired", reg.Contact);
                return;
            }

            // A snapshot keeps the lookup and the desk loop consistent while notifications change
            // the map.
            var assignments = Assignments.ToArray();
            // When nothing matches, FirstOrDefault yields a default pair whose Key is null, which
            // the check below treats as no desk.
            var desk = assignments.FirstOrDefault(x => x.Value == reg.DN?.Number).Key;

            if (!string.IsNullOrEmpty(desk))
            {
                Logger.LogTrace("Registration {Contact} is valid. {User} is logged into {Desk}", reg.Contact, reg.DN?.Number, desk);
                return;
            }

            Logger.LogTrace("Detected invalid registration {Contact}. Searching for HD device...", reg.Contact);

            // A contact that received a resync less than REBOOT_DELAY ago is skipped unless the
            // call is forced.
            if (!forced && RebootProtection.TryGetValue(reg.Contact, out var task) && !task.IsCompleted)
            {
                Logger.LogTrace("CheckSync was already sent recently for registration {Contact}. Do nothing", reg.Contact);
                return;
            }

            // Non-forced calls only try free desks (user ""), because an occupied desk's device is
            // already in use.
            foreach (var hd in assignments.Where(x => x.Value == "" || forced))
            {
                using var dn = PhoneSystem.GetDNByNumber(hd.Key);
                if (dn is Extension ext)
                {
                    var template = Templates.GetTemplateFor(reg, ext, out var phone);
                    if (template != null)
                    {
                        Logger.LogTrace("Device is found: {Number}. Sending checksync to synchronize it", ext.Number);
                        // The quiet period is recorded before the send, so it covers this contact
                        // even if the send throws.
                        RebootProtection[reg.Contact] = Task.Delay(REBOOT_DELAY);
                        
                        var handle = LocalPhoneDevice.GetPhoneDevice(phone);
                        Templates.SendReboot(template, reg, handle, PhoneSystem);
                        return;
                    }
                }
            }

            Logger.LogTrace("HD device is not found for registration {Contact}. Do nothing...", reg.Contact);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Achtung!");
        }
    }

    #endregion

    #region AutoLogout

    private TimeSpan LogoutTime => TimeSpan.FromTicks(LogoutTimeTicks);
    private SimpleScheduler? LogoutScheduler => Scheduler;

    private void InitializeAutoLogout()
    {
        // The scheduler gets NextLogoutTime to compute each desk's due time, GetHotDeskNumbers for
        // its list of desks, and TriggerLogout for desks that are due; it must exist before
        // EnableAutoLogout dereferences it.
        Scheduler = new(Logger, NextLogoutTime, GetHotDeskNumbers, TriggerLogout);

        if (AutoLogout.Enabled)
        {
            Logger.LogInformation("AutoLogout is enabled");
            EnableAutoLogout();
        }
        AutoLogout.Changed += AutoLogoutEnabled_Changed;
    }

    private void DeInitializeAutoLogout()
    {
        AutoLogout.Changed -= AutoLogoutEnabled_Changed;
        DisableAutoLogout();
        AutoLogout.Dispose();
    }

    private void EnableAutoLogout()
    {
        // If the parameter doesn't parse, the previous ticks stay, which at first are zero, so
        // logout falls at local midnight.
        UpdateLogoutTime();
        Logger.LogInformation("StartScheduler");
        LogoutScheduler!.Start();

        // These subscriptions keep the schedule current while auto logout is on, and
        // DisableAutoLogout removes the same four.
        LocalTimeWatcher.TimeChanged += LocalTimeChanged;
        ObjectModelManager.ParameterChanged += AutoLogout_ParameterChanged;
        ObjectModelManager.ExtensionChanged += AutoLogout_ExtensionChanged;
        ObjectModelManager.GroupChanged += AutoLogout_GroupChanged;

    }

    private void DisableAutoLogout()
    {
        LocalTimeWatcher.TimeChanged -= LocalTimeChanged;
        ObjectModelManager.ParameterChanged -= AutoLogout_ParameterChanged;
        ObjectModelManager.ExtensionChanged -= AutoLogout_ExtensionChanged;
        ObjectModelManager.GroupChanged -= AutoLogout_GroupChanged;

        Logger.LogInformation("StopScheduler");
        LogoutScheduler!.Stop();
    }

    private void AutoLogoutEnabled_Changed(object? sender, EventArgs e)
    {
        if (AutoLogout.Enabled) EnableAutoLogout();
        else DisableAutoLogout();
    }

    /// <summary>
    /// A new logout time reschedules only if it parsed; a change of default time zone always
    /// reschedules, since local times may shift.
    /// </summary>
    private void AutoLogout_ParameterChanged(NotificationEventArgs args, UpdateOperation op)
    {
        if (args.ConfObject is not Parameter param) return;

        if (param.Name == ParameterDefinitions.HotDeskingAutoLogoutTime.Name)
        {
            if (UpdateLogoutTime()) RescheduleAll("Auto logout time changed");
        }
        else if (param.Name == ParameterDefinitions.PsDefaultTimeZoneId.Name)
        {
            RescheduleAll("Default time zone changed");
        }
    }

    private void LocalTimeChanged(object? sender, TimeSpan e)
    {
        RescheduleAll("LocalTimeChanged");
    }

    /// <summary>
    /// Keeps the scheduler's desk list in step with hot-desking extensions being added, changed or
    /// removed.
    /// </summary>
    private void AutoLogout_ExtensionChanged(NotificationEventArgs args, UpdateOperation op)
    {
        if (args.EntityName != "DN")
            return;
        if (args.ConfObject is not Extension desk)
            return;

        if (!desk.IsHotdesking())
            return;

        Logger.LogTrace("{Desk} {Operation}", desk.Number, op);
        try
        {
            if (op == UpdateOperation.Remove)
                LogoutScheduler!.RemoveEntity(desk.Number);
            else
                LogoutScheduler!.UpdateOrInsert(desk.Number);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Scheduler failed");
        }
    }

    /// <summary>
    /// Reschedules every desk whose logged-in user is a member of the changed group, since that
    /// group may set the user's time zone; for example members {101} and Assignments {200:101,
    /// 201:""} reschedule desk 200 only.
    /// </summary>
    private void AutoLogout_GroupChanged(Group group, UpdateOperation op)
    {
        Logger.LogTrace("{Group} {Operation}", group.Name, op);

        var withUser = Assignments.ToArray().Where(x => !String.IsNullOrEmpty(x.Value));
        HashSet<string> groupMembers = new(group.GroupMembers.Select(x => x.DN.Number));

        while (groupMembers.Count != 0)
        {
            var member = groupMembers.First();
            foreach(var desk in withUser)
            {
                if (desk.Value == member)
                {
                    try
                    {
                        LogoutScheduler!.UpdateOrInsert(desk.Key);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Scheduler failed");
                    }
                }
            }
            groupMembers.Remove(member);
        }
    }

    private void RescheduleAll(string reason)
    {
        try
        {
            Logger.LogTrace("Rescheduling all: {Reason}", reason);
            LogoutScheduler!.RescheduleAll();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Scheduler failed");
        }
    }

    /// <summary>
    /// Returns early while disabled, and also during InitializeAssignments at start, because
    /// Scheduler is still null; Start later reads every desk through GetHotDeskNumbers.
    /// </summary>
    private void AutoLogoutUserChanged(string desk)
    {
        if (!AutoLogout.Enabled || Scheduler == null)
            return;
        try
        {
            LogoutScheduler!.UpdateOrInsert(desk);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Scheduler failed");
        }
    }

    


    /// <summary>
    /// Returns false and keeps the previous time when the parameter is missing or doesn't parse.
    /// </summary>
    private bool UpdateLogoutTime()
    {
        if (!TimeSpan.TryParse(PhoneSystem.GetParameterValue(ParameterDefinitions.HotDeskingAutoLogoutTime.Name), out var time)) return false;
        Logger.LogInformation("AutoLogout time = {Time}", time);
        Interlocked.Exchange(ref LogoutTimeTicks, time.Ticks);
        return true;
    }

    private List<string> GetHotDeskNumbers()
    {
        // The scheduler's desks come from the phone system's hot-desking extensions, not from
        // Assignments.
        using var extensions = PhoneSystem.GetExtensions().GetDisposer(x => x.IsHotdesking());
        return extensions.Select(x => x.Number).ToList();
    }

    /// <summary>
    /// Logs the user out by clearing the desk's current-user property and saving; an empty desk is
    /// left alone.
    /// </summary>
    private void TriggerLogout(string desk)
    {
        using var dnDesk = PhoneSystem.GetDNByNumber(desk);
        var user = GetCurrentUser(dnDesk);

        if (string.IsNullOrEmpty(user))
        {
            Logger.LogTrace("{Desk} No user logged in", desk);
            return;
        }

        Logger.LogInformation("{Desk} Logging out user {User}", desk, user);
        dnDesk.SetProperty(ParameterDefinitions.HotDeskingCurrentUser.Name, "");
        dnDesk.Save();
    }

    /// <summary>
    /// Returns null ("never") when the desk is not an Extension, has no user, or its user no longer
    /// exists. Otherwise the due time is worked out in the time zone of the user's primary group.
    /// </summary>
    private DateTime? NextLogoutTime(string desk, DateTime utcNow)
    {
        using var dnDesk = PhoneSystem.GetDNByNumber(desk);

        if (dnDesk is not Extension ext)
        {
            Logger.LogTrace("{Desk} Invalid, next time is never", desk);
            return null;
        }

        var user = GetCurrentUser(dnDesk);
        if (string.IsNullOrEmpty(user))
        {
            Logger.LogTrace("{Desk} No user logged in, next time is never", desk);
            return null;
        }

        using var dnUser = PhoneSystem.GetDNByNumber(user);
        if (dnUser is not Extension userExtension)
        {
            Logger.LogTrace("{Desk} User {User} doesn't exist anymore, next time is never", desk, user);
            return null;
        }

        var group = userExtension.GetPrimaryGroup();
        var tz = group.GetTimeZoneInfo();
        var localTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, tz);

        var timeNow = localTime.TimeOfDay;
        // Example: logout at 18:00 with local time 16:30 gives 1:30; with local time 19:00 it
        // gives -1:00, plus 24 h, so 23:00, which is 18:00 the next day.
        TimeSpan howLong = LogoutTime - timeNow;
        if (howLong.Ticks < 0) howLong += TimeSpan.FromHours(24);

        var nextLogoutLocal = localTime + howLong;
        // The local due time goes back to UTC through the same zone, so the scheduler always works
        // in UTC.
        var nextLogoutUtc = TimeZoneInfo.ConvertTimeToUtc(nextLogoutLocal, tz);
        Logger.LogInformation("{Desk} User {User} of group {Group} in TZ {Timezone} has local time {Time} and will be logged out in {Diff} at {Utc} (UTC)",
            desk, user, group?.Name, tz.DisplayName, Round(timeNow), Round(howLong), nextLogoutUtc);
        return nextLogoutUtc;
    }

    /// <summary>
    /// Drops fractions of a second so the logged durations read cleanly.
    /// </summary>
    private static TimeSpan Round(TimeSpan s)
    {
        return new(s.Days, s.Hours, s.Minutes, s.Seconds);
    }
    #endregion
}
