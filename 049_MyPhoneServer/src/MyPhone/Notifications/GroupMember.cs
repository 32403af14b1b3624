/*
 * Builds a presence snapshot of one phone extension and turns it into small change messages in
 * protobuf form. The Extension constructor reads the configuration into a full set of fields,
 * marked as a full update. CompareAndUpdate copies those fields into a fresh object and hands it
 * to SyncProps2. SyncProps2 compares that object with the caller's last known state, writes each
 * changed field into that state, and collects the same changes into a new object tagged Updated.
 * UpdateCalls does the same for live calls only. Both paths return null when Id is missing or
 * nothing changed, so callers must keep the last known GroupMember and pass it in each time.
 */
#nullable enable

using System;
using System.ComponentModel;
using System.Linq;
using ExtensionUtils;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhoneServer;
using MyPhoneServer.Common;
using Newtonsoft.Json;
using ProtoBuf;
using SOLLAVEX.Configuration;
using _BRIVOLIA.QualityMonitor;
using Configuration = SOLLAVEX.Configuration;

namespace MyPhone.Notifications
{
    /// <summary>
    /// Serialized by protobuf-net under the contract name GroupMember. Every wire field is a
    /// nullable property where null means "not sent", which lets a partial update carry only the
    /// fields that changed.
    /// </summary>
    [ProtoContract(Name = @"GroupMember")]
    public class GroupMember : BaseCallUpdater, IExtensibleExt, IExtensibleExtGeneric<GroupMember>, IExtensible
    {
        /// <summary>
        /// Created once when the type is first used, so InjectionVariables.LoggerFactory must
        /// already be set before any GroupMember is touched.
        /// </summary>
        private static readonly ILogger? Log = InjectionVariables.LoggerFactory!.CreateLogger("MyPhone.GroupMember");

        /// <summary>
        /// Sentinel stored in MonitorExpiration when call monitoring is not active. A successful
        /// constructor run therefore always leaves a value in that field, and SyncProps2 sees a
        /// change whenever monitoring switches between on and off.
        /// </summary>
        internal static readonly DateTime MonitoringOff = new DateTime
        {
            Year = 0,
            Month = 0,
            Day = 0,
            Hour = 0,
            Minute = 0,
            Second = 0
        };

        /// <summary>
        /// Compares two expirations part by part, as MonitoringOff (all parts 0) converts to no
        /// System.DateTime.
        /// </summary>
        internal static bool SameMonitorExpiration(DateTime a, DateTime b) =>
            (a.Year, a.Month, a.Day, a.Hour, a.Minute, a.Second) == (b.Year, b.Month, b.Day, b.Hour, b.Minute, b.Second);

        /// <summary>
        /// Extension number kept only for log messages, including the source name handed to
        /// UpdateCalls.
        /// </summary>
        internal string? logRef;

        /// <summary>
        /// True only when the queue status is Logged_In and the profile in force does not force
        /// Logged_off. The override profile is used while an override is active, and a missing
        /// profile counts as forcing nothing. Any exception while reading the configuration is
        /// logged and treated as logged out.
        /// </summary>
        internal static bool IsGloballyLoggedIn(Extension ext)
        {
            try
            {
                return ext.QueueStatus == Configuration.QueueStatusType.Logged_In &&
                       (ext.IsOverrideActiveNow ? ext.CurrentProfileOverride : ext.CurrentProfile)?.ForceQueueStatus !=
                       QueueStatusTypes.Logged_off;
            }
            catch (Exception e)
            {
                Log!.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Empty instance used for deltas and by the serializer; every field stays null, meaning
        /// nothing to send.
        /// </summary>
        public GroupMember()
        {
        }

        /// <summary>
        /// Builds the full snapshot that SyncProps2 later diffs against. Identity and contact
        /// fields are read first, outside the try block, so a failure while reading status still
        /// leaves a named, addressable member.
        /// </summary>
        public GroupMember(Extension ext)
        {
            logRef = ext.Number;
            Action = ActionType.FullUpdate;
            // Id is the extension object's hash code. CompareAndUpdate and UpdateCalls return null
            // without it, so it must be set before any delta can be produced.
            Id = ext.GetHashCode();
            ExtensionNumber = ext.Number;
            FirstName = ext.FirstName;
            LastName = ext.LastName;
            // A missing mobile number or GUID becomes an empty string rather than null. SyncProps2
            // treats that as a present value, so a change to empty is still sent.
            MobileNumber = ext.GetPropertyValue(ExtensionProperty.MOBILENUMBER) ?? "";
            ContactImage = ext.GetContactImage();
            EmailAddress = ext.EmailAddress;
            IsInternal = ext.Internal;
            ExtGuid = ext.GetPropertyValue(ExtensionProperty.EXTGUID) ?? "";
            // Everything in this block is best effort. An exception is logged and every field not
            // yet set stays null, which SyncProps2 treats as unknown and leaves untouched in the
            // last known state.
            try
            {
                var connections = ext.GetActiveConnections();
                // Example: two active connections with one of them ringing gives IsBusy true and
                // IsRinging true; no connections gives both false.
                IsBusy = connections.Length > 0;
                IsRinging = connections.Any(x => x.Status == ConnectionStatus.Ringing);
                IsRegistered = ext.IsRegistered;
                IsDnd = ext.UserStatus == Configuration.UserStatusType.Do_not_disturb;
                // With no current profile, the profile names, status text and away fields all stay
                // null and are not sent.
                if (ext.CurrentProfile != null)
                {
                    var cp = ext.CurrentProfile;
                    CurrentProfileInternalName = cp.Name;
                    CurrentProfile = GetCustomName(cp);
                    CurrentStatus = cp.CustomMessage;

                    // Away forwarding is read only for profiles routed to static destinations,
                    // taken from the internal all-hours away route.
                    if (cp.TypeOfRouting == Configuration.RoutingType.Static_destinations)
                    {
                        var awayDestination = new ForwardDestination(cp.AwayRoute.Internal.AllHours);
                        AwayFwdType = awayDestination.FwdType;
                        AwayNumber = awayDestination.Number;
                    }
                }

                QueueStatus = IsGloballyLoggedIn(ext);
                IsQueueAgent = ext.QueueMembership.Length != 0;
                // Chat status is always reported as Online here.
                const ChatStatusType status = ChatStatusType.Online;
                ChatStatus = status;

                // The Override fields are filled only while an override is active. When it ends
                // they stay null, and because SyncProps2 never copies a null, the last known
                // override values remain; only StatusTemporarilyChanged turns false.
                StatusTemporarilyChanged = ext.IsOverrideActiveNow;
                if (StatusTemporarilyChanged.Value)
                {
                    var ocp = ext.CurrentProfileOverride;

                    OverrideCurrentProfileInternalName = ocp.Name;
                    OverrideCurrentProfile = GetCustomName(ocp);
                    OverrideCurrentStatus = ocp.CustomMessage;
                    OverrideAttachedData = ext.GetPropertyValue(ExtensionProperty.OVERRIDE_ATTACHED_DATA) ?? "";

                    OverrideExpiresAtUTCTime = (DateTime)ext.OverrideExpiresAt!;

                    // Only the Away, Out of office and Custom 2 override profiles carry a
                    // forwarding destination. For any other override profile, OverrideFwdType and
                    // OverrideNumber stay null.
                    if (ocp.Name.Equals("Away") || ocp.Name.Equals("Out of office") || ocp.Name.Equals("Custom 2"))
                    {
                        var awayDestination = new ForwardDestination(ocp.AwayRoute.Internal.AllHours);
                        OverrideFwdType = awayDestination.FwdType;
                        OverrideNumber = awayDestination.Number;
                    }
                }

                // GetMonitorExpiration is consulted only when ShouldMonitor reports the extension
                // as monitored. Otherwise, or if it yields null, the MonitoringOff sentinel is
                // stored.
                MonitorExpiration = CallMonitor.ShouldMonitor(ext, out _)
                    ? CallMonitor.GetMonitorExpiration(ext)
                    : null;
                MonitorExpiration ??= MonitoringOff;
            }
            catch (Exception e)
            {
                // The log names the extension number so a partially filled snapshot can be traced.
                Log!.LogError(e, "GroupMember.SetStatus failed for {Number}", logRef);
            }
        }

        /// <summary>
        /// Resolves the name shown for a profile. An explicit custom name wins; for Custom 1 and
        /// Custom 2 the system parameter CUSTOM1NAME or CUSTOM2NAME is tried next; otherwise the
        /// built-in name is used. Example: profile Custom 1 with no custom name and CUSTOM1NAME set
        /// to Lunch returns Lunch; with the parameter empty it returns Custom 1.
        /// </summary>
        public static string GetCustomName(FwdProfile fp)
        {
            if (!string.IsNullOrEmpty(fp.CustomName)) return fp.CustomName!;
            if (fp.Name.Equals("Custom 1"))
            {
                var customName = PhoneSystem.Root.GetParameterValue("CUSTOM1NAME");
                if (!string.IsNullOrEmpty(customName))
                    return customName!;
            }
            else if (fp.Name.Equals("Custom 2"))
            {
                var customName = PhoneSystem.Root.GetParameterValue("CUSTOM2NAME");
                if (!string.IsNullOrEmpty(customName))
                    return customName!;
            }

            return fp.Name;
        }

        /// <summary>
        /// fullUpdate contains the last known state of the GroupMember
        /// Compare the current state of this (this) with fullUpdate and update those properties that have changed
        /// </summary>
        public GroupMember? CompareAndUpdate(GroupMember fullUpdate)
        {
            // Without an Id no delta can be addressed, so nothing is produced.
            if (!Id.HasValue) return null;
            // Copies every snapshot field into a fresh object whose Action is null and whose
            // Connections are not copied. SyncProps2 therefore skips both the action check and the
            // connection comparison on this path; calls are diffed only through UpdateCalls.
            var val = new GroupMember()
            {
                ExtensionNumber = ExtensionNumber,
                FirstName = FirstName,
                LastName = LastName,
                MobileNumber = MobileNumber,
                ContactImage = ContactImage,
                IsRegistered = IsRegistered,
                IsDnd = IsDnd,
                CurrentProfileInternalName = CurrentProfileInternalName,
                CurrentProfile = CurrentProfile,
                CurrentStatus = CurrentStatus,
                QueueStatus = QueueStatus,
                IsQueueAgent = IsQueueAgent,
                IsBusy = IsBusy,
                IsRinging = IsRinging,
                ChatStatus = ChatStatus,
                AwayFwdType = AwayFwdType,
                AwayNumber = AwayNumber,
                EmailAddress = EmailAddress,
                IsInternal = IsInternal,
                StatusTemporarilyChanged = StatusTemporarilyChanged,
                OverrideCurrentProfileInternalName = OverrideCurrentProfileInternalName,
                OverrideCurrentProfile = OverrideCurrentProfile,
                OverrideCurrentStatus = OverrideCurrentStatus,
                OverrideAttachedData = OverrideAttachedData,
                OverrideExpiresAtUTCTime = OverrideExpiresAtUTCTime,
                OverrideFwdType = OverrideFwdType,
                OverrideNumber = OverrideNumber,
                MonitorExpiration = MonitorExpiration,
                ExtGuid = ExtGuid,
            };
            // The Id value is stamped on the delta built by SyncProps2.
            return SyncProps2(fullUpdate, val, Id!.Value);
        }

        /// <summary>
        /// Applies one call operation to this member's Connections through the inherited
        /// UpdateCalls. It passes the log source and a predicate that holds only when ac carries a
        /// non-empty requested-target-id and the tested connection is ringing.
        /// </summary>
        internal GroupMember? UpdateCalls(Operation op, ActiveConnection ac)
        {
            if (!Id.HasValue) return null;
            var updated = UpdateCalls(op, ac, Connections, Id.Value, "GroupMember." + logRef,
                target => !string.IsNullOrEmpty(ac["requested-target-id"]) && target.Status == ConnectionStatus.Ringing);
            // A null result means the operation changed nothing, so no message is sent. Otherwise
            // the reply carries only the Id, Action Updated and the changed connections.
            if (updated == null) return null;
            return new GroupMember
            {
                Action = ActionType.Updated,
                Id = Id,
                Connections = updated,
            };
        }

        /// <summary>
        /// Diffs val against fullUpdate, the last known state, field by field. For each field that
        /// val sets and that differs, the new value goes into fullUpdate and into the delta at
        /// once, so fullUpdate ends up current and the delta holds exactly what moved. A null in
        /// val never clears a stored field.
        /// </summary>
        internal static GroupMember? SyncProps2(GroupMember fullUpdate, GroupMember val, int id)
        {
            // fullUpdate is re-marked as a full update on every call, since it stands for the
            // complete state rather than a change.
            fullUpdate.Action = ActionType.FullUpdate;
            // The delta is created only on the first difference found; IsValueCreated at the end
            // tells whether anything changed at all.
            var ret = new Lazy<GroupMember>(() => new GroupMember()
            {
                Action = ActionType.Updated,
                Id = id
            });
            // Taken only when val carries an action other than FullUpdate. That action then goes
            // into both objects, and fullUpdate also receives the Id.
            if (val.Action.HasValue && !val.Action.Equals(fullUpdate.Action))
            {
                ret.Value.Action = val.Action;
                fullUpdate.Action = val.Action;
                fullUpdate.Id = id;
            }

            // Example: val.FirstName holds a new value and fullUpdate the old one, so both
            // fullUpdate.FirstName and the delta's FirstName get the new value. If val.FirstName
            // were null, the field would be skipped entirely.
            if (val.ExtensionNumber != null && !val.ExtensionNumber.Equals(fullUpdate.ExtensionNumber))
                fullUpdate.ExtensionNumber = ret.Value.ExtensionNumber = val.ExtensionNumber;

            if (val.FirstName != null && !val.FirstName.Equals(fullUpdate.FirstName))
                fullUpdate.FirstName = ret.Value.FirstName = val.FirstName;

            if (val.LastName != null && !val.LastName.Equals(fullUpdate.LastName))
                fullUpdate.LastName = ret.Value.LastName = val.LastName;

            // Equals on a nullable bool compares presence as well as value, so a stored null
            // against a new false still counts as a change.
            if (val.IsRegistered.HasValue && !val.IsRegistered.Equals(fullUpdate.IsRegistered))
                fullUpdate.IsRegistered = ret.Value.IsRegistered = val.IsRegistered;

            if (val.IsDnd.HasValue && !val.IsDnd.Equals(fullUpdate.IsDnd))
                fullUpdate.IsDnd = ret.Value.IsDnd = val.IsDnd;

            if (val.CurrentProfile != null && !val.CurrentProfile.Equals(fullUpdate.CurrentProfile))
                fullUpdate.CurrentProfile = ret.Value.CurrentProfile = val.CurrentProfile;

            if (val.CurrentStatus != null && !val.CurrentStatus.Equals(fullUpdate.CurrentStatus))
                fullUpdate.CurrentStatus = ret.Value.CurrentStatus = val.CurrentStatus;

            if (val.QueueStatus.HasValue && !val.QueueStatus.Equals(fullUpdate.QueueStatus))
                fullUpdate.QueueStatus = ret.Value.QueueStatus = val.QueueStatus;

            if (val.IsQueueAgent.HasValue && !val.IsQueueAgent.Equals(fullUpdate.IsQueueAgent))
                fullUpdate.IsQueueAgent = ret.Value.IsQueueAgent = val.IsQueueAgent;

            if (val.IsBusy.HasValue && !val.IsBusy.Equals(fullUpdate.IsBusy))
                fullUpdate.IsBusy = ret.Value.IsBusy = val.IsBusy;

            if (val.IsRinging.HasValue && !val.IsRinging.Equals(fullUpdate.IsRinging))
                fullUpdate.IsRinging = ret.Value.IsRinging = val.IsRinging;

            if (val.ChatStatus.HasValue && !val.ChatStatus.Equals(fullUpdate.ChatStatus))
                fullUpdate.ChatStatus = ret.Value.ChatStatus = val.ChatStatus;

            if (val.MobileNumber != null && !val.MobileNumber.Equals(fullUpdate.MobileNumber))
                fullUpdate.MobileNumber = ret.Value.MobileNumber = val.MobileNumber;

            if (val.ContactImage != null && !val.ContactImage.Equals(fullUpdate.ContactImage))
                fullUpdate.ContactImage = ret.Value.ContactImage = val.ContactImage;

            if (val.CurrentProfileInternalName != null &&
                !val.CurrentProfileInternalName.Equals(fullUpdate.CurrentProfileInternalName))
                fullUpdate.CurrentProfileInternalName =
                    ret.Value.CurrentProfileInternalName = val.CurrentProfileInternalName;

            // Connections are diffed by LocalConnections.CompareAndUpdate against the stored list.
            // That list is created empty and marked as a full update the first time, and the delta
            // receives only a non-null change.
            if (val.Connections != null)
            {
                fullUpdate.Connections ??= new LocalConnections { Action = ActionType.FullUpdate };
                var change = val.Connections.CompareAndUpdate(fullUpdate.Connections);
                if (change != null)
                    ret.Value.Connections = change;
            }

            if (val.AwayFwdType.HasValue && !val.AwayFwdType.Equals(fullUpdate.AwayFwdType))
                fullUpdate.AwayFwdType = ret.Value.AwayFwdType = val.AwayFwdType;

            if (val.AwayNumber != null && !val.AwayNumber.Equals(fullUpdate.AwayNumber))
                fullUpdate.AwayNumber = ret.Value.AwayNumber = val.AwayNumber;

            if (val.EmailAddress != null && !val.EmailAddress.Equals(fullUpdate.EmailAddress))
                fullUpdate.EmailAddress = ret.Value.EmailAddress = val.EmailAddress;

            if (val.IsInternal.HasValue && !val.IsInternal.Equals(fullUpdate.IsInternal))
                fullUpdate.IsInternal = ret.Value.IsInternal = val.IsInternal;

            if (val.ExtGuid != null && !val.ExtGuid.Equals(fullUpdate.ExtGuid))
                fullUpdate.ExtGuid = ret.Value.ExtGuid = val.ExtGuid;

            // From here the same rule is written out explicitly: a value is copied when fullUpdate
            // has none or holds a different one.
            if (val.StatusTemporarilyChanged.HasValue &&
                !(fullUpdate.StatusTemporarilyChanged.HasValue &&
                  fullUpdate.StatusTemporarilyChanged == val.StatusTemporarilyChanged))
                fullUpdate.StatusTemporarilyChanged =
                    ret.Value.StatusTemporarilyChanged = val.StatusTemporarilyChanged;

            if (val.OverrideCurrentProfile != null &&
                (fullUpdate.OverrideCurrentProfile == null ||
                 val.OverrideCurrentProfile != fullUpdate.OverrideCurrentProfile))
                fullUpdate.OverrideCurrentProfile = ret.Value.OverrideCurrentProfile = val.OverrideCurrentProfile;

            if (val.OverrideCurrentProfileInternalName != null
                && (fullUpdate.OverrideCurrentProfileInternalName == null ||
                    val.OverrideCurrentProfileInternalName != fullUpdate.OverrideCurrentProfileInternalName))
                fullUpdate.OverrideCurrentProfileInternalName = ret.Value.OverrideCurrentProfileInternalName =
                    val.OverrideCurrentProfileInternalName;

            if (val.OverrideCurrentStatus != null && (fullUpdate.OverrideCurrentStatus == null ||
                                                      val.OverrideCurrentStatus != fullUpdate.OverrideCurrentStatus))
                fullUpdate.OverrideCurrentStatus = ret.Value.OverrideCurrentStatus = val.OverrideCurrentStatus;

            if (val.OverrideAttachedData != null && (fullUpdate.OverrideAttachedData == null ||
                                                     val.OverrideAttachedData !=
                                                     fullUpdate.OverrideAttachedData))
                fullUpdate.OverrideAttachedData = ret.Value.OverrideAttachedData = val.OverrideAttachedData;

            // Both sides are cast to DateTime only after checking they are present, so the
            // comparison is between the timestamps themselves.
            if (val.OverrideExpiresAtUTCTime != null && (fullUpdate.OverrideExpiresAtUTCTime == null ||
                                                         (System.DateTime)fullUpdate.OverrideExpiresAtUTCTime !=
                                                         (System.DateTime)val.OverrideExpiresAtUTCTime))
                fullUpdate.OverrideExpiresAtUTCTime = ret.Value.OverrideExpiresAtUTCTime =
                    val.OverrideExpiresAtUTCTime;

            if (val.OverrideFwdType.HasValue &&
                !(fullUpdate.OverrideFwdType.HasValue && val.OverrideFwdType.Value ==
                 fullUpdate.OverrideFwdType.Value))
                fullUpdate.OverrideFwdType = ret.Value.OverrideFwdType = val.OverrideFwdType;

            if (val.OverrideNumber != null && (fullUpdate.OverrideNumber == null ||
                                               val.OverrideNumber != fullUpdate.OverrideNumber))
                fullUpdate.OverrideNumber = ret.Value.OverrideNumber = val.OverrideNumber;

            // Compared part by part, as MonitoringOff (all parts 0) converts to no System.DateTime.
            // Because the constructor stores either a date or MonitoringOff, switching monitoring
            // off shows up as a change to the sentinel.
            if (val.MonitorExpiration != null && (fullUpdate.MonitorExpiration == null || !SameMonitorExpiration(val.MonitorExpiration, fullUpdate.MonitorExpiration)))
                fullUpdate.MonitorExpiration = ret.Value.MonitorExpiration = val.MonitorExpiration;

            return ret.IsValueCreated ? ret.Value : null;
        }

        /// <summary>
        /// Joins the first and last name and trims the result, so a missing part leaves no stray
        /// space; with both missing the result is an empty string.
        /// </summary>
        public string GetDisplayName()
        {
            return $"{FirstName} {LastName}".Trim();
        }

        /// <summary>
        /// Compact log form: the action, the Id and the extension number, followed by the display
        /// name in brackets.
        /// </summary>
        public override string ToString()
        {
            return $"{Action}: {Id}.{ExtensionNumber}({GetDisplayName()})";
        }

        /// <summary>
        /// Action and Id are the only required members, so protobuf-net always writes them. Every
        /// optional member carries DefaultValue(null) and is left out of the message while null,
        /// which keeps deltas small. Member numbers are the wire identity and must stay unchanged.
        /// </summary>
        private ActionType? _Action;
        [ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        private int? _Id;
        /// <summary>
        /// Set from the extension in the constructor and copied into every delta, so the receiver
        /// can match the update to its member.
        /// </summary>
        [ProtoMember(2, IsRequired = true, Name = @"Id", DataFormat = DataFormat.TwosComplement)]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        private string? _ExtensionNumber;
        [ProtoMember(3, IsRequired = false, Name = @"ExtensionNumber", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? ExtensionNumber
        {
            get { return _ExtensionNumber; }
            set { _ExtensionNumber = value; }
        }

        private string? _FirstName;
        [ProtoMember(4, IsRequired = false, Name = @"FirstName", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? FirstName
        {
            get { return _FirstName; }
            set { _FirstName = value; }
        }

        private string? _LastName;
        [ProtoMember(5, IsRequired = false, Name = @"LastName", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? LastName
        {
            get { return _LastName; }
            set { _LastName = value; }
        }

        private bool? _IsRegistered;
        [ProtoMember(6, IsRequired = false, Name = @"IsRegistered", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? IsRegistered
        {
            get { return _IsRegistered; }
            set { _IsRegistered = value; }
        }

        private bool? _IsDnd;
        [ProtoMember(7, IsRequired = false, Name = @"IsDnd", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? IsDnd
        {
            get { return _IsDnd; }
            set { _IsDnd = value; }
        }

        private string? _CurrentProfile;
        [ProtoMember(8, IsRequired = false, Name = @"CurrentProfile", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? CurrentProfile
        {
            get { return _CurrentProfile; }
            set { _CurrentProfile = value; }
        }

        private string? _CurrentStatus;
        [ProtoMember(9, IsRequired = false, Name = @"CurrentStatus", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? CurrentStatus
        {
            get { return _CurrentStatus; }
            set { _CurrentStatus = value; }
        }

        private bool? _QueueStatus;
        [ProtoMember(10, IsRequired = false, Name = @"QueueStatus", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? QueueStatus
        {
            get { return _QueueStatus; }
            set { _QueueStatus = value; }
        }

        private bool? _IsBusy;
        [ProtoMember(11, IsRequired = false, Name = @"IsBusy", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? IsBusy
        {
            get { return _IsBusy; }
            set { _IsBusy = value; }
        }

        private ChatStatusType? _ChatStatus;
        [ProtoMember(12, IsRequired = false, Name = @"ChatStatus", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public ChatStatusType? ChatStatus
        {
            get { return _ChatStatus; }
            set { _ChatStatus = value; }
        }

        private string? _MobileNumber;
        [ProtoMember(13, IsRequired = false, Name = @"MobileNumber", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? MobileNumber
        {
            get { return _MobileNumber; }
            set { _MobileNumber = value; }
        }

        private string? _CurrentProfileInternalName;
        [ProtoMember(14, IsRequired = false, Name = @"CurrentProfileInternalName", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? CurrentProfileInternalName
        {
            get { return _CurrentProfileInternalName; }
            set { _CurrentProfileInternalName = value; }
        }

        private LocalConnections? _Connections;
        /// <summary>
        /// Never set by the Extension constructor; filled only through SyncProps2 and UpdateCalls.
        /// </summary>
        [ProtoMember(15, IsRequired = false, Name = @"Connections", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public LocalConnections? Connections
        {
            get { return _Connections; }
            set { _Connections = value; }
        }

        private ForwardDestinationType? _AwayFwdType;
        [ProtoMember(16, IsRequired = false, Name = @"AwayFwdType", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public ForwardDestinationType? AwayFwdType
        {
            get { return _AwayFwdType; }
            set { _AwayFwdType = value; }
        }

        private string? _AwayNumber;
        [ProtoMember(17, IsRequired = false, Name = @"AwayNumber", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? AwayNumber
        {
            get { return _AwayNumber; }
            set { _AwayNumber = value; }
        }

        private string? _EmailAddress;
        [ProtoMember(18, IsRequired = false, Name = @"EmailAddress", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? EmailAddress
        {
            get { return _EmailAddress; }
            set { _EmailAddress = value; }
        }

        private bool? _StatusTemporarilyChanged;
        [ProtoMember(19, IsRequired = false, Name = @"StatusTemporarilyChanged", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? StatusTemporarilyChanged
        {
            get { return _StatusTemporarilyChanged; }
            set { _StatusTemporarilyChanged = value; }
        }

        private string? _OverrideCurrentProfile;
        [ProtoMember(20, IsRequired = false, Name = @"OverrideCurrentProfile", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? OverrideCurrentProfile
        {
            get { return _OverrideCurrentProfile; }
            set { _OverrideCurrentProfile = value; }
        }

        private string? _OverrideCurrentStatus;
        [ProtoMember(21, IsRequired = false, Name = @"OverrideCurrentStatus", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? OverrideCurrentStatus
        {
            get { return _OverrideCurrentStatus; }
            set { _OverrideCurrentStatus = value; }
        }

        private DateTime? _OverrideExpiresAtUTCTime;
        /// <summary>
        /// Read from the extension only while an override is active; it stays null otherwise.
        /// </summary>
        [ProtoMember(22, IsRequired = false, Name = @"OverrideExpiresAtUTCTime", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public DateTime? OverrideExpiresAtUTCTime
        {
            get { return _OverrideExpiresAtUTCTime; }
            set { _OverrideExpiresAtUTCTime = value; }
        }

        private string? _OverrideCurrentProfileInternalName;
        [ProtoMember(23, IsRequired = false, Name = @"OverrideCurrentProfileInternalName", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? OverrideCurrentProfileInternalName
        {
            get { return _OverrideCurrentProfileInternalName; }
            set { _OverrideCurrentProfileInternalName = value; }
        }

        private string? _OverrideAttachedData;
        [ProtoMember(24, IsRequired = false, Name = @"OverrideAttachedData", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? OverrideAttachedData
        {
            get { return _OverrideAttachedData; }
            set { _OverrideAttachedData = value; }
        }

        private ForwardDestinationType? _OverrideFwdType;
        [ProtoMember(25, IsRequired = false, Name = @"OverrideFwdType", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public ForwardDestinationType? OverrideFwdType
        {
            get { return _OverrideFwdType; }
            set { _OverrideFwdType = value; }
        }

        private string? _OverrideNumber;
        [ProtoMember(26, IsRequired = false, Name = @"OverrideNumber", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? OverrideNumber
        {
            get { return _OverrideNumber; }
            set { _OverrideNumber = value; }
        }

        private bool? _IsRinging;
        [ProtoMember(27, IsRequired = false, Name = @"IsRinging", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? IsRinging
        {
            get { return _IsRinging; }
            set { _IsRinging = value; }
        }

        private string? _ContactImage;
        [ProtoMember(28, IsRequired = false, Name = @"ContactImage", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? ContactImage
        {
            get { return _ContactImage; }
            set { _ContactImage = value; }
        }

        private bool? _IsInternal;
        [ProtoMember(29, IsRequired = false, Name = @"IsInternal", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? IsInternal
        {
            get { return _IsInternal; }
            set { _IsInternal = value; }
        }

        private bool? _IsQueueAgent;
        [ProtoMember(30, IsRequired = false, Name = @"IsQueueAgent", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? IsQueueAgent
        {
            get { return _IsQueueAgent; }
            set { _IsQueueAgent = value; }
        }

        private DateTime? _MonitorExpiration;
        /// <summary>
        /// After a successful constructor run this holds either the monitoring expiry or the
        /// MonitoringOff sentinel.
        /// </summary>
        [ProtoMember(31, IsRequired = false, Name = @"MonitorExpiration", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public DateTime? MonitorExpiration
        {
            get { return _MonitorExpiration; }
            set { _MonitorExpiration = value; }
        }

        private string? _ExtGuid;
        /// <summary>
        /// An empty string rather than null when the extension has no GUID property.
        /// </summary>
        [ProtoMember(32, IsRequired = false, Name = @"ExtGuid", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string? ExtGuid
        {
            get { return _ExtGuid; }
            set { _ExtGuid = value; }
        }

        /// <summary>
        /// Storage for protobuf fields this contract does not know, created on demand by
        /// Extensible.GetExtensionObject when createIfMissing is true.
        /// </summary>
        private IExtension? extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
