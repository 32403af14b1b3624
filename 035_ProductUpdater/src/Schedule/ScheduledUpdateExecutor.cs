/*
 * Runs as a Quartz job that applies outdated updates for the single schedule category stored in
 * its data map. It first builds the out-of-date list and may email administrators about a new
 * phone system release, even when installs are restricted. When updates are allowed, a PBX run
 * updates SBCs and then either installs a phone system release or hotfix or, failing that,
 * installs security, client and hotfix updates. A general run applies component updates and
 * refreshes the root certificate. Quartz never runs two instances of this job definition at once.
 */
using _BRIVOLIA.Mail;
using _BRIVOLIA.SBC;
using Microsoft.Extensions.Logging;
using ProductUpdater.Items;
using ProductUpdater.Services;
using ProductUpdater.Utilities;
using Quartz;
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Linq;
using _BRIVOLIA.Firmwares;
using ExtensionUtils;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ProductUpdater.Schedule;

/// <summary>
/// This class provides the way to execute auto updates, if any.
/// </summary>
/* ReSharper disable once ClassNeverInstantiated.Global */
[DisallowConcurrentExecution]
public class ScheduledUpdateExecutor : IJob
{
    /// <summary>
    /// The key in the merged job data map that holds the ScheduleCategory this run handles.
    /// </summary>
    public const string ScheduleCategoryKey = "ScheduleCategoryKey";

    private readonly string[] _generalUpdateCategories;
    private readonly string[] _additionalUpdateCategories;
    private readonly ILogger<ScheduledUpdateExecutor> _logger;
    private readonly IUpdateService _updateService;
    private readonly ISecurityUpdatesInstaller _systemUpdatesInstaller;
    private readonly IUpdatesRestrictionProvider _updatesRestrictionProvider;
    private readonly ISystemAccessor _systemAccessor;
    private readonly IMailSenderService _mailSender;
    private readonly IPhoneSystem _phoneSystemAccessor;
    private readonly ITeamsCertificateUpdater _teamsCertificateUpdater;
    private readonly ISbcUpdateService _sbcUpdateService;
    private PhoneSystemUpdate _notifiedUpdate;

    public ScheduledUpdateExecutor(ILogger<ScheduledUpdateExecutor> _logger,
        IUpdateService updateService,
        ISecurityUpdatesInstaller systemUpdatesInstaller,
        IUpdatesRestrictionProvider updatesRestrictionProvider, 
        ISystemAccessor systemAccessor,
        IMailSenderService mailSender,
        IPhoneSystem phoneSystemAccessor,
        ITeamsCertificateUpdater teamsCertificateUpdater,
        ISbcUpdateService sbcUpdateService)
    {
        this._logger = _logger;
        _updateService = updateService;
        _systemUpdatesInstaller = systemUpdatesInstaller;
        this._updatesRestrictionProvider = updatesRestrictionProvider;
        this._systemAccessor = systemAccessor;
        _mailSender = mailSender;
        _phoneSystemAccessor = phoneSystemAccessor;
        _teamsCertificateUpdater = teamsCertificateUpdater;
        this._sbcUpdateService = sbcUpdateService;
        
        // Categories applied on a general check, matched exactly against each update's Category.
        this._generalUpdateCategories = new[]
        {
            "gateway",
            "provider",
            "messaging",
            "fxs",
            "cti",
            "firmwareupdates",
            "tlscert",
            "promptsets",
            "crm",
        };
        
        // Categories installed alongside security updates on a PBX run when no phone system update
        // was installed.
        this._additionalUpdateCategories = new[]
        {
            "clients",
            "hotfix",
        };
    }

    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            var updates = (await _updateService.BuildListForUpdateAsync(context.CancellationToken).ConfigureAwait(false))
                        .Where(u => u.OutOfDate).ToArray();

            PhoneSystemUpdate psUpdate = updates.OfType<PhoneSystemUpdate>().FirstOrDefault();

            if (psUpdate != null)
            {
                await SendEmailAboutUpdateIfNeeded(psUpdate);
            }

            // The restriction is checked after the notification email, so administrators still
            // hear about new releases when installs are blocked.
            if (!this._updatesRestrictionProvider.IsUpdatesAllowed())
            {
                return;
            }

            // The set holds exactly one category, so a run does either PBX work or a general
            // check, depending on which category the trigger carries.
            var categoriesToCheck = ImmutableHashSet.Create(
                (ScheduleCategory)context.MergedJobDataMap[ScheduleCategoryKey]);

            this._logger.LogInformation("Triggered update check for the following categories: {Categories}", string.Join(", ", categoriesToCheck));

            if (categoriesToCheck.Contains(ScheduleCategory.UpdatesPbx))
            {
                // SBCs are updated on every PBX run, before any phone system update and regardless
                // of whether one follows.
                await _sbcUpdateService.UpdateAllReleasedAsync(context.CancellationToken);
            }

            // Security, client and hotfix updates run only when no phone system update was
            // installed; a pending beta, for example, or no pending update at all leads here.
            if (!await UpdatePbxIfNeeded(context, updates, categoriesToCheck) 
                && categoriesToCheck.Contains(ScheduleCategory.UpdatesPbx))
            {
                await _systemUpdatesInstaller.InstallSecurityUpdates();

                // The true default admits updates that have no channel, while alpha and beta
                // clients are skipped.
                var additionalUpdates = updates
                    .Where(u => this._additionalUpdateCategories.Contains(u.Category))
                    .Where(x => UpdateTypeUtilites.IsAllowedForAutoUpdate(x, true))
                    .ToArray();

                if (additionalUpdates.Length > 0)
                {
                    // update additional params
                    await _updateService.UpdateAsync(additionalUpdates, context.CancellationToken);
                }
            }

            // General updates install whatever is out of date in these categories without any
            // channel check, and the certificate refresh then runs even when none were pending.
            if (categoriesToCheck.Contains(ScheduleCategory.GeneralCheck))
            {
                // update other params if needed
                var toUpdate = updates.Where(u => this._generalUpdateCategories.Contains(u.Category)).ToArray();

                // update all params
                if (toUpdate.Length > 0)
                {
                    await _updateService.UpdateAsync(toUpdate, context.CancellationToken);
                }

                await _teamsCertificateUpdater.UpdateAsync(context.CancellationToken);
            }
        }
        catch (System.Threading.Tasks.TaskCanceledException)
        {
            //Do not log error - this is ok
        }
        catch (Exception ex)
        {
            // Cancellation is silent. Any other failure is logged and ends the run, skipping the
            // remaining steps, so Execute itself never throws.
            _logger.LogError(ex, "Error processing updates");
        }
    }

    private async Task<bool> UpdatePbxIfNeeded(IJobExecutionContext context, System.Collections.Generic.IEnumerable<IUpdate> updates, ImmutableHashSet<ScheduleCategory> categoriesToCheck)
    {
        bool isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

        PhoneSystemUpdate psUpdate = updates.OfType<PhoneSystemUpdate>().FirstOrDefault();
        if (psUpdate != null)
        {
            // Execute already handled this update object, so this second call returns at once.
            await SendEmailAboutUpdateIfNeeded(psUpdate);

            if (categoriesToCheck.Contains(ScheduleCategory.UpdatesPbx))
            {
                // Only release and hotfix install automatically. On Linux the update is first
                // flagged to include security updates, and a true return tells Execute to skip its
                // separate security step.
                if (psUpdate.UpdateType == UpdateType.Release || psUpdate.UpdateType == UpdateType.Hotfix)
                {
                    if (isLinux)
                    {
                        if (psUpdate is LinuxUpdate linuxUpdate)
                        {
                            linuxUpdate.SetInstallSecurityUpdate();
                        }
                    }

                    
                    await _updateService.UpdateAsync(new[] { psUpdate }, context.CancellationToken);
                    return true;
                }
            }
        }

        return false; 
    }

    private async Task SendEmailAboutUpdateIfNeeded(PhoneSystemUpdate update)
    {
        // Previews never notify. ServerVersion is parsed strictly, so text that is not a version
        // throws to the caller.
        if (update.UpdateType == UpdateType.Beta || update.UpdateType == UpdateType.Alpha)
        {
            return;
        }

        // The same update object is handled once per run.
        if (ReferenceEquals(update, _notifiedUpdate))
        {
            return;
        }
        _notifiedUpdate = update;
        
        var revision = Version.Parse(update.ServerVersion);
        var notificationData = UpdateNotificationData.Read(this._systemAccessor);

        // Notifies once per version: with 18.0.2 saved, 18.0.3 proceeds, while 18.0.2 or older
        // returns.
        if (notificationData.LastVersion >= revision)
        {
            return;
        }
        // The log event is written for every newer version, before the hosted and opt-out checks,
        // which gate only the email.
        _phoneSystemAccessor.ReportLogEvent(
            SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Information,
            "Web Manager",
            10008,
            null,
            new[] { "New update" });

        if (_phoneSystemAccessor.IsHosted3CX())
        {
            return;
        }
        
        // A missing setting counts as "1", meaning email is on; any other number turns it off, and
        // non-numeric text throws.
        var sendEmails = int.Parse(_systemAccessor.NewUpdatesAvailableNotification ?? "1", CultureInfo.InvariantCulture) == 1;
        if (!sendEmails)
        {
            return;
        }

        try
        {
            XDocument xdoc = SafeXDocument.Parse(_BRIVOLIA.Mail.MailTemplateFuncs.GetRequiredMailTemplate(_phoneSystemAccessor, "UPDATEISAVAILABLE"));
            string emailTo = _BRIVOLIA.Mail.MailTemplateFuncs.GetAdminEmails(_phoneSystemAccessor);

            // Placeholders in the template resolve to the SIP domain and the external web root,
            // and any other placeholder becomes empty.
            await _mailSender.SendMailAsync(
                    xdoc,
                    x => x switch
                    {
                        "%%SIPDOMAIN%%" => this._phoneSystemAccessor.GetParameterValue("SIPDOMAIN"),
                        "%%LINK%%" => this._phoneSystemAccessor.GetParameterValue("WEB_ROOT_EXT_SEC"),
                        _ => ""
                    },
                    emailTo);

            // The version is saved only after the send succeeds, so a failed send leaves it
            // unsaved and the next run tries again.
            notificationData.LastVersion = revision;
            notificationData.Save(this._systemAccessor);
        }
        catch (Exception ex) { this._logger.LogError("{ErrorMessage}", ex.Message); }
    }

    public override string ToString()
    {
        return "ProductUpdater";
    }
}
