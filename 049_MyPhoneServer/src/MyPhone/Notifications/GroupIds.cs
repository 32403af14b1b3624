/*
 * Builds a serializable full-update list of a user's group memberships from an extension. Each
 * entry with an Id is kept both in Items and in TheList under that Id. CompareAndUpdate passes
 * this list and a newer full list to JoinTool, and ToString prints one entry per line.
 */
using System;
using System.Linq;
using ProtoBuf;
using System.Collections.Generic;
using globalSOLLAVEX = SOLLAVEX.Configuration;
using SOLLAVEX.Configuration;

namespace MyPhone.Notifications
{

    [ProtoContract(Name = ("GroupIds"))]
    public class GroupIds : ExtensibleExtListBase<GroupIds, GroupId>, IExtensibleExtList<GroupId>, ProtoBuf.IExtensible
    {
        private readonly List<GroupId> _Items = new List<GroupId>();

        public GroupIds(globalSOLLAVEX.Extension ext)
        {
            Action = ActionType.FullUpdate;

            // The cast to DN throws InvalidCastException if ext is not a DN.
            foreach(SOLLAVEX.Configuration.GroupMember member in ((DN) ext).GroupMembership)
            {
                var o=new GroupId(member);
                // Entries without an Id are skipped, since TheList is keyed by Id.Value; with
                // duplicate Ids, Items keeps both but TheList keeps the last.
                if (o.Id.HasValue)
                {
                    Items.Add(o);
                    TheList[o.Id.Value] = o;
                }
            }
        }

        public GroupIds CompareAndUpdate(GroupIds fullupdate)
        {
            return JoinTool.CompareAndUpdate<GroupIds, GroupId>(this,fullupdate);
        }

        public override string? ToString()
        {
            return String.Join("\n", Items.Select(x=>$"{x}"));
        }

        /// <summary>
        /// Leaves Action null and Items empty.
        /// </summary>
        public GroupIds()
        {
        }
     
        private ActionType? _Action = default(ActionType?);
        [ProtoMember(1, IsRequired = true, Name = ("Action"),DataFormat = ProtoBuf.DataFormat.ZigZag)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        [ProtoMember(2, Name = ("Items"), DataFormat = ProtoBuf.DataFormat.Default)]
        public List<GroupId> Items 
        {
        
            // There is no setter, so the list created with the object is the only one and is only
            // ever added to.
            get => _Items;
        }

        private IExtension extensionObject;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
