/*
 * Emails users a link to a recording of their call. An in-memory set holds the extension numbers
 * that have an email address and the recording-notification property turned on; it is loaded at
 * start and kept current from extension-change events. Recording-data statistics updates are
 * checked against that set and queued on an unbounded channel. One background loop reads the
 * queue, looks up the recording, builds a temporary link and mails each party that wants notice.
 * Stopping completes the channel, detaches the handlers and returns the loop's task so the host
 * can wait for it.
 */
using System.Threading.Channels;
using _BRIVOLIA.ExtensionUtils.ExternalLinks;
using _BRIVOLIA.Mail;
using _BRIVOLIA.Recordings;
using _torreLin.ObjectModelManager;
using ExtensionUtils;
using LoggerNet;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;

namespace _torreLin.Recordings;

internal class RecordingEmailService : IHostedService
{
    private readonly ILogger<RecordingEmailService> logger;
    private readonly IHostApplicationLifetime hostApplicationLifetime;
    private readonly IPhoneSystem phoneSystem;
    private readonly IObjectModelManager objectModelManager;
    private readonly IRecordingExternalLinkService recordingLinkService;
    private readonly IMailSenderService mailSenderService;
    private readonly IRecordings Recordings;
    /// <summary>
    /// The set is filled before any handler is attached. After that it is read and changed only
    /// under its own lock, because event threads and the queue loop share it.
    /// </summary>
    private readonly HashSet<string> Users;
    /// <summary>
    /// Link lifetime in days, backed by a parameter, with 7 passed as the fallback. It is disposed
    /// on stop.
    /// </summary>
    private readonly IntParameter LinkExpirationDays;
    private readonly Channel<CallRec> WorkQueue;
    private Task Processor;

    public RecordingEmailService(ILogger<RecordingEmailService> Logger, IHostApplicationLifetime HostApplicationLifetime, 
        IPhoneSystem PhoneSystem, IObjectModelManager ObjectModelManager, IRecordingsFactory RecordingsFactory, 
        IRecordingExternalLinkService RecordingLinkService, IMailSenderService MailSenderService)
    {
        logger = Logger;
        hostApplicationLifetime = HostApplicationLifetime;
        phoneSystem = PhoneSystem;
        objectModelManager = ObjectModelManager;
        recordingLinkService = RecordingLinkService;
        mailSenderService = MailSenderService;
        this.Recordings = RecordingsFactory.CreateRecordings();

        Users = new HashSet<string>();
        LinkExpirationDays = new("RECLINK_EXPIRATION_DAYS", phoneSystem, 7);
        WorkQueue = Channel.CreateUnbounded<CallRec>();
        Processor = Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Users are loaded before the handlers are attached, so no event can touch the set while
        // it is being filled without a lock.
        LoadUsers();

        Processor = Task.Run(QueueProcessor, cancellationToken);

        objectModelManager.StatisticsChanged += StatisticsChanged;
        objectModelManager.ExtensionChanged += ExtensionChanged;

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Completing the writer lets ReadAllAsync finish once the queued items are drained, which
        // ends the returned task. The loop also stops when the host's stopping token fires.
        WorkQueue.Writer.TryComplete();
        objectModelManager.StatisticsChanged -= StatisticsChanged;
        objectModelManager.ExtensionChanged -= ExtensionChanged;
        LinkExpirationDays.Dispose();
        return Processor;
    }

    private bool NotificationEnabled(Extension ext)
        => !string.IsNullOrEmpty(ext.EmailAddress) && ext.GetProperty<bool>(GenericUtilsNet.ParameterDefinitions.RecordingNotification);

    private void LoadUsers()
    {
        using IArrayDisposer<Extension> l = phoneSystem.GetAll<Extension>().GetDisposer();
        foreach (var e in l)
        {
            if (NotificationEnabled(e))
                Users.Add(e.Number);
        }
    }

    private void ExtensionChanged(NotificationEventArgs args, UpdateOperation op)
    {
        // The cast expects extension events to carry an Extension. A change that turns
        // notification off or clears the email removes the number, and removing a number that
        // isn't present does nothing.
        var objExt = (Extension)args.ConfObject;
        var enabled = NotificationEnabled(objExt);
        lock (Users)
        {
            if (enabled) Users.Add(objExt.Number);
            else Users.Remove(objExt.Number);
        }
    }

    bool NeedToNotify(string user)
    {
        lock (Users)
        {
            return Users.Contains(user);
        }
    }

    private void StatisticsChanged(NotificationEventArgs args, UpdateOperation op)
    {
        // Only modifications of recording-data statistics are handled here; additions and other
        // entities are ignored.
        if (op != UpdateOperation.Modified || args.EntityName != "S_RECORDINGDATA"
            || args.ConfObject is not Statistics stat)
            return;

        if (!int.TryParse(stat["recording_id"], out int RecId))
            return;

        string CallerDn = stat["CallerDn"];
        string CalleeDn = stat["CalleeDn"];
        // The call is queued if either the caller or the callee wants notice. Each party is
        // checked again when the call is processed, because settings may change in the meantime.
        if (!NeedToNotify(CallerDn) && !NeedToNotify(CalleeDn))
            return;

        string CallerNumber = stat["CallerNumber"];
        string CalleeNumber = stat["CalleeNumber"];
        CallRec call = new(RecId, new Party[]
        {
            new(CallerDn, CallerNumber, stat["CallerName"]),
            new(CalleeDn, CalleeNumber, stat["CalleeName"])
        });
        logger.LogDebug("{Rec} {A}({AN}) -> {B}({BN})", RecId, CallerDn, CallerNumber, CalleeDn, CalleeNumber);

        // TryWrite on an unbounded channel fails only after the writer is completed, so events
        // that arrive during shutdown are dropped.
        WorkQueue.Writer.TryWrite(call);
    }

    record CallRec(int RecId, Party[] Parties);
    record Party(string Dn, string Number, string Name);

    private async Task QueueProcessor()
    {
        logger.LogInformation("EmailProcessor started");
        try
        {
            // Calls are handled one at a time, in arrival order. A failure in one call is logged
            // and the loop moves on. Cancellation of the stopping token ends the loop through the
            // outer catch.
            await foreach (CallRec call in WorkQueue.Reader.ReadAllAsync(hostApplicationLifetime.ApplicationStopping))
            {
                try
                {
                    await Process(call);
                }
                catch (Exception ex)
                {
                    logger.LogError("{Rec} Error processing: {ErrorMessage}", call.RecId, ex.Message);
                }
            }
        }
        catch { }

        logger.LogInformation("EmailProcessor exited");
    }

    private async Task Process(CallRec call)
    {
        RecordingData? rec = await Recordings.GetRecordingById(call.RecId, CancellationToken.None);
        if (rec == null)
            return;

        // The link is built once and shared by both parties. If no token can be made, the mails
        // still go out with an empty link.
        var link = GetTemporaryLink(rec.RecordingUrl) ?? "";

        // Parties[0] is the caller and Parties[1] is the callee. Each one that wants notice is
        // mailed with the other as the counterpart.
        if (NeedToNotify(call.Parties[0].Dn))
            await NotifyUser(call.Parties[0], call.Parties[1], rec, link);
        if (NeedToNotify(call.Parties[1].Dn))
            await NotifyUser(call.Parties[1], call.Parties[0], rec, link);
    }

    private string? GetTemporaryLink(string name)
    {
        // The lifetime parameter is read on each call, so a value of 7 requests a token lasting
        // seven days.
        string? token = recordingLinkService.GetTokenFromFile(name, TimeSpan.FromDays(LinkExpirationDays.GetValue()));
        if (token is null)
            return null;

        // Trailing slashes are trimmed so the link has exactly one slash before "recording", even
        // when the configured root ends with "/".
        string webRoot = phoneSystem.GetRequiredParameterValue("WEB_ROOT_EXT_SEC").TrimEnd('/');
        return $"{webRoot}/recording/{token}";
    }

    private async Task NotifyUser(Party user, Party party, RecordingData rec, string link)
    {
        using DN? dn = phoneSystem.GetDNByNumber(user.Dn);
        // Mail goes only to extensions. If the number no longer maps to an extension, nothing is
        // sent.
        if (dn is not Extension ext) return;

        using DN? partydn = phoneSystem.GetDNByNumber(party.Dn);
        string name = party.Name;
        string number = party.Number;
        // When the other party is an extension, its stringified form and its own number replace
        // the values from the statistics. If the resulting name is empty, the number from the
        // statistics is used as the name.
        if (partydn is Extension pext)
        {
            name = pext.Stringify();
            number = pext.Number;
        }
        if(string.IsNullOrEmpty(name)) 
            name = party.Number;

        // Send failures are logged and swallowed, so the mail to the other party is still tried.
        try
        {
            EmailTemplate template = new(ext, rec, number, name, link);
            var msg = template.Parse();
            await mailSenderService.SendMailAsync(msg, hostApplicationLifetime.ApplicationStopping);
            logger.LogTrace("{Rec} Notified {User} about conversation with {Party}", rec.Id, user.Dn, number);
        }
        catch (Exception ex)
        {
            logger.LogError("{Rec} Failed to notify {User} about conversation with {Party}", rec.Id, user.Dn, number);
            logger.LogException(ex);
        }
    }
}
