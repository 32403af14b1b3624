/*
 * Holds the generic list diff shared by the notification lists, and the Registration messages that
 * describe a user's device registrations. A list message is built from current data.
 * JoinTool.CompareAndUpdate then matches its items by Id against the stored list's TheList, asks
 * each matched item for its own CompareAndUpdate delta, and gathers new items, per-item deltas and
 * deletions into one Updated list. The stored list is rewritten as it goes, so it stays the full
 * state for the next round.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace MyPhone.Notifications
{
    static class JoinTool
    {
        /// <summary>
        /// _this is the freshly built state and fullUpdate the stored one, which is changed in
        /// place. Keys left in topreserve after the loop are stored entries with no current
        /// counterpart, and they are sent as Deleted. Example: stored keys {1, 2}, current items
        /// {2, 3}, with 2 unchanged. The result holds item 3 in full and a Deleted marker for 1,
        /// and the stored TheList ends as {2, 3}. Returns null when nothing was added, changed or
        /// deleted.
        /// </summary>
        public static T CompareAndUpdate<T, C>(T _this, T fullUpdate)
            where T : ExtensibleExtListBase<T, C>, IExtensibleExtList<C>, new()
            where C : class, IExtensibleExtGeneric<C>, new()
        {
            T fullupdate = fullUpdate;
            Lazy<T> updated = new Lazy<T>(() => new T());

            var topreserve = new HashSet<int>(fullupdate.TheList.Keys);
            foreach (var item in _this.Items)
            {
                C fullupdateitem;
                // Items with no Id cannot be matched and are skipped, so they are neither sent nor
                // stored.
                if (item.Id.HasValue)
                {
                    // A new item is sent whole. The stored side gets an empty placeholder, and the
                    // item's CompareAndUpdate then copies its values into that placeholder,
                    // because SyncProps2 writes into the object it is given.
                    if (fullupdate.TheList.TryGetValue(item.Id.Value, out fullupdateitem))
                    {
                        topreserve.Remove(item.Id.Value);

                        // A matched item contributes only its sparse delta, or nothing when its
                        // CompareAndUpdate finds no difference.
                        var res = item.CompareAndUpdate(fullupdateitem);
                        if (res != null)
                        {
                            updated.Value.Items.Add(res);
                        }
                    }
                    else
                    {
                        // this is a new one, so just add it to the list
                        updated.Value.Items.Add(item);

                        // create a matching empty item
                        var emptyitem = new C
                        {
                            Action = ActionType.FullUpdate,
                            Id = item.Id
                        };

                        // and create changeset, that would effectively update empty value into it
                        var changesetitem = item.CompareAndUpdate(emptyitem);

                        // add this item to the full update list and full update TheList
                        fullupdate.TheList[item.Id.Value] = emptyitem;
                    }
                }
            }

            foreach (var id in topreserve)
            {
                updated.Value.Items.Add(new C
                {
                    Action = ActionType.Deleted,
                    Id = id
                });

                fullupdate.TheList.Remove(id);
            }

            // Once anything has changed, the stored Items list is rebuilt from TheList so that it
            // reflects additions and removals; the delta itself is marked Updated.
            if (updated.IsValueCreated)
            {
                updated.Value.Action = ActionType.Updated;
                fullupdate.Items.Clear();
                fullupdate.Items.AddRange(fullupdate.TheList.Values);
                return updated.Value;
            }
            else
                return null;
        }
    }

    [ProtoBuf.ProtoContract(Name = @"Registration")]
    public partial class Registration : IExtensibleExt, IExtensibleExtGeneric<Registration>, ProtoBuf.IExtensible
    {

        /// <summary>
        /// Id and the TheList key in Registrations both come from r.GetHashCode(), so a record is
        /// matched across refreshes only while that hash stays the same.
        /// </summary>
        public Registration(SOLLAVEX.Configuration.RegistrarRecord r)
        {
            Action = ActionType.FullUpdate;

            Id = r.GetHashCode();
            Contact = r.Contact;
            SourceAddress = r.SourceAddress;
            UserAgent = r.UserAgent;
            ExpiresAt = r.Expires;
        }

        /// <summary>
        /// A registration without an Id yields no delta. ExpiresAt is converted to System.DateTime
        /// and back into a new value before comparison. Action and Id are left unset, so only
        /// content fields are diffed.
        /// </summary>
        public Registration CompareAndUpdate(Registration fullUpdate)
        {
            if (Id == null)
                return null;

            var val = new Registration()
                          {
                              Contact = Contact,
                              SourceAddress = SourceAddress,
                              UserAgent = UserAgent,
                              ExpiresAt = new DateTime((System.DateTime)ExpiresAt)
                          };

            return SyncProps2(fullUpdate, val, Id.Value);
        }

        /// <summary>
        /// Works like ForwardingProfile.SyncProps2: it updates the stored fullUpdate in place,
        /// treats null fields in val as unchanged, and returns either a sparse Updated item or null
        /// when nothing differs.
        /// </summary>
        internal static Registration SyncProps2(Registration fullUpdate, Registration val, int id)
        {
            fullUpdate.Action = ActionType.FullUpdate;

            var updated = new Lazy<Registration>(() => new Registration { Action = ActionType.Updated, Id = id });

            if (val.Action != null && !val.Action.Equals(fullUpdate.Action))
            {
                updated.Value.Action = val.Action;
                fullUpdate.Action = val.Action;
                fullUpdate.Id = id;
            }

            if (val.Contact != null && !val.Contact.Equals(fullUpdate.Contact)) { fullUpdate.Contact = updated.Value.Contact = val.Contact; }
            if (val.SourceAddress != null && !val.SourceAddress.Equals(fullUpdate.SourceAddress)) { fullUpdate.SourceAddress = updated.Value.SourceAddress = val.SourceAddress; }
            if (val.UserAgent != null && !val.UserAgent.Equals(fullUpdate.UserAgent)) { fullUpdate.UserAgent = updated.Value.UserAgent = val.UserAgent; }
            if (val.ExpiresAt != null && !val.ExpiresAt.Equals(fullUpdate.ExpiresAt)) { fullUpdate.ExpiresAt = updated.Value.ExpiresAt = val.ExpiresAt; }

            if (!updated.IsValueCreated) return null;
            else return updated.Value;
        }

        public Registration() { }

        private ActionType? _Action;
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

        private string _Contact;
        [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"Contact", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public string Contact
        {
            get { return _Contact; }
            set { _Contact = value; }
        }

        private string _SourceAddress;
        [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"SourceAddress", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public string SourceAddress
        {
            get { return _SourceAddress; }
            set { _SourceAddress = value; }
        }

        private string _UserAgent;
        [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"UserAgent", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public string UserAgent
        {
            get { return _UserAgent; }
            set { _UserAgent = value; }
        }

        /// <summary>
        /// DateTime here is not System.DateTime: CompareAndUpdate converts it explicitly to
        /// System.DateTime and constructs a new DateTime from that.
        /// </summary>
        private DateTime _ExpiresAt;
        [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name = @"ExpiresAt", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public DateTime ExpiresAt
        {
            get { return _ExpiresAt; }
            set { _ExpiresAt = value; }
        }
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
        private global::ProtoBuf.IExtension extensionObject;
    }

    [ProtoBuf.ProtoContract(Name = @"Registrations")]
    public partial class Registrations : ExtensibleExtListBase<Registrations, Registration>, IExtensibleExtList<Registration>, ProtoBuf.IExtensible
    {

        /// <summary>
        /// Builds the full state from registrar records. Each record is added to Items for the wire
        /// and to TheList under the same hash that serves as its Id.
        /// </summary>
        public Registrations(SOLLAVEX.Configuration.RegistrarRecord[] ra)
        {
            Action = ActionType.FullUpdate;

            foreach (var r in ra)
            {
                var r2 = new Registration(r);

                Items.Add(r2);
                TheList[r.GetHashCode()] = r2;
            }
        }

        /// <summary>
        /// Diffs this current list against the stored fullupdate through JoinTool, which updates
        /// fullupdate in place.
        /// </summary>
        public new Registrations CompareAndUpdate(Registrations fullupdate)
        {
            return JoinTool.CompareAndUpdate<Registrations, Registration>(this, fullupdate);
        }


        public Registrations() { }

        private ActionType? _Action;
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        private readonly global::System.Collections.Generic.List<Registration> _Items = new global::System.Collections.Generic.List<Registration>();

        [global::ProtoBuf.ProtoMember(2, Name = @"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public List<Registration> Items
        {
            get { return _Items; }
        }
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
        private global::ProtoBuf.IExtension extensionObject;
    }
}
