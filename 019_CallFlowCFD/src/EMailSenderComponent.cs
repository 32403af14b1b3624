/*
 * Sends an e-mail as a call-flow step, through the phone system's mail service (UseServerSettings)
 * or an SMTP server the flow names, with file attachments; a missing attachment fails the step
 * unless IgnoreMissingAttachments is set. Address, subject and body handlers are evaluated when it
 * runs, the server's only when it is used. A failed send is thrown to the flow.
 */
using _BRIVOLIA.Mail;
using MimeKit;

namespace CallFlow.CFD;

public class EMailSenderComponent : AbsComponent
{
    /// <summary>
    /// Null when the four-argument constructor is used; ExecuteStart then falls back to
    /// MailSenderService.Instance at send time.
    /// </summary>
    private readonly IMailSenderService _mailSenderService;

    public EMailSenderComponent(string name, ICallflow callflow, ICall myCall, string logHeader)
        : base(name, callflow, myCall, logHeader)
    {
    }

    /// <summary>
    /// Lets a specific mail service be supplied in place of the shared MailSenderService.Instance.
    /// </summary>
    public EMailSenderComponent(string name, ICallflow callflow, ICall myCall, string logHeader, IMailSenderService mailSenderService)
        : base(name, callflow, myCall, logHeader)
    {
        _mailSenderService = mailSenderService;
    }

    /// <summary>
    /// When true, Server, Port, EnableSSL, UserName, Password, From and Priority are not passed to
    /// the send, and their handlers are never evaluated.
    /// </summary>
    public bool UseServerSettings { get; set; } = true;
    public string Server { get; set; } = string.Empty;
    /// <summary>
    /// The value -1 is turned into SMTP port 25 by EMailSenderHelper.
    /// </summary>
    public int Port { get; set; } = -1;
    /// <summary>
    /// In the SMTP path, true connects with MailKit's SecureSocketOptions.Auto and false with
    /// SecureSocketOptions.None.
    /// </summary>
    public bool EnableSSL { get; set; } = true;
    /// <summary>
    /// In the SMTP path, a null or empty UserName skips authentication entirely.
    /// </summary>
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    /// <summary>
    /// In the SMTP path, To, CC and BCC are split on commas and semicolons, with empty entries
    /// dropped. The mail service path passes the strings unchanged.
    /// </summary>
    public string To { get; set; } = string.Empty;
    public string CC { get; set; } = string.Empty;
    public string BCC { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public bool IsBodyHtml { get; set; }
    /// <summary>
    /// Only the SMTP path sets this on the message.
    /// </summary>
    public MessagePriority Priority { get; set; } = MessagePriority.Normal;
    public bool IgnoreMissingAttachments { get; set; }
    /// <summary>
    /// The list is sent as it stands; no handler evaluates the attachments, and files are checked
    /// for existence only at send time.
    /// </summary>
    public List<MailAttachment> Attachments { get; set; } = new List<MailAttachment>();

    private StringExpressionHandler serverHandler;
    private IntegerExpressionHandler portHandler;
    private BooleanExpressionHandler enableSSLHandler;
    private StringExpressionHandler userNameHandler;
    private StringExpressionHandler passwordHandler;
    private StringExpressionHandler fromHandler;
    private StringExpressionHandler toHandler;
    private StringExpressionHandler ccHandler;
    private StringExpressionHandler bccHandler;
    private StringExpressionHandler subjectHandler;
    private StringExpressionHandler bodyHandler;

    public StringExpressionHandler ServerHandler { set => serverHandler = value; }
    public IntegerExpressionHandler PortHandler { set => portHandler = value; }
    public BooleanExpressionHandler EnableSSLHandler { set => enableSSLHandler = value; }
    public StringExpressionHandler UserNameHandler { set => userNameHandler = value; }
    public StringExpressionHandler PasswordHandler { set => passwordHandler = value; }
    public StringExpressionHandler FromHandler { set => fromHandler = value; }
    public StringExpressionHandler ToHandler { set => toHandler = value; }
    public StringExpressionHandler CCHandler { set => ccHandler = value; }
    public StringExpressionHandler BCCHandler { set => bccHandler = value; }
    public StringExpressionHandler SubjectHandler { set => subjectHandler = value; }
    public StringExpressionHandler BodyHandler { set => bodyHandler = value; }

    /// <summary>
    /// Recipients, subject and body are evaluated for both paths before the branch. The server
    /// fields are evaluated only inside the SMTP branch.
    /// </summary>
    private async Task<EventResults> ExecuteStart()
    {
        if (toHandler != null) To = toHandler();
        if (ccHandler != null) CC = ccHandler();
        if (bccHandler != null) BCC = bccHandler();
        if (subjectHandler != null) Subject = subjectHandler();
        if (bodyHandler != null) Body = bodyHandler();

        if (UseServerSettings)
        {
            // The ?? fallback means a component built without a service still sends, through the
            // shared instance.
            await EMailSenderHelper.SendMail(_mailSenderService ?? MailSenderService.Instance, logFormatter, To, CC, BCC, Subject, Body, IsBodyHtml, IgnoreMissingAttachments, Attachments);
        }
        else
        {
            // Evaluated only here, so with UseServerSettings set these properties keep whatever
            // values they last held.
            if (serverHandler != null) Server = serverHandler();
            if (portHandler != null) Port = portHandler();
            if (enableSSLHandler != null) EnableSSL = enableSSLHandler();
            if (userNameHandler != null) UserName = userNameHandler();
            if (passwordHandler != null) Password = passwordHandler();
            if (fromHandler != null) From = fromHandler();
            // A missing attachment, a malformed address or an SMTP failure throws out of this
            // await and ends the step before MoveToNextComponent.
            await EMailSenderHelper.SendMail(logFormatter, Server, Port, EnableSSL, UserName, Password, From, To, CC, BCC, Subject, Body, IsBodyHtml, Priority, IgnoreMissingAttachments, Attachments);
        }
        return EventResults.MoveToNextComponent;
    }

    /// <summary>
    /// Both Start overloads send the same way, so the step also runs in a dialer.
    /// </summary>
    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap) => ExecuteStart();

    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ExecuteStart();

    /// <summary>
    /// Events that arrive after the send are ignored, except call termination, which is processed;
    /// all of them answer MoveToNextComponent.
    /// </summary>
    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
