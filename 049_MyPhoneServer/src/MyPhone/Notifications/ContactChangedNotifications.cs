/*
 * Maps an extension's forwarding configuration to protobuf-net message classes and, for most of
 * them, writes a received message back onto that configuration. ForwardDestination is the shared
 * building block: it reduces a configured Destination to a kind plus a number and rebuilds a
 * DestinationStruct from them, and AvailableFPType, AwayFPType and ExceptionRule each hold several
 * of them. Reading goes through the constructors that take configuration objects. Writing goes
 * through UpdateFwdProfile or UpdateRule, which the caller invokes on a deserialized message,
 * passing the target profile or extension. AvailableFPType and AwayFPType treat a null member as
 * "leave unchanged", while ExceptionFPType replaces the extension's whole rule list.
 */
using ProtoBuf;

using System;
using System.Collections.Generic;

using System.ComponentModel;

namespace MyPhone.Notifications
{
    /// <summary>
    /// A forward target reduced to a kind and a number string, so it can travel in a message and be
    /// resolved against the phone system again on write-back.
    /// </summary>
    [ProtoContract(Name = "ForwardDestination")]
    public class ForwardDestination : IExtensible
    {
        #region Backing fields
        
        /// <summary>
        /// Every constructor that reads configuration assigns a kind, but the parameterless
        /// constructor leaves it null. With a null kind, GetDestination yields a default struct and
        /// UpdateRule leaves the rule untouched.
        /// </summary>
        private ForwardDestinationType? _FwdType;
        
        /// <summary>
        /// For the internal and voicemail kinds this is a DN number, looked up again with
        /// GetDNByNumber on write-back. For the external, rebound and deflect kinds it is passed
        /// through as the external string.
        /// </summary>
        private string _Number;
        #endregion
        
        #region Public properties

        [ProtoMember(1, IsRequired = true, Name="FwdType", DataFormat = DataFormat.TwosComplement)]
        public ForwardDestinationType? FwdType
        {
            get { return _FwdType; }
            set { _FwdType = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(2, IsRequired = false, Name="Number", DataFormat = DataFormat.Default)]
        public string Number
        {
            get { return _Number; }
            set { _Number = value; }
        }

        #endregion
        /// <summary>
        /// Reads the rule's Forward destination, so an exception rule's target converts the same
        /// way as any routing destination.
        /// </summary>
        public ForwardDestination(SOLLAVEX.Configuration.ExtensionRule rule)
            : this(rule.Forward)
        {

        }
        /// <summary>
        /// Each matched case assigns both fields and returns at once. A case that breaks, or a
        /// destination type not listed, falls to the disconnect default at the end.
        /// </summary>
        public ForwardDestination(SOLLAVEX.Configuration.Destination dest)
        {
            switch (dest.To)
            {
                // An extension destination with a DN attached is reported as voicemail, carrying
                // that DN's number. Without a DN it falls through to disconnect.
                case SOLLAVEX.Configuration.DestinationType.extension:
                    if (dest.Internal != null)
                    {
                        this.FwdType = ForwardDestinationType.FD_VoiceMail;
                        this.Number = dest.Internal.Number;
                        return;
                    }
                    break;
                // External, rebound and deflect all read the External string and never the
                // Internal DN.
                case SOLLAVEX.Configuration.DestinationType.external:
                    this.FwdType = ForwardDestinationType.FD_External;
                    this.Number = dest.External;
                    return;
                case SOLLAVEX.Configuration.DestinationType.rebound:
                    this.FwdType = ForwardDestinationType.FD_Rebound;
                    this.Number = dest.External;
                    return;
                case SOLLAVEX.Configuration.DestinationType.deflect:
                    this.FwdType = ForwardDestinationType.FD_Deflect;
                    this.Number = dest.External;
                    return;
                // Example: internal_dn pointing at DN "101" gives FD_Internal with Number "101".
                // The same type with no DN attached becomes FD_Disconnect with an empty Number.
                case SOLLAVEX.Configuration.DestinationType.internal_dn:
                    SOLLAVEX.Configuration.DN i = dest.Internal;
                    if (i != null)
                    {

                        this.FwdType = ForwardDestinationType.FD_Internal;
                        this.Number = i.Number;
                        return;
                    }
                    break;
                // These internal variants are all flattened to FD_Internal, so the exact variant
                // is lost. On write-back the struct is built from the looked-up DN alone, and the
                // original destination type is not passed back.
                case SOLLAVEX.Configuration.DestinationType.internal_blind:
                case SOLLAVEX.Configuration.DestinationType.internal_alt_destination:
                case SOLLAVEX.Configuration.DestinationType.group_pickup:
                case SOLLAVEX.Configuration.DestinationType.internal_confirm:
                case SOLLAVEX.Configuration.DestinationType.internal_concern:
                case SOLLAVEX.Configuration.DestinationType.clbk_justcall:
                    SOLLAVEX.Configuration.DN d = dest.Internal;
                    if (d != null)
                    {
                        this.FwdType = ForwardDestinationType.FD_Internal;
                        this.Number = d.Number;
                        return;
                    }
                    break;
            }
            // Reached for a missing DN or for any destination type not listed above. Number
            // becomes an empty string rather than staying null.
            this.FwdType = ForwardDestinationType.FD_Disconnect;
            this.Number = "";
        }

        /// <summary>
        /// Builds a fresh DestinationStruct for assignment into routing slots. FD_Disconnect and a
        /// null or unlisted FwdType both end in the default struct.
        /// </summary>
        public SOLLAVEX.Configuration.DestinationStruct GetDestination()
        {
            switch (this.FwdType)
            {

                case ForwardDestinationType.FD_Disconnect:
                    break;
                case ForwardDestinationType.FD_Deflect:
                    return new SOLLAVEX.Configuration.DestinationStruct(SOLLAVEX.Configuration.DestinationType.deflect, (SOLLAVEX.Configuration.DN)null, Number);
                case ForwardDestinationType.FD_External:
                    return new SOLLAVEX.Configuration.DestinationStruct(SOLLAVEX.Configuration.DestinationType.external, (SOLLAVEX.Configuration.DN)null, Number);
                case ForwardDestinationType.FD_VoiceMail:
                    // Voicemail goes back as an extension destination whose DN is found by number,
                    // with an empty external string.
                    return new SOLLAVEX.Configuration.DestinationStruct(SOLLAVEX.Configuration.DestinationType.extension, SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(Number), "");
                case ForwardDestinationType.FD_Rebound:
                    return new SOLLAVEX.Configuration.DestinationStruct(SOLLAVEX.Configuration.DestinationType.rebound, (SOLLAVEX.Configuration.DN)null, Number);
                case ForwardDestinationType.FD_Internal:
                    return new SOLLAVEX.Configuration.DestinationStruct(SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(Number));
            }
            return new SOLLAVEX.Configuration.DestinationStruct();
        }

        /// <summary>
        /// Unlike GetDestination, a null or unlisted FwdType leaves dest null, so the rule's
        /// Forward is not touched. Only FD_Disconnect writes an empty destination.
        /// </summary>
        public void UpdateRule(SOLLAVEX.Configuration.ExtensionRule rule)
        {
            SOLLAVEX.Configuration.DestinationStruct? dest = null;
            switch (this.FwdType)
            {
                case ForwardDestinationType.FD_Disconnect:
                    dest = (new SOLLAVEX.Configuration.DestinationStruct());
                    break;
                case ForwardDestinationType.FD_Deflect:
                    dest = (new SOLLAVEX.Configuration.DestinationStruct(SOLLAVEX.Configuration.DestinationType.deflect, (SOLLAVEX.Configuration.DN)null, Number));
                    break;
                case ForwardDestinationType.FD_External:
                    dest = (new SOLLAVEX.Configuration.DestinationStruct(SOLLAVEX.Configuration.DestinationType.external, (SOLLAVEX.Configuration.DN)null, Number));
                    break;
                case ForwardDestinationType.FD_VoiceMail:
                    dest = (new SOLLAVEX.Configuration.DestinationStruct(SOLLAVEX.Configuration.DestinationType.extension, SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(Number), ""));
                    break;
                case ForwardDestinationType.FD_Rebound:
                    dest = (new SOLLAVEX.Configuration.DestinationStruct(SOLLAVEX.Configuration.DestinationType.rebound, (SOLLAVEX.Configuration.DN)null, Number));
                    break;
                case ForwardDestinationType.FD_Internal:
                    dest = (new SOLLAVEX.Configuration.DestinationStruct(SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(Number)));
                    break;
            }
            if (dest.HasValue)
                rule.Forward.CopyFrom(dest.GetValueOrDefault());
        }

        /// <summary>
        /// Two destinations are equal when both kind and number match. A null Number equals only a
        /// null Number, so an empty string and null differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            ForwardDestination i = obj as ForwardDestination;
            if (i == null)
                return false;
            // Nullable Equals treats two null kinds as equal, so two instances built with the
            // parameterless constructor compare equal.
            if (!FwdType.Equals(i._FwdType))
                return false;
            if (Number == null)
                return i.Number == null;
            return Number.Equals(i.Number);
        }
        /// <summary>
        /// A constant hash stays consistent with Equals for any field values.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }
        #region IExtensible Members

        /// <summary>
        /// Holds fields that protobuf-net read but this contract does not declare, so they are
        /// written out again when the message is reserialized.
        /// </summary>
        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }

        #endregion
        /// <summary>
        /// protobuf-net creates the instance through this constructor when deserializing, and all
        /// fields start null.
        /// </summary>
        public ForwardDestination() { }
    }

    /// <summary>
    /// One caller-based exception: the caller ID it matches, the hours it applies in, and where the
    /// call goes.
    /// </summary>
    [ProtoContract(Name = "ExceptionRule")]
    public class ExceptionRule : IExtensible
    {
        #region Backing fields

        private string _CallerId;

        private OfficeHoursRule _Hours;

        private ForwardDestination _Destination;

        #endregion

        #region Public properties
        [DefaultValue(null)]
        [ProtoMember(1, IsRequired = false, Name = "CallerId", DataFormat = DataFormat.Default)]
        public string CallerId
        {
            get { return _CallerId; }
            set { _CallerId = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(2, IsRequired = false, Name = "Hours", DataFormat = DataFormat.Default)]
        public OfficeHoursRule Hours
        {
            get { return _Hours; }
            set { _Hours = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(3, IsRequired = false, Name = "Destination", DataFormat = DataFormat.Default)]
        public ForwardDestination Destination
        {
            get { return _Destination; }
            set { _Destination = value; }
        }

        #endregion
        /// <summary>
        /// Reads from an existing forwarding rule. Data holds the caller ID, Forward holds the
        /// target, and the calendar hours come through the ICalendarHolder interface.
        /// </summary>
        public ExceptionRule(SOLLAVEX.Configuration.ExtensionRule rule)
        {
            CallerId = rule.Data;
            Destination = new ForwardDestination(rule);
            Hours = new OfficeHoursRule(((SOLLAVEX.Configuration.ICalendarHolder)rule).Hours);
        }

        /// <summary>
        /// Equality is left to ProtoHelper.CheckEquals, unlike ForwardDestination, which compares
        /// its two fields directly.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ProtoHelper.CheckEquals(this, obj);
        }
        public override int GetHashCode()
        {
            return 0;
        }
        #region IExtensible Members

        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }

        #endregion
        public ExceptionRule() { }
    }

    /// <summary>
    /// The extension's full list of exception rules, carried in one message.
    /// </summary>
    [ProtoContract(Name = "ExceptionFPType")]
    public class ExceptionFPType : IExtensible
    {
        #region Backing fields

        /// <summary>
        /// The list is readonly and exposed only through a getter. protobuf-net therefore
        /// deserializes by adding items to this list, and the list is never null.
        /// </summary>
        private readonly List<ExceptionRule> _Exceptions = new List<ExceptionRule>();

        #endregion

        #region Public properties
        [ProtoMember(1, IsRequired = false, Name = "Exceptions", DataFormat = DataFormat.Default)]
        public List<ExceptionRule> Exceptions
        {
            get { return _Exceptions; }
        }

        #endregion
        /// <summary>
        /// Builds one ExceptionRule per entry in ForwardingRules, kept in the same order.
        /// </summary>
        public ExceptionFPType(SOLLAVEX.Configuration.Extension p)
        {
            foreach (SOLLAVEX.Configuration.ExtensionRule rule in p.ForwardingRules)
                Exceptions.Add(new ExceptionRule(rule));
        }

        public override bool Equals(object obj)
        {
            return ProtoHelper.CheckEquals(this, obj);
        }
        /// <summary>
        /// Rebuilds the extension's rules from scratch instead of editing existing ones, so an
        /// empty Exceptions list leaves ForwardingRules as an empty array with every exception
        /// removed. Each entry must carry non-null Hours and Destination, because both are
        /// dereferenced.
        /// </summary>
        public void UpdateFwdProfile(SOLLAVEX.Configuration.Extension ext)
        {
            List<SOLLAVEX.Configuration.ExtensionRule> lst = new List<SOLLAVEX.Configuration.ExtensionRule>();
            foreach (ExceptionRule rule in Exceptions)
            {
                SOLLAVEX.Configuration.ExtensionRule dst = ext.CreateForwardingRule();
                dst.Data = rule.CallerId;
                // Every rebuilt rule gets the caller_id condition and the external call type,
                // whatever the source rule had, because the message carries neither.
                dst.Conditions.Condition = SOLLAVEX.Configuration.PhoneSystem.Root.GetRuleConditionByType(SOLLAVEX.Configuration.RuleConditionType.caller_id);
                // A missing hours type defaults to AllHours.
                dst.Conditions.Hours = SOLLAVEX.Configuration.PhoneSystem.Root.GetRuleHourTypeByType(HoursTypes.ToRule(rule.Hours.RuleHoursType.GetValueOrDefault(HoursType.AllHours)));
                dst.Conditions.CallType = SOLLAVEX.Configuration.PhoneSystem.Root.GetRuleCallTypeByType(SOLLAVEX.Configuration.RuleCallTypeType.external);
                // Hours and destination fill in the rest of dst. UpdateRule copies the target into
                // dst.Forward and leaves it as created when the destination's FwdType is null.
                rule.Hours.UpdateFwdProfile(dst);
                rule.Destination.UpdateRule(dst);
                lst.Add(dst);
            }
            // This assignment is what replaces the extension's rules; the list only collects them.
            ext.ForwardingRules = lst.ToArray();
        }
        public override int GetHashCode()
        {
            return 0;
        }
        #region IExtensible Members

        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }

        #endregion
        public ExceptionFPType() { }
    }


    /// <summary>
    /// Away-status routing, split into internal and external callers, each side with an
    /// OutOfHoursInactive flag and one all-hours destination.
    /// </summary>
    [ProtoContract(Name = "AwayFPType")]
    public class AwayFPType : IExtensible
    {
        #region Backing fields

        /// <summary>
        /// Holds OutOfHoursInactive of the internal route, and _AllHoursExternal holds the same
        /// flag for the external route.
        /// </summary>
        private bool? _AllHoursInternal;

        private bool? _AllHoursExternal;

        private ForwardDestination _InternalRule;

        private ForwardDestination _ExternalRule;

        #endregion

        #region Public properties
        [DefaultValue(null)]
        [ProtoMember(1, IsRequired = false, Name = "AllHoursInternal", DataFormat = DataFormat.Default)]
        public bool? AllHoursInternal
        {
            get { return _AllHoursInternal; }
            set { _AllHoursInternal = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(2, IsRequired = false, Name = "AllHoursExternal", DataFormat = DataFormat.Default)]
        public bool? AllHoursExternal
        {
            get { return _AllHoursExternal; }
            set { _AllHoursExternal = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(3, IsRequired = false, Name = "InternalRule", DataFormat = DataFormat.Default)]
        public ForwardDestination InternalRule
        {
            get { return _InternalRule; }
            set { _InternalRule = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(4, IsRequired = false, Name = "ExternalRule", DataFormat = DataFormat.Default)]
        public ForwardDestination ExternalRule
        {
            get { return _ExternalRule; }
            set { _ExternalRule = value; }
        }

        #endregion
        /// <summary>
        /// Reads the profile's AwayRoute, taking the flags from each side's OutOfHoursInactive and
        /// the targets from each side's AllHours.
        /// </summary>
        public AwayFPType(SOLLAVEX.Configuration.FwdProfile p)
        {
            SOLLAVEX.Configuration.AwayRouting r = p.AwayRoute;
            AllHoursInternal = r.Internal.OutOfHoursInactive;
            AllHoursExternal = r.External.OutOfHoursInactive;
            InternalRule = new ForwardDestination(r.Internal.AllHours);
            ExternalRule = new ForwardDestination(r.External.AllHours);
        }

        /// <summary>
        /// Performs a partial update: each member is written only when non-null. A message carrying
        /// just ExternalRule changes r.External.AllHours and nothing else.
        /// </summary>
        public void UpdateFwdProfile(SOLLAVEX.Configuration.FwdProfile dst, SOLLAVEX.Configuration.Extension ext,
            SOLLAVEX.Configuration.RuleHoursType curHoursType)
        {
            // With every member null there is nothing to apply, so the profile is not read at all.
            if (InternalRule == null && ExternalRule == null &&
                (AllHoursExternal == null && AllHoursInternal == null))
                return;
            SOLLAVEX.Configuration.AwayRouting r = dst.AwayRoute;
            {
                if (AllHoursInternal != null)
                    r.Internal.OutOfHoursInactive = AllHoursInternal.Value;
                if (AllHoursExternal != null)
                    r.External.OutOfHoursInactive = AllHoursExternal.Value;

            }
            // Targets go through GetDestination, so an FD_Disconnect or null-kind destination
            // writes an empty DestinationStruct rather than skipping the slot.
            if (InternalRule != null)
                r.Internal.AllHours = InternalRule.GetDestination();
            if (ExternalRule != null)
                r.External.AllHours = ExternalRule.GetDestination();
        }

        public override bool Equals(object obj)
        {
            return ProtoHelper.CheckEquals(this, obj);
        }
        public override int GetHashCode()
        {
            return 0;
        }
        #region IExtensible Members

        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }

        #endregion
        public AwayFPType() { }
    }

    /// <summary>
    /// Available-status routing: the no-answer timeout, mobile ringing and busy detection mode. For
    /// each of no-answer, busy and not-registered it also carries an inactive flag and two
    /// destinations.
    /// </summary>
    [ProtoContract(Name = "AvailableFPType")]
    public class AvailableFPType : IExtensible
    {
        #region Backing fields

        /// <summary>
        /// Copied unchanged to and from FwdProfile.NoAnswerTimeout; no range is enforced here.
        /// </summary>
        private int? _NoAnswerTimeout;

        private bool? _RingMyMobile;

        /// <summary>
        /// Stands for BusyDetection, where true means phone and false means network.
        /// </summary>
        private bool? _UsePhoneBusyStatus;

        /// <summary>
        /// Holds NoAnswer.InternalInactive. BusyAllCalls and NotRegisteredAllCalls follow the same
        /// pattern for their own situations.
        /// </summary>
        private bool? _NoAnswerAllCalls;

        /// <summary>
        /// Holds NoAnswer.AllCalls, while NoAnswerInternal holds NoAnswer.Internal. Busy and
        /// not-registered pair their destinations the same way.
        /// </summary>
        private ForwardDestination _NoAnswerExternal;

        private ForwardDestination _NoAnswerInternal;

        private bool? _BusyAllCalls;

        private ForwardDestination _BusyExternal;

        private ForwardDestination _BusyInternal;

        private bool? _NotRegisteredAllCalls;

        private ForwardDestination _NotRegisteredExternal;

        private ForwardDestination _NotRegisteredInternal;

        #endregion

        #region Public properties
        [DefaultValue(null)]
        [ProtoMember(1, IsRequired = false, Name = "NoAnswerTimeout", DataFormat = DataFormat.TwosComplement)]
        public int? NoAnswerTimeout
        {
            get { return _NoAnswerTimeout; }
            set { _NoAnswerTimeout = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(2, IsRequired = false, Name = "RingMyMobile", DataFormat = DataFormat.Default)]
        public bool? RingMyMobile
        {
            get { return _RingMyMobile; }
            set { _RingMyMobile = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(3, IsRequired = false, Name = "UsePhoneBusyStatus", DataFormat = DataFormat.Default)]
        public bool? UsePhoneBusyStatus
        {
            get { return _UsePhoneBusyStatus; }
            set { _UsePhoneBusyStatus = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(4, IsRequired = false, Name = "NoAnswerAllCalls", DataFormat = DataFormat.Default)]
        public bool? NoAnswerAllCalls
        {
            get { return _NoAnswerAllCalls; }
            set { _NoAnswerAllCalls = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(5, IsRequired = false, Name = "NoAnswerExternal", DataFormat = DataFormat.Default)]
        public ForwardDestination NoAnswerExternal
        {
            get { return _NoAnswerExternal; }
            set { _NoAnswerExternal = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(6, IsRequired = false, Name = "NoAnswerInternal", DataFormat = DataFormat.Default)]
        public ForwardDestination NoAnswerInternal
        {
            get { return _NoAnswerInternal; }
            set { _NoAnswerInternal = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(7, IsRequired = false, Name = "BusyAllCalls", DataFormat = DataFormat.Default)]
        public bool? BusyAllCalls
        {
            get { return _BusyAllCalls; }
            set { _BusyAllCalls = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(8, IsRequired = false, Name = "BusyExternal", DataFormat = DataFormat.Default)]
        public ForwardDestination BusyExternal
        {
            get { return _BusyExternal; }
            set { _BusyExternal = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(9, IsRequired = false, Name = "BusyInternal", DataFormat = DataFormat.Default)]
        public ForwardDestination BusyInternal
        {
            get { return _BusyInternal; }
            set { _BusyInternal = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(10, IsRequired = false, Name = "NotRegisteredAllCalls", DataFormat = DataFormat.Default)]
        public bool? NotRegisteredAllCalls
        {
            get { return _NotRegisteredAllCalls; }
            set { _NotRegisteredAllCalls = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(11, IsRequired = false, Name = "NotRegisteredExternal", DataFormat = DataFormat.Default)]
        public ForwardDestination NotRegisteredExternal
        {
            get { return _NotRegisteredExternal; }
            set { _NotRegisteredExternal = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(12, IsRequired = false, Name = "NotRegisteredInternal", DataFormat = DataFormat.Default)]
        public ForwardDestination NotRegisteredInternal
        {
            get { return _NotRegisteredInternal; }
            set { _NotRegisteredInternal = value; }
        }

        #endregion
        /// <summary>
        /// Fills every member, so a message built here always passes the early-return check when
        /// written back.
        /// </summary>
        public AvailableFPType(SOLLAVEX.Configuration.FwdProfile p)
        {
            SOLLAVEX.Configuration.AvailableRouting r = p.AvailableRoute;
            NoAnswerTimeout = p.NoAnswerTimeout;
            RingMyMobile = p.RingMyMobile;
            // Only phone maps to true. If BusyDetectionType has any value besides phone and
            // network, it reads as false, and a round trip then stores network.
            UsePhoneBusyStatus = p.BusyDetection == SOLLAVEX.Configuration.BusyDetectionType.phone;
            NoAnswerAllCalls = r.NoAnswer.InternalInactive;
            NoAnswerExternal = new ForwardDestination(r.NoAnswer.AllCalls);
            NoAnswerInternal = new ForwardDestination(r.NoAnswer.Internal);
            BusyAllCalls = r.Busy.InternalInactive;
            BusyExternal = new ForwardDestination(r.Busy.AllCalls);
            BusyInternal = new ForwardDestination(r.Busy.Internal);
            NotRegisteredAllCalls = r.NotRegistered.InternalInactive;
            NotRegisteredExternal = new ForwardDestination(r.NotRegistered.AllCalls);
            NotRegisteredInternal = new ForwardDestination(r.NotRegistered.Internal);
        }

        public void UpdateFwdProfile(SOLLAVEX.Configuration.FwdProfile dst, SOLLAVEX.Configuration.Extension ext)
        {
            // Returns early when the message carries nothing. Otherwise each non-null member is
            // applied independently, as in AwayFPType.
            if (UsePhoneBusyStatus == null && NoAnswerTimeout == null &&
                RingMyMobile == null && NoAnswerExternal == null && NoAnswerInternal == null && BusyExternal == null
                && BusyInternal == null && NotRegisteredExternal == null && NotRegisteredInternal == null &&
                NotRegisteredAllCalls == null && NoAnswerAllCalls == null && BusyAllCalls == null)
                return;

            // False is written as network, so a round trip preserves only phone and network.
            if (UsePhoneBusyStatus != null)
                dst.BusyDetection = UsePhoneBusyStatus.Value ? SOLLAVEX.Configuration.BusyDetectionType.phone : SOLLAVEX.Configuration.BusyDetectionType.network;
            if (NoAnswerTimeout != null)
                dst.NoAnswerTimeout = NoAnswerTimeout.Value;
            if (RingMyMobile != null)
                dst.RingMyMobile = RingMyMobile.Value;

            // Flag and destinations for the same situation are independent. Sending only
            // BusyExternal replaces Busy.AllCalls and keeps Busy.InternalInactive and
            // Busy.Internal.
            SOLLAVEX.Configuration.AvailableRouting r = dst.AvailableRoute;
            if (NoAnswerAllCalls != null)
                r.NoAnswer.InternalInactive = NoAnswerAllCalls.Value;
            if (NoAnswerExternal != null)
                r.NoAnswer.AllCalls = NoAnswerExternal.GetDestination();
            if (NoAnswerInternal != null)
                r.NoAnswer.Internal = NoAnswerInternal.GetDestination();
            if (BusyAllCalls != null)
                r.Busy.InternalInactive = BusyAllCalls.Value;
            if (BusyExternal != null)
                r.Busy.AllCalls = BusyExternal.GetDestination();
            if (BusyInternal != null)
                r.Busy.Internal = BusyInternal.GetDestination();
            if (NotRegisteredAllCalls != null)
                r.NotRegistered.InternalInactive = NotRegisteredAllCalls.Value;
            if (NotRegisteredExternal != null)
                r.NotRegistered.AllCalls = NotRegisteredExternal.GetDestination();
            if (NotRegisteredInternal != null)
                r.NotRegistered.Internal = NotRegisteredInternal.GetDestination();
        }

        public override bool Equals(object obj)
        {
            return ProtoHelper.CheckEquals(this, obj);
        }
        public override int GetHashCode()
        {
            return 0;
        }
        #region IExtensible Members

        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }

        #endregion
        public AvailableFPType() { }
    }

   

    /// <summary>
    /// A weekday with start and end times, read from an HoursRange.
    /// </summary>
    [ProtoContract(Name = "TimeRange")]
    public class TimeRange : IExtensible
    {
        #region Backing fields

        /// <summary>
        /// Cast from HoursRange.DayOfWeek by numeric value, so 0 reads as Sunday and 6 as Saturday.
        /// </summary>
        private DayOfWeek? _Day;

        /// <summary>
        /// The full DateTime is carried, but ToString shows only the time of day.
        /// </summary>
        private DateTime _From;

        private DateTime _To;

        #endregion

        #region Public properties
        [DefaultValue(null)]
        [ProtoMember(1, IsRequired = false, Name = "Day", DataFormat = DataFormat.TwosComplement)]
        public DayOfWeek? Day
        {
            get { return _Day; }
            set { _Day = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(2, IsRequired = false, Name = "From", DataFormat = DataFormat.Default)]
        public DateTime From
        {
            get { return _From; }
            set { _From = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(3, IsRequired = false, Name = "To", DataFormat = DataFormat.Default)]
        public DateTime To
        {
            get { return _To; }
            set { _To = value; }
        }

        #endregion
        /// <summary>
        /// A one-way conversion: no method here writes a TimeRange back to an HoursRange.
        /// </summary>
        public TimeRange(SOLLAVEX.Configuration.HoursRange hr)
        {
            Day = (DayOfWeek)hr.DayOfWeek;
            From = (DateTime)hr.StartTime;
            To = (DateTime)hr.EndTime;
        }

        public override bool Equals(object obj)
        {
            return ProtoHelper.CheckEquals(this, obj);
        }
        public override int GetHashCode()
        {
            return 0;
        }
        #region IExtensible Members

        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }

        #endregion
        /// <summary>
        /// Formats both ends as 24-hour times with two spaces on each side of the dash. For
        /// example, From 09:00 and To 17:30 give "09:00  -  17:30".
        /// </summary>
        public override string ToString()
        {
            return ((System.DateTime)From).ToString("HH:mm") + "  -  " + ((System.DateTime)To).ToString("HH:mm");
        }
        public TimeRange() { }
    }

    /// <summary>
    /// Carries the extension's own office hours and its break hours as two OfficeHoursRule values.
    /// Unlike the routing messages, it has no write-back method.
    /// </summary>
    [ProtoContract(Name = "OfficeHoursFPType")]
    public class OfficeHoursFPType : IExtensible
    {
        #region Backing fields

        private OfficeHoursRule _ExtSpecHours, _AwayHours;

        #endregion

        #region Public properties
        [DefaultValue(null)]
        [ProtoMember(1, IsRequired = false, Name = "ExtSpecHours", DataFormat = DataFormat.Default)]
        public OfficeHoursRule ExtSpecHours
        {
            get { return _ExtSpecHours; }
            set { _ExtSpecHours = value; }
        }

        [DefaultValue(null)]
        [ProtoMember(2, IsRequired = false, Name = "AwayHours", DataFormat = DataFormat.Default)]
        public OfficeHoursRule AwayHours
        {
            get { return _AwayHours; }
            set { _AwayHours = value; }
        }

        #endregion
        /// <summary>
        /// ExtSpecHours reads the extension's calendar through ICalendarHolder, and AwayHours reads
        /// BreakTime.
        /// </summary>
        public OfficeHoursFPType(SOLLAVEX.Configuration.Extension ext)
        {
            ExtSpecHours = new OfficeHoursRule(((SOLLAVEX.Configuration.ICalendarHolder)ext).Hours);
            AwayHours = new OfficeHoursRule(ext.BreakTime);

        }

        public override bool Equals(object obj)
        {
            return ProtoHelper.CheckEquals(this, obj);
        }
        public override int GetHashCode()
        {
            return 0;
        }
        #region IExtensible Members

        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }

        #endregion
        public OfficeHoursFPType() { }
    }

    


    

}
