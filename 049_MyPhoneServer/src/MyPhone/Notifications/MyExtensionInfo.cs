/*
 * Holds one extension's state as a protobuf-net message and turns later changes into sparse deltas
 * for clients. The constructor reads the configured Extension into a complete snapshot marked
 * FullUpdate, and that instance then serves as the stored state. Each update path builds a partial
 * instance holding only what it knows and hands it to SyncProps2: missed calls, call connections,
 * device registrations, or a freshly built snapshot passed through CompareAndUpdate. SyncProps2
 * writes every changed, non-null field into the stored instance and returns an Updated message
 * carrying only those fields, or null when nothing changed. NeedRestart separately checks the
 * credentials, which are kept in private properties that are never serialized.
 */
using System;
using System.ComponentModel;
using ExtensionUtils;
using ExtensionUtils.Passwords;
using MyPhoneServer;
using MyPhoneServer.Common;
using ProtoBuf;
using SOLLAVEX.Configuration;
using License = MyPhoneServer.Common.License;

namespace MyPhone.Notifications;

/// <summary>
/// Message known on the wire by the name "MyExtensionInfo". Clients decode it by the ProtoMember
/// numbers below, so renumbering a member breaks existing readers.
/// </summary>
[ProtoContract(Name = "MyExtensionInfo")]
public class MyExtensionInfo : BaseCallUpdater, IExtensibleExt, IExtensibleExtGeneric<MyExtensionInfo>, IExtensible
{
    /// <summary>
    /// Backing store for protobuf-net's IExtensible support. GetExtensionObject creates it on
    /// demand to hold fields this class does not map.
    /// </summary>
    private IExtension extensionObject;

    /// <summary>
    /// Credential baseline. These three properties carry no ProtoMember attribute, so they never
    /// reach clients. The constructor fills them, and NeedRestart compares and overwrites them.
    /// </summary>
    private string AuthId { get; set; }
    private string AuthPassword { get; set; }
    private string LastUpdated { get; set; }

    /// <summary>
    /// Gives an instance with every field null. It is used for sparse messages, where null means
    /// "not included" and SyncProps2 skips the field.
    /// </summary>
    public MyExtensionInfo()
    {
    }

    /// <summary>
    /// Builds a complete snapshot from configuration. Missing string properties become "" rather
    /// than null, so a later SyncProps2 sends an emptied value instead of treating it as not
    /// supplied.
    /// </summary>
    public MyExtensionInfo(Extension ext)
    {
        Action = ActionType.FullUpdate;
        Id = ext.ID;
        Number = ext.Number;
        MobileNumber = ext.GetPropertyValue("MOBILENUMBER") ?? "";
        Email = ext.EmailAddress;
        QueueStatus = ext.QueueStatus == QueueStatusType.Logged_In;
        HasCurrentProfileOverride = ext.IsOverrideActiveNow;
        // The override fields are filled only while an override is active, and otherwise stay
        // null. OverrideExpiresAt is read through Value, so an active override must carry an
        // expiry.
        if (HasCurrentProfileOverride == true)
        {
            // Profiles are identified by the GetHashCode of the profile object. CurrentProfile
            // below uses the same scheme, so the two values can be compared.
            CurrentProfileOverride = ext.CurrentProfileOverride.GetHashCode();
            OverrideExpiresAtUTCTime = ext.OverrideExpiresAt;
            OverrideCurrentStatus = ext.CurrentProfileOverride.CustomMessage;
            OverrideAttachedData = ext.GetPropertyValue("OVERRIDE_ATTACHED_DATA") ?? "";
        }

        // DND is true only for the Busy status.
        DND = ext.UserStatus == UserStatusType.Busy;
        FirstName = ext.FirstName;
        LastName = ext.LastName;
        // Without a current profile, CurrentProfile stays null and is not sent.
        if (ext.CurrentProfile != null)
            CurrentProfile = ext.CurrentProfile.GetHashCode();
        MyProfiles = new ForwardingProfiles(ext);

        string officeHoursProps = ext.GetPropertyValue("OFFICEHOURSPROPERTIES");
        // A missing or empty property gives 0, meaning every flag is off. A non-numeric value
        // makes Int32.Parse throw, which fails the constructor. The bits feed the flag properties
        // below; for example "5" sets UseGlobalOfficeHours and AutoSwitchQueueLogin.
        OfficeHours = String.IsNullOrEmpty(officeHoursProps) ? 0 : Int32.Parse(officeHoursProps);
        // ChatStatus always starts as Online here.
        ChatStatus = ChatStatusType.Online;
        string hideFwRulesTab = ext.GetPropertyValue("HIDEFORWARDRULESTAB");
        // The rules stay editable unless the property is exactly "1", so a missing property allows
        // editing.
        AllowEditFwRules = hideFwRulesTab != "1";
        DeskphonePassword = ext.GetPropertyValue("DESKPHONE_PASSWORD") ?? "";
        // Id was set from ext.ID above, so Id.Value is present here.
        MissedCallsCount = ObjectModelCache.MissedCalls.GetMissedCallsCount(Id.Value);
        SharedBlfs = ext.GetPropertyValue("SHARED_BLFS") ?? "";

        QuickMeetingLink = ClientManager.ServerMessageProcessor.GetPersonalQuickMeetingFor(ext);
        WmFriendlyName = ext.GetPropertyValue("WM_FRIENDLYNAME") ?? "";
        // Boolean properties read this way are true only for the exact string "1"; a missing
        // property gives false.
        WmPrivateRooms = ext.GetPropertyValue("WM_PRIVATEROOM") == "1";
        WmModerateParticipants = ext.GetPropertyValue("WM_MODERATEPARTICIPANTS") == "1";

        ContactImage = ext.GetContactImage();

        AuthId = ext.AuthID;
        AuthPassword = ext.AuthPassword;
        LastUpdated = ext.GetLastUpdated();

        CanSeeRecordings = ext.GetPropertyValue("SEERECORDING") == "1";
        CanDeleteRecordings = ext.GetPropertyValue("DELETERECORDING") == "1";

        ProvLink = ext.GetShortProvisioningLink();

        // Outside Enterprise licensing this is always true. Under Enterprise a missing property
        // defaults to "1", so only an explicit other value turns it off.
        AllowControlOwnRecordings = !License.IsEnterprise || (ext.GetPropertyValue("ALLOW_OWN_RECORDINGS") ?? "1") == "1";
        // Needs both the server-wide switch and an extension property other than "0"; a missing
        // property allows it.
        AllowWebrtcEndpoint = ClientManager.AllowWebrtcEndpoint && ext.GetPropertyValue("ALLOW_MYPHONE_WEBRTC_ENDPOINT") != "0";

        Settings = new UserSettings();
        // The property is a comma-separated list with empty entries dropped, so "a,,b" yields a
        // and b. A missing property adds nothing.
        Settings.ChatBlockedUsers.AddRange(ext.GetPropertyValue("BLOCKED_CHAT_USERS")?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>());

        Language = ext.GetPropertyValue("LANGUAGE_OVERRIDE") ?? "";

        // True only when Office 365 is configured server-wide and the extension has a non-empty
        // AZURE_USER_ID.
        Office365Enabled = ClientManager.Office365Configured && !String.IsNullOrEmpty(ext.GetPropertyValue("AZURE_USER_ID"));
        HasExchangeLicense = ext.GetPropertyValue("HAS_EXCHANGE_LICENSE") == "1";

        // The expiration is requested only when ShouldMonitor returns true; its out value is
        // discarded.
        System.DateTime? monitorExpiration = _BRIVOLIA.QualityMonitor.CallMonitor.ShouldMonitor(ext, out _)
            ? _BRIVOLIA.QualityMonitor.CallMonitor.GetMonitorExpiration(ext)
            : null;
        MonitorExpiration = monitorExpiration.HasValue ? monitorExpiration.Value : null;

        // When monitoring is off or no expiration comes back, GroupMember.MonitoringOff is stored
        // instead, so this field is never null after construction.
        if (MonitorExpiration == null)
            MonitorExpiration = GroupMember.MonitoringOff;
    }

    /// <summary>
    /// Refreshes the missed-call count. A sparse instance holding only the new count is merged into
    /// this one by SyncProps2. The result is an Updated message with just MissedCallsCount, or null
    /// if the count did not change.
    /// </summary>
    public MyExtensionInfo UpdateMissedCalls()
    {
        if (Id == null)
            return null; // without knowing which ext we cannot do anything

        var ext = new MyExtensionInfo { MissedCallsCount = ObjectModelCache.MissedCalls.GetMissedCallsCount(Id.Value) };

        return SyncProps2(this, ext, Id.Value);
    }

    /// <summary>
    /// Passes the connection change to the inherited UpdateCalls, together with this instance's
    /// Connections and a label built from Number.
    /// </summary>
    public MyExtensionInfo UpdateCalls(Operation op, ActiveConnection ac)
    {
        if (Id == null)
            return null; // without knowing which ext we cannot do anything

        ObjectModel.GetCachedObject<DN, DNObject>(Entity<DN, DNObject>.EntityType, Id.Value);

        var localConnections = UpdateCalls(op, ac, Connections, Id.Value, $"Ext.{Number}");

        // A null result means there is nothing to send. Otherwise the message carries only Id and
        // the new Connections.
        return localConnections switch { null => null, _ => new MyExtensionInfo { Action = ActionType.Updated, Id = Id, Connections = localConnections } };
    }

    /// <summary>
    /// Keeps ActiveDevices in step with registrar events, and ActiveDevices must already be set.
    /// TheList (keyed by record ID) and the Items list hold the same registrations, so both are
    /// always changed together. Each path returns an Updated message holding one Registration, or
    /// null.
    /// </summary>
    public MyExtensionInfo UpdateRegistration(Operation op, RegistrarRecord record)
    {
        if (op == Operation.Deleted)
        {
            // Only a registration that was already known is reported; deleting an unknown ID
            // returns null.
            if (ActiveDevices.TheList.Remove(record.ID))
            {
                ActiveDevices.Items.RemoveAll(x => record.ID == x.Id);
                var ext = new MyExtensionInfo { Action = ActionType.Updated, Id = Id };
                ext.ActiveDevices = new Registrations {Action = ActionType.Updated };
                // The removed device is sent as a bare Registration holding only Action Deleted
                // and its Id.
                ext.ActiveDevices.Items.Add(new Registration { Action = ActionType.Deleted, Id = record.ID });

                return ext;
            }
        }
        else
        {
            // Any operation other than Deleted is handled as add-or-change.
            if (!ActiveDevices.TheList.TryGetValue(record.ID, out var registration))
            {
                // A new ID is stored in both the dictionary and the list, and the whole
                // registration is sent.
                ActiveDevices.Items.Add(ActiveDevices.TheList[record.ID] = registration = new Registration(record));
                var ext = new MyExtensionInfo { Action = ActionType.Updated, Id = Id };
                ext.ActiveDevices = new Registrations {Action = ActionType.Updated };
                ext.ActiveDevices.Items.Add(registration);

                return ext;
            }
            else
            {
                // For a known ID, a fresh Registration built from the record is compared against
                // the stored one. A null result means there is no difference and nothing is sent.
                registration = new Registration(record).CompareAndUpdate(registration);
                if (registration != null)
                {
                    var ext = new MyExtensionInfo { Action = ActionType.Updated, Id = Id };
                    ext.ActiveDevices = new Registrations {Action = ActionType.Updated };
                    ext.ActiveDevices.Items.Add(registration);

                    return ext;
                }
            }

        }
        return null;
    }

    /// <summary>
    /// Treats this instance as newly read state and the argument as the stored state. The fields
    /// listed below are copied into a sparse instance and merged into fullUpdate, which is changed
    /// in place, and the result holds only the fields that differed. Devices, calls, connections,
    /// voicemail, groups, missed calls and the other unlisted members are never compared on this
    /// path.
    /// </summary>
    public MyExtensionInfo CompareAndUpdate(MyExtensionInfo fullUpdate)
    {
        if (Id == null)
            return null; // without knowing which ext we cannot do anything

        // Action is left null here, so SyncProps2 does not set an Action other than FullUpdate on
        // the stored instance.
        var ext = new MyExtensionInfo
        {
            Number = Number,
            MobileNumber = MobileNumber,
            Email = Email,
            QueueStatus = QueueStatus,
            DND = DND,
            FirstName = FirstName,
            LastName = LastName,
            CurrentProfile = CurrentProfile,
            MyProfiles = MyProfiles,
            OfficeHours = OfficeHours,
            ChatStatus = ChatStatus,
            AllowEditFwRules = AllowEditFwRules,
            DeskphonePassword = DeskphonePassword,
            WebMeetingMD5Password = WebMeetingMD5Password,
            WebRtcInboundRules = WebRtcInboundRules,
            CurrentProfileOverride = CurrentProfileOverride,
            OverrideExpiresAtUTCTime = OverrideExpiresAtUTCTime,
            HasCurrentProfileOverride = HasCurrentProfileOverride,
            OverrideCurrentStatus = OverrideCurrentStatus,
            OverrideAttachedData = OverrideAttachedData,
            SharedBlfs = SharedBlfs,
            QuickMeetingLink = QuickMeetingLink,
            QuickMeetingOpenLink = QuickMeetingOpenLink,
            WmFriendlyName = WmFriendlyName,
            WmPrivateRooms = WmPrivateRooms,
            WmModerateParticipants = WmModerateParticipants,

            ContactImage = ContactImage,
            CanSeeRecordings = CanSeeRecordings,
            CanDeleteRecordings = CanDeleteRecordings,
            ProvLink = ProvLink,
            AllowControlOwnRecordings = AllowControlOwnRecordings,
            AllowWebrtcEndpoint = AllowWebrtcEndpoint,

            Settings = Settings,

            Language = Language,
            Office365Enabled = Office365Enabled,
            HasExchangeLicense = HasExchangeLicense,
            MonitorExpiration = MonitorExpiration
        };

        return SyncProps2(fullUpdate, ext, Id.Value);
    }

    /// <summary>
    /// Reports whether the configured credentials moved since the last check. If MyPhone is turned
    /// off, it returns (true, true) at once and leaves the stored values unchanged. Otherwise all
    /// three values are checked and saved, so a second call with the same ext returns (false,
    /// false).
    /// </summary>
    public (bool CredentialsChanged, bool RestartRequired) NeedRestart(Extension ext)
    {
        if (ext.GetPropertyValue("TURNOFFMYPHONE") == "1")
            return (true, true);

        bool credentialsChanged = false, restartRequired = false;

        var pswChanged = ext.GetLastUpdated();
        // A new last-updated stamp on its own sets only CredentialsChanged; for example, with the
        // same AuthID and password the result is (true, false).
        if (pswChanged != LastUpdated)
        {
            LastUpdated = pswChanged;
            credentialsChanged = true;
        }

        string authId = ext.AuthID;
        // A changed AuthID or AuthPassword sets both flags, and the stored value is replaced so
        // the change is reported only once.
        if (authId != AuthId)
        {
            AuthId = authId;
            credentialsChanged = restartRequired = true;
        }

        string authPassword = ext.AuthPassword;
        if (authPassword != AuthPassword)
        {
            AuthPassword = authPassword;
            credentialsChanged = restartRequired = true;
        }

        return (credentialsChanged, restartRequired);
    }

    /// <summary>
    /// Core merge. A null field in val means "not supplied" and is skipped; a differing value is
    /// written into both fullUpdate and the delta. The delta is created lazily on the first real
    /// change, so the method returns null when nothing differed. For example, if stored
    /// MissedCallsCount is 3 and val holds 4, the stored value becomes 4 and the result is
    /// {Updated, Id, MissedCallsCount 4}; if val holds 3, the result is null.
    /// </summary>
    internal static MyExtensionInfo SyncProps2(MyExtensionInfo fullUpdate, MyExtensionInfo val, int id)
    {
        // The stored instance is always marked FullUpdate, so it can be sent whole as a snapshot.
        fullUpdate.Action = ActionType.FullUpdate;
        Lazy<MyExtensionInfo> ext = new(() => new MyExtensionInfo { Action = ActionType.Updated, Id = id });

        // fullUpdate.Action was just set to FullUpdate, so this runs only when val carries some
        // other Action. That Action then replaces both the delta's Updated and the stored Action,
        // and the stored Id is set.
        if (val.Action != null && val.Action.Equals(fullUpdate.Action) == false)
        {
            ext.Value.Action = fullUpdate.Action = val.Action;
            fullUpdate.Id = id;
        }
        if (val.Number != null && val.Number.Equals(fullUpdate.Number) == false) ext.Value.Number = fullUpdate.Number = val.Number;
        if (val.MobileNumber != null && val.MobileNumber.Equals(fullUpdate.MobileNumber) == false) ext.Value.MobileNumber = fullUpdate.MobileNumber = val.MobileNumber;
        if (val.Email != null && val.Email.Equals(fullUpdate.Email) == false) ext.Value.Email = fullUpdate.Email = val.Email;
        if (val.QueueStatus != null && val.QueueStatus.Equals(fullUpdate.QueueStatus) == false) ext.Value.QueueStatus = fullUpdate.QueueStatus = val.QueueStatus;
        if (val.FirstName != null && val.FirstName.Equals(fullUpdate.FirstName) == false) ext.Value.FirstName = fullUpdate.FirstName = val.FirstName;
        if (val.LastName != null && val.LastName.Equals(fullUpdate.LastName) == false) ext.Value.LastName = fullUpdate.LastName = val.LastName;
        if (val.CurrentProfile != null && val.CurrentProfile.Equals(fullUpdate.CurrentProfile) == false) ext.Value.CurrentProfile = fullUpdate.CurrentProfile = val.CurrentProfile;
        // Nested collections are merged by their own CompareAndUpdate. An empty FullUpdate
        // container is created in the stored state if none exists, and the returned partial is
        // sent only when it is non-null.
        if (val.MyProfiles != null)
        {
            fullUpdate.MyProfiles ??= new ForwardingProfiles { Action = ActionType.FullUpdate };
            var ctVal = val.MyProfiles.CompareAndUpdate(fullUpdate.MyProfiles);
            if (ctVal != null)
                ext.Value.MyProfiles = ctVal;
        }

        if (val.DND != null && val.DND.Equals(fullUpdate.DND) == false) ext.Value.DND = fullUpdate.DND = val.DND;
        if (val.MyCalls != null)
        {
            fullUpdate.MyCalls ??= new Calls { Action = ActionType.FullUpdate };
            var ctVal = val.MyCalls.CompareAndUpdate(fullUpdate.MyCalls);
            if (ctVal != null)
                ext.Value.MyCalls = ctVal;
        }

        if (val.OfficeHours != null && val.OfficeHours.Equals(fullUpdate.OfficeHours) == false) ext.Value.OfficeHours = fullUpdate.OfficeHours = val.OfficeHours;
        if (val.ChatStatus != null && val.ChatStatus.Equals(fullUpdate.ChatStatus) == false) ext.Value.ChatStatus = fullUpdate.ChatStatus = val.ChatStatus;
        if (val.OtherConnections != null)
        {
            fullUpdate.OtherConnections ??= new LocalConnections { Action = ActionType.FullUpdate };
            var ctVal = val.OtherConnections.CompareAndUpdate(fullUpdate.OtherConnections);
            if (ctVal != null)
                ext.Value.OtherConnections = ctVal;
        }

        if (val.PrivateConference != null)
        {
            fullUpdate.PrivateConference ??= new ConferenceParticipants { Action = ActionType.FullUpdate };
            var ctVal = val.PrivateConference.CompareAndUpdate(fullUpdate.PrivateConference);
            if (ctVal != null)
                ext.Value.PrivateConference = ctVal;
        }

        if (val.AllowEditFwRules != null && val.AllowEditFwRules.Equals(fullUpdate.AllowEditFwRules) == false) ext.Value.AllowEditFwRules = fullUpdate.AllowEditFwRules = val.AllowEditFwRules;
        if (val.DeskphonePassword != null && val.DeskphonePassword.Equals(fullUpdate.DeskphonePassword) == false) ext.Value.DeskphonePassword = fullUpdate.DeskphonePassword = val.DeskphonePassword;
        if (val.MissedCallsCount != null && val.MissedCallsCount.Equals(fullUpdate.MissedCallsCount) == false) ext.Value.MissedCallsCount = fullUpdate.MissedCallsCount = val.MissedCallsCount;
        if (val.WebMeetingMD5Password != null && val.WebMeetingMD5Password.Equals(fullUpdate.WebMeetingMD5Password) == false) ext.Value.WebMeetingMD5Password = fullUpdate.WebMeetingMD5Password = val.WebMeetingMD5Password;
        if (val.WebRtcInboundRules != null)
        {
            fullUpdate.WebRtcInboundRules ??= new WebRtcInboundRules { Action = ActionType.FullUpdate };
            var ctVal = val.WebRtcInboundRules.CompareAndUpdate(fullUpdate.WebRtcInboundRules);
            if (ctVal != null)
                ext.Value.WebRtcInboundRules = ctVal;
        }

        if (val.HasCurrentProfileOverride != null && val.HasCurrentProfileOverride.Equals(fullUpdate.HasCurrentProfileOverride) == false) ext.Value.HasCurrentProfileOverride = fullUpdate.HasCurrentProfileOverride = val.HasCurrentProfileOverride;
        // Both sides are converted to System.DateTime before comparing, so the same instant counts
        // as unchanged. The stored state and the delta both receive the same val instance.
        if (val.OverrideExpiresAtUTCTime != null && (fullUpdate.OverrideExpiresAtUTCTime == null || (System.DateTime)val.OverrideExpiresAtUTCTime != (System.DateTime)fullUpdate.OverrideExpiresAtUTCTime)) fullUpdate.OverrideExpiresAtUTCTime = ext.Value.OverrideExpiresAtUTCTime = val.OverrideExpiresAtUTCTime;
        if (val.CurrentProfileOverride != null && val.CurrentProfileOverride.Equals(fullUpdate.CurrentProfileOverride) == false) ext.Value.CurrentProfileOverride = fullUpdate.CurrentProfileOverride = val.CurrentProfileOverride;
        // For strings, != compares values, so an equal text from a different source is not resent.
        if (val.OverrideCurrentStatus != null && (fullUpdate.OverrideCurrentStatus == null || val.OverrideCurrentStatus != fullUpdate.OverrideCurrentStatus)) ext.Value.OverrideCurrentStatus = fullUpdate.OverrideCurrentStatus = val.OverrideCurrentStatus;
        if (val.OverrideAttachedData != null && (fullUpdate.OverrideAttachedData == null || val.OverrideAttachedData != fullUpdate.OverrideAttachedData)) ext.Value.OverrideAttachedData = fullUpdate.OverrideAttachedData = val.OverrideAttachedData;
        if (val.SharedBlfs != null && (fullUpdate.SharedBlfs == null || val.SharedBlfs != fullUpdate.SharedBlfs)) ext.Value.SharedBlfs = fullUpdate.SharedBlfs = val.SharedBlfs;
        if (val.QuickMeetingLink != null && (fullUpdate.QuickMeetingLink == null || val.QuickMeetingLink != fullUpdate.QuickMeetingLink)) ext.Value.QuickMeetingLink = fullUpdate.QuickMeetingLink = val.QuickMeetingLink;
        if (val.QuickMeetingOpenLink != null && (fullUpdate.QuickMeetingOpenLink == null || val.QuickMeetingOpenLink != fullUpdate.QuickMeetingOpenLink)) ext.Value.QuickMeetingOpenLink = fullUpdate.QuickMeetingOpenLink = val.QuickMeetingOpenLink;
        if (val.WmFriendlyName != null && (fullUpdate.WmFriendlyName == null || val.WmFriendlyName != fullUpdate.WmFriendlyName)) ext.Value.WmFriendlyName = fullUpdate.WmFriendlyName = val.WmFriendlyName;
        if (val.WmPrivateRooms != null && val.WmPrivateRooms.Equals(fullUpdate.WmPrivateRooms) == false) ext.Value.WmPrivateRooms = fullUpdate.WmPrivateRooms = val.WmPrivateRooms;
        if (val.WmModerateParticipants != null && val.WmModerateParticipants.Equals(fullUpdate.WmModerateParticipants) == false) ext.Value.WmModerateParticipants = fullUpdate.WmModerateParticipants = val.WmModerateParticipants;

        if (val.ContactImage != null && val.ContactImage.Equals(fullUpdate.ContactImage) == false) ext.Value.ContactImage = fullUpdate.ContactImage = val.ContactImage;
        if (val.CanSeeRecordings != null && val.CanSeeRecordings.Equals(fullUpdate.CanSeeRecordings) == false) ext.Value.CanSeeRecordings = fullUpdate.CanSeeRecordings = val.CanSeeRecordings;
        if (val.CanDeleteRecordings != null && val.CanDeleteRecordings.Equals(fullUpdate.CanDeleteRecordings) == false) ext.Value.CanDeleteRecordings = fullUpdate.CanDeleteRecordings = val.CanDeleteRecordings;
        if (val.ProvLink != null && val.ProvLink.Equals(fullUpdate.ProvLink) == false) ext.Value.ProvLink = fullUpdate.ProvLink = val.ProvLink;
        if (val.AllowControlOwnRecordings != null && val.AllowControlOwnRecordings.Equals(fullUpdate.AllowControlOwnRecordings) == false) ext.Value.AllowControlOwnRecordings = fullUpdate.AllowControlOwnRecordings = val.AllowControlOwnRecordings;
        if (val.AllowWebrtcEndpoint != null && val.AllowWebrtcEndpoint.Equals(fullUpdate.AllowWebrtcEndpoint) == false) ext.Value.AllowWebrtcEndpoint = fullUpdate.AllowWebrtcEndpoint = val.AllowWebrtcEndpoint;

        // Settings is compared through UserSettings.Equals. On a difference the whole object is
        // sent, not a partial.
        if (val.Settings != null && val.Settings.Equals(fullUpdate.Settings) == false) fullUpdate.Settings = ext.Value.Settings = val.Settings;

        if (val.Language != null && val.Language.Equals(fullUpdate.Language) == false) ext.Value.Language = fullUpdate.Language = val.Language;
        if (val.Office365Enabled != null && val.Office365Enabled.Equals(fullUpdate.Office365Enabled) == false) ext.Value.Office365Enabled = fullUpdate.Office365Enabled = val.Office365Enabled;

        if (val.HasExchangeLicense != null && val.HasExchangeLicense.Equals(fullUpdate.HasExchangeLicense) == false) ext.Value.HasExchangeLicense = fullUpdate.HasExchangeLicense = val.HasExchangeLicense;

        // Compared part by part, as the GroupMember.MonitoringOff sentinel (all parts 0) converts to
        // no System.DateTime; a different instance holding the same time is no change.
        if (val.MonitorExpiration != null && (fullUpdate.MonitorExpiration == null || !GroupMember.SameMonitorExpiration(val.MonitorExpiration, fullUpdate.MonitorExpiration))) fullUpdate.MonitorExpiration = ext.Value.MonitorExpiration = val.MonitorExpiration;

        // Returns null when no field differed, so the caller has nothing to send.
        return ext.IsValueCreated ? ext.Value : null;
    }

    /// <summary>
    /// OfficeHours holds bit flags: 1 backs this property, 2 AutoSwitchOfficeHours, 4
    /// AutoSwitchQueueLogin and 16 DisableOutboundOutside. Only this flag reads as true when
    /// OfficeHours is null. The setters use lifted nullable operators, so on a null OfficeHours
    /// they leave it null. Clearing masks with int.MaxValue &amp; ~bit, which also clears the sign
    /// bit. For example, from 5, setting this false gives 4.
    /// </summary>
    public bool UseGlobalOfficeHours
    {
        get => OfficeHours == null || (OfficeHours.Value & 1) == 1;
        set => OfficeHours = !value ? OfficeHours & (int.MaxValue & ~1) : OfficeHours | 1;
    }

    public bool AutoSwitchOfficeHours
    {
        // Null reads as false. From 5, setting this true gives 7.
        get => OfficeHours != null && (OfficeHours.Value & 2) == 2;
        set => OfficeHours = value ? OfficeHours | 2 : OfficeHours & (int.MaxValue & ~2);
    }

    public bool AutoSwitchQueueLogin
    {
        get => OfficeHours != null && (OfficeHours.Value & 4) == 4;
        // From 5 this reads true; setting it false gives 1.
        set => OfficeHours = value ? OfficeHours | 4 : OfficeHours & (int.MaxValue & ~4);
    }

    public bool DisableOutboundOutside
    {
        // Bit 8 is not used by any property here.
        get => OfficeHours != null && (OfficeHours.Value & 16) == 16;
        set => OfficeHours = value ? OfficeHours | 16 : OfficeHours & (int.MaxValue & ~16);
    }

    /// <summary>
    /// Action and Id are marked IsRequired, so protobuf-net writes them even when they hold their
    /// default value, and every delta identifies its extension.
    /// </summary>
    [ProtoMember(1, IsRequired = true, Name = "Action", DataFormat = DataFormat.TwosComplement)]
    public ActionType? Action { get; set; }

    [ProtoMember(2, IsRequired = true, Name = "Id", DataFormat = DataFormat.TwosComplement)]
    public int? Id { get; set; }

    /// <summary>
    /// Optional members default to null, and protobuf-net does not write a null member, which keeps
    /// sparse deltas small.
    /// </summary>
    [ProtoMember(3, IsRequired = false, Name = "Number", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string Number { get; set; }

    [ProtoMember(4, IsRequired = false, Name = "MobileNumber", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string MobileNumber { get; set; }

    [ProtoMember(5, IsRequired = false, Name = "Email", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string Email { get; set; }

    [ProtoMember(6, IsRequired = false, Name = "QueueStatus", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? QueueStatus { get; set; }

    [ProtoMember(7, IsRequired = false, Name = "FirstName", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string FirstName { get; set; }

    [ProtoMember(8, IsRequired = false, Name = "LastName", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string LastName { get; set; }

    /// <summary>
    /// ActiveDevices is maintained only by UpdateRegistration and is not part of CompareAndUpdate.
    /// </summary>
    [ProtoMember(9, IsRequired = false, Name = "ActiveDevices", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public Registrations ActiveDevices { get; set; }

    /// <summary>
    /// Holds a profile hash code, the same scheme used by CurrentProfileOverride.
    /// </summary>
    [ProtoMember(10, IsRequired = false, Name = "CurrentProfile", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? CurrentProfile { get; set; }

    [ProtoMember(11, IsRequired = false, Name = "VoiceMailBox", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public VoiceMails VoiceMailBox { get; set; }

    [ProtoMember(12, IsRequired = false, Name = "MyGroups", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public GroupIds MyGroups { get; set; }

    [ProtoMember(13, IsRequired = false, Name = "MyProfiles", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public ForwardingProfiles MyProfiles { get; set; }

    [ProtoMember(14, IsRequired = false, Name = "DND", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? DND { get; set; }

    [ProtoMember(15, IsRequired = false, Name = "MyCalls", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public Calls MyCalls { get; set; }

    /// <summary>
    /// Raw flag bits, read and written through the four properties above.
    /// </summary>
    [ProtoMember(16, IsRequired = false, Name = "OfficeHours", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? OfficeHours { get; set; }

    [ProtoMember(17, IsRequired = false, Name = "ChatStatus", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public ChatStatusType? ChatStatus { get; set; }

    /// <summary>
    /// Updated through UpdateCalls, which sends it alone in its own delta.
    /// </summary>
    [ProtoMember(18, IsRequired = false, Name = "Connections", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public LocalConnections Connections { get; set; }

    [ProtoMember(20, IsRequired = false, Name = "OtherConnections", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public LocalConnections OtherConnections { get; set; }

    [ProtoMember(21, IsRequired = false, Name = "PrivateConference", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public ConferenceParticipants PrivateConference { get; set; }

    [ProtoMember(22, IsRequired = false, Name = "AllowEditFwRules", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? AllowEditFwRules { get; set; }

    [ProtoMember(23, IsRequired = false, Name = "DeskphonePassword", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string DeskphonePassword { get; set; }

    [ProtoMember(24, IsRequired = false, Name = "MissedCallsCount", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? MissedCallsCount { get; set; }

    [ProtoMember(25, IsRequired = false, Name = "WebMeetingMD5Password", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string WebMeetingMD5Password { get; set; }

    [ProtoMember(26, IsRequired = false, Name = "WebRtcInboundRules", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public WebRtcInboundRules WebRtcInboundRules { get; set; }

    [ProtoMember(27, IsRequired = false, Name = "HasCurrentProfileOverride", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? HasCurrentProfileOverride { get; set; }

    [ProtoMember(28, IsRequired = false, Name = "CurrentProfileOverride", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? CurrentProfileOverride { get; set; }

    /// <summary>
    /// SyncProps2 compares this value as a System.DateTime, unlike MonitorExpiration, which it
    /// compares part by part.
    /// </summary>
    [ProtoMember(29, IsRequired = false, Name = "OverrideExpiresAtUTCTime", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public DateTime OverrideExpiresAtUTCTime { get; set; }

    [ProtoMember(30, IsRequired = false, Name = "OverrideCurrentStatus", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string OverrideCurrentStatus { get; set; }

    [ProtoMember(31, IsRequired = false, Name = "OverrideAttachedData", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string OverrideAttachedData { get; set; }

    [ProtoMember(32, IsRequired = false, Name = "SharedBlfs", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string SharedBlfs { get; set; }

    [ProtoMember(33, IsRequired = false, Name = "QuickMeetingLink", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string QuickMeetingLink { get; set; }

    [ProtoMember(34, IsRequired = false, Name = "WmFriendlyName", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string WmFriendlyName { get; set; }

    [ProtoMember(35, IsRequired = false, Name = "WmPrivateRooms", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? WmPrivateRooms { get; set; }

    [ProtoMember(36, IsRequired = false, Name = "WmModerateParticipants", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? WmModerateParticipants { get; set; }

    [ProtoMember(37, IsRequired = false, Name = "QuickMeetingOpenLink", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string QuickMeetingOpenLink { get; set; }

    [ProtoMember(38, IsRequired = false, Name = "ContactImage", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string ContactImage { get; set; }

    [ProtoMember(39, IsRequired = false, Name = "CanSeeRecordings", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? CanSeeRecordings { get; set; }

    [ProtoMember(40, IsRequired = false, Name = "CanDeleteRecordings", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? CanDeleteRecordings { get; set; }

    [Obsolete]
    [ProtoMember(41, IsRequired = false, Name = "ProvLink", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string ProvLink { get; set; }

    [ProtoMember(42, IsRequired = false, Name = "AllowControlOwnRecordings", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? AllowControlOwnRecordings { get; set; }

    [ProtoMember(43, IsRequired = false, Name = "Subscriptions", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public PushSubscriptions Subscriptions { get; set; }

    [ProtoMember(44, IsRequired = false, Name = "AllowWebrtcEndpoint", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? AllowWebrtcEndpoint { get; set; }

    [ProtoMember(45, IsRequired = false, Name = "Settings", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public UserSettings Settings { get; set; }

    [ProtoMember(46, IsRequired = false, Name = "ActiveDids", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public DIDRuleInfos ActiveDids { get; set; }

    [ProtoMember(47, IsRequired = false, Name = "Language", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string Language { get; set; }

    [ProtoMember(48, IsRequired = false, Name = "Office365Enabled", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? Office365Enabled { get; set; }

    [ProtoMember(49, IsRequired = false, Name = "HasExchangeLicense", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? HasExchangeLicense { get; set; }

    /// <summary>
    /// The constructor sets this to the monitor expiration or to GroupMember.MonitoringOff.
    /// </summary>
    [ProtoMember(50, IsRequired = false, Name = "MonitorExpiration", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public DateTime MonitorExpiration { get; set; }

    /// <summary>
    /// protobuf-net hook. Extensible.GetExtensionObject creates extensionObject only when
    /// createIfMissing is true.
    /// </summary>
    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
}
