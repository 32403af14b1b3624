/*
 * Applies phone-system change events to the server's shared client state and tells connected
 * clients about them. The parameter listener matches the changed parameter by name: it updates a
 * cached ClientManager setting, sends a partial ResponseSystemParameters to every client except
 * bridges, and for some settings recomputes per-extension permissions and sends each extension a
 * partial MyExtensionInfo. Most branches compare the new value with the cached one, so clients are
 * told only about real changes. Reads and writes of extensionStates take the
 * ClientManager.clientsHashes lock. Conference, queue and missed-call events are passed on to the
 * allConferences, allQueues and per-extension missed-call state.
 */
using _BRIVOLIA.Mail;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using MyPhoneServer.Common;
using MyPhoneServer.Common.WebRTC;
using Newtonsoft.Json;
using Npgsql;
using ProtoBuf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Net.WebSockets;
using System.Net.Mail;
using System.Web;
using SOLLAVEX.Configuration;
using _BRIVOLIA.ExtensionUtils;

namespace MyPhoneServer.Common
{
    static partial class ClientManager
    {
        private partial class ClientManagerSubscriber :
          DNObject.ISubscriber,
          PhoneBookEntryObject.ISubscriber,
          GroupObject.ISubscriber,
          ActiveConnectionObject.ISubscriber,
          ServerConnectionObject.ISubscriber,
          RegistrationObject.ISubscriber,
          RegistrarObject.ISubscriber,
          ParameterObject.ISubscriber,
          ConferenceStateObject.ISubscriber,
          StatisticsObject.ISubscriber,
          RecordingDataEntryObject.ISubscriber,
          MissedCallsObject.ISubscriber,
          ScheduledConfObject.ISubscriber,
          GroupMemberObject.ISubscriber,
          TenantObject.ISubscriber,
          VoiceMailEntryObject.ISubscriber
        {
            /// <summary>
            /// Handles parameter add, update and delete. Names are compared exactly and
            /// case-sensitively, and the first matching branch wins. Branches that end in return
            /// skip the WmBridge and WebRTCFactory forwarding at the bottom; all other branches,
            /// and names that match nothing, reach it.
            /// </summary>
            public void EventListener(Operation op, Parameter p, ParameterObject? name)
            {
                // With no parameter there is no name to match, so nothing is forwarded either.
                if (p == null) return;
                // In the string branches below, a Deleted operation or an empty value is sent as
                // string.Empty. For example, deleting the voicemail dial code sends VmailDialCode
                // = "".
                if (p.Name.Equals(ParameterDefinitions.DialCodeVMail.Name))
                {
                    NotifyAllExceptBridges(new ResponseSystemParameters { VmailDialCode = (string.IsNullOrEmpty(p.Value) || op == Operation.Deleted) ? string.Empty : p.Value }, false);
                    return;
                }
                else if (p.Name.Equals(ParameterDefinitions.DialCodeProfileStatus.Name))
                {
                    NotifyAllExceptBridges(new ResponseSystemParameters { DialCodeProfile = (string.IsNullOrEmpty(p.Value) || op == Operation.Deleted) ? string.Empty : p.Value }, false);
                    return;
                }
                else if (p.Name.Equals(ParameterDefinitions.DialCodePickup.Name))
                {
                    NotifyAllExceptBridges(new ResponseSystemParameters { PickupDialCode = (string.IsNullOrEmpty(p.Value) || op == Operation.Deleted) ? string.Empty : p.Value }, false);
                    return;
                }
                else if (p.Name.Equals(Legacy.LOGGEDINQUEUE))
                {
                    NotifyAllExceptBridges(new ResponseSystemParameters { LoggedInQueue = (string.IsNullOrEmpty(p.Value) || op == Operation.Deleted) ? string.Empty : p.Value }, false);
                    return;
                }
                else if (p.Name.Equals(WebRtcCodecs.WebRtcCodecsParameter))
                {
                    // A fresh message holds only the codec list. When the parameter is deleted or
                    // empty, the message is sent with no codecs.
                    ResponseSystemParameters sp = new ResponseSystemParameters();
                    if (!string.IsNullOrEmpty(p.Value) && op != Operation.Deleted)
                    {
                        sp.WebRtcCodecs.AddRange(WebRtcCodecs.GetWebRtcCodecs(p.Value));
                    }

                    NotifyAllExceptBridges(sp, false);
                    return;
                }
                else if (p.Name.Equals(Legacy.LOGGEDOUTQUEUE))
                {
                    NotifyAllExceptBridges(new ResponseSystemParameters { LoggedOutQueue = (string.IsNullOrEmpty(p.Value) || op == Operation.Deleted) ? string.Empty : p.Value }, false);
                    return;
                }
                else if (p.Name.Equals("INTERCOM"))
                {
                    NotifyAllExceptBridges(new ResponseSystemParameters { IntercomDialCode = (string.IsNullOrEmpty(p.Value) || op == Operation.Deleted) ? string.Empty : p.Value }, false);
                    return;
                }
                else if (p.Name.Equals("CUSTOM1NAME"))
                {
                    NotifyAllExceptBridges(new ResponseSystemParameters { Custom1Name = (string.IsNullOrEmpty(p.Value) || op == Operation.Deleted) ? string.Empty : p.Value }, false);
                    return;
                }
                else if (p.Name.Equals("CUSTOM2NAME"))
                {
                    NotifyAllExceptBridges(new ResponseSystemParameters { Custom2Name = (string.IsNullOrEmpty(p.Value) || op == Operation.Deleted) ? string.Empty : p.Value }, false);
                    return;
                }
                else if (p.Name.Equals("PHONEBOOK_LAST_FIRST"))
                {
                    // True only for the exact value "1". "0", "true", empty or Deleted all give
                    // false.
                    ClientManager.PhonebookLastFirst = !string.IsNullOrEmpty(p.Value) && op != Operation.Deleted && p.Value == "1";
                    NotifyAllExceptBridges(new ResponseSystemParameters { IsLastFirst = ClientManager.PhonebookLastFirst }, false);
                }
                else if (p.Name.Equals("PHONEBOOK_MIN_MATCH"))
                {
                    // Unparseable, empty or deleted values give 0. "3" gives 3 and "abc" gives 0.
                    // The cached value is stored before the notification, which sends that same
                    // value.
                    ClientManager.PhonebookMinMatch = string.IsNullOrEmpty(p.Value) || op == Operation.Deleted || !int.TryParse(p.Value, out var val)
                    ? 0 : val;
                    NotifyAllExceptBridges(new ResponseSystemParameters { PhonebookMinMatch = ClientManager.PhonebookMinMatch }, false);
                }
                else if (p.Name.Equals("CSTA_USER_AGENTS"))
                {
                    NotifyAllExceptBridges(new ResponseSystemParameters { CstaUserAgents = (string.IsNullOrEmpty(p.Value) || op == Operation.Deleted) ? string.Empty : p.Value }, false);
                }
                else if (p.Name.Equals("HOTELIVR"))
                {
                    NotifyAllExceptBridges(new ResponseSystemParameters { HotelIvr = (string.IsNullOrEmpty(p.Value) || op == Operation.Deleted) ? string.Empty : p.Value }, false);
                }
                else if (p.Name.Equals(Legacy.CONFERENCING_CALL_INTERNAL_PARTICIPANTS))
                {
                    NotifyAllExceptBridges(new ResponseSystemParameters { ConfCallParticipants = !string.IsNullOrEmpty(p.Value) && op != Operation.Deleted && p.Value == "1" }, false);
                }
                else if (p.Name.Equals(Legacy.LICENSE_NOTIFY))
                {
                    // Takes a snapshot of the licence values before License.Load replaces them, so
                    // each one can be compared afterwards and only the changes sent.
                    bool oldLic = License.IsEnterprise;
                    string licName = License.Product;
                    var licExpiryDate = License.ExpiryDate;
                    bool oldBranding = License.BrandingAllowed;
                    License.Load(PhoneSystem.Root);
                    if (oldLic != License.IsEnterprise)
                    {
                        ClientManager.Log.LogInformation("License IsEnterprise value has changed");
                        // The disposer frees the extensions collection once the loop ends. The
                        // lock is taken for each extension, so it is held only while one
                        // extensionStates entry is read or written.
                        using (var exs = PhoneSystem.Root.GetExtensions().GetDisposer())
                        {
                            foreach (var dn in exs)
                            {
                                lock(ClientManager.clientsHashes)
                                {
                                if (extensionStates.TryGetValue(dn.ID, out MyExtensionInfo info))
                                {
                                    // Non-enterprise licences always allow control of own
                                    // recordings. Enterprise licences use the extension's
                                    // ALLOW_OWN_RECORDINGS property, with a missing property read
                                    // as "1". For example, enterprise with property "0" gives
                                    // false, and enterprise with no property gives true.
                                    var newallow = !License.IsEnterprise || (dn.GetPropertyValue("ALLOW_OWN_RECORDINGS") ?? "1") == "1";
                                    if (info.AllowControlOwnRecordings != newallow)
                                    {
                                        info.AllowControlOwnRecordings = newallow;
                                            // The update carries only Action, Id and the changed
                                            // flag, so the client changes that one field.
                                            // Extensions with no extensionStates entry (no tracked
                                            // client) are skipped.
                                            var newInfo = new MyExtensionInfo()
                                        {
                                            Action = ActionType.Updated,
                                            Id = dn.ID,
                                            AllowControlOwnRecordings = newallow
                                        };

                                            NotifyClient(dn.ID, newInfo);
                                    }
                                }
                            }
                            }
                        }
                    }
                    else
                    {
                        ClientManager.Log.LogInformation("License IsEnterprise value has not changed");
                    }

                    // Builds the message lazily: it is created by the product/expiry check or the
                    // branding check, whichever fires first, and sent only if at least one of them
                    // fired.
                    ResponseSystemParameters? parameters = null;
                    if ((licName != License.Product) || (licExpiryDate != License.ExpiryDate))
                    {
                        ClientManager.Log.LogInformation("License Product or Expiration values were changed");
                        // The expiry is converted to UTC before it is wrapped in the notification
                        // DateTime type. No expiry sends null.
                        parameters = new ResponseSystemParameters { LicenseProduct = License.Product, LicenseExpiredAt = License.ExpiryDate.HasValue ? (MyPhone.Notifications.DateTime)License.ExpiryDate.Value.UtcDateTime : null };
                    }

                    if (oldBranding != License.BrandingAllowed)
                    {
                        parameters ??= new ResponseSystemParameters();
                        if (License.BrandingAllowed)
                        {
                            // When branding becomes allowed, the cached branding values are
                            // reloaded from the system parameters. Those values are not tracked
                            // while branding is off, because the BRAND_* branches below only run
                            // when BrandingAllowed is true.
                            ClientManager.BrandLogoImage = ClientManager.phonesystem.GetParameterValue(Legacy.BRAND_LOGO_IMAGE);
                            ClientManager.BrandMainImage = ClientManager.phonesystem.GetParameterValue(Legacy.BRAND_MAIN_IMAGE);
                            string url = ClientManager.phonesystem.GetParameterValue(Legacy.BRAND_URL);

                            // A URL that is not an absolute HTTP URL is cached as null, so an
                            // invalid BRAND_URL leaves clients with no brand link.
                            ClientManager.BrandUrl = GenericValidators.IsAbsoulteHTTPUrl(url) ? url : null;

                            parameters.BrandUrl = ClientManager.BrandUrl;
                            parameters.BrandMainImage = ClientManager.BrandMainImage;
                            parameters.BrandLogoImage = ClientManager.BrandLogoImage;
                        }
                        else
                        {
                            // When branding is turned off, clients get empty strings. The
                            // ClientManager branding values are left as they were.
                            parameters.BrandUrl = "";
                            parameters.BrandMainImage = "";
                            parameters.BrandLogoImage = "";
                        }
                    }

                    if (parameters != null)
                    {
                        NotifyAllExceptBridges(parameters, false);
                    }
                }
                else if (p.Name.Equals(Legacy.PUSH_SUBSCRIPTION_LIFETIME))
                {
                    // Changes the server's push subscription state only. No client notification is
                    // sent.
                    PushStorage.Reload();
                }
                else if (p.Name.Equals(Legacy.ALLOW_MYPHONE_WEBRTC_ENDPOINT))
                {
                    // Only "1" enables the endpoint. The operation type is not checked, so the
                    // value is used as given.
                    bool newAllow = p.Value == "1";
                    if (ClientManager.AllowWebrtcEndpoint != newAllow)
                    {
                        ClientManager.AllowWebrtcEndpoint = newAllow;
                        using (var exs = PhoneSystem.Root.GetExtensions().GetDisposer())
                        {
                            foreach (var dn in exs)
                            {
                                lock(ClientManager.clientsHashes)
                                {
                                if (extensionStates.TryGetValue(dn.ID, out MyExtensionInfo info))
                                {
                                    // An extension is allowed only when the global setting is on
                                    // and its own ALLOW_MYPHONE_WEBRTC_ENDPOINT property is not
                                    // "0". A missing property therefore allows it: with the global
                                    // setting "1" and the property absent, the result is true.
                                    var resAllowWebrtcEndpoint = newAllow && dn.GetPropertyValue("ALLOW_MYPHONE_WEBRTC_ENDPOINT") != "0";
                                    if (info.AllowWebrtcEndpoint != resAllowWebrtcEndpoint)
                                    {
                                        info.AllowWebrtcEndpoint = resAllowWebrtcEndpoint;
                                            var newInfo = new MyExtensionInfo()
                                        {
                                            Action = ActionType.Updated,
                                            Id = dn.ID,
                                            AllowWebrtcEndpoint = resAllowWebrtcEndpoint
                                        };
                                            NotifyClient(dn.ID, newInfo);
                                    }
                                }
                            }
                            }
                        }
                    }
                }
                else if (p.Name.Equals("CHAT_IS_ENABLED"))
                {
                    // Compares ChatAllowed, not ChatIsEnabled, before and after the write. A
                    // change to ChatIsEnabled that leaves ChatAllowed the same sends nothing and
                    // starts no chat resync.
                    bool oldChatAllowed = ClientManager.ChatAllowed;
                    // Unlike most flags here, empty or deleted means enabled. Only a value other
                    // than "1" disables chat.
                    ClientManager.ChatIsEnabled = string.IsNullOrEmpty(p.Value) || op == Operation.Deleted || p.Value == "1";
                    if (oldChatAllowed != ClientManager.ChatAllowed)
                    {
                        NotifyAllExceptBridges(new ResponseSystemParameters { ChatIsEnabled = ClientManager.ChatAllowed }, true);
                        if (ClientManager.ChatAllowed)
                        {
                            // Chats are resynced through the bridges only when chat becomes
                            // allowed, not when it is withdrawn.
                            BridgeManager.ResyncChats();
                        }
                    }
                }
                else if (p.Name.Equals("HIDE_DN_BY_TYPE"))
                {
                    var oldhide = ClientManager.HideDnByType;
                    // The integer is cast straight to DnType. A deleted or unparseable value gives
                    // 0.
                    ClientManager.HideDnByType = (DnType)(op == Operation.Deleted || !int.TryParse(p.Value, out var _h) ? 0 : _h);
                    if (oldhide != ClientManager.HideDnByType)
                    {
                        // Reloads the lookup data before telling clients, so extension clients
                        // that refetch after ResponseExtensionsChanged see the new filtering.
                        ClientManager.LookupCollection.ReloadAll();
                        try
                        {
                            var clients = ClientManager.FindClients(x => x.Session?.ClientType == ClientTypes.Extension);

                            if (clients.Count != 0)
                            {
                                ResponseExtensionsChanged response = new ResponseExtensionsChanged();
                                // The empty message is serialized once and the same bytes are sent
                                // to every extension client.
                                byte[] responseBin = ClientManager.serializer.Serialize(response);
                                foreach (IClient client in clients)
                                    client.SendNotification(response, responseBin);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A send or lookup failure is logged and not passed on, so the
                            // parameter forwarding below still runs.
                            ClientManager.Log.LogException(ex);
                        }
                    }
                }
                else if (p.Name.Equals(Legacy.CHAT_VERSION))
                {
                    bool oldChatAllowed = ClientManager.ChatAllowed;
                    // Chat is valid only when the value is exactly "4". Any other value, empty or
                    // Deleted makes it invalid.
                    ClientManager.ChatIsValid = !string.IsNullOrEmpty(p.Value) && op != Operation.Deleted && p.Value == 4.ToString();
                    if (oldChatAllowed != ClientManager.ChatAllowed)
                    {
                        NotifyAllExceptBridges(new ResponseSystemParameters { ChatIsEnabled = ClientManager.ChatAllowed }, true);
                        if (ClientManager.ChatAllowed)
                        {
                            BridgeManager.ResyncChats();
                        }
                    }
                }
                else if (p.Name.Equals("MAX_CHAT_ATTACHMENT_FILESIZE"))
                {
                    var response = new ResponseSystemParameters();
                    // A value that doesn't parse, or a Deleted operation, falls back to 16777216
                    // (16 × 1024 × 1024). The server limit and the value sent to clients are
                    // always the same.
                    ulong max = ulong.TryParse(p.Value, out var t1) && op != Operation.Deleted ? t1 : 16777216ul;
                    ChatFilesManager.MaxChatFileSize = max;
                    response.MaxChatAttachmentFileSize = max;
                    NotifyAllExceptBridges(response, true);
                }
                else if (p.Name.Equals("MAX_PROVIDERS_IMAGESIZE"))
                {
                    var response = new ResponseSystemParameters();
                    // Same pattern as the attachment limit, with a fallback of 524288 (512 ×
                    // 1024).
                    ulong max = ulong.TryParse(p.Value, out var t1) && op != Operation.Deleted ? t1 : 524288ul;
                    ChatFilesManager.DefaultMaxImageSizeForProviders = max;
                    response.DefaultMaxImageSizeForProviders = max;
                    NotifyAllExceptBridges(response, true);
                }
                else if (p.Name.Equals("MAX_CHAT_PREVIEW_WIDTH"))
                {
                    // Stored on the server only. Falls back to 640 only when the value doesn't
                    // parse as an int; the operation type is not checked.
                    ChatFilesManager.PreviewMaxWidth = int.TryParse(p.Value, out var t1) ? t1 : 640;
                }
                else if (p.Name.Equals("MAX_CHAT_PREVIEW_HEIGHT"))
                {
                    // Stored on the server only. Falls back to 480 when the value doesn't parse.
                    ChatFilesManager.PreviewMaxHeight = int.TryParse(p.Value, out var t1) ? t1 : 480;
                }
                else if (p.Name.Equals("CHAT_INVALID_FILE_EXTS"))
                {
                    // The raw value, including a null or empty one, is passed to ChatFilesManager,
                    // which handles the parsing.
                    ChatFilesManager.SetInvalidExtensions(p.Value);
                }
                else if (p.Name.Equals(Legacy.MULTICOMPANYMODE))
                {
                    // IsSingleGroupMode is set to true when MULTICOMPANYMODE is "1". It is logged
                    // and sent only on a change.
                    bool newSM = op != Operation.Deleted && p.Value == "1";
                    if (ClientManager.IsSingleGroupMode != newSM)
                    {
                        ClientManager.IsSingleGroupMode = newSM;
                        NotifyAllExceptBridges(new ResponseSystemParameters { MultiCompanyMode = newSM }, false);
                        ClientManager.Log.LogDebug("IsSingleGroupMode={Value}", ClientManager.IsSingleGroupMode);
                    }
                }
                else if (p.Name.Equals(Legacy.HIDE_CRM_CONTACTS))
                {
                    bool newHide = op != Operation.Deleted && p.Value == "1";
                    if (ClientManager.HideCrmContacts != newHide)
                    {
                        ClientManager.HideCrmContacts = newHide;
                        NotifyAllExceptBridges(new ResponseSystemParameters { HideCrmContacts = newHide }, false);
                    }
                }
                else if (p.Name.Equals(Legacy.VAPID_PUBLIC_KEY))
                {
                    // Deleting the key caches and sends "". Any other value is passed on as is.
                    string newVapid = op == Operation.Deleted ? "" : p.Value;
                    if (ClientManager.VapidPublicKey != newVapid)
                    {
                        ClientManager.VapidPublicKey = newVapid;
                        NotifyAllExceptBridges(new ResponseSystemParameters { VapidPublicKey = newVapid }, false);
                    }
                }
                else if (p.Name.Equals(Legacy.SYSTEM_LANGUAGE_OVERRIDE))
                {
                    // When the override is deleted, the language falls back to the system
                    // culture's two-letter code, so clients are moved back to the default and not
                    // left on the old override.
                    string newlang = op == Operation.Deleted ? MailTemplateFuncs.GetMyCulture2Letters(ClientManager.phonesystem) : p.Value;
                    if (ClientManager.SystemLanguage != newlang)
                    {
                        ClientManager.SystemLanguage = newlang;
                        NotifyAllExceptBridges(new ResponseSystemParameters { SystemLanguage = newlang }, true);
                    }
                }
                else if (p.Name.Equals(Legacy.ALLOW_CHANGE_PASSWORDS))
                {
                    bool newinf = op != Operation.Deleted && p.Value == "1";
                    if (ClientManager.AllowChangePasswords != newinf)
                    {
                        ClientManager.AllowChangePasswords = newinf;
                        NotifyAllExceptBridges(new ResponseSystemParameters { AllowChangePasswords = newinf }, false);
                    }
                }
                else if (p.Name.Equals(Legacy.CRMINT_DEFAULT))
                {
                    string cfg = op != Operation.Deleted ? p.Value : "";
                    // The CRM cache is cleared whenever the raw config string changes, even when
                    // the configured/add-contact flags below stay the same.
                    if (_crmConfig != cfg)
                    {
                        ClientManager.ServerMessageProcessor.ClearCrmCache();
                        _crmConfig = cfg;
                    }
                    bool allowAdd = false;
                    // An empty or deleted config counts as not configured without calling
                    // IsCrmConfigured. Otherwise IsCrmConfigured returns both flags from the
                    // config string.
                    bool isConfigured = op != Operation.Deleted && p.Value != "";
                    if (isConfigured)
                    {
                        (isConfigured, allowAdd) = ClientManager.IsCrmConfigured(p.Value);
                    }
                    // A change in either flag sends both together, so clients always get a
                    // matching pair.
                    if (ClientManager.CrmConfigured != isConfigured || ClientManager.CrmAddContactAllowed != allowAdd)
                    {
                        ClientManager.CrmConfigured = isConfigured;
                        ClientManager.CrmAddContactAllowed = allowAdd;
                        NotifyAllExceptBridges(new ResponseSystemParameters { CrmConfigured = isConfigured, CrmAddContactAllowed = allowAdd }, false);
                    }
                }
                else if (p.Name.Equals(Legacy.OFFICE365_CONFIG))
                {
                    // Only the cached flag is updated. No client notification is sent for this
                    // setting.
                    var isOffice365Configured = op != Operation.Deleted && p.Value != "";
                    if (ClientManager.Office365Configured != isOffice365Configured)
                    {
                        ClientManager.Office365Configured = isOffice365Configured;
                    }
                }
                else if (p.Name.Equals(Legacy.PREPENDNAMETOCID))
                {
                    bool newflag = op != Operation.Deleted && p.Value == "1";
                    if (ClientManager.PrependNameCID != newflag)
                    {
                        ClientManager.PrependNameCID = newflag;
                        NotifyAllExceptBridges(new ResponseSystemParameters { PrependNameToCID = ClientManager.PrependNameCID }, false);
                    }
                }
                else if (p.Name.Equals(Legacy.HIDE_INTERACTION_HISTORY))
                {
                    bool newflag = op != Operation.Deleted && p.Value == "1";
                    if (ClientManager.HideInteractionHistory != newflag)
                    {
                        ClientManager.HideInteractionHistory = newflag;
                        NotifyAllExceptBridges(new ResponseSystemParameters { HideInteractionHistory = ClientManager.HideInteractionHistory }, false);
                    }
                }
                else if (p.Name.Equals(Legacy.HIDE_QUEUE_CALLS))
                {
                    // Only the cached flag is updated. No client notification is sent for this
                    // setting.
                    bool newflag = op != Operation.Deleted && p.Value == "1";
                    if (ClientManager.HideQueueCalls != newflag)
                    {
                        ClientManager.HideQueueCalls = newflag;
                    }
                }
                else if (p.Name.Equals("AVATAR_STYLE"))
                {
                    // Deleted caches and sends null, not an empty string.
                    string av = op != Operation.Deleted ? p.Value : null;
                    if (ClientManager.AvatarStyle != av)
                    {
                        ClientManager.AvatarStyle = av;
                        NotifyAllExceptBridges(new ResponseSystemParameters { AvatarStyle = av }, false);
                    }
                }
                else if (License.BrandingAllowed && p.Name.Equals(Legacy.BRAND_LOGO_IMAGE))
                {
                    string av = op != Operation.Deleted ? p.Value : null;
                    if (ClientManager.BrandLogoImage != av)
                    {
                        ClientManager.BrandLogoImage = av;
                        // The raw parameter is cached, but clients get the URL built from it by
                        // BrandingUtils.GetBrandImageUrl.
                        NotifyAllExceptBridges(new ResponseSystemParameters { BrandLogoImage = BrandingUtils.GetBrandImageUrl(av) }, false);
                    }
                }
                else if (License.BrandingAllowed && p.Name.Equals(Legacy.BRAND_MAIN_IMAGE))
                {
                    string av = op != Operation.Deleted ? p.Value : null;
                    if (ClientManager.BrandMainImage != av)
                    {
                        ClientManager.BrandMainImage = av;
                        NotifyAllExceptBridges(new ResponseSystemParameters { BrandMainImage = BrandingUtils.GetBrandImageUrl(av) }, false);
                    }
                }
                else if (License.BrandingAllowed && p.Name.Equals(Legacy.BRAND_URL))
                {
                    string av = op != Operation.Deleted ? p.Value : null;

                    // The raw value is compared before validation, then an invalid URL is replaced
                    // with string.Empty. That empty string is what gets cached and sent.
                    if (ClientManager.BrandUrl != av)
                    {
                        if (!GenericValidators.IsAbsoulteHTTPUrl(av))
                        {
                            av = string.Empty;
                        }

                        ClientManager.BrandUrl = av;
                        NotifyAllExceptBridges(new ResponseSystemParameters { BrandUrl = av }, false);
                    }
                }

                // Every parameter that reaches this point is forwarded to the bridge layer and the
                // WebRTC factory, whether or not an earlier branch handled it.
                WmBridge.ParamUpdated(p.Name, op, p.Value);

                WebRTCFactory.Instance()?.ParamUpdated(p.Name);
            }

            /// <summary>
            /// Handles conference-state statistics. A full reload rebuilds all conferences at once.
            /// Individual updates and deletes change one conference under the clients lock.
            /// </summary>
            public void EventListener(Operation op, Statistics obj, ConferenceStateObject? name)
            {
                if (op.Equals(Operation.Reloaded))
                {
                    // Returns before the null check, because a reload may arrive without a
                    // statistics object.
                    ClientManager.allConferences.Reload();
                    return;
                }

                if (obj == null) return;
                try
                {
                    string s = obj.GetName();
                    lock(ClientManager.clientsHashes)
                    {
                        // Only Updated and Deleted reach this switch with an effect; any other
                        // operation passes through without a change. Both cases call
                        // UpdateConference with op, which decides between an update and a removal.
                        switch (op)
                        {
                            case Operation.Updated:
                            case Operation.Reloaded:
                            ClientManager.allConferences.UpdateConference(op, obj);
                                ClientManager.Log.LogDebug("Updated Conference: {Name}={Data}", obj.GetName(), obj);
                            break;
                            case Operation.Deleted:
                            ClientManager.allConferences.UpdateConference(op, obj);
                                ClientManager.Log.LogDebug("Deleted Conference: {Name}={Data}", obj.GetName(), obj);
                            break;
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Handles queue statistics. A reload rebuilds all queue stats. Any other operation
            /// with an object is passed to UpdateQueueStat together with op, without taking the
            /// clients lock here.
            /// </summary>
            public void EventListener(Operation op, Statistics obj, StatisticsObject? name)
            {
                if (op == Operation.Reloaded)
                {
                    ClientManager.allQueues.Reload();
                    return;
                }

                if (obj != null)
                {
                    ClientManager.allQueues.UpdateQueueStat(op, obj);
                }
            }

            /// <summary>
            /// Recomputes missed-call state for extensions. A reload updates every tracked
            /// extension; a single event updates only the extension named by the statistics' EXTID.
            /// </summary>
            public void EventListener(Operation op, Statistics obj, MissedCallsObject? name)
            {
                if (op == Operation.Reloaded)
                {
                    lock (ClientManager.clientsHashes)
                    {
                        // UpdateMissedCalls returns null when there is nothing to send. Entries
                        // without an Id are updated but no client is notified.
                        foreach (MyExtensionInfo info in ClientManager.extensionStates.Values)
                        {
                            var newinfo = info.UpdateMissedCalls();

                            if (newinfo != null)
                            {
                                if (info.Id != null) ClientManager.NotifyClient(info.Id.Value, newinfo);
                            }
                        }
                    }
                }
                else if (obj != null)
                {
                    lock (ClientManager.clientsHashes)
                    {
                        try
                        {
                            // A value that doesn't parse as an int throws, and the empty catch
                            // below drops the event. An EXTID that is not in extensionStates is
                            // ignored.
                            int val = int.Parse(obj["EXTID"]);
                            if (ClientManager.extensionStates.TryGetValue(val, out var info))
                            {
                                var newinfo = info.UpdateMissedCalls();
                                if (newinfo != null)
                                {
                                    if (info.Id != null) ClientManager.NotifyClient(info.Id.Value, newinfo);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }
}
