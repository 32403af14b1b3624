/*
 * Represents one queue member as a protobuf message and works out what changed between successive
 * states of it. The membership constructor builds a full snapshot from configuration and
 * statistics. CompareAndUpdate, UpdateStat and UpdateConnection then pass new values to
 * SyncProps2. SyncProps2 writes the changed fields into the stored snapshot and returns a sparse
 * Updated message holding only those fields, or null when nothing changed. The snapshot passed in
 * as fullUpdate is mutated in place, so it always matches what has been reported so far.
 */
using Microsoft.Extensions.Logging;
using MyPhoneServer;
using MyPhoneServer.Common;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using SOLLAVEX.Configuration;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = @"QueueAgent")]
    public class QueueAgent : IExtensibleExt, IExtensibleExtGeneric<QueueAgent>, IExtensible
    {

        /// <summary>
        /// Action and Id are both required on the wire, and Id carries the extension's ID, which is
        /// how a sparse Updated message is matched to its agent.
        /// </summary>
        [ProtoMember(1, IsRequired = true, DataFormat = DataFormat.TwosComplement, Name = @"Action")]
        public ActionType? Action
        {
            get => _Action;
            set => _Action = value;
        }
        [ProtoMember(2, IsRequired = true, DataFormat = DataFormat.TwosComplement, Name = @"Id")]
        public int? Id
        {
            get => _Id;
            set => _Id = value;
        }
        [ProtoMember(3, IsRequired = false, DataFormat = DataFormat.Default, Name = @"Number")]
        [DefaultValue(default(string))]
        public string Number
        {
            get => _Number;
            set => _Number = value;
        }
        [ProtoMember(4, IsRequired = false, DataFormat = DataFormat.Default, Name = @"FirstName")]
        [DefaultValue(default(string))]
        public string FirstName
        {
            get => _FirstName;
            set => _FirstName = value;
        }
        [ProtoMember(5, IsRequired = false, DataFormat = DataFormat.Default, Name = @"LastName")]
        [DefaultValue(default(string))]
        public string LastName
        {
            get => _LastName;
            set => _LastName = value;
        }
        [ProtoMember(6, IsRequired = false, DataFormat = DataFormat.Default, Name = @"Stat")]
        [DefaultValue(default(string))]
        public QueueAgentStat Stat
        {
            get => _Stat;
            set => _Stat = value;
        }
        [ProtoMember(7, IsRequired = false, DataFormat = DataFormat.Default, Name = @"ActiveCalls")]
        [DefaultValue(default(string))]
        public LocalConnections ActiveCalls
        {
            get => _ActiveCalls;
            set => _ActiveCalls = value;
        }
        [ProtoMember(8, IsRequired = false, DataFormat = DataFormat.Default, Name = @"QueueStatus")]
        [DefaultValue(default(string))]
        public bool? QueueStatus
        {
            get => _QueueStatus;
            set => _QueueStatus = value;
        }
        [ProtoMember(9, IsRequired = false, DataFormat = DataFormat.Default, Name = @"Available")]
        [DefaultValue(default(string))]
        public bool? Available
        {
            get => _Available;
            set => _Available = value;
        }
        [ProtoMember(10, IsRequired = false, DataFormat = DataFormat.TwosComplement, Name = @"Priority")]
        [DefaultValue(default(string))]
        public int? Priority
        {
            get => _Priority;
            set => _Priority = value;
        }

        public QueueAgent()
        {
        }

        /// <summary>
        /// If membership.DN is not an Extension, every field stays null including Id, and such
        /// agents are then skipped by the diff methods and by the collection.
        /// </summary>
        public QueueAgent(SOLLAVEX.Configuration.QueueAgent membership, Statistics s)
        {
            Action = ActionType.FullUpdate;
            if (membership.DN is Extension e)
            {
                Id = e.ID;
                Number = e.Number;
                FirstName = e.FirstName;
                LastName = e.LastName;
                // Queue status is true only when both the membership and the extension are enabled
                // and the effective profile does not force it off. The effective profile is the
                // override while one is active (falling back to the current profile if the
                // override is null). A null profile leaves the comparison true.
                QueueStatus = (membership.QueueStatus == QueueStatusType.QM_EnabledOn) && e.QueueStatus == QueueStatusType.QM_EnabledOn &&
                   (e.IsOverrideActiveNow ? e.CurrentProfileOverride ?? e.CurrentProfile : e.CurrentProfile)?.ForceQueueStatus != ForceQueue.ForceOff;
                // When the flag is set, statistics are attached only if s is non-null; otherwise
                // Available is false and Stat stays null.
                if (MyPhoneServer.Common.License.AllFeaturesEnabled)
                {
                    Available = true;
                    if (s != null)
                        Stat = new QueueAgentStat(s);
                }
                else
                {
                    Available = false;
                }
                Priority = membership.Priority;
            }
        }
        /// <summary>
        /// Wraps the new statistics in an otherwise empty value, so SyncProps2 compares only Stat
        /// and folds it into this agent; returns null when Id is missing or the statistics did not
        /// change.
        /// </summary>
        public QueueAgent UpdateStat(Statistics s)
        {
            if (Id is null)
                return null;            
            return SyncProps2(this, new QueueAgent { Stat = new QueueAgentStat(s) }, Id.Value);
        }
        /// <summary>
        /// Copies this agent's scalar fields and Stat into a fresh value and merges them into
        /// fullUpdate. ActiveCalls and Action are not copied, so call changes never show up in this
        /// delta.
        /// </summary>
        public QueueAgent CompareAndUpdate(QueueAgent fullUpdate)
        {
            if (Id is null)
                return null;
            var val = new QueueAgent { Number = Number, FirstName = FirstName, LastName = LastName, QueueStatus = QueueStatus, Stat = Stat, Available = Available, Priority = Priority };
            return SyncProps2(fullUpdate, val, Id.Value);
        }
        /// <summary>
        /// Applies one connection event to this agent's own ActiveCalls. A deletion removes by
        /// connection ID, an upsert happens only when the connection has a requested-target-id or
        /// qdn attribute, and any other event yields a null change.
        /// </summary>
        internal QueueAgent UpdateConnection(Operation op, ActiveConnection ac)
        {
            bool needCreate = false;
            try
            {
                // On first creation the whole new list is returned rather than the change, so the
                // client receives the calls as a full update.
                if (ActiveCalls == null)
                {
                    needCreate = true;
                    ActiveCalls = new LocalConnections { Action = ActionType.FullUpdate };
                }
                string log_before = "";
                // The before-image is captured only when tracing is on, because Remove and Upsert
                // mutate the list in place.
                if (Log.IsEnabled(LogLevel.Trace))
                    log_before = string.Join("\n    ", ActiveCalls.Items) ?? "";
                var like = op == Operation.Deleted ? ActiveCalls.Remove(ac.ID) :
                    (!string.IsNullOrEmpty(ac["requested-target-id"]) || !string.IsNullOrEmpty(ac["qdn"])) ?
                    ActiveCalls.Upsert(new LocalConnection(CallStorage.GetCallState(ac.CallID), ac)) : null;
                // The list already existed and this event changed nothing, so no message is sent.
                if (like == null && !needCreate)
                    return null;
                if (Log.IsEnabled(LogLevel.Trace))
                {
                    var log_srv = log_before.Replace("\n", "\n    ");
                    var log_cnf = string.Join("\n    ", like?.Items ?? new List<LocalConnection>()).Replace("\n", "\n    ");
                    var log_after = string.Join("\n    ", ActiveCalls.Items).Replace("\n", "\n    ");
                    Log.LogTrace("AG.{A}.ActiveCalls:\nEXISTING\n{B}\nUPDATE:\n{C}\nUPDATED:\n{D}", Number, log_srv, log_cnf, log_after);
                }
                return new QueueAgent { Action = ActionType.Updated, Id = Id, ActiveCalls = needCreate ? ActiveCalls : like };
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "AG.{A}.ActiveCalls update failed", Number);
                return needCreate ? new QueueAgent { Action = ActionType.Updated, Id = Id, ActiveCalls = ActiveCalls } : null;
            }
        }
        /// <summary>
        /// Merges val into fullUpdate field by field; a field counts only when it is set in val and
        /// differs from fullUpdate, and it is then written to both fullUpdate and the result.
        /// Example: fullUpdate.Priority 2 and val.Priority 5 makes fullUpdate.Priority 5 and
        /// returns a message with Id and Priority 5; with val.Priority 2 or null and nothing else
        /// differing, the result is null.
        /// </summary>
        internal static QueueAgent SyncProps2(QueueAgent fullUpdate, QueueAgent val, int id)
        {
            // fullUpdate is reset to FullUpdate on every call, so only an explicit, differing
            // Action in val overrides it and sets its Id.
            fullUpdate.Action = ActionType.FullUpdate;
            // Lazy creation makes the Updated message exist only once some field differs, which is
            // how a null result signals no change.
            var lz = new Lazy<QueueAgent>(() => new QueueAgent { Action = ActionType.Updated, Id = id });
            if (val.Action.HasValue && !val.Action.Equals(fullUpdate.Action))
            {
                lz.Value.Action = val.Action;
                fullUpdate.Action = val.Action;
                fullUpdate.Id = id;
            }
            if (val.Number != null && !val.Number.Equals(fullUpdate.Number))
                fullUpdate.Number = lz.Value.Number = val.Number;
            if (val.FirstName != null && !val.FirstName.Equals(fullUpdate.FirstName))
                fullUpdate.FirstName = lz.Value.FirstName = val.FirstName;
            if (val.LastName != null && !val.LastName.Equals(fullUpdate.LastName))
                fullUpdate.LastName = lz.Value.LastName = val.LastName;

            // Nested Stat and ActiveCalls are diffed by their own CompareAndUpdate against the
            // copy in fullUpdate, which is created empty as a FullUpdate on first use.
            if (val.Stat != null)
            {
                fullUpdate.Stat = fullUpdate.Stat ?? new QueueAgentStat { Action = ActionType.FullUpdate };
                var like = val.Stat.CompareAndUpdate(fullUpdate.Stat);
                if (like != null)
                    lz.Value.Stat = like;
            }
            if (val.ActiveCalls != null)
            {
                fullUpdate.ActiveCalls = fullUpdate.ActiveCalls ?? new LocalConnections { Action = ActionType.FullUpdate };
                var like = val.ActiveCalls.CompareAndUpdate(fullUpdate.ActiveCalls);
                if (like != null)
                    lz.Value.ActiveCalls = like;
            }
            if (val.QueueStatus.HasValue && !val.QueueStatus.Equals(fullUpdate.QueueStatus))
                fullUpdate.QueueStatus = lz.Value.QueueStatus = val.QueueStatus;
            if (val.Available.HasValue && !val.Available.Equals(fullUpdate.Available))
                fullUpdate.Available = lz.Value.Available = val.Available;
            if (val.Priority.HasValue && !val.Priority.Equals(fullUpdate.Priority))
                fullUpdate.Priority = lz.Value.Priority = val.Priority;
            return lz.IsValueCreated ? lz.Value : null;
        }

        static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.QueueAgent");

        private ActionType? _Action;
        private int? _Id;
        private string _Number;
        private string _FirstName;
        private string _LastName;
        private QueueAgentStat _Stat;
        private LocalConnections _ActiveCalls;
        private bool? _QueueStatus;
        private bool? _Available;
        private int? _Priority;
        /// <summary>
        /// Holds protobuf fields this type does not know, so they survive a deserialize and
        /// serialize round trip.
        /// </summary>
        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

        /// <summary>
        /// Prints Id, Number (or ??? when null), the action and each active call for logs; any
        /// failure while formatting prints a fixed line instead of throwing.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            try
            {
                sb.AppendLine($"Agent.{Id}:{Number ?? "???"} - {Action}");
                if (ActiveCalls != null)
                {
                    sb.AppendLine("Agent Calls:");
                    foreach (var ac in ActiveCalls.Items)
                        sb.Append(ac.ToString());
                }
            }
            catch { sb.AppendLine("Failed to print"); }
            return sb.ToString();
        }
    }
}
