/*
 * Drives one web client's push channel and prepares call data for anonymous web-chat sessions.
 * NotificationHandlerConnected attaches a handler once the session has passed password validation
 * and the async nonce matches. SetHandler then sends start, pushes initial data once and starts a
 * one-shot keep-alive timer. Every outgoing notification re-arms that timer, so the callback fires
 * only after AddpTimeout of silence, sends a null notification and re-arms itself. Disconnect and
 * session close stop the timer and drop the handler, and _timerSync guards the timer field against
 * the callback.
 */
namespace MyPhoneServer.Http;

using Microsoft.Extensions.Logging;
using Common;
using Bridges;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

public sealed class HttpClient : AbstractClient
{
    private IMyPhoneAsyncHandler _handler;
    private Timer addpTimer;
    internal BridgePublisher myPublisher = null;
    private bool _notifConnected;
    private readonly object _timerSync = new object();


    public HttpClient(IMyPhoneSession session) : base(session)
    { }


    internal Action PushInitialData { get; set; }

    public event EventHandler ChannelStateChanged;

    protected override void OnSessionClosed(object sender, EventArgs e)
    {
        StopAddpTimer();
        DisposeHandler();

        base.OnSessionClosed(sender, e);
    }

    /// <summary>
    /// Restarts the one-shot countdown; does nothing before a handler exists or after StopAddpTimer
    /// has nulled the timer.
    /// </summary>
    private void StartAddpTimer()
    {
        if (_handler == null)
            return;
        lock (_timerSync)
        {
            if (addpTimer == null)
                return;
            addpTimer.Change(AddpTimeout, Timeout.Infinite);
        }
    }

    private void StopAddpTimer()
    {
        // Nulling the field under the lock makes a callback that is already running return before
        // it sends.
        lock (_timerSync)
        {
            if (addpTimer == null)
                return;
            addpTimer.Change(Timeout.Infinite, Timeout.Infinite);
            addpTimer.Dispose();
            addpTimer = null;
        }
    }
    public bool NotificationConnected
    {
        get { return _notifConnected; }
        private set
        {
            // ChannelStateChanged is raised only on a real change, not on repeated assignments of
            // the same value.
            if (_notifConnected != value)
            {
                _notifConnected = value;
                ChannelStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private void SetHandler(IMyPhoneAsyncHandler handler)
    {
        // Send start to trigger client loading the list of checkpoints included in this session

        handler.SendStart();

        _handler = handler;
        NotificationConnected = true;

        // Initial data is pushed once per client, because the action is cleared after its first
        // call.
        PushInitialData?.Invoke();
        PushInitialData = null;

        // A due time of AddpTimeout with an infinite period makes the timer fire once;
        // AddpTimedout and SendNotification re-arm it.
        StopAddpTimer();
        addpTimer = new Timer(AddpTimedout, null, AddpTimeout, Timeout.Infinite);
    }

    private void AddpTimedout(object state)
    {
        lock (_timerSync)
        {
            if (addpTimer == null)
                return;
        }

        // The lock is released before sending. The null notification goes out and the countdown
        // restarts, so this repeats every AddpTimeout while the channel is idle.
        _handler?.SendNotification(null);
        StartAddpTimer();
    }

    public override void Disconnect()
    {
        StopAddpTimer();
        DisposeHandler();
        base.Disconnect();
    }


    public override bool SendNotification(ProtoBuf.IExtensible eMessage, byte[] bytes)
    {
        if (_handler != null)
        {
            // Callers may pass bytes that are already serialized; otherwise the message is
            // serialized here.
            if (bytes == null)
            {
                bytes = Serializer.Serialize(eMessage);
            }
            // Any send postpones the next keep-alive.
            StartAddpTimer();
            return _handler?.SendNotification(bytes) ?? false;
        }

        Log.LogDebug("Skiped notification (no notification handler) to the client {UserId}({SessionId})", UserID, Session?.SessionID4Log);

        return false;
    }


    public bool NotificationHandlerConnected(IMyPhoneAsyncHandler res, string pass)
    {
        // Only a session past password validation whose async nonce matches may attach a handler.
        // A failure returns false and leaves any current handler in place.
        if (UserID == null || Session == null || Session.AuthPhase != LoginPhase.PwdValidated)
            return false;

        if (!pass.Equals(Session.AsyncNonce))
            return false;

        // Any earlier handler gets its stop before the new one replaces it.
        DisposeHandler();

        Log.LogTrace("NotificationHandlerConnected for client {UserID}({SessionID4Log})", UserID, Session.SessionID4Log);

        // Without a bridge receiver for this user the nonce is cleared, so it cannot attach
        // another handler; with a receiver it stays usable.
        if (!BridgeManager.ReceiverExists(UserID))
            Session.AsyncNonce = null;

        SetHandler(res);
        return true;
    }

    public void DisposeHandler()
    {
        if (_handler == null)
            return;

        Log.LogTrace("DisposeHandler called for client {UserId}({SessionId})", UserID, Session?.SessionID4Log);

        // SendStop goes to the old handler before the reference and the connected flag are
        // cleared.
        _handler?.SendStop();
        _handler = null;
        NotificationConnected = false;
    }
    /// <summary>
    /// Does nothing unless the session is anonymous and stores an int IdConversation.
    /// </summary>
    public override async Task SyncAnonymousSessionData(bool sendMessageOnCall = true)
    {
        if (Session == null)
            return;

        if (Session.ClientType == ClientTypes.Anonymous && Session["IdConversation"] is int idCnv)
        {
            var realDestination = "";

            var myConversation = await ChatManager.ChatPartyInfoById(UserID, idCnv, DNHash, this, CancellationToken.None);

            if (myConversation != null)
            {

                // The call-started chat message is sent only when IsEmptyConversation is true and
                // sendMessageOnCall is set, in a background task that is not awaited.
                if (await ChatManager.IsEmptyConversation(idCnv))
                {
                    var anoName = Session["CLIENT_NAME"] as string ?? "WebVisitor";

                    if (sendMessageOnCall)
                    {
                        _ = Task.Run(async () =>
                            await ChatManager.SendChatToConversation(anoName + " started conversation by call", null,
                                idCnv, this, true, MyPhone.Notifications.ChatMessageType.CMT_CallInitiated, null, null, CancellationToken.None));
                    }
                }

                // Active local recipients; the LINQ query is deferred and is enumerated separately
                // by each branch below.
                var defaultClientDestination = myConversation.Recipients.Where(x => x.IsRemoved != true && x.Recipient.RecipientType == MyPhone.Notifications.ChatRecipientType.CRT_Local);


                //if queue should take the call then set it as first recipient
                if (!string.IsNullOrEmpty(myConversation.QueueNo))
                {
                    // A queue number takes priority. Once someone has taken the conversation and
                    // exactly one active local recipient remains, that extension is used instead.
                    // Example: QueueNo "800", TakenBy set and one local recipient with ExtNumber
                    // "101" gives "101"; with two recipients it stays "800".
                    realDestination = myConversation.QueueNo;

                    if (myConversation.TakenBy != null)
                    {
                        var queue = defaultClientDestination.ToArray();
                        if (queue.Length == 1)
                            realDestination = queue[0].Recipient.ExtNumber;
                    }
                }
                else
                {
                    // Without a queue, the first active local recipient's extension is used, or an
                    // empty string if there is none.
                    var recipient = defaultClientDestination.FirstOrDefault();

                    if (recipient != null)
                    {
                        realDestination = recipient.Recipient.ExtNumber;
                    }
                }

                // Always written, possibly as an empty string.
                Session["WRTC_DEFAULT_DESTINATION"] = realDestination;

                var displayName = "";
                // Extract Visitor name from latest conversation recipients.
                // We search for recipients and not for sender of messages because it may happen that visitor does not send messages
                // but only asks for a callback.
                var visitorRecipient = myConversation.Recipients
                    .Where(x => x.IsRemoved != true && x.Recipient.RecipientType == MyPhone.Notifications.ChatRecipientType.CRT_Anonymous)
                    .FirstOrDefault();

                // The first active anonymous recipient supplies the name when it has a contact.
                if (visitorRecipient?.Recipient.Contact != null)
                {
                    displayName = visitorRecipient.Recipient.Contact.GetDisplayName(ClientManager.PhonebookLastFirst);
                }

                //if no actual name known, again try to resolve through PhoneBooks, we may have some details if Javascript has been configured to give us those...
                if (displayName == "" && Session["CLIENT_EMAIL"] is string email && realDestination != null)
                {
                    // Fallback when no name was found and the session holds an email: if the
                    // destination is an extension, its phonebook is searched for an exact email
                    // match.
                    ObjectModel.InvokeOnDNType<SOLLAVEX.Configuration.DN>(realDestination, dn =>
                    {
                        if (dn is SOLLAVEX.Configuration.Extension extension)
                        {
                            displayName = ClientManager.LookupCollection.ExactMatchByEmail(email, extension.ID, false, true, true, false)?.GetDisplayName(ClientManager.PhonebookLastFirst) ?? "";
                        }
                    });
                }

                // An empty name leaves any earlier WRTC_DEFAULT_DISPLAY_NAME untouched.
                if (displayName != "") Session["WRTC_DEFAULT_DISPLAY_NAME"] = displayName;
            }
        }
    }

    public override void Dispose()
    {
        lock (_timerSync)
        {
            // Disposed under the same lock that the timer callback checks.
            addpTimer?.Dispose();
            addpTimer = null;
        }

        base.Dispose();
    }
}
