/*
 * Carries a user's forwarding profiles to clients as protobuf messages and keeps a stored full
 * copy in step with the configuration. ForwardingProfiles builds one ForwardingProfile for each
 * configured FwdProfile, plus two synthetic entries, Exceptions and CustomHours, and indexes them
 * in TheList. On refresh, a newly built list is diffed against the stored one through JoinTool,
 * which calls each item's CompareAndUpdate. SyncProps2 copies changed fields into the stored item
 * and collects them into a sparse Updated item. OfficeHoursRule turns a Schedule into day and time
 * ranges for the wire, and back into an ExtensionRule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SOLLAVEX.Configuration;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"OfficeHoursRule")]
    public partial class OfficeHoursRule : ProtoBuf.IExtensible
    {
        /// <summary>
        /// Flattens the schedule into one TimeRange per period: each entry's key becomes the day,
        /// and each period in its value becomes a From/To pair. The date part is fixed at
        /// 0001-01-01, so only hours, minutes and seconds carry meaning. For example, Monday with
        /// periods 09:00–12:00 and 13:00–17:00 yields two ranges, both with Day set to Monday.
        /// </summary>
        public OfficeHoursRule(Schedule schedule) : this()
        {
            RuleHoursType = HoursTypes.FromRule(schedule.HoursType.Type);

            foreach(var s in schedule)
            {
                foreach (var item in s.Value)
                {
                    Days.Add(new TimeRange()
                                 {
                                     Day = (DayOfWeek)s.Key,
                                     From = new System.DateTime(0001, 01, 01, item.begin.Hours, item.begin.Minutes, item.begin.Seconds),
                                     To = new System.DateTime(0001, 01, 01, item.end.Hours, item.end.Minutes, item.end.Seconds)
                                 });
                }
            }
        }

        /// <summary>
        /// Writes the ranges back into rule.Hours, reversing the constructor. The day and each time
        /// component are read with .Value, so a range missing any of them throws
        /// InvalidOperationException.
        /// </summary>
        public void UpdateFwdProfile(ExtensionRule rule)
        {
            SOLLAVEX.Configuration.RuleHoursType rulehours;
            // When this message names an hours type other than the one the rule already uses, the
            // matching RuleHours is looked up from PhoneSystem.Root. With no type, or the same
            // type, the rule's own hours object is reused.
            if (RuleHoursType.HasValue && HoursTypes.FromRule(rule.Conditions.Hours) != RuleHoursType.Value)
            {
                // get proper rule
                rulehours = PhoneSystem.Root.GetRuleHourTypeByType(HoursTypes.ToRule(RuleHoursType.Value));
            }
            else
            {
                rulehours = rule.Conditions.Hours;
            }

            Schedule hours = new Schedule(rulehours);
            foreach (var h in Days)
            {
                // Each range becomes a PeriodOfDay built from the time of day only, so the
                // 0001-01-01 date set by the constructor is dropped.
                hours.Add((System.DayOfWeek)h.Day.Value, new Schedule.PeriodOfDay(new TimeSpan(h.From.Hour.Value, h.From.Minute.Value, h.From.Second.Value), new TimeSpan(h.To.Hour.Value, h.To.Minute.Value, h.To.Second.Value)));
            }

            rule.Hours = hours;
        }


        /// <summary>
        /// Compares every protobuf member except Action and Id by value through
        /// ProtoHelper.CheckEquals, with Days compared element by element in order.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ProtoHelper.CheckEquals(this, obj);
        }

        /// <summary>
        /// A constant hash stays consistent with the content-based Equals: rules that compare equal
        /// always get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }

        private readonly global::System.Collections.Generic.List<TimeRange> _Days = new global::System.Collections.Generic.List<TimeRange>();

        public OfficeHoursRule() { }

        [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name = @"RuleHoursType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(null)]
        public HoursType? RuleHoursType
        { get; set; }

        [global::ProtoBuf.ProtoMember(2, Name = @"Days", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public List<TimeRange> Days
        {
            get { return _Days; }
        }
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
        private global::ProtoBuf.IExtension extensionObject;
    }

    [ProtoBuf.ProtoContract(Name = @"ForwardingProfile")]
    public partial class ForwardingProfile : IExtensibleExt, IExtensibleExtGeneric<ForwardingProfile>, ProtoBuf.IExtensible
    {

        /// <summary>
        /// Builds the full-update form of a configured profile. ConvertFwdProfile yields at most
        /// one section object, and the two as casts put it into either Available or Away, leaving
        /// the other null. A profile with an unrecognised name gets neither.
        /// </summary>
        public ForwardingProfile(FwdProfile p, Extension ext)
        {
            Action = ActionType.FullUpdate;
            Id = p.ID;
            Name = p.Name;
            CustomMessage = p.CustomMessage;
            CustomName = p.CustomName;

            var val = ConvertFwdProfile(p, ext);
            Available = val as AvailableFPType;
            Away = val as AwayFPType;
            BlockPush = p.BlockPushCalls;

            // Only the synthetic entries built by the other constructor carry office hours or
            // exceptions.
            DefaultHours = null;
            Exceptions = null;
        }

        /// <summary>
        /// Builds one of the two synthetic entries that have no FwdProfile behind them. They get
        /// fixed negative Ids, -2 for CustomHours and -1 for Exceptions, which ForwardingProfiles
        /// also uses as their TheList keys. Any other name leaves Id null and both sections null.
        /// </summary>
        public ForwardingProfile(Extension ext, string name)
            : this()
        {
            Action = ActionType.FullUpdate;
            Name = name;
            CustomMessage = "";
            CustomName = "";
            BlockPush = null;

            if (name == "CustomHours")
            {
                Id = -2;
                DefaultHours = new OfficeHoursFPType(ext);
                return;
            }

            else if (name == "Exceptions")
            {
                Id = -1;
                Exceptions = new ExceptionFPType(ext);
            }
        }

        /// <summary>
        /// Produces the change set for this freshly built profile against the stored one. The copy
        /// passed to SyncProps2 leaves Action and Id unset, so only content fields are diffed; a
        /// null Id becomes 0.
        /// </summary>
        public ForwardingProfile CompareAndUpdate(ForwardingProfile fullUpdate)
        {
            var val = new ForwardingProfile() { Name = Name, CustomMessage = CustomMessage, CustomName = CustomName, Available = Available, Away = Away, DefaultHours = DefaultHours, Exceptions = Exceptions, BlockPush = BlockPush };
            return SyncProps2(fullUpdate, val, Id.GetValueOrDefault());
        }

        /// <summary>
        /// Maps the profile's name to its section type. Available and Custom 1 share the Available
        /// layout; Away, Out of office and Custom 2 share the Away layout; any other name yields
        /// null.
        /// </summary>
        private ProtoBuf.IExtensible ConvertFwdProfile(FwdProfile p, Extension ext)
        {
            switch (p.Name)
            {
                case "Available":
                case "Custom 1":
                    return new AvailableFPType(p);
                case "Away":
                case "Out of office":
                case "Custom 2":
                    return new AwayFPType(p);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Diffs val against the stored fullUpdate and changes fullUpdate in place, so after the
        /// call it holds the latest values. A null field in val counts as unchanged, so no field
        /// can be cleared through this path. The Lazy delta is created only when the first field
        /// differs, which lets the method return null when nothing changed. Example: if only Name
        /// went from Away to Out of office, the result is {Action Updated, Id id, Name Out of
        /// office} and fullUpdate.Name is updated.
        /// </summary>
        internal static ForwardingProfile SyncProps2(ForwardingProfile fullUpdate, ForwardingProfile val, int id)
        {
            fullUpdate.Action = ActionType.FullUpdate;

            var updated = new Lazy<ForwardingProfile>(() => new ForwardingProfile { Action = ActionType.Updated, Id = id });

            // A val that carries its own Action overrides the stored one and stamps the Id. The
            // val built by CompareAndUpdate has no Action, so this block is skipped in that case.
            if (val.Action != null && !val.Action.Equals(fullUpdate.Action))
            {
                updated.Value.Action = val.Action;
                fullUpdate.Action = val.Action;
                fullUpdate.Id = id;
            }
            if (val.Name != null && !val.Name.Equals(fullUpdate.Name)) { fullUpdate.Name = updated.Value.Name = val.Name; }
            if (val.CustomMessage != null && !val.CustomMessage.Equals(fullUpdate.CustomMessage)) { fullUpdate.CustomMessage = updated.Value.CustomMessage = val.CustomMessage; }
            if (val.CustomName != null && !val.CustomName.Equals(fullUpdate.CustomName)) { fullUpdate.CustomName = updated.Value.CustomName = val.CustomName; }
            // Any reported difference sends the whole section object, not only the parts inside it
            // that changed.
            if (val.Available != null && !val.Available.Equals(fullUpdate.Available)) { fullUpdate.Available = updated.Value.Available = val.Available; }
            if (val.Away != null && !val.Away.Equals(fullUpdate.Away)) { fullUpdate.Away = updated.Value.Away = val.Away; }
            if (val.DefaultHours != null && !val.DefaultHours.Equals(fullUpdate.DefaultHours)) { fullUpdate.DefaultHours = updated.Value.DefaultHours = val.DefaultHours; }
            if (val.Exceptions != null && !val.Exceptions.Equals(fullUpdate.Exceptions)) { fullUpdate.Exceptions = updated.Value.Exceptions = val.Exceptions; }
            if (val.BlockPush != null && !val.BlockPush.Equals(fullUpdate.BlockPush)) { fullUpdate.BlockPush = updated.Value.BlockPush = val.BlockPush; }
            if (!updated.IsValueCreated) return null;
            else return updated.Value;
        }

        public ForwardingProfile() { }

        private ActionType? _Action;
        /// <summary>
        /// Action and Id are marked required on the wire; the items that SyncProps2 and JoinTool
        /// create set both.
        /// </summary>
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        private int? _Id;
        [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        private string _Name;
        [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"Name", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private string _CustomMessage;
        [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"CustomMessage", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public string CustomMessage
        {
            get { return _CustomMessage; }
            set { _CustomMessage = value; }
        }

        private string _CustomName;
        [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"CustomName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public string CustomName
        {
            get { return _CustomName; }
            set { _CustomName = value; }
        }

        private AvailableFPType _Available;
        [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name = @"Available", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public AvailableFPType Available
        {
            get { return _Available; }
            set { _Available = value; }
        }

        private AwayFPType _Away;
        [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name = @"Away", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public AwayFPType Away
        {
            get { return _Away; }
            set { _Away = value; }
        }

        private OfficeHoursFPType _DefaultHours;
        [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name = @"DefaultHours", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public OfficeHoursFPType DefaultHours
        {
            get { return _DefaultHours; }
            set { _DefaultHours = value; }
        }

        private ExceptionFPType _Exceptions;
        [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name = @"Exceptions", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public ExceptionFPType Exceptions
        {
            get { return _Exceptions; }
            set { _Exceptions = value; }
        }

        private bool? _BlockPush;
        [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name = @"BlockPush", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public bool? BlockPush
        {
            get { return _BlockPush; }
            set { _BlockPush = value; }
        }
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
        private global::ProtoBuf.IExtension extensionObject;
    }

    [ProtoBuf.ProtoContract(Name = @"ForwardingProfiles")]
    public partial class ForwardingProfiles : ExtensibleExtListBase<ForwardingProfiles, ForwardingProfile>, IExtensibleExtList<ForwardingProfile>, ProtoBuf.IExtensible
    {

        public ForwardingProfiles(Extension ext) : this(ext.FwdProfiles, ext) { }

        /// <summary>
        /// Builds the full state: one entry per configured profile, then the Exceptions and
        /// CustomHours entries. Items keeps the order for the wire, while TheList indexes the same
        /// objects by key for JoinTool.
        /// </summary>
        public ForwardingProfiles(FwdProfile[] profiles, Extension ext)
        {
            Action = ActionType.FullUpdate;

            foreach (var p in profiles)
            {
                var p2 = new ForwardingProfile(p, ext);

                Items.Add(p2);
                // Configured profiles are keyed by their Id. JoinTool looks up stored
                // entries in TheList by the new item's Id, so these keys decide which stored entry
                // each profile is matched with.
                TheList[p2.Id.Value] = p2;
            }

            var p3 = new ForwardingProfile(ext, "Exceptions");

            Items.Add(p3);
            // The synthetic entries are keyed by their fixed Ids, -1 here and -2 below.
            TheList[p3.Id.Value] = p3;

            p3 = new ForwardingProfile(ext, "CustomHours");

            Items.Add(p3);
            TheList[p3.Id.Value] = p3;
        }


        /// <summary>
        /// Delegates to JoinTool, with this as the new state and fullupdate as the stored state
        /// that gets updated. The new modifier hides the base class member.
        /// </summary>
        public new ForwardingProfiles CompareAndUpdate(ForwardingProfiles fullupdate)
        {
            return JoinTool.CompareAndUpdate<ForwardingProfiles, ForwardingProfile>(this, fullupdate);
        }


        public ForwardingProfiles() { }

        private ActionType? _Action;
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        private readonly global::System.Collections.Generic.List<ForwardingProfile> _Items = new global::System.Collections.Generic.List<ForwardingProfile>();




        [global::ProtoBuf.ProtoMember(2, Name = @"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public List<ForwardingProfile> Items
        {
            get { return _Items; }
        }
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
        private global::ProtoBuf.IExtension extensionObject;
    }
}
