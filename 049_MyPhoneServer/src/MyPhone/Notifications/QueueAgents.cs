/*
 * Holds the agent list of one queue as a protobuf message. The queue constructor builds a
 * full-update entry with statistics for each member whose DN is an Extension. The list constructor
 * adds each agent to Items and also indexes it by Id in TheList. CompareAndUpdate hands the
 * diffing to JoinTool.
 */
namespace MyPhone.Notifications
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Extensions.Logging;
    using MyPhoneServer;
    using MyPhoneServer.Common;
    using ProtoBuf;
    using SOLLAVEX.Configuration;

    /// <summary>
    /// A collection of agents within a group queue.
    /// </summary>
    [ProtoContract(Name = @"QueueAgents")]
    public class QueueAgents : ExtensibleExtListBase<QueueAgents, QueueAgent>, IExtensibleExtList<QueueAgent>, IExtensibleExt, IExtensible
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QueueAgents"/> class.
        /// </summary>
        /// <param name="q">the queue.</param>
        public QueueAgents(Queue q)
            : this(q.QueueAgentsSet.Where(x => x.DN is Extension).Select(x => new QueueAgent(x, ObjectModelCache.StatisticsStorage.GetAgentStat(q, x.DN as Extension))).Where(x => x != null && x.Id.HasValue))
        {
        }

        private readonly List<QueueAgent> _Items = new List<QueueAgent>();

        public QueueAgents(IEnumerable<QueueAgent> lst)
        {
            Action = ActionType.FullUpdate;
            foreach (var m in lst)
            {
                // Agents without an Id are skipped because TheList is keyed by it; a repeated Id
                // overwrites the earlier index entry, but both agents stay in Items.
                if (m.Id is null)
                    continue;
                Items.Add(m);
                TheList[m.Id.Value] = m;
            }
        }

        /// <summary>
        /// Passes this list as the new state and fullupdate as the stored state to JoinTool.
        /// </summary>
        public QueueAgents CompareAndUpdate(QueueAgents fullupdate) => JoinTool.CompareAndUpdate<QueueAgents, QueueAgent>(this, fullupdate);

        /// <summary>
        /// Leaves Action null and the list empty.
        /// </summary>
        public QueueAgents()
        {
        }

        private ActionType? _Action;
        private IExtension extensionObject;
        [ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get => _Action;
            set => _Action = value;
        }
        [ProtoMember(2, DataFormat = ProtoBuf.DataFormat.Default, Name = @"Items")]
        public List<QueueAgent> Items => _Items;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
