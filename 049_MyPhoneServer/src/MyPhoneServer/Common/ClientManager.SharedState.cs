/*
 * Keeps per-extension voicemail and group-membership state in shared dictionaries and pushes
 * protobuf updates to the clients registered under each extension ID. Most changes to that state,
 * and the sends that follow them, run under a lock on clientsHashes. Configuration events feed the
 * UpdateVoiceMailBox overloads and the group helpers, which change the stored state and then call
 * the NotifyClient family. A full reload first broadcasts a FullUpdate mailbox, then rebuilds
 * storage. The rest maps user folders to paths, counts failed logins per IP until the address is
 * blocked, builds random nonces, tracks whether any group has a system owner, and saves and pushes
 * a licence-expiry chat to extensions with management roles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using _BRIVOLIA.Mail;
using _BRIVOLIA.QualityMonitor;
using _BRIVOLIA.UserData;
using ExtensionUtils;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Newtonsoft.Json;
using ProtoBuf;
using SOLLAVEX.Configuration;
using TalleTra;
using Group = SOLLAVEX.Configuration.Group;
using GroupMember = SOLLAVEX.Configuration.GroupMember;
using DateTime = System.DateTime;

#nullable enable

namespace MyPhoneServer.Common;

static internal partial class ClientManager
{
    /// <summary>
    /// Handles a DN add, update or delete. A delete drops the stored mailbox keyed by the DN
    /// number. Otherwise a mailbox is built only for an Extension that has none stored yet; an
    /// existing mailbox is left as is, because single records are applied by the Statistics
    /// overload.
    /// </summary>
    private static void UpdateVoiceMailBox( Operation op, DN dn )
    {
        lock( clientsHashes )
        if (op == Operation.Deleted)
        {
            if( voiceMailBoxes.Remove( dn.Number ) )
                Log.LogInformation("VoiceMails data for the extension '{Number}' has beed removed from the internal data storage", dn.Number);
        }
        else if (dn is Extension ext && !voiceMailBoxes.TryGetValue(ext.Number, out var vmails))
        {
            Log.LogInformation("VoiceMails data for the extension '{Number}' has been added to the internal data storage", dn.Number);

            // Records are matched on the first non-empty segment of their name, so "101/a" and
            // "/101/a" both belong to extension 101.
            voiceMailBoxes[ext.Number] = vmails = new ( 
                SOLLAVEX.Configuration.PhoneSystem.Root.GetAllStatisticsRecords( "S_VOICEMAIL" )
                .Where(x => x.GetName().Split('/', StringSplitOptions.RemoveEmptyEntries )[0] == dn.Number), ext.ID );

            // NotifyClientSync takes the clientsHashes lock before sending, so the send does not
            // interleave with other locked updates.
            NotifyClientSync(ext.ID, new MyExtensionInfo
            {
                Id = ext.ID,
                Action = ActionType.Updated,
                VoiceMailBox = vmails 
            });
        }
    }

    /// <summary>
    /// Returns the stored mailbox for the extension's number. For a null extension, or one with no
    /// stored data, it returns an empty VoiceMails whose Action is FullUpdate.
    /// </summary>
    private static VoiceMails GetFullVoiceMailBoxInfo( Extension? ext )
    {
        if( ext != null && voiceMailBoxes.TryGetValue( ext.Number, out var vmails ) )
            return vmails;

        return new() { Action = ActionType.FullUpdate };   
    }

    private static void UpdateVoiceMailBox( Operation op, Statistics s )
    {
        // The DN is resolved from the first non-empty segment of the statistic's name, and the
        // callback branches on its type.
        ObjectModel.InvokeOnDNType<DN>( s.GetName().Split( '/', StringSplitOptions.RemoveEmptyEntries )[ 0 ], dn =>
        {
            Log.LogInformation("{Data} voicemail entry {Value}", op, s.GetName());

            if (dn is Extension ext)
            {
                VoiceMails? vmails = null;

                // Creating the mailbox, changing it and notifying happen in one locked step, so a
                // reload or another record cannot slip in between.
                lock( clientsHashes )
                {
                    if (!voiceMailBoxes.TryGetValue(ext.Number, out vmails))
                    {
                        Log.LogTrace("Add internal voicemail storage for extension '{Callee}'", s["callee"]);
                        // If a record arrives before the extension's mailbox exists, an empty one
                        // is created here so the change can still be applied.
                        voiceMailBoxes[ext.Number] = vmails = new( [], ext.ID );
                    }

                    // Remove and Upsert may return null; in that case vmails becomes null and no
                    // notification is sent.
                    if (op == Operation.Deleted)
                        vmails = vmails.Remove(s.ID);
                    else
                    {
                        VoiceMail vm = new VoiceMail(s);
                        // The bridge is told about a new voicemail only when the upsert result
                        // holds an item with this record's ID and Action FullUpdate. Other results
                        // only reach the extension's own clients.
                        if( ( vmails = vmails.Upsert( vm ) ) != null && vmails.Items.Any(x => x.Action == ActionType.FullUpdate && x.Id == s.ID ) )
                        {
                            Bridges.WmBridge.NewVmailCreated(s);
                        }
                    }

                    if (vmails != null)
                        NotifyClient(ext.ID, new MyExtensionInfo { Id = ext.ID, Action = ActionType.Updated, VoiceMailBox = vmails } );
                }
            }
            else if( dn is Queue || dn is RingGroup)
            {
                // Queue and ring group voicemails are not stored here; they are only passed to the
                // bridge.
                Bridges.WmBridge.NewVmailCreated(s);
            }
            else
                Log.LogInformation("{Name} is not an extension voicemail", s.GetName());
        } );
    }

    /// <summary>
    /// Rebuilds every mailbox from freshly initialised statistics. The FullUpdate broadcast goes
    /// out before storage is cleared. Each extension with records then gets its new mailbox pushed.
    /// Extensions without records get an empty mailbox and no notification. The whole sequence
    /// holds the lock, so record updates cannot see half-built storage.
    /// </summary>
    private static void ReloadVoiceMailBoxes()
    {
        lock( clientsHashes )
        {
            NotifyAllExceptBridges( new MyExtensionInfo 
            {
                Action = ActionType.Updated,
                VoiceMailBox = new VoiceMails { Action = ActionType.FullUpdate }
            });

            voiceMailBoxes.Clear();

            // GroupBy yields each extension number once, so ToDictionary never meets a duplicate
            // key. For example, records "101/a" and "101/b" form one group under "101".
            var boxes = SOLLAVEX.Configuration.PhoneSystem.Root.InitializeStatistics( "S_VOICEMAIL" ).GroupBy( x => x.GetName().Split('/', StringSplitOptions.RemoveEmptyEntries)[0] ).ToDictionary(x => x.Key, x => x);

            using ( var dns = SOLLAVEX.Configuration.PhoneSystem.Root.GetExtensions().GetDisposer() )
                foreach ( var dn in dns )
                {
                    if (boxes.TryGetValue(dn.Number, out var b))
                    {
                        var vm = voiceMailBoxes[ dn.Number ] = new (b, dn.ID );

                        NotifyClient(dn.ID, new MyExtensionInfo
                        {
                            Id = dn.ID,
                            Action = ActionType.Updated,
                            VoiceMailBox = vm 
                        });
                    }
                    else
                        voiceMailBoxes[ dn.Number ] = new( [], dn.ID );
                }
        }
    }

    /// <summary>
    /// Applies a group-membership change for an Extension member. With no cached state, it builds
    /// the full info (connections, devices, groups, DIDs), caches it and returns the whole object.
    /// Otherwise it upserts the group and returns a delta holding only Id and MyGroups, or null if
    /// Upsert returned null. Members that are not extensions give null.
    /// </summary>
    static internal MyExtensionInfo? UpdateGroupId( GroupMember gm )
    {
        MyExtensionInfo? info;
        lock ( clientsHashes )
        {
            if( gm.DN is Extension ext )
            {
                if( !extensionStates.TryGetValue( ext.ID, out info ) )
                {
                    info = new MyExtensionInfo( ext )
                    {
                        Connections = new ( GetLocalConnections( ext ) ),
                        ActiveDevices = new( ext.GetRegistrarContactsEx() ),
                        MyGroups = new GroupIds( ext ),
                        ActiveDids = new( ext )
                    };

                    extensionStates[ ext.ID ] = info;
                }
                else
                {
                    var ngid = info.MyGroups.Upsert( new GroupId( gm ) );

                    info = ngid != null ? new() { Action = ActionType.Updated, Id = info.Id, MyGroups = ngid } : null;
                }
            }
            else
                info = null;
        }

        return info;
    }

    /// <summary>
    /// Returns null without locking when groupid is null. An unknown dnid, or a null result from
    /// Remove, also gives null. Otherwise it returns a delta with the remaining groups.
    /// </summary>
    static internal MyExtensionInfo? DeleteGroupId( int dnid, int? groupid )
    {
        if( groupid == null )
            return null;

        lock ( clientsHashes )
        {
            var ngid = extensionStates.TryGetValue( dnid, out var info ) ? info.MyGroups.Remove( groupid.Value )  : null;

            return ngid == null ? null : new () { Action = ActionType.Updated, Id = dnid, MyGroups = ngid };
        }
    }
    
    /// <summary>
    /// Greetings and group prompts list only "*.wav". Notifications list three patterns joined by
    /// '|'. Every other folder lists "*".
    /// </summary>
    private static string GetUsersFolderPattern( UsersFolder folder ) => 
        folder == UsersFolder.GreetingsFolder || folder == UsersFolder.GroupPrompts ? "*.wav" : 
        folder == UsersFolder.NotificationsFolder ? "*.mp3|*.wav|*.ogg" : "*";
    
    /// <summary>
    /// Returns null when either argument is null or the needed parameter is missing. With
    /// VOICEMAILBOX_PATH "D:\vm" and user "101", the voicemail folder is "D:\vm\Extensions\101" and
    /// greetings are "D:\vm\Data\101". The configuration folder ignores the user and yields "" when
    /// its parameter is missing.
    /// </summary>
    private static string? GetUsersFolder( UsersFolder? folder, string? user )
    {
        if( folder == null ||  user == null )
            return null;

        const string EXTENSIONS = "Extensions";
        const string DATA = "Data";
        const string NOTIFICATIONS = "Notifications";
        
        if( folder == UsersFolder.VoiceMailFolder &&
            phonesystem.GetParameterValue( "VOICEMAILBOX_PATH" ) is string vmbox )
            return Path.Combine( vmbox, EXTENSIONS, user );

        if( folder == UsersFolder.ConfigurationFolder )
            return phonesystem.GetParameterValue( "MYPHONE_CLIENTSETTINGS" ) ?? "";

        if( folder == UsersFolder.GreetingsFolder &&
            phonesystem.GetParameterValue("VOICEMAILBOX_PATH" ) is string vboxpath )
            return Path.Combine( vboxpath, DATA, user );

        if( folder == UsersFolder.RecordingFolder &&
            phonesystem.GetParameterValue( "CALLRECORDSROOT" ) is string callrec )
            return Path.Combine( callrec, user );

        if( folder == UsersFolder.NotificationsFolder &&
            PathUtils.GetExtensionResourcePath() is string extResPath )
            return Path.Combine( extResPath, user, NOTIFICATIONS );

        return null;
    }

    /// <summary>
    /// An empty UserID, or a number that is not an ExternalLine (including no DN at all), keeps
    /// LoginFailed. The DN is disposed right after the type test.
    /// </summary>
    private static void ProcessWrongAttempt( IClient client, MyPhoneServer.Http.RequestContext serviceSupport )
    {
        SOLLAVEXEventSource source = SOLLAVEXEventSource.LoginFailed; // default source login failed
        if( !String.IsNullOrEmpty( client.UserID ) )
            using( DN dN = SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber( client.UserID ) )
                // if user id is a SIP trunk, block it as SipPeerInvite, network trunks and provider(SIP connector) use it
                source = dN is ExternalLine ? SOLLAVEXEventSource.SipPeerInvite : SOLLAVEXEventSource.LoginFailed;

        ProcessWrongAttempt( client, serviceSupport, source );
    }

    /// <summary>
    /// Without a session nothing is counted. Otherwise the session's auth state is reset and the
    /// client is marked Intruder. The IP attempt is counted before the session is abandoned.
    /// </summary>
    private static void ProcessWrongAttempt( IClient client, MyPhoneServer.Http.RequestContext serviceSupport, SOLLAVEXEventSource source )
    {
        var session = client.Session;
        if (session == null)
            return;

        session.ClientType = ClientTypes.Intruder;
        session.AuthPhase = LoginPhase.None;
        session.Nonce = string.Empty;
        session.AsyncNonce = null;

        if (!String.IsNullOrEmpty( client.UserID ) )
            Log.LogWarning("Client {UserId} from IP {Ip} wrong attempt to login is detected", client.UserID, serviceSupport.Ip );

        // A missing IP becomes "", which the IP overload ignores.
        ProcessWrongAttempt( serviceSupport.Ip ?? "", serviceSupport.UserAgent, source );
        session.Abandon( );
    }

    /// <summary>
    /// Counts failed logins per IP. Empty and loopback addresses are ignored, as are whitelisted
    /// ones. A string that IPAddress.Parse rejects throws, and the catch below only logs it. With
    /// MaxLoginAttempts at 5, attempts one to five are only counted and the sixth blocks the
    /// address.
    /// </summary>
    internal static void ProcessWrongAttempt( string ip, string userAgent, SOLLAVEXEventSource source )
    {
        int numOfAttempts;
        try
        {
            if( System.String.IsNullOrEmpty( ip ) || IPAddress.IsLoopback( System.Net.IPAddress.Parse( ip ) ) )
                return;

            if( !InjectionVariables.BlackListManager.IsWhiteListed( ip ) )
            {
                if( _freshInstance )
                {
                    // During the first three minutes after start, attempts are neither counted nor
                    // blocked. The first attempt after that window clears _freshInstance, so this
                    // check is skipped from then on.
                    if( ( DateTime.Now - _startedAt ).TotalMinutes < 3 )
                        return;

                    _freshInstance = false;
                }

                lock( loginAttempts )
                {
                    if( !loginAttempts.TryGetValue( ip, out numOfAttempts ) )
                        numOfAttempts = 0;
                        
                    numOfAttempts += 1;
                    loginAttempts[ ip ] = numOfAttempts;

                    if( numOfAttempts <= MaxLoginAttempts )
                        return;

                    Log.LogError( "IP {Ip} is blacklisted", ip );
                    InjectionVariables.BlackListManager.BlockIP( ip, userAgent, $"{InjectionVariables.BlackListManager.GetSourceName( source )} blocked - BRIVOLIA API Component", source );

                    // The counter is dropped once the IP is blocked, so a later failure from the
                    // same address starts again at one.
                    loginAttempts.Remove( ip );
                }
            }
        }
        catch( Exception ex )
        {
            Log.LogException( ex );
        }
    }

    /// <summary>
    /// Returns false when the client or its session is null, or when SendNotification throws (the
    /// exception is logged). Otherwise it returns SendNotification's result. Null bytes are passed
    /// through unchanged.
    /// </summary>
    internal static bool NotifyClient( IClient? client, IExtensible message, byte[]? bytes = null  )
    {
        if ( client == null || client.Session == null)
            return false;

        try
        {
            return client.SendNotification(message, bytes) ;
        }
        catch (Exception e)
        {
            Log.LogWarning( "Cannot notify client {UserId}. Exception: {Exception}", client.UserID, e );
        }

        return false;
    }

    /// <summary>
    /// Sends the same way as NotifyClient, but the caller must supply the serialized bytes.
    /// </summary>
    internal static bool NotifyClientAsync( IClient? client, IExtensible message, byte[] bytes  )
    {
        if ( client == null || client.Session == null)
            return false;

        try
        {
            return client.SendNotification( message, bytes ) ;
        }
        catch (Exception e)
        {
            Log.LogWarning( "Cannot notify client {UserId}. Exception: {Exception}", client.UserID, e );
        }

        return false;
    }

    /// <summary>
    /// The message is serialized once, and the same bytes go to every matching client.
    /// </summary>
    internal static void NotifyAll( IExtensible message )
    {
        var bytes = serializer.Serialize( message );

        var cls = FindClients( x => 
            x.Session?.ClientType == ClientTypes.Extension ||
            x.Session?.ClientType == ClientTypes.WmBridge );

        cls.NotifyClientsAsync( message, bytes );
    }

    /// <summary>
    /// Matches Extension and WmBridge sessions, and Anonymous sessions only when notifyAnonymous is
    /// true.
    /// </summary>
    internal static void NotifyAllExceptBridges( IExtensible message, bool notifyAnonymous = false )
    {
        var bytes = serializer.Serialize( message );

        var cls = FindClients( x => 
             x.Session?.ClientType == ClientTypes.Extension ||
             x.Session?.ClientType == ClientTypes.WmBridge ||
            (notifyAnonymous && x.Session?.ClientType == ClientTypes.Anonymous));
        cls.NotifyClientsAsync(message, bytes);


    }
    /// <summary>
    /// GetInt32(16) returns 0 to 15, so the nonce has 16 to 31 bytes.
    /// </summary>
    private static string CreateNonce()
    {
        var nonceBytes = new byte[ 16 + RandomNumberGenerator.GetInt32(16) ];
        RandomNumberGenerator.Fill(nonceBytes);

        StringBuilder sb = new StringBuilder(nonceBytes.Length );
        foreach(var b in nonceBytes )
            sb.Append( (char)( ( b | 32 ) & 127 ) );  // set the 6th bit and clean the 8th bit
        
        return sb.ToString();
    }

    /// <summary>
    /// Returns at once when chat is not allowed or the system runs in multi-company mode.
    /// Recipients are extensions in a non-favourite group whose cumulative role is in the list
    /// below; ToHashSet keeps each extension once even if several groups match. The message is
    /// saved with a system sender and fresh GUIDs. A conversation ID of 0 means the save failed,
    /// and nothing is pushed.
    /// </summary>
    internal static async Task SendChatToManagers( DateTimeOffset expDate )
    {
        if( !ChatAllowed || phonesystem.IsMultiCompanyMode() )
            return;

        var roles = new[] { "system_owners", "system_admins", "group_owners", "group_admins", "managers", "receptionists" };

        const string SysExtnumber = "BRIVOLIA";
        string SysName = LicenseStrings.ChatFromName( phonesystem );
        // The expiry date is formatted as a short date ("d") in the culture from MailTemplateFuncs
        // and placed into the body format string.
        string message = string.Format( LicenseStrings.ChatBody( phonesystem ), expDate.ToString( "d", MailTemplateFuncs.GetMyCulture( (string)null ) ) );
        
        using var dns = phonesystem.GetExtensions().GetDisposer();
        var recipients = dns
            .Where(x => x.GroupMembership.Where(a => !a.Group.IsFavorite()).Any(y => roles.Contains(y.CumulativeRights.rolename)))
            .ToHashSet()
            .Select(x =>
            {
                var recipient = new ChatRecipient
                {
                    ExtNumber = x.Number,
                    RecipientType = ChatRecipientType.CRT_Local,
                    IsModerator = true,
                    MemberGid = x.GetPropertyValue( "EXTGUID" )
                };
                ChatManager.FillRecipient( recipient, 0 );
                return recipient;
            })
            .ToList();

        DateTime dtSent = DateTime.UtcNow;
        // The party is the recipient numbers joined with ':', such as "101:102", normalised
        // against the sender number.
        var party = ChatManager.NormalizeParty( string.Join( ":", recipients.Select(x => x.ExtNumber ) ), SysExtnumber );

        var sysRecipient = new ChatRecipient
        {
            ExtNumber = SysExtnumber,
            BridgeNumber = "",
            Name = SysName,
            RecipientType = ChatRecipientType.CRT_System,
            IsModerator = false,
            MemberGid = Guid.NewGuid().ToString("N")
        };
        var msgGid = Guid.NewGuid().ToString( "N" );
        var cnvGid = Guid.NewGuid().ToString( "N" ) ;
        var (messageId, convId, recByNumbers) = await ChatManager.SaveMessage( sysRecipient, cnvGid, msgGid, message, recipients, dtSent, null, ChatMessageType.CMT_License, false, party);

        if (convId == 0)
        {
            Log.LogError("Cannot send chat managers");
            return;
        }

        // Collects the logged-in clients of every recipient returned by the save.
        var clientsToSend = recByNumbers.SelectMany( x => ClientManager.FindLoggedInClient( x.Value.ExtNumber ) );

        if( clientsToSend.Any() == true )
        {
            var msg = new ResponseMyMessages();
            var msgs = new ChatMessage
            {
                IdConversation = convId,
                Id = messageId,
                Message = message,
                MessageType = ChatMessageType.CMT_License,
                IsNew = true,
                Time = dtSent,
                PartyNew = party,
                SenderBridgeNumber = "",
                SenderName = SysName,
                SenderNumber = SysExtnumber,
                Party = "",
                MsgGid = msgGid,
                CnvGid = cnvGid
            };

            // IsSender is true only for the entry whose number equals the system sender number.
            msgs.Recipients.AddRange( recByNumbers.Select( x => new ChatRecipientRef
                {
                    IdRecipient = x.Value.IdRecipient,
                    IsSender = x.Value.ExtNumber == SysExtnumber,
                    Delivery = ChatDeliveryStatus.CDS_NotDelivered,
                    IsRead = false,
                    MemberGid = x.Value.MemberGid
                })
            );

            msg.Messages.Add( msgs );
            // Serialized once; the same bytes are reused for every client.
            var bytes = serializer.Serialize( msg );

            foreach( var cl in clientsToSend )
                NotifyClient( cl, msg, bytes );
        }
    }

    /// <summary>
    /// Recomputes whether any group has a member with the system_owners role. Only a change updates
    /// HasSystemOwner. When send is true, the new value is also broadcast, and a log event is
    /// reported if the owner is gone. With send false, the flag changes silently.
    /// </summary>
    private static void CheckSystemOwner( bool send )
    {
        using ( var allGroups = SOLLAVEX.Configuration.PhoneSystem.Root.GetAll<Group>().GetDisposer())
        {
            bool newHaveSystemOwner = allGroups.Any(x => x.GroupMembers.Any(r => r.CumulativeRights.rolename == "system_owners"));

            if (HasSystemOwner != newHaveSystemOwner)
            {
                HasSystemOwner = newHaveSystemOwner;
                if (send)
                {
                    ClientManager.NotifyAllExceptBridges(new ResponseSystemParameters { HasSystemOwner = newHaveSystemOwner });

                    if (HasSystemOwner == false)
                    {
                        SOLLAVEX.Configuration.PhoneSystem.Root.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "Web Manager",
                            30046);
                    }
                }
            }
        }
    }

    static public bool ConfigurationServerConnected { get; set; }

    /// <summary>
    /// Joins the extension's active connections with its on-behalf connections and pairs each call
    /// with its state. A state missing from lastCallsUpdate is fetched from CallStorage and cached.
    /// Calls without a state are skipped. On an exception, the pairs gathered so far are still
    /// returned.
    /// </summary>
    static public IEnumerable<CallConnectionPair> GetLocalConnections( DN? ext )
    {
        if( ext == null )
        {
            Log.LogWarning("GetLocalConnections(null)");
            return Array.Empty<CallConnectionPair>();
        }

        var result = new List<CallConnectionPair>();
        try
        {
            var calls = ext.GetActiveConnections().Concat(CallStorage.GetOnBehalfConnections(ext.ID));

            foreach( var call in calls )
            {
                if( !lastCallsUpdate.TryGetValue( call.CallID, out var state ) )
                {
                    state = CallStorage.GetCallState( call.CallID );

                    if( state == null )
                        continue;

                    lastCallsUpdate[ call.CallID ] = state;
                }

                result.Add( new CallConnectionPair(call, state) );
            }
        }
        catch( Exception e )
        {
            Log.LogWarning("Failed to get local connection for {Number}: {Data}", ext == null ? "null" : ext.Number, e);
        }

        return result;
    }

    /// <summary>
    /// Serialization is deferred until the first client, so an empty list serializes nothing. The
    /// same bytes are then reused for every hash.
    /// </summary>
    static internal void NotifyClients( IEnumerable<int> clientsList, IExtensible? upd, byte[]? bytes = null )
    {
        if (upd != null && clientsList != null )
            foreach ( var clientHash in clientsList )
            {
                if( bytes == null )
                    bytes = serializer.Serialize( upd );

                NotifyClient( clientHash, upd, bytes );
            }
    }

    /// <summary>
    /// Same as NotifyClients, but the sends happen while the clientsHashes lock is held.
    /// </summary>
    static internal void NotifyClientsSync( IEnumerable<int> clientsList, IExtensible? upd )
    {
        lock (clientsHashes)
            NotifyClients( clientsList, upd );
    }

    static internal void NotifyClientSync( int clientHash, IExtensible? upd, byte[]? bytes = null )
    {
        lock( clientsHashes )
        NotifyClient( clientHash, upd, bytes );
    }

    /// <summary>
    /// Sends to every client registered under the hash; nothing happens if the update is null or
    /// the hash is unknown. An exception from one client is swallowed, so the rest still receive
    /// the update. This method takes no lock itself, unlike its Sync wrappers.
    /// </summary>
    static internal void NotifyClient( int clientHash, IExtensible? upd, byte[]? bytes = null )
    {
        if ( upd != null && clientsHashes.TryGetValue(clientHash, out var clients) )
        {
            if( bytes == null )
                bytes = serializer.Serialize( upd );

            foreach( var cl in clients )
            {
                try
                {
                    cl.SendNotification( upd, bytes );
                }
                catch { }
            }
        }
    }
}
