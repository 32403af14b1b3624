/*
 * Reads server configuration snapshots into meeting and poll rows, and turns later snapshots into
 * small delta rows. Each class has a constructor that reads one snapshot into a full row. Its
 * CompareAndUpdate copies the current row's data into a fresh row and passes it to SyncProps2
 * together with a stored full row. SyncProps2 writes every changed, non-null value into both that
 * stored row and a delta marked Updated, which is created only when needed. It returns the delta,
 * or null when nothing changed. The stored row is changed in place, so each call compares against
 * the values the previous call left there.
 */
namespace MyPhone.Notifications
{
    using ProtoBuf;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Runtime;
    using SOLLAVEX.Configuration;

    /// <summary>
    /// protobuf-net serializes this row by the numbered members below, and clients decode the
    /// fields by those numbers, so the numbers must not change.
    /// </summary>
    [ProtoContract(Name="MeetingRow")]
    public class MeetingRow : IExtensibleExtGeneric<MeetingRow>, IExtensibleExt, IExtensible
    {
        private IExtension extensionObject;
        private ActionType? _Action;
        private int? _Id;
        private string _Name;
        private string _Description;
        private string _Pin;
        private string _Target;
        private DateTime _StartAt;
        private DateTime _EndAt;
        private string _MeetingObject;
        private int? _MeetingType;
        private string _Documents;
        private string _UniqueName;

        /// <summary>
        /// Fills every field from the snapshot and marks the row as a full update. The date parses
        /// throw if startat or endat does not match the pattern exactly, so one malformed value
        /// fails the whole row.
        /// </summary>
        internal MeetingRow(Statistics stat)
        {
            this.Action = new ActionType?(ActionType.FullUpdate);
            // The Id is the snapshot's hash code, and CompareAndUpdate hands it to SyncProps2 as
            // the key of every delta for this row.
            this.Id = new int?(((IOMSnapshot) stat).GetHashCode());
            this.UniqueName = stat.GetName();
            this.Name = stat["name"];
            this.Pin = stat["pin"];
            this.Description = stat["description"];
            this.Target = stat["target"];
            // AssumeUniversal reads the text as UTC but returns local time, and ToUniversalTime
            // converts it back, so the result holds the written clock time with Kind Utc whatever
            // the server's time zone.
            this.StartAt = System.DateTime.ParseExact(stat["startat"], @"yyyy-MM-dd HH\:mm\:ss", CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeUniversal).ToUniversalTime();
            this.EndAt = System.DateTime.ParseExact(stat["endat"], @"yyyy-MM-dd HH\:mm\:ss", CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeUniversal).ToUniversalTime();
            this.MeetingObject = stat["pv_meeting_objects"];
            // A missing or non-numeric type becomes 0, so rows built here never have a null
            // MeetingType; for example "2" gives 2 and "x" gives 0.
            this.MeetingType = new int?(int.TryParse(stat["pv_meeting_type"], out var type) ? type : 0);
            this.Documents = stat["pv_documents"];
        }

        /// <summary>
        /// Returns only what differs between this row and fullUpdate, or null if nothing differs or
        /// this row has no Id; fullUpdate is brought up to date as a side effect.
        /// </summary>
        public MeetingRow CompareAndUpdate(MeetingRow fullUpdate)
        {
            if (!this.Id.HasValue)
            {
                return null;
            }
            // The copy carries data fields only, with Action and Id left null, so SyncProps2 skips
            // its action step for calls from here and stamps the delta with this row's Id instead.
            MeetingRow val = new MeetingRow
            {
                UniqueName = this.UniqueName,
                Name = this.Name,
                Pin = this.Pin,
                Description = this.Description,
                Target = this.Target,
                StartAt = this.StartAt,
                EndAt = this.EndAt,
                MeetingObject = this.MeetingObject,
                MeetingType = this.MeetingType,
                Documents = this.Documents
            };
            return SyncProps2(fullUpdate, val, this.Id.Value);
        }

        /// <summary>
        /// Copies each field of val that is set and differs from fullUpdate into both fullUpdate
        /// and the delta. A null string or null number in val means unchanged, so it can never
        /// clear a stored value. Example: fullUpdate has Name "A" and Pin "1", and val has Name "B"
        /// and Pin "1". The delta comes back with Action Updated, the given id and Name "B", and
        /// fullUpdate's Name becomes "B".
        /// </summary>
        internal static MeetingRow SyncProps2(MeetingRow fullUpdate, MeetingRow val, int id)
        {
            // fullUpdate is reset to FullUpdate on every call, so the action check below always
            // compares against FullUpdate and not against whatever an earlier call stored.
            fullUpdate.Action = new ActionType?(ActionType.FullUpdate);
            // The delta is created only on the first changed field, so IsValueCreated at the end
            // tells whether anything changed.
            Lazy<MeetingRow> lazyPriceUpdate = new Lazy<MeetingRow>(() => new MeetingRow
            {
                Action = new ActionType?(ActionType.Updated),
                Id = new int?(id)
            });
            ActionType? action = val.Action;
            // A differing action goes to the delta and to fullUpdate, and fullUpdate also takes
            // the id so it carries the same key as the delta.
            if (action.HasValue && !action.GetValueOrDefault().Equals(fullUpdate.Action))
            {
                lazyPriceUpdate.Value.Action = val.Action;
                fullUpdate.Action = val.Action;
                fullUpdate.Id = new int?(id);
            }
            string UniqueName;
            if (val.UniqueName != null && !val.UniqueName.Equals(fullUpdate.UniqueName))
            {
                MeetingRow local3 = fullUpdate;
                lazyPriceUpdate.Value.UniqueName = UniqueName = val.UniqueName;
                local3.UniqueName = UniqueName;
            }
            string name;
            if (val.Name != null && !val.Name.Equals(fullUpdate.Name))
            {
                MeetingRow local7 = fullUpdate;
                lazyPriceUpdate.Value.Name = name = val.Name;
                local7.Name = name;
            }
            string pin;
            if (val.Pin != null && !val.Pin.Equals(fullUpdate.Pin))
            {
                MeetingRow local11 = fullUpdate;
                lazyPriceUpdate.Value.Pin = pin = val.Pin;
                local11.Pin = pin;
            }
            string description;
            if (val.Description != null && !val.Description.Equals(fullUpdate.Description))
            {
                MeetingRow local15 = fullUpdate;
                lazyPriceUpdate.Value.Description = description = val.Description;
                local15.Description = description;
            }
            string target;
            if (val.Target != null && !val.Target.Equals(fullUpdate.Target))
            {
                MeetingRow local19 = fullUpdate;
                lazyPriceUpdate.Value.Target = target = val.Target;
                local19.Target = target;
            }
            // StartAt and EndAt are value types, so they are compared on every call;
            // DateTime.Equals compares ticks only, so any difference in ticks puts the new time in
            // the delta.
            if ((val.StartAt != null) && !val.StartAt.Equals(fullUpdate.StartAt))
            {
                fullUpdate.StartAt = lazyPriceUpdate.Value.StartAt = val.StartAt;
            }
            if ((val.EndAt != null) && !val.EndAt.Equals(fullUpdate.EndAt))
            {
                fullUpdate.EndAt = lazyPriceUpdate.Value.EndAt = val.EndAt;
            }
            string meetingObject;
            if (val.MeetingObject != null && !val.MeetingObject.Equals(fullUpdate.MeetingObject))
            {
                MeetingRow local23 = fullUpdate;
                lazyPriceUpdate.Value.MeetingObject = meetingObject = val.MeetingObject;
                local23.MeetingObject = meetingObject;
            }

            int? meetingType = val.MeetingType;
            // Nullable Equals compares the numbers, so a 0 in val counts as a change against a
            // stored null, while a null in val is skipped.
            if (meetingType.HasValue && !meetingType.Equals(fullUpdate.MeetingType))
            {
                MeetingRow local27 = fullUpdate;
                lazyPriceUpdate.Value.MeetingType = meetingType = val.MeetingType;
                local27.MeetingType = meetingType;
            }
            string documents;
            if ((val.Documents != null) && !val.Documents.Equals(fullUpdate.Documents))
            {
                MeetingRow local31 = fullUpdate;
                lazyPriceUpdate.Value.Documents = documents = val.Documents;
                local31.Documents = documents;
            }
            // A null result means no field differed; otherwise the delta holds only the changed
            // fields plus Action and Id.
            return (lazyPriceUpdate.IsValueCreated ? lazyPriceUpdate.Value : null);
        }

        /// <summary>
        /// Builds a row with every field unset; CompareAndUpdate and SyncProps2 use it for the
        /// copied row and for the delta.
        /// </summary>
        public MeetingRow()
        {
        }

        /// <summary>
        /// Action is required, so every message states whether it is a full row or a delta.
        /// </summary>
        [ProtoMember(1, IsRequired=true, Name="Action", DataFormat=DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get => 
                this._Action;
            set => 
                this._Action = value;
        }

        [ProtoMember(2, IsRequired=false, Name="Id", DataFormat=DataFormat.TwosComplement), DefaultValue((string) null)]
        public int? Id
        {
            get => 
                this._Id;
            set => 
                this._Id = value;
        }

        [ProtoMember(3, IsRequired=false, Name="Name", DataFormat=DataFormat.Default), DefaultValue((string) null)]
        public string Name
        {
            get => 
                this._Name;
            set => 
                this._Name = value;
        }

        [ProtoMember(4, IsRequired=false, Name="Description", DataFormat=DataFormat.Default), DefaultValue((string) null)]
        public string Description
        {
            get => 
                this._Description;
            set => 
                this._Description = value;
        }

        [ProtoMember(5, IsRequired=false, Name="Pin", DataFormat=DataFormat.Default), DefaultValue((string) null)]
        public string Pin
        {
            get => 
                this._Pin;
            set => 
                this._Pin = value;
        }

        [ProtoMember(6, IsRequired=false, Name="Target", DataFormat=DataFormat.Default), DefaultValue((string) null)]
        public string Target
        {
            get => 
                this._Target;
            set => 
                this._Target = value;
        }

        [ProtoMember(7, IsRequired=false, Name="StartAt", DataFormat=DataFormat.Default), DefaultValue((string) null)]
        public DateTime StartAt
        {
            get => 
                this._StartAt;
            set => 
                this._StartAt = value;
        }

        [ProtoMember(8, IsRequired=false, Name="EndAt", DataFormat=DataFormat.Default), DefaultValue((string) null)]
        public DateTime EndAt
        {
            get => 
                this._EndAt;
            set => 
                this._EndAt = value;
        }

        [ProtoMember(9, IsRequired=false, Name="MeetingObject", DataFormat=DataFormat.Default), DefaultValue((string) null)]
        public string MeetingObject
        {
            get => 
                this._MeetingObject;
            set => 
                this._MeetingObject = value;
        }

        [ProtoMember(10, IsRequired=false, Name="MeetingType", DataFormat=DataFormat.TwosComplement), DefaultValue((string) null)]
        public int? MeetingType
        {
            get => 
                this._MeetingType;
            set => 
                this._MeetingType = value;
        }

        [ProtoMember(11, IsRequired=false, Name="Documents", DataFormat=DataFormat.Default), DefaultValue((string) null)]
        public string Documents
        {
            get => 
                this._Documents;
            set => 
                this._Documents = value;
        }

        [ProtoMember(12, IsRequired=false, Name="UniqueName", DataFormat=DataFormat.Default), DefaultValue((string) null)]
        public string UniqueName
        {
            get => 
                this._UniqueName;
            set => 
                this._UniqueName = value;
        }

        /// <summary>
        /// Keeps fields this contract does not know, so they survive decoding and encoding again.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => 
            Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);

        /// <summary>
        /// True only when the name is exactly "quick meeting", case-sensitive, and the type is 1; a
        /// null type counts as 0 and so never matches.
        /// </summary>
        internal bool IsQuickMeeting =>
            this.Name == "quick meeting" && (this.MeetingType ?? 0) == 1;
    }

    /// <summary>
    /// A poll row whose named fields are the snapshot's pv_ entries, compared by name rather than
    /// as one property per field.
    /// </summary>
    [ProtoContract(Name="WmPolling")]
    public class WmPolling : IExtensible
    {
        private IExtension extensionObject;
        private ActionType? _Action;
        private int? _Id;
        private string _Name;
        private string _Owner;
        /// <summary>
        /// The list is read-only, so protobuf-net adds decoded entries to this same instance. Its
        /// Param objects can be shared with other rows, as CompareAndUpdate and SyncProps2 show.
        /// </summary>
        private readonly List<Param> _Fields = new List<Param>();

        /// <summary>
        /// Copies every snapshot entry whose key starts with pv_ into Fields, keeping the prefix in
        /// the field name. The check is ordinal, so case matters.
        /// </summary>
        internal WmPolling(Statistics stat)
        {
            this.Action = new ActionType?(ActionType.FullUpdate);
            this.Id = new int?(((IOMSnapshot) stat).GetHashCode());
            this.Name = stat.GetName();
            this.Owner = stat["owner"];
            foreach (KeyValuePair<string, string> item in from x in stat.Content
                where x.Key.StartsWith(@"pv_", StringComparison.Ordinal)
                select x)
            {
                this.Fields.Add(new Param
                {
                    Name = item.Key,
                    Value = item.Value
                });
            }
        }

        public WmPolling CompareAndUpdate(WmPolling fullUpdate)
        {
            if (!this.Id.HasValue)
            {
                return null;
            }
            // As with meetings, Action and Id are left null, so only values are compared.
            WmPolling val = new WmPolling
            {
                Name = this.Name,
                Owner = this.Owner
            };
            // The list holds this row's Param objects themselves, not copies; SyncProps2 only
            // reads them.
            List<Param> fields = val.Fields;
            List<Param> collection = this.Fields;
            fields.AddRange(collection);
            return SyncProps2(fullUpdate, val, this.Id.Value);
        }

        /// <summary>
        /// Name and Owner follow the same rule as the meeting fields. Fields are matched by name. A
        /// new name is appended to fullUpdate and the delta. A changed value is written into
        /// fullUpdate's entry, and a copy goes to the delta. Names missing from val stay in
        /// fullUpdate. Example: fullUpdate has pv_a=1, and val has pv_a=2 and pv_b=3; the delta
        /// lists pv_a=2 and pv_b=3.
        /// </summary>
        internal static WmPolling SyncProps2(WmPolling fullUpdate, WmPolling val, int id)
        {
            fullUpdate.Action = new ActionType?(ActionType.FullUpdate);
            Lazy<WmPolling> lazyPresenceUpdate = new Lazy<WmPolling>(() => new WmPolling
            {
                Action = new ActionType?(ActionType.Updated),
                Id = new int?(id)
            });
            ActionType? action = val.Action;
            if (action.HasValue && !action.GetValueOrDefault().Equals(fullUpdate.Action))
            {
                lazyPresenceUpdate.Value.Action = val.Action;
                fullUpdate.Action = val.Action;
                fullUpdate.Id = new int?(id);
            }
            string name;
            if (val.Name != null && !val.Name.Equals(fullUpdate.Name))
            {
                fullUpdate.Name = name = val.Name;
                lazyPresenceUpdate.Value.Name = name;
            }
            string owner;
            if (val.Owner != null && !val.Owner.Equals(fullUpdate.Owner))
            {
                fullUpdate.Owner = owner = val.Owner;
                lazyPresenceUpdate.Value.Owner = owner;
            }
            using (List<Param>.Enumerator enumerator = val.Fields.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    Param param = enumerator.Current;
                    // Only the first entry with a matching name is checked, so later entries in
                    // fullUpdate with the same name are never updated.
                    Param param2 = fullUpdate.Fields.FirstOrDefault<Param>(x => x.Name == param.Name);
                    if (param2 == null)
                    {
                        Param item = new Param
                        {
                            Name = param.Name,
                            Value = param.Value
                        };
                        // The same Param object goes into both lists, so a later change to
                        // fullUpdate's entry also shows in that delta object.
                        fullUpdate.Fields.Add(item);
                        lazyPresenceUpdate.Value.Fields.Add(item);
                    }
                    else if (param2.Value != param.Value)
                    {
                        // Unlike the scalar fields, a null value here counts as different from a
                        // stored value and is copied, so a field can be cleared.
                        param2.Value = param.Value;
                        lazyPresenceUpdate.Value.Fields.Add(new Param
                        {
                            Name = param.Name,
                            Value = param.Value
                        });
                    }
                }
            }
            // Returns null when no name, owner or field differed.
            return (lazyPresenceUpdate.IsValueCreated ? lazyPresenceUpdate.Value : null);
        }

        public WmPolling()
        {
        }

        [ProtoMember(1, IsRequired=true, Name="Action", DataFormat=DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get => 
                this._Action;
            set => 
                this._Action = value;
        }

        /// <summary>
        /// Unlike on MeetingRow, Id is required here, so every poll message carries its key.
        /// </summary>
        [ProtoMember(2, IsRequired=true, Name="Id", DataFormat=DataFormat.TwosComplement)]
        public int? Id
        {
            get => 
                this._Id;
            set => 
                this._Id = value;
        }

        [ProtoMember(3, IsRequired=false, Name="Name", DataFormat=DataFormat.Default), DefaultValue((string) null)]
        public string Name
        {
            get => 
                this._Name;
            set => 
                this._Name = value;
        }

        [ProtoMember(4, IsRequired=false, Name="Owner", DataFormat=DataFormat.Default), DefaultValue((string) null)]
        public string Owner
        {
            get => 
                this._Owner;
            set => 
                this._Owner = value;
        }

        [ProtoMember(5, Name="Fields", DataFormat=DataFormat.Default)]
        public List<Param> Fields =>
            this._Fields;

        /// <summary>
        /// Stores unknown fields the same way MeetingRow does.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => 
            Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
    }
}
