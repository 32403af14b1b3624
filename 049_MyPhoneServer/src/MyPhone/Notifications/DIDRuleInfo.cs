/*
 * Turns the inbound routing rules that point at a DN into protobuf messages, one per DID rule.
 * Each message records whether the DN is called during the rule's hours, outside them, and on
 * holidays. DIDRuleInfos.Update gathers rules from the DN's in-office, out-of-office and holiday
 * reference lists, merges them by rule ID, keeps only DID-condition rules and passes fresh records
 * to SynchronizeWith. CompareAndUpdate and SyncProps2 copy changed values into a kept full-state
 * record. They also return a sparse Updated record holding only the changed fields, or null when
 * nothing changed.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SOLLAVEX.Configuration;

namespace MyPhone.Notifications
{
    /// <summary>
    /// The fields are nullable so that an Updated message can leave out everything that did not
    /// change, while a FullUpdate carries every value.
    /// </summary>
    [ProtoContract(Name = "DIDRuleInfo")]
    public class DIDRuleInfo : IExtensibleExtGeneric<DIDRuleInfo>, IExtensibleExt, IExtensible
    {
        private ActionType? _Action;
        private int? _Id;
        private HoursType? _ActiveHoursType;
        private string _DIDName;
        private string _DIDNumber;
        private bool? _CalledAtSpecifiedTime;
        private bool? _CalledOutOfSpecifiedTime;
        private bool? _CalledOnHolidays;
        private IExtension extensionObject;

        /// <summary>
        /// Computes the three flags from the rule's forward destinations as seen by the given DN.
        /// </summary>
        public DIDRuleInfo(ExternalLineRule therule,DN dn)
        {
            Action = ActionType.FullUpdate;
            Id = therule.ID;
            DIDNumber = therule.Data;
            DIDName = therule.RuleName;
            ActiveHoursType = HoursTypes.FromRule(therule.Conditions.Hours);
            var ddest = therule.ForwardDestinations;
            CalledAtSpecifiedTime = dn.Equals(ddest.OfficeHoursDestination.Internal);
            // True when the rule covers all hours and this DN is the office-hours target, or when
            // the rule switches destination out of hours to this DN. For example, with AllHours
            // and office target equal to dn, the result is true even if the out-of-hours switch is
            // off. CalledAtSpecifiedTime is set on the line above, so .Value cannot be null here.
            CalledOutOfSpecifiedTime = (ActiveHoursType == HoursType.AllHours && CalledAtSpecifiedTime.Value) || (ddest.AlterDestinationDuringOutOfOfficeHours && dn.Equals(ddest.OutOfOfficeHoursDestination.Internal));
            // Holidays follow the out-of-hours result unless the rule switches destination during
            // holidays, in which case this is true when this DN is the holiday destination.
            CalledOnHolidays = ddest.AlterDestinationDuringHolidays ? dn.Equals(ddest.HolidaysDestination.Internal) : CalledOutOfSpecifiedTime.Value;
        }

        public DIDRuleInfo()
        {
        }

        /// <summary>
        /// Without an Id no update can be addressed, so null is returned. Action and Id are not
        /// copied into val because SyncProps2 compares only the content fields.
        /// </summary>
        public DIDRuleInfo CompareAndUpdate(DIDRuleInfo fullUpdate)
        {
            if (!Id.HasValue)
                return default;

            DIDRuleInfo val = new()
            {
                DIDNumber=DIDNumber,
                DIDName = DIDName,
                ActiveHoursType=ActiveHoursType,
                CalledAtSpecifiedTime=CalledAtSpecifiedTime,
                CalledOutOfSpecifiedTime=CalledOutOfSpecifiedTime,
                CalledOnHolidays=CalledOnHolidays
            };

            return SyncProps2(fullUpdate, val, Id.Value);
        }

        /// <summary>
        /// fullUpdate is mutated to hold the newest values and marked FullUpdate. The Lazy
        /// allocates the Updated record only when the first field differs. A null in val never
        /// clears a value in fullUpdate. For example, if val.DIDName is "Sales" and fullUpdate has
        /// "Main", fullUpdate becomes "Sales" and the result is {Updated, id, DIDName = "Sales"}.
        /// </summary>
        internal static DIDRuleInfo SyncProps2(DIDRuleInfo fullUpdate,DIDRuleInfo val,int id)
        {
            fullUpdate.Action = ActionType.FullUpdate;
            Lazy<DIDRuleInfo> to_update = new(()=>new DIDRuleInfo() { Action = ActionType.Updated, Id = id});

            if (val.ActiveHoursType != null && val.ActiveHoursType != fullUpdate.ActiveHoursType) to_update.Value.ActiveHoursType =fullUpdate.ActiveHoursType = val.ActiveHoursType;
            if (val.DIDName!=null && val.DIDName != fullUpdate.DIDName) to_update.Value.DIDName = fullUpdate.DIDName = val.DIDName;
            if (val.DIDNumber != null && val.DIDNumber != fullUpdate.DIDNumber) to_update.Value.DIDNumber = fullUpdate.DIDNumber = val.DIDNumber;
            if (val.CalledAtSpecifiedTime != null && val.CalledAtSpecifiedTime != fullUpdate.CalledAtSpecifiedTime) to_update.Value.CalledAtSpecifiedTime = fullUpdate.CalledAtSpecifiedTime = val.CalledAtSpecifiedTime;
            if (val.CalledOutOfSpecifiedTime != null && val.CalledOutOfSpecifiedTime != fullUpdate.CalledOutOfSpecifiedTime) to_update.Value.CalledOutOfSpecifiedTime = fullUpdate.CalledOutOfSpecifiedTime = val.CalledOutOfSpecifiedTime;
            if (val.CalledOnHolidays != null && val.CalledOnHolidays != fullUpdate.CalledOnHolidays) to_update.Value.CalledOnHolidays = fullUpdate.CalledOnHolidays = val.CalledOnHolidays;

            // Null signals that no field changed, so no notification is needed.
            return to_update.IsValueCreated ? to_update.Value : default;
        }

        [ProtoMember(1, IsRequired = true, Name = "Action", DataFormat = DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        [ProtoMember(2, IsRequired = true, Name = "Id", DataFormat = DataFormat.TwosComplement)]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        [ProtoMember(3, IsRequired = false, Name = "ActiveHoursType", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public HoursType? ActiveHoursType
        {
            get { return _ActiveHoursType; }
            set { _ActiveHoursType = value; }
        }

        [ProtoMember(4, IsRequired = false, Name = "DIDName", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string DIDName
        {
            get { return _DIDName; }
            set { _DIDName = value; }
        }

        [ProtoMember(5, IsRequired = false, Name = "DIDNumber", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string DIDNumber
        {
            get { return _DIDNumber; }
            set { _DIDNumber = value; }
        }

        [ProtoMember(6, IsRequired = false, Name = "CalledAtSpecifiedTime", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? CalledAtSpecifiedTime
        {
            get { return _CalledAtSpecifiedTime; }
            set { _CalledAtSpecifiedTime = value; }
        }

        [ProtoMember(7, IsRequired = false, Name = "CalledOutOfSpecifiedTime", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? CalledOutOfSpecifiedTime
        {
            get { return _CalledOutOfSpecifiedTime; }
            set { _CalledOutOfSpecifiedTime = value; }
        }

        [ProtoMember(8, IsRequired = false, Name = "CalledOnHolidays", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? CalledOnHolidays
        {
            get { return _CalledOnHolidays; }
            set { _CalledOnHolidays = value; }
        }

        /// <summary>
        /// protobuf-net's Extensible helper keeps fields this contract does not declare, creating
        /// storage only when asked.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }

    /// <summary>
    /// List message for a DN's DID rules, with Action marking whether it is a full snapshot.
    /// </summary>
    [ProtoContract(Name = "DIDRuleInfos")]
    public class DIDRuleInfos : ExtensibleExtListBase<DIDRuleInfos, DIDRuleInfo>, IExtensibleExtList<DIDRuleInfo>, IExtensibleExt, IExtensible
    {
        private ActionType? _Action;
        private IExtension extensionObject;
        private readonly List<DIDRuleInfo> _Items = [];
        /// <summary>
        /// Builds the initial full list straight away from the DN.
        /// </summary>
        public DIDRuleInfos(DN dn) 
        {
            Action = ActionType.FullUpdate;
            Update(dn);
        }

        public DIDRuleInfos()
        {
        }

        public DIDRuleInfos Update(DN dn)
        {
            // Keyed by rule ID so a rule that appears in several reference lists is added once,
            // with its in-office entry taking precedence.
            var all =dn.InOfficeInboundReferences.Where(x => x != null)
                .ToDictionary(x => x.ID);

            foreach (var ddest in dn.OutOfOfficeInboundReferences.Where(x => x != null && !all.ContainsKey(x.ID)))
            {
                // An out-of-office reference counts only if the rule actually switches destination
                // out of hours.
                if (!ddest.ForwardDestinations.AlterDestinationDuringOutOfOfficeHours)
                    continue;

                // The DN must also be that out-of-hours internal destination.
                if (!dn.Equals(ddest.ForwardDestinations.OutOfOfficeHoursDestination.Internal))
                    continue;

                all.Add(ddest.ID, ddest);
            }

            // Holiday references need only the holiday switch; no destination check is made here.
            foreach (var rule in dn.HolidayInboundReferences.Where(x => x != null && x.ForwardDestinations.AlterDestinationDuringHolidays && !all.ContainsKey(x.ID)))
                all.Add(rule.ID, rule);

            // Only rules whose condition type is DID become records, each built against this DN.
            return SynchronizeWith(all.Where(x=>x.Value.Conditions.Condition.Type == RuleConditionType.DID).Select(x=>new DIDRuleInfo(x.Value, dn)));
        }

        [ProtoMember(1, IsRequired = true, Name = "Action", DataFormat = DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        /// <summary>
        /// Read-only property; the list instance is created once and never replaced.
        /// </summary>
        [ProtoMember(2, Name = "Items", DataFormat = DataFormat.Default)]
        public List<DIDRuleInfo> Items
        {
            get { return _Items; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
