/*
 * Handles a set of client requests for the server-side message processor: creating, changing or
 * deleting contacts, accepting chat messages pushed by a gateway, marking or deleting voicemails,
 * and passing call-control requests on. Every public callback first calls IsRequestValid and
 * returns its error response unchanged when it fails, then hands the typed message and the client
 * to a worker method. Contact inserts branch on who adds the contact, either the CRM processor or
 * Microsoft Graph, and everything else falls through to the extension's own phonebook entries,
 * matched by record index. Gateway messages are checked against the conversation's database state
 * and earlier message ids before they are stored and sent out as notifications.
 */
using GenericUtilsNet;
using MyPhone.Notifications;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.Filesystem;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using LoggerNet;
using Microsoft.Extensions.Logging;
using DateTime = System.DateTime;

namespace MyPhoneServer.Common
{
    internal static partial class ClientManager
    {
        internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>        
        {
            /// <summary>
            /// Returns a ResponseLookup holding the created contact for successful CRM and
            /// Microsoft 365 inserts, and a ResponseAcknowledge for everything else, including all
            /// failures. Inserts are handled first inside the try, and only when neither insert
            /// branch returns does control reach the update and delete code at the end. For
            /// example, an Inserted request whose AddedBy is neither CRM nor Office365 reaches that
            /// code, changes no entry, and gets Success.
            /// </summary>
            private async Task<ProtoBuf.IExtensible> ProcessUpdateContact
            (
                RequestUpdateContact request
                , IClient client
                , Integration.Crm.Storing.ICrmProcessorFactory crmProcessorFactory
                , Graph.Access.IGraphServiceClientFactory graphServiceClientFactory
                , IPhoneSystem ps
                , Graph.Access.Configuration.IMicrosoft365ConfigurationRepository configurationRepository
                , CancellationToken token 
            )
            {
                // In single group mode any action on a company phonebook contact is refused here,
                // before the insert, modify or delete logic runs, so even a delete gets
                // NoPermission.
                if( IsSingleGroupMode )
                {
                    if( request.NewContact.ContactType == ContactType.CompanyPhonebook )
                    {
                        // This was company phonebook
                        // we can't update    
                        return Acknowledges.NoPermission( "User has no rights to modify company phonebook" );
                    }
                }
                   
                try                    
                {
                    if( request.Action == ActionType.Inserted )
                    {   // Add new 
                        if( request.NewContact.AddedBy == ContactAddedByEnum.AB_Crm )
                        {   // CRM integration 
                            // A missing CRM context and a context without a processor are treated
                            // alike: both end at the NoPermission answer after this block.
                            Integration.Crm.Storing.ICrmProcessorWrapper? crmContext = CrmUtils.GetMyCrmProcessor( client.UserID, crmProcessorFactory );
                            Integration.Crm.Engine.ICrmProcessor crmProc = crmContext?.Processor;
                            if( crmProc != null )
                            {
                                try
                                {
                                    // The client's fields are handed to the CRM, which returns
                                    // search results for the created record; only the first result
                                    // is used below.
                                    var searchResults = await crmProc.CreateContactFromClient
                                    ( 
                                        request.NewContact.FirstName
                                        , request.NewContact.LastName
                                        , request.NewContact.Company
                                        , request.NewContact.Number
                                        , request.NewContact.AddressNumberOrData5
                                        , token
                                    );
                                    
                                    var found = new ResponseLookup();
                                    // An empty result counts as failure: the exception thrown
                                    // below is caught by the handler after this block, which logs
                                    // a CRM error event and answers with ExceptionOccured.
                                    if( searchResults.Any() )
                                    {
                                        Integration.Crm.Engine.CrmSearchResult crmSearchResult = searchResults.First();
                                        // if crm creates entry in phonebook we should check for that and update 
                                        // brivolia phonebook with this entry ( by reading from brivolia )
                                        // and send update
                                        // 
                                        // but some CRM (zoho) connector implementations doesn't save it in XPA but 
                                        // returns object provided by client
                                        // Integration.Crm.Util.SyncWith3cx then returns null and we will fail with exception:
                                        // "For some unknown reason, CRM did not create a contact."
                                        //
                                        // so do fallback - take contact provided by client and send it back

                                        if ( ps.GetParameterValue( "CRM_PHONEBOOK_SYNC" ) == "1" )
                                        {
                                            // The Contact is built inside the using block, so all
                                            // entry data is read before newEntry is disposed at
                                            // the block's end.
                                            using( var newEntry = Integration.Crm.Util.SyncWith3cx( Log, crmSearchResult, ps ) )
                                            {
                                                if( newEntry != null )
                                                    found.Entries.Add( new Contact( newEntry, ContactType.CompanyPhonebook ) );
                                                else
                                                    found.Entries.Add( ContactFromCrmSearchResult( crmSearchResult ) );
                                            }
                                        }
                                        else
                                        {
                                            found.Entries.Add( ContactFromCrmSearchResult( crmSearchResult ) );
                                        }                                        
                                        
                                        // delete ( dispose ) call we have made with CreateContactFromPhoneCallInfo, 
                                        // so that details in crm will be displayed on the phone correctly
                                        // but don't wait for it
                                        _ = Task.Run( async () => await ChatManager.EndCRMCalls( LookupCollection, [ crmSearchResult ], null ) );
                                    }
                                    else
                                    {
                                        throw new Exception( "For some unknown reason, CRM did not create a contact." );
                                    }

                                    // Reached only when the CRM returned at least one result, so
                                    // found holds exactly one entry here.
                                    return found; // created at CRM
                                }
                                catch( Exception ex )
                                {
                                    // The log event is tagged with the number of the user's
                                    // primary group, which is null when the user's DN or its group
                                    // can't be found.
                                    string? chatId = ObjectModel.InvokeOnDNType<string?, DN>( client.UserID, dn => dn?.GetPrimaryGroup()?.Number );
                                    // The event parameters are the fields sent to the CRM, in the
                                    // same order they were passed to it, followed by the full
                                    // exception text.
                                    ps.ReportLogEvent
                                    ( 
                                        PhoneSystem.LogEventEntryType.CRMError
                                        , "Web Manager"
                                        , 30044 // CRM Error on contact update
                                        , chatId
                                        , [
                                            request.NewContact.FirstName
                                            , request.NewContact.LastName
                                            , request.NewContact.Company
                                            , request.NewContact.Number
                                            , request.NewContact.AddressNumberOrData5
                                            , ex.ToString()
                                        ]
                                        , false
                                    );

                                    return Acknowledges.ExceptionOccured(ex);
                                }
                            }
                            // Reached when no CRM processor is available for this user; a
                            // CRM-added contact never goes on to the Microsoft 365 branch.
                            return Acknowledges.NoPermission( "CRM integration is not configured" );
                        }
                    }

                    // A second, independent check of the action, so an insert that is not
                    // CRM-added is tested here for Microsoft 365.
                    if( request.Action == ActionType.Inserted )
                    {   // Add new Office 365
                        if( request.NewContact.AddedBy == ContactAddedByEnum.AB_Office365 )
                        {   
                            if( client.UserID == null )
                            {   // could not identify user
                                return Acknowledges.NoPermission();
                            }

                            using DN? dn = ps.GetDNByNumber( client.UserID );
                            // The user must resolve to an Extension; a DN of another type, or none
                            // at all, gets NoPermission. The DN is disposed when this branch
                            // returns.
                            if( dn is not Extension ext )
                            {   // could not identify user
                                return Acknowledges.NoPermission();
                            }

                            // AZURE_USER_ID is the key used below as Users[aduser] in the Graph
                            // request; an empty value means there is no Microsoft 365 user to
                            // place the contact under.
                            string aduser = dn.GetPropertyValue( "AZURE_USER_ID" );
                            if( string.IsNullOrEmpty( aduser ) )
                            {   // no synchronization 
                                return Acknowledges.NoPermission( "Office365 synchronization is not enabled for your extension" );
                            }                            
                            
                            Microsoft.Graph.GraphServiceClient graphClient = graphServiceClientFactory.CreateClient();        
                            // Field mapping to the Graph contact: Number becomes MobilePhone,
                            // AddressNumberOrData5 the single e-mail address, Data3 and Data4 the
                            // business phones, Data1 the home phone, Data2 the title and Data8 the
                            // department. DisplayName trims the joined names, so first name "Ann"
                            // with an empty last name gives "Ann" rather than "Ann ".
                            var myNewContact = new Microsoft.Graph.Models.Contact()
                            {
                                CompanyName = request.NewContact.Company,
                                Surname = request.NewContact.LastName,
                                GivenName = request.NewContact.FirstName,
                                DisplayName = (request.NewContact.FirstName + " " + request.NewContact.LastName).Trim(),
                                MobilePhone = request.NewContact.Number,
                            };
                            if( ! string.IsNullOrEmpty( request.NewContact.AddressNumberOrData5 ) )
                            {   // Add email ( requested in 1049 )
                                myNewContact.EmailAddresses = [ new Microsoft.Graph.Models.EmailAddress()
                                {
                                   Address = request.NewContact.AddressNumberOrData5
                                } ];
                            }
                            // Empty fields are skipped, and BusinessPhones stays unset when both
                            // are empty, so Graph never receives empty phone strings.
                            List<string>? phones = [];
                            if( ! string.IsNullOrEmpty( request.NewContact.AddressNumberOrData3 ) ) 
                                phones.Add( request.NewContact.AddressNumberOrData3 );
                            if( ! string.IsNullOrEmpty( request.NewContact.AddressNumberOrData4 ) ) 
                                phones.Add( request.NewContact.AddressNumberOrData4 );
                            if( phones.Count > 0 )
                            {
                                myNewContact.BusinessPhones = phones;
                            }
                            // A new list is needed because BusinessPhones now references the
                            // previous one; adding the home phone to that list would also add it
                            // to the business phones.
                            phones= [];
                            if( ! string.IsNullOrEmpty( request.NewContact.AddressNumberOrData1 ) ) 
                                phones.Add( request.NewContact.AddressNumberOrData1 );
                            if( phones.Count > 0 )
                                myNewContact.HomePhones = phones;                            

                            // Title and Department are assigned even when empty or null, unlike
                            // the phone and e-mail fields above.
                            myNewContact.Title = request.NewContact.AddressNumberOrData2;
                            myNewContact.Department = request.NewContact.AddressNumberOrData8;                            
                            
                            try
                            {
                                // The contact is created under the user named by AZURE_USER_ID;
                                // any Graph failure lands in the catch below and is reported the
                                // same way as a CRM failure.
                                var contact = await graphClient.Users[aduser].Contacts.PostAsync( myNewContact, null, token );                                
                                // A null result from PostAsync skips the entry list and ends at
                                // the plain Success after the catch.
                                if( contact != null )
                                {
                                    string? contactId = contact.Id;
                                    var found = new ResponseLookup();

                                    // When personal contact sync is on, the new Graph contact is
                                    // also written into the extension's personal phonebook, linked
                                    // to it by the Graph id kept in Tag.
                                    if( configurationRepository.ReadConfig().Public.ADUsers.SyncPersonalContacts )
                                    {   // Should we create/update/search PhoneBookEntry too ?   
                                        using( IArrayDisposer<PhoneBookEntry> pbEntries = ext.GetPhoneBookEntries().GetDisposer() )
                                        {                                         
                                            // An existing entry whose Tag equals the new Graph id
                                            // is reused; if none has it, a new entry is created
                                            // for the extension.
                                            PhoneBookEntry? entry = pbEntries.FirstOrDefault( x => x.Tag == contactId);                                        
                                            entry ??= ext.CreatePhoneBookEntry();
                                            
                                            try
                                            {
                                                // A non-null result means the entry was filled from
                                                // the Graph contact, so it is saved and returned as
                                                // a personal phonebook contact; otherwise the Graph
                                                // contact itself is returned and nothing is saved
                                                // locally.
                                                if( Integration.Microsoft365.Synchronization.Microsoft365BaseUpdateContacts.UpdateContact( entry, contact ) != null )
                                                {   
                                                    ((IOMStorable)entry).Save();
                                                    found.Entries.Add( new Contact( entry, ContactType.PersonalPhonebook ) );
                                                }
                                                else
                                                {
                                                    found.Entries.Add( ContactFromO365SearchResult(contact) );
                                                }
                                            }
                                            finally
                                            {
                                                // The entry is disposed whether or not the update or
                                                // Save threw.
                                                entry?.Dispose();    
                                            }
                                        }
                                    }
                                    else
                                    {   // don't save it locally
                                        found.Entries.Add( ContactFromO365SearchResult(contact) );
                                    }
                                    return found;
                                }                                
                            }
                            catch( Exception ex )
                            {
                                // Same event type, event id and parameter order as the CRM failure
                                // above, so Microsoft 365 errors are also logged as CRM errors.
                                string? chatId = ObjectModel.InvokeOnDNType<string?, DN>( client.UserID, dn => dn?.GetPrimaryGroup()?.Number );
                                ps.ReportLogEvent
                                ( 
                                    PhoneSystem.LogEventEntryType.CRMError
                                    , "Web Manager"
                                    , 30044 // CRM Error on contact update
                                    , chatId
                                    , [
                                        request.NewContact.FirstName
                                        , request.NewContact.LastName
                                        , request.NewContact.Company
                                        , request.NewContact.Number
                                        , request.NewContact.AddressNumberOrData5
                                        , ex.ToString()
                                    ]
                                    , false
                                );

                                return Acknowledges.ExceptionOccured(ex);
                            }
                            // Only reached when PostAsync returned null.
                            return Acknowledges.Success();
                        }
                    }                                    
                }
                catch( Exception ex )
                {
                    // Catches failures outside the inner handlers, such as looking up the DN or
                    // creating the Graph client; these are only logged and are not reported as a
                    // log event.
                    Log.LogException( ex );
                    return Acknowledges.ExceptionOccured( ex );
                }                

                // Update existing 
                ResponseAcknowledge? ret = ObjectModel.InvokeOnDNType<ResponseAcknowledge, Extension>(client.UserID, ext =>
                {
                    // Runs for Modified, Deleted and unhandled Inserted requests. The request id
                    // is compared with each entry's RecordIndex; when nothing matches, the loop
                    // does nothing and Success is still returned.
                    if( ext != null )
                    {
                        try
                        {
                            // Holds the requested id only for the debug messages below.
                            var nums = new List<int>() 
                            { 
                                request.NewContact.Id.GetValueOrDefault() 
                            };

                            using IArrayDisposer<PhoneBookEntry> pbDisposer = ext.GetPhoneBookEntries().GetDisposer();
                            // Every entry with a matching RecordIndex is handled, not just the
                            // first; any action other than Deleted or Modified leaves matching
                            // entries untouched.
                            foreach( var pbe in pbDisposer )
                            {
                                if( pbe.RecordIndex != request.NewContact.Id )
                                    continue;
                                
                                if( request.Action == ActionType.Deleted )
                                {
                                    // The stored image is removed before the entry itself, and
                                    // ArchiveOnDelete is set before Delete so the flag is in place
                                    // when the delete runs.
                                    DeleteImageContent( pbe );

                                    pbe.ArchiveOnDelete = true;
                                    pbe.Delete();

                                    Log.LogDebug( $"ProcessUpdateContact: PB entry deleted id:{nums[0]}" );
                                }
                                else if( request.Action == ActionType.Updated )
                                {
                                    // An invalid image makes UpdatePhonebookEntry throw before
                                    // Save, so the error goes to the catch below and the changes
                                    // are not stored.
                                    UpdatePhonebookEntry( pbe, request );

                                    Log.LogDebug( $"ProcessUpdateContact: PB entry updated id:{nums[0]}" );
                                }
                            }

                            return Acknowledges.Success();
                        }
                        catch( Exception ex )
                        {
                            Log.LogException( ex );
                            return Acknowledges.ExceptionOccured( ex );
                        }
                    }
                    else
                    {
                        return Acknowledges.ExtensionNotFound( client.UserID ?? "null" );
                    }
                });
                // A null result from InvokeOnDNType becomes OperationFailed, so the caller always
                // gets a response.
                ret ??= Acknowledges.OperationFailed();
                
                return ret;
            }
            /// <summary>
            /// Every field is overwritten with the request value, including null or empty ones, so
            /// the client must send the whole contact; a field it leaves out is cleared.
            /// </summary>
            private void UpdatePhonebookEntry( PhoneBookEntry pbe, RequestUpdateContact request )
            {   
                pbe.FirstName = request.NewContact.FirstName;
                pbe.LastName = request.NewContact.LastName;
                pbe.PhoneNumber = request.NewContact.Number;
                pbe.CompanyName = request.NewContact.Company;
                pbe.AddressNumberOrData0 = request.NewContact.AddressNumberOrData0;
                pbe.AddressNumberOrData1 = request.NewContact.AddressNumberOrData1;
                pbe.AddressNumberOrData2 = request.NewContact.AddressNumberOrData2;
                pbe.AddressNumberOrData3 = request.NewContact.AddressNumberOrData3;
                pbe.AddressNumberOrData4 = request.NewContact.AddressNumberOrData4;
                pbe.AddressNumberOrData5 = request.NewContact.AddressNumberOrData5;
                pbe.AddressNumberOrData6 = request.NewContact.AddressNumberOrData6;
                pbe.AddressNumberOrData7 = request.NewContact.AddressNumberOrData7;
                pbe.AddressNumberOrData8 = request.NewContact.AddressNumberOrData8;
                pbe.AddressNumberOrData9 = request.NewContact.AddressNumberOrData9;

                // A null ImageContent keeps the current image, an empty array deletes it through
                // UpdateImageContent, and a non-empty one is stored; when SetImage reports false,
                // validation fails.
                if( request.ImageContent != null && !UpdateImageContent( pbe, request.ImageContent ) )
                {
                    throw new PhoneBookValidationException("ImageContent");
                }

                // Validate runs only after all fields and the image are set, and Save only after
                // Validate.
                pbe.Validate();
                ((IOMStorable)pbe).Save();
            }

            /// <summary>
            /// Called before the entry itself is deleted, so the entry's stored image is removed
            /// along with it.
            /// </summary>
            private void DeleteImageContent( PhoneBookEntry entry )
            {
                _contactImageService.DeleteImage( entry );
            }

            /// <summary>
            /// Null or empty content counts as a request to remove the image and always returns
            /// true; only a non-empty array can fail, through SetImage's result.
            /// </summary>
            private bool UpdateImageContent( PhoneBookEntry entry, byte[]? imageContent )
            {
                if( imageContent != null && imageContent.Length > 0 )
                {
                    return _contactImageService.SetImage( entry, imageContent );
                }
                else
                {
                    _contactImageService.DeleteImage( entry );
                    return true;
                }
            }

            /// <summary>
            /// Routes a message batch by the session's client type: a gateway's messages are stored
            /// here, a bridge's are passed on to its publisher, and any other type or a missing
            /// session gets BridgeNotFound.
            /// </summary>
            public Task<ProtoBuf.IExtensible> processResponseMyMessagesCallback(ResponseMyMessages msg, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                if (client.Session?.ClientType == ClientTypes.GatewayService)
                {
                    return SyncMessagesFromGateway(msg);
                }
                else if (client.Session?.ClientType == ClientTypes.Bridge)
                {
                    return MyPhoneServer.Bridges.BridgeManager.RequestToPublisher(client, msg);
                }
                return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.BridgeNotFound(client.UserID));
            }

            /// <summary>
            /// Only the first message of the batch is processed and the rest are ignored. The steps
            /// run in order: validate, resolve the sender name, read the conversation state, stop
            /// on a finished conversation, reject a repeated MsgGid, store and send, then notify
            /// and run the post action.
            /// </summary>
            private static async Task<ProtoBuf.IExtensible> SyncMessagesFromGateway(ResponseMyMessages msg)
            {
                var firstMsg = msg.Messages.FirstOrDefault();
                if (firstMsg == null)
                {
                    return Acknowledges.InvalidValue("Messages", "required parameter is not specified");
                }
                if (firstMsg.IdConversation == null)
                {
                    return Acknowledges.InvalidValue("IdConversation", "required parameter is not specified");
                }
                // An empty SenderBridgeNumber skips the sender name lookup and changes how
                // notifications are sent below; any other value looks up a display name for
                // SenderNumber.
                bool dontNotify = string.IsNullOrEmpty(firstMsg.SenderBridgeNumber);
                if (!dontNotify)
                {
                    var senderInfo = LookupCollection.ExactMatch(firstMsg.SenderNumber, 0, true, false, false, DnType.Extension, x => x.ExtensionNumber != firstMsg.SenderNumber);
                    if (senderInfo != null)
                    {
                        // The name order follows PhonebookLastFirst; when no match is found, the
                        // name sent by the gateway is kept.
                        firstMsg.SenderName = senderInfo.GetDisplayName(PhonebookLastFirst);
                    }
                }
                // These defaults stand when the query returns no row: no queue, not taken, not
                // finished, so the message is still stored.
                string? queueNo = null;
                bool isTaken = false, isFinished = false;
                await DBUtils.ExecuteReaderWithParamsAsync<object>
                (
                    "select queue_no, taken_by_member_id, is_finished from chat_conversation join chat_results on fkid_conversation=id where id=:idcnv;", new NpgsqlParameter[]
                    {
                        new NpgsqlParameter<int>("idcnv", firstMsg.IdConversation.Value)
                    }
                    , async (x, token, o) =>
                    {
                        // If the join returns several rows, the last one read wins. A null
                        // taken_by_member_id means no member has taken the chat.
                        while( await x.ReadAsync( token ) )
                        {
                            queueNo = x["queue_no"] as string;
                            object tbmid = x["taken_by_member_id"];
                            isTaken = !(DBNull.Value == tbmid );
                            isFinished = (bool?) x["is_finished"] ?? false;
                        }
                    }, null, default
                );
                // A finished conversation gets AnonymousSessionClosed with auto-close as the
                // reason instead of an acknowledge, and the message is not stored.
                if (isFinished)
                {
                    return new AnonymousSessionClosed() { IdConversation = firstMsg.IdConversation, CloseReason = ExternalChatCloseReason.ECCR_AutoClose };
                }
                // sync queue chats only: ignore duplicates
                if (firstMsg.MsgGid != null && 
                    await DBUtils.ExecuteScalarWithParamsAsync
                        ( "select id_message from chat_message where fkid_chat_conversation=:idCnv and msg_gid=:msgGid;"
                         , [
                             new NpgsqlParameter<int>("idCnv", firstMsg.IdConversation.Value)
                             , new NpgsqlParameter<string>("msgGid", firstMsg.MsgGid)
                         ]
                         , default ) != null)
                {
                    // A message without MsgGid is never checked for duplicates; one whose MsgGid
                    // already exists in this conversation is rejected, so a resent gateway message
                    // is stored only once.
                    return Acknowledges.InvalidValue("MsgGid", "duplicate message detected");
                }
                (var msgId, var ack, var recps, var postAction) = await ChatManager.SendChatToConversation(firstMsg, queueNo, default);
                // Success is a nullable bool, so null counts as failure; a failed send returns its
                // ack without any notifications.
                if (ack.Success == true && recps != null)
                {
                    Log.LogDebug("SyncMessagesFromGateway: recps={Count}", recps.Count);
                    // The stored message id is appended to the ack parameters and set on the
                    // message, so the notifications carry it.
                    ack.Parameters.Add(msgId.ToString());
                    firstMsg.Id = msgId;
                    // Recipients are cleared before notifying; the notifications take their
                    // targets from recps instead.
                    firstMsg.Recipients.Clear();
                    if (dontNotify)
                    {
                        // Without a sender bridge number, notifications use the bridge number of
                        // the first recipient that has one, or null when none has.
                        await SendChatNotifications(firstMsg, recps, null, false, recps.Values.FirstOrDefault(x => !string.IsNullOrEmpty(x.BridgeNumber))?.BridgeNumber);
                    }
                    else
                    {
                        await SendChatNotifications(firstMsg, recps);
                    }
                    if (!string.IsNullOrEmpty(queueNo))
                    {
                        // Queue chats are also sent to queue monitoring for that queue number.
                        await QueueChatMonitoring.SendMessageEvent(queueNo, firstMsg);
                    }
                    if (postAction != null)
                    {
                        // The post action runs at once for non-queue chats and for queue chats no
                        // member has taken; for a taken queue chat it is not run here. For
                        // example, a row with queue_no present and taken_by_member_id set skips
                        // it.
                        if (string.IsNullOrEmpty(queueNo) || !isTaken)
                        {
                            // delay only if queueNo is not empty (real queue chat) and a client is taken (+ AutoResponder) on CC side
                            postAction();
                        }
                    }
                }
                return ack;
            }
            /// <summary>
            /// Changes the heard flag of one of the user's voicemails. Ids that are no longer in
            /// the user's voicemail list, or records whose callee isn't this user, return Success
            /// without changes, so a stale client request is not treated as an error.
            /// </summary>
            public Task<ProtoBuf.IExtensible> processRequestSetVoiceMailHeardCallback(RequestSetVoiceMailHeard msg, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                if (!msg.Id.HasValue)
                {
                    return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.InvalidValue("Id", "Id is required"));
                }
                ResponseAcknowledge? ret = ObjectModel.InvokeOnDNType<ResponseAcknowledge, Extension>(client.UserID, ext =>
                {
                    if (ext != null)
                    {
                        try
                        {
                            // The user's voicemail list is read while holding the lock on
                            // clientsHashes.
                            lock (clientsHashes)
                            {
                                if (!GetFullVoiceMailBoxInfo(ext).TheList.ContainsKey(msg.Id.Value))
                                {
                                    return Acknowledges.Success(); // Voice mail is no more displayed to user                            
                                }
                            }
                            Statistics? vm = PhoneSystem.Root.GetByID("S_VOICEMAIL", msg.Id.Value);
                            // Only the callee of the voicemail may change it; for any other user
                            // the record is left alone.
                            if (vm != null && vm["callee"] == client.UserID)
                            {
                                bool oldIsHeard = vm["heard"] == "1";
                                // IsHeard is nullable: null differs from both stored states, and
                                // GetValueOrDefault then gives false, so a null IsHeard on a heard
                                // voicemail sets it back to unheard. No write happens when the
                                // state already matches the request.
                                if (oldIsHeard != msg.IsHeard) //Is it change
                                {
                                    vm.clearall();
                                    if (msg.IsHeard.GetValueOrDefault())
                                    {
                                        vm["heard"] = "1";
                                        // The heard time is stored in UTC as yyyyMMddHHmmss.fff
                                        // text; marking a voicemail unheard writes no new time.
                                        vm["heard_time"] = DateTime.UtcNow.ToString("yyyyMMddHHmmss.fff");
                                    }
                                    else vm["heard"] = "0";
                                    vm.update();
                                }
                                return Acknowledges.Success();
                            }
                            return Acknowledges.Success(); // Voice mail is no more displayed to user
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(ex);
                            return Acknowledges.ExceptionOccured(ex);
                        }
                    }
                    else
                    {
                        return Acknowledges.ExtensionNotFound(client.UserID ?? "null");
                    }
                });
                if (ret == null) ret = Acknowledges.OperationFailed();
                return Task.FromResult<ProtoBuf.IExtensible>(ret);
            }
            /// <summary>
            /// Each call-control callback below follows the same pattern: IsRequestValid first, its
            /// error returned as is, then the worker for that request type with the client.
            /// </summary>
            public Task<ProtoBuf.IExtensible> processRequestDropCallCallback(RequestDropCall msg, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                return ProcessDropCall(client, msg);
            }
            public Task<ProtoBuf.IExtensible> processRequestDivertCallCallback(RequestDivertCall msg, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                return ProcessDivertCall(msg, client);
            }
            public Task<ProtoBuf.IExtensible> processRequestPickupCallCallback(RequestPickupCall msg, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                return ProcessPickupCall(msg, client);
            }
            public Task<ProtoBuf.IExtensible> processRequestTransferCallCallback(RequestTransferCall msg, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                return ProcessTransferCall(msg, client);
            }
            public Task<ProtoBuf.IExtensible> processRequestMakeCallCallback(RequestMakeCall msg, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                return ProcessMakeCall(msg, client);
            }
            public Task<ProtoBuf.IExtensible> processRequestChangeConferenceCallback(RequestChangeConference msg, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                // ProcessChangeConference returns a response directly, so it is wrapped in a
                // completed task; the system parameters, access rights and missed-call callbacks
                // do the same.
                return Task.FromResult<ProtoBuf.IExtensible>(ProcessChangeConference(msg, client));
            }
            public Task<ProtoBuf.IExtensible> processRequestJoinCallsCallback(RequestJoinCalls msg, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                return ProcessJoinCalls(msg, client);
            }
            public Task<ProtoBuf.IExtensible> processRequestGetSystemParametersCallback(RequestGetSystemParameters msg, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                // No field of the request is used; the response depends only on the client.
                return Task.FromResult(ProcessGetSystemParametersCallback(client));
            }
            public Task<ProtoBuf.IExtensible> processRequestBargeInCallCallback(RequestBargeInCall msg, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                return ProcessBargeInCall(msg, client);
            }
            public Task<ProtoBuf.IExtensible> processRequestConnectionAccessRightsCallback(RequestConnectionAccessRights msg, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                return Task.FromResult<ProtoBuf.IExtensible>(ProcessConnectionAccessRights(msg, client));
            }
            public Task<ProtoBuf.IExtensible> processRequestResetMyMissedCallsCallback(RequestResetMyMissedCalls msg, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                return Task.FromResult<ProtoBuf.IExtensible>(ProcessResetMyMissedCalls(msg, client));
            }

            /// <summary>
            /// Deletes one or many voicemails of the user's extension, passing
            /// remoteStorageServiceFactory on to the delete workers.
            /// </summary>
            public Task<ProtoBuf.IExtensible> processRequestDeleteVoiceMailCallback(RequestDeleteVoiceMail msg, CallbackArgs args, Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageServiceFactory)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, msg, out var respErr))
                {
                    return Task.FromResult(respErr);
                }
                // Id is required even when a list is given in Ids.
                if (!msg.Id.HasValue)
                {
                    return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.InvalidValue("Id", "Id is required"));
                }
                using Extension? ext = ObjectModel.FindExtension(client.UserID);
                if (ext == null)
                {
                    return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.ExtensionNotFound(client.UserID ?? "null"));
                }
                try
                {
                    // A non-empty Ids list takes precedence and Id is then not used, so a request
                    // with Id 5 and Ids [7, 8] deletes 7 and 8.
                    if (msg.Ids.Count > 0)
                    {
                        return DeleteVoiceMails(ext, msg.Ids.Cast<int>(), remoteStorageServiceFactory);
                    }
                    else
                    {
                        return DeleteOneVoiceMail(ext, msg.Id.Value, remoteStorageServiceFactory);
                    }
                }
                catch (Exception ex)
                {
                    // This handler only sees exceptions thrown before a task is returned; failures
                    // inside the returned task reach the caller through that task.
                    Log.LogException(ex);
                    return Task.FromResult<ProtoBuf.IExtensible>(Acknowledges.ExceptionOccured(ex));
                }
            }
        }

    }
}
