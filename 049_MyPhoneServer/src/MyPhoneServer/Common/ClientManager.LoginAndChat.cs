/*
 * Runs the two-step login for client sessions, a set of chat request handlers, and a check for
 * whether a queue agent is logged in. ProcessLogin is called twice for one session. The first call
 * takes only a user name, checks the protocol version and resolves the user, then marks the
 * session UserValidated and returns a nonce. The second call compares the password hash against
 * that nonce, registers the client and returns session and license details. Session AuthPhase,
 * Nonce, ClientType and the client's UserID and DNHash carry state between the two calls. The chat
 * handlers check required fields and message length before they hand off, and turn exceptions into
 * acknowledgement replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ExtensionUtils;
using GenericUtilsNet;
using Integration.Crm.Storing;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using ProtoBuf;
using MyPhoneServer.Bridges;
using MyPhoneServer.Common;
using MyPhoneServer.Http;

using SOLLAVEX.Configuration;

using Version = System.Version;
using HttpClient = MyPhoneServer.Http.HttpClient;

namespace MyPhoneServer.Common;

static partial class ClientManager
{
    /// <summary>
    /// The step is picked by session.AuthPhase. A refusal comes back as the LoginInfo with
    /// ValidationMessage set, not as an exception. Only a null session, a missing user in step one
    /// or a missing UserID in step two return NoPermission. autoLogin only skips the two-factor
    /// refusal.
    /// </summary>
    private static IExtensible ProcessLogin(MyPhone.Notifications.Login request, IClient client,
        RequestContext transport, bool autoLogin)
    {
        var session = client.Session;
        if (session is null) return Acknowledges.NoPermission();
        var ip = transport.Ip;
        var nli = new LoginInfo();
        // Every phase other than UserValidated runs step one, including a session that has already
        // reached PwdValidated.
        if (session.AuthPhase != LoginPhase.UserValidated)
        {
            // Step 1. "Login" with user name only. Validated and provide a nonce
            if (request.User is null)
                return Acknowledges.NoPermission();
            Log.LogInformation(
                "1ST Login User:{User}, SessionID:{SessionId}, IP:{ClientIp}, ClientInfo:{ClientInfo}, ClientVersion:{ClientVersion}",
                request.User, session.SessionID4Log, ip, request.ClientInfo, request.ClientVersion);
            // The version check runs before the user lookup, so an unsupported client is refused
            // even for an unknown user. An empty version shows as "(null)" in the message.
            if (!IsClientVersionSupported(request.ClientInfo, request.ProtocolVersion))
            {
                Log.LogError("From IP {ClientIp}: User {User}: Protocol version {Version} is not supported", ip,
                    request.User, request.ProtocolVersion);
                nli.ValidationMessage = (string.IsNullOrEmpty(request.ProtocolVersion)
                    ? "(null)"
                    : request.ProtocolVersion) + " version of client is not supported";
                return nli;
            }

            // A password is refused here because step two hashes it together with the nonce that
            // this step has not yet issued.
            if (!string.IsNullOrEmpty(request.Password))
            {
                Log.LogError(
                    "From IP {ClientIp}: User {User}: provide password on 1st login - wrong sessionid?",
                    ip, request.User);
                nli.ValidationMessage = "Password is specified for the 1st login or wrong session used";
                return nli;
            }

            // Intruder is only the starting value. Whether the user is known is tracked by
            // userExist, and the lookups below overwrite ClientType when they match.
            session.ClientType = ClientTypes.Intruder;
            var userExist = false;

            // A true return from the callback means a refusal was written into nli, and nli is
            // returned at once. For any DN the callback reaches without refusing, ClientType
            // becomes Extension, but userExist is set only for an Extension. For other DNs the
            // bridge and gateway checks below still run.
            if (ObjectModel.InvokeOnDNType<bool, DN>(request.User, (dn) =>
            {
                if (dn is Extension extension)
                {
                    userExist = true;
                    if (extension.GetPropertyValue("TURNOFFMYPHONE") == "1")
                    {
                        Log.LogError("SessionId {SessionId}: User {User} is not allowed to log-in",
                            session.SessionID4Log, request.User);
                        nli.ValidationMessage = "User is not allowed to log-in";
                        return true;
                    }

                    if (!autoLogin && extension.Is2FAEnabled())
                    {
                        Log.LogError("SessionId {SessionId}: User {User} 2FA required", session.SessionID4Log,
                            request.User);
                        nli.ValidationMessage = "2FA required";
                        return true;
                    }
                }

                session.ClientType = ClientTypes.Extension;
                return false;
            }))
                return nli;

            // A client that sends "1.9" gets "1.9" back, and any other value gets "3.1". Both
            // bridge branches below force "3.1".
            nli.ServerVersion =
                request.ProtocolVersion == "1.9"
                    ? "1.9"
                    : "3.1";

            // The lookups run in a fixed order: extension, web-meeting bridge user, publisher
            // bridge, then the literal "GatewayService". Each runs only when the ones before found
            // nothing, so the first match sets ClientType.
            if (!userExist)
            {
                // A non-null hash marks a web-meeting bridge user. It is stored as the client's
                // DNHash, and step two uses it to fetch the bridge password.
                var dnHash = WmBridge.BridgeUserToId(request.User);
                userExist = dnHash is not null;
                if (dnHash is not null)
                {
                    session.ClientType = ClientTypes.WmBridge;
                    nli.ServerVersion = "3.1";
                    if (client is AbstractClient c)
                        c.DNHash = dnHash.Value;
                }
            }

            if (!userExist)
            {
                userExist = BridgeManager.HasPublisher(request.User);
                if (userExist)
                {
                    // Publisher bridges need a parsable version of at least 3.1. For example,
                    // "3.0" is refused, "3.1" passes, and "3.10" parses as minor 10 and passes. A
                    // version that cannot be parsed gets the same refusal text.
                    if (Version.TryParse(request.ProtocolVersion, out var v))
                    {
                        if (v < new Version("3.1"))
                        {
                            Log.LogError("From IP {ClientIp}: Bridge {User}: Protocol version {Version} is not supported",
                                ip,
                                request.User, request.ProtocolVersion);
                            nli.ValidationMessage = (string.IsNullOrEmpty(request.ProtocolVersion)
                                    ? "(null)"
                                    : request.ProtocolVersion) + " version of client is not supported"
                                ;
                            return nli;
                        }
                    }
                    else
                    {
                        Log.LogError("From IP {ClientIp}: Bridge {User}: Protocol version {Version} is not specified", ip,
                            request.User, request.ProtocolVersion);
                        nli.ValidationMessage = (string.IsNullOrEmpty(request.ProtocolVersion)
                                ? "(null)"
                                : request.ProtocolVersion) + " version of client is not supported"
                            ;
                        return nli;
                    }
                    session.ClientType = ClientTypes.Bridge;
                    nli.ServerVersion = "3.1";
                }
            }

            if (!userExist)
            {
                userExist = request.User == "GatewayService";
                if (userExist)
                    session.ClientType = ClientTypes.GatewayService;
            }

            // An unknown name is counted as a wrong attempt before the reply goes out.
            if (!userExist)
            {
                Log.LogError("SessionId {Session}: User {User} does not exist",
                    session.SessionID4Log, request.User);
                ProcessWrongAttempt(client, transport, default);
                nli.ValidationMessage =
                    "404 user not found. Contact your PBX Administrator and provide proper logon details.";
                return nli;
            }

            // Step two compares this UserID against request.User.
            if (client is AbstractClient c2)
                c2.UserID = request.User;
            session.ClientInfo = request.ClientInfo;
            session.ClientProtocolVersion = request.ProtocolVersion;
            session.AuthPhase = LoginPhase.UserValidated;
            // The same nonce is kept on the session and sent to the client. The client must send
            // it back, hashed with the password, in step two.
            nli.Nonce = session.Nonce = CreateNonce();
            if (userExist)
            {
                nli.UpdateAvailable = false;
                nli.PbxVersion = PbxVersion;
            }

            return
                nli; // Return nonce to client, which should validate it matches the previous login name. On success the client should send a second login with the password specified.
        }

        else
        {
            // Step 2. "Login" with password. Return info about available features if successful.
            if (client.UserID is null)
                return Acknowledges.NoPermission();
            // Step two needs the UserID from step one. A different user name counts as a wrong
            // attempt.
            Log.LogInformation("2ND Login User:{User}, SessionID:{SessionId}, IP:{ClientIp}",
                request.User ?? "null", session.SessionID4Log, ip);
            if (client.UserID != request.User)
            {
                Log.LogError("SessionId {SessionId}: incorrect AuthId for 2nd login: {UserId}!={Value}",
                    session.SessionID4Log, client.UserID, request.User);
                ProcessWrongAttempt(client, transport);
                nli.ValidationMessage = "Invalid AuthId";
                return nli;
            }

            // hint starts from the type chosen in step one. It becomes Intruder if the DN is gone
            // or is neither an Extension nor an ExternalLine.
            var hint = session.ClientType;

            var pwd = "";
            // The password source depends on the type. Extensions, external lines and publisher
            // bridges use the DN's AuthPassword, the gateway uses a system parameter, and a
            // web-meeting bridge uses its bridge record. Any other type keeps the empty string.
            if (hint is ClientTypes.Extension or ClientTypes.ExternalLine or ClientTypes.Bridge)
            {
                ObjectModel.InvokeOnDNType<DN>(client.UserID, (dn) =>
                {
                    
                    if (dn is null)
                    {
                        hint = ClientTypes.Intruder;
                        return;
                    }

                    if (client is AbstractClient c)
                    {
                        // DNHash is refreshed from the DN here. ChatId is taken from EXTGUID only
                        // for extensions.
                        c.DNHash = dn.GetHashCode();
                        if (dn is Extension)
                            c.ChatId = dn.GetPropertyValue("EXTGUID");
                    }

                    if (dn is Extension x1)
                        pwd = x1.AuthPassword;
                    else if (dn is ExternalLine x2)
                        pwd = x2.AuthPassword;
                    else hint = ClientTypes.Intruder;
                });
            }
            else if (hint == ClientTypes.GatewayService)
                pwd = PhoneSystem.Root.GetParameterValue("GATEWAY_SERVICE_PASSWORD");
            else if (hint == ClientTypes.WmBridge)
                pwd = WmBridge.GetBridge(client.DNHash)?.Password ?? "";

            if (hint == ClientTypes.Intruder)
            {
                Log.LogError("SessionId {SessionId}: Invalid user {UserId}", session.SessionID4Log, client.UserID);
                ProcessWrongAttempt(client, transport);
                nli.ValidationMessage = "Invalid user, or user was deleted";
                return nli;
            }

            // The expected value is the MD5 of the stored password followed by the step-one nonce.
            // For example, password "abc" and nonce "N1" hash the text "abcN1". The nonce is
            // cleared before the comparison, so each issued nonce serves a single step-two
            // attempt.
            var whatShouldBe = pwd + session.Nonce; //Save/cache the password including the nonce's expected value
            session.Nonce = null;
            var passwordMatch = Utilities.CalcMD5Hash(whatShouldBe, true);
            // A null password fails. Equals is an exact ordinal comparison, so the client's hash
            // must match CalcMD5Hash's output character for character. Failures from publisher
            // bridges are reported with the TSPI event source.
            if (request.Password == null || !request.Password.Equals(passwordMatch))
            {
                Log.LogError("SessionId {SessionId}: Password is incorrect for the user {UserId}",
                    session.SessionID4Log, client.UserID);
                ProcessWrongAttempt(client, transport, hint == ClientTypes.Bridge ? SOLLAVEXEventSource.TSPI : default);
                nli.ValidationMessage = "Invalid password";
                return nli;
            }

            Log.LogTrace("Password is valid for user={UserId}, SessionId={SessionId}, ClientType={Value}",
                client.UserID, session.SessionID4Log,
                hint);

            (client as HttpClient)?.DisposeHandler();

            // When the address has changed, the failed-attempt record for the old address is
            // dropped. The lock is taken because loginAttempts is shared across sessions.
            if (!ip.Equals(session.UserHostAddress))
            {
                lock (loginAttempts) loginAttempts.Remove(session.UserHostAddress);
                Log.LogTrace(
                    "IP has changed for client {UserId}, Session {SessionId}, was {Value}, now {ClientIp}",
                    client.UserID, session.SessionID4Log, session.UserHostAddress,
                    ip);
            }

            // Only extension and web-meeting bridge sessions get this flag.
            if (hint is ClientTypes.Extension or ClientTypes.WmBridge)
                session["WRTC_ALLOW_ANY_DESTINATION"] = true;

            // Only one gateway client is kept. A later gateway login replaces the earlier one.
            if (hint == ClientTypes.GatewayService)
                _gatewayService = (AbstractClient)client;
            
            // ClientType and PwdValidated are written only after the password has matched, so a
            // failed attempt leaves the session at UserValidated.
            session.ClientType = hint;
            session.AuthPhase = LoginPhase.PwdValidated;
            if (hint == ClientTypes.Extension)
                InjectionVariables.LastLoginService?.ReportLogin(client.UserID);

            // A second nonce goes to the client, and AsyncNonce keeps the MD5 of the password
            // followed by that nonce, built the same way as the login hash.
            nli.Nonce = CreateNonce();
            whatShouldBe = pwd + nli.Nonce;
            session.AsyncNonce = Utilities.CalcMD5Hash(whatShouldBe, true);

            // A publisher bridge is registered with BridgeManager before the client is added.
            if (hint == ClientTypes.Bridge)
                BridgeManager.SetPublisher(client);
            AddClient(client);

            nli.IsAuthenticated = true;
            nli.SessionId = session.SessionID;
            nli.AddpTimeout = AddpTimeout;
            // A successful login clears the failed-attempt record for the session's address.
            lock (loginAttempts) loginAttempts.Remove(session.UserHostAddress);
            // Only non-anonymous sessions get license fields, and the expiry date is converted to
            // UTC.
            if (hint != ClientTypes.Anonymous)
            {
                nli.LicenseType = GetLicenseCode();
                nli.LicenseProduct = GetLicenseProduct();
                if (License.ExpiryDate != null)
                    nli.LicenseExpiredAt = License.ExpiryDate.Value.UtcDateTime;
            }
        }

        return nli;
    }

    /// <summary>
    /// PROF licenses report code 4 and all others report 2.
    /// </summary>
    static int? GetLicenseCode() => License.IsPROF ? 4 : 2;

    static string GetLicenseProduct() => License.Product;

    /// <summary>
    /// A missing IdConversation gets an error wrapped in a completed task. Otherwise ChatManager
    /// does the update.
    /// </summary>
    static Task<IExtensible> UpdateConversation(MyPhone.Notifications.RequestUpdateConversation request,
        IClient client, ICrmProcessorFactory crmProcessorFactory, CancellationToken token)
    {
        if (!request.IdConversation.HasValue)
            return Task.FromResult<IExtensible>(Acknowledges.RequiredFieldIsEmpty("IdConversation must be specified", "IdConversation"));
        return ChatManager.UpdateConversation(client, request.IdConversation.Value, request.IsArchived,
            request.PublicName, request.PrivateName, request.ParticipantUpdates, crmProcessorFactory, token);
    }

    /// <summary>
    /// The bridge check runs before the null-participant check. A null Participant makes
    /// BridgeNumber null through ?., so it passes the bridge check and is then refused as missing.
    /// </summary>
    static async Task<IExtensible> TransferChatTo(MyPhone.Notifications.RequestTransferChatTo request, IClient client,
        CancellationToken token)
    {
        if (!request.IdConversation.HasValue)
            return Acknowledges.RequiredFieldIsEmpty("IdConversation must be specified", "IdConversation");
        if (!string.IsNullOrEmpty(request.Participant?.BridgeNumber) &&
            !BridgeManager.AllBridges.Contains(request.Participant.BridgeNumber))
            return Acknowledges.InvalidOperation("Transfer to anonymous or to external providers is not supported");
        if (request.Participant == null)
            return Acknowledges.RequiredFieldIsEmpty("Participant must be specified", "Participant");

        var allowed = true;
        var isGrp = false;
        // In single-group mode, a local recipient who belongs to any non-favorite group must share
        // one of those groups with the sender, matched by member DN ID against client.DNHash. A
        // recipient in favorite groups only is allowed. A Queue target is marked for group
        // transfer.
        ObjectModel.InvokeOnDNType<DN>(request.Participant.ExtNumber, (dn) =>
        {
            if (IsSingleGroupMode)
            {
                if (request.Participant.RecipientType == ChatRecipientType.CRT_Local && dn is not null)
                {
                    if (dn.Groups.Any(x => !x.IsFavorite()))
                        allowed = dn.Groups.Any(x =>
                            !x.IsFavorite() && x.GroupMembers.Any(a => a.DN.ID == client.DNHash));
                }
            }

            isGrp = dn is Queue;
        });

        if (!allowed || client.UserID is null)
            return Acknowledges.NoPermission();

        if (isGrp)
            return await ChatManager.TransferChatToGroup(client, request.IdConversation.Value, request.Participant, token);

        // FillRecipient runs before the type check, so the check sees the type it filled in. Only
        // local or external recipients are accepted.
        ChatManager.FillRecipient(request.Participant, client.DNHash);
        if (request.Participant.RecipientType is not ChatRecipientType.CRT_External and not ChatRecipientType.CRT_Local)
            return Acknowledges.InvalidValue("Participant",
                "Participant should be valid local or remote PBX extension");

        return await ChatManager.TransferChatTo(client, request.IdConversation.Value, request.Participant, token);
    }


    static async Task<IExtensible> AgentTakesOverChat(MyPhone.Notifications.RequestAgentTakesOverChat request,
        IClient client, CancellationToken token)
    {
        // Only the conversation ID is checked here. ChatManager handles the rest.
        if (!request.IdConversation.HasValue)
            return Acknowledges.RequiredFieldIsEmpty("IdConversation must be specified", "IdConversation");

        return await ChatManager.AgentTakesOverChat(client, request.IdConversation.Value, token);
    }

    private static async Task<IExtensible> processSendChatMessage(MyPhone.Notifications.RequestSendChatMessage request,
                    IClient client, CancellationToken token)
    {
            // A message of only whitespace counts as empty. The length limit is inclusive: 20000
            // characters pass and 20001 are refused.
            if (string.IsNullOrWhiteSpace(request.Message))
                return Acknowledges.RequiredFieldIsEmpty("Cannot send empty message", "Message");

            if (request.Message.Length > 20000)
                return Acknowledges.InvalidValueCustom("Message", "Message too long. Must not exceed 20000 characters.");

            try
            {
                // Exceptions from sending are logged and returned as an ExceptionOccured
                // acknowledgement instead of being thrown.
                return await SendChatMessage(request.Message, request.Recipients, client, token);
            }
            catch (Exception x)
            {
                Log.LogException(x);
                return Acknowledges.ExceptionOccured(x);
            }
    }

    private static async Task<IExtensible> processSendChatToConversation(MyPhone.Notifications.RequestSendChatMessageToConversation request,
        IClient client, bool sendAnonymousActive, CancellationToken token)
    {

            if (string.IsNullOrWhiteSpace(request.Message))
                return Acknowledges.RequiredFieldIsEmpty("Cannot send empty message", "Message");

            if (request.Message.Length > 20000)
                return Acknowledges.InvalidValueCustom("Message", "Message too long. Must not exceed 20000 characters.");
            
            // Unlike processSendChatMessage, this handler also needs a conversation ID. The
            // message is sent as CMT_Normal with no extra arguments.
            if (!request.IdConversation.HasValue)
                return Acknowledges.RequiredFieldIsEmpty("Cannot send message", "IdConversation");

            try
            {
                return await ChatManager.SendChatToConversation(request.Message, request.ReplyOnIdMessage, request.IdConversation.Value, client, sendAnonymousActive, ChatMessageType.CMT_Normal, null, null, token: token);
            }
            catch (Exception x)
            {
                Log.LogException(x);
                return Acknowledges.ExceptionOccured(x);
            }
    }

    private static async Task<IExtensible> processWhisperMessage(MyPhone.Notifications.RequestWhisperMessage request, IClient client, CancellationToken token)
    {
        // A whisper can be empty if it names a file. Its length is checked only when Message is
        // not null.
        if (string.IsNullOrWhiteSpace(request.Message) && string.IsNullOrEmpty(request.FileName))
            return Acknowledges.RequiredFieldIsEmpty("Cannot send empty message", "Message");

        if (request.Message != null && request.Message.Length > 20000)
            return Acknowledges.InvalidValueCustom("Message", "Message too long. Must not exceed 20000 characters.");

        if (!request.IdConversation.HasValue)
            return Acknowledges.RequiredFieldIsEmpty("Cannot send message", "IdConversation");

        try
        {
            return await QueueChatMonitoring.WhisperToConversation(request, client, token);
        }
        catch (Exception x)
        {
            Log.LogException(x);
            return Acknowledges.ExceptionOccured(x);
        }
    }

    /// <summary>
    /// An agent counts as logged in only when statistics exist for the queue, the agent is listed
    /// by DN ID, and QueueStatus is true. A null status counts as logged out.
    /// </summary>
    internal static bool LoggedIn(this SOLLAVEX.Configuration.QueueAgent ag)
    {
        var stat = allQueues.GetQueueStat(ag.Queue.ID);
        return stat is not null && stat.Agents.TheList.TryGetValue(ag.DN.ID, out var qa) && qa.QueueStatus == true;
    }
}
