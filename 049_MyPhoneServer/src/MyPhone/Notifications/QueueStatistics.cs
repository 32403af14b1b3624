/*
 * Holds one snapshot of a call queue's counters as strings and turns successive snapshots into
 * small delta messages. The Statistics constructor copies every counter and marks the object as a
 * full update. CompareAndUpdate copies the counters of a newer snapshot into a fresh object and
 * hands it to SyncProps2 along with a stored full-update instance. SyncProps2 writes each changed,
 * non-null counter into that stored instance and into a lazily built delta. The stored instance
 * therefore holds the latest values, and the delta holds only what moved since the previous call.
 */
using System.ComponentModel;

namespace MyPhone.Notifications
{
  using global::System;
  using global::System.Collections;
  using global::System.ComponentModel;
  using global::SOLLAVEX.Configuration;

  [ProtoBuf.ProtoContract(Name=@"QueueStatistics")]
  public class QueueStatistics : IExtensibleExt, IExtensibleExtGeneric<QueueStatistics>, ProtoBuf.IExtensible
  {
    /// <summary>
    /// Nullable so that a message can leave the action unset; SyncProps2 treats a null action on
    /// the incoming snapshot as no action change.
    /// </summary>
    private ActionType? _Action;
    private string _CurCallsWaiting;
    private string _CurCallsPolling;
    private string _CurCallsRepolling;
    private string _CurCallsServicing;
    private string _TotalCallsIn;
    private string _TotalCallsServiced;
    private string _TotalCallsDroppedInWait;
    private string _TotalCallsDroppedInPoll;
    private string _TotalAgentsDialed;
    private string _TotalAgentsRefused;
    private string _TotalAgentCallsExpired;
    private string _TotalCallsReachedMaxTime;
    private string _TotalUserRequestedEnd;
    private string _TotalNoAgentsEnded;
    private string _TotalTransfersFailed;
    private string _TotalCallbacksRequested;
    private string _TotalCallbacksServiced;
    private string _TotalCallbacksFailed;
    private string _TotalWaitingTime;
    private string _TotalServicingTime;
    private string _LongestWaitingTime;
    private string _TotalCallsEscalated;
    private string _TotalCallsAbandoned;
    /// <summary>
    /// Store for fields that protobuf-net reads but this contract does not declare;
    /// GetExtensionObject creates it on demand so unknown tags survive a read followed by a write.
    /// </summary>
    private ProtoBuf.IExtension extensionObject;

    /// <summary>
    /// Reads each counter by a key that matches its property name. A new counter needs a property
    /// with a tag, a line here, a copy in CompareAndUpdate and a comparison in SyncProps2, or it
    /// never reaches clients.
    /// </summary>
    public QueueStatistics(Statistics s)
    {
      // A freshly built snapshot is always a full update; CompareAndUpdate copies counters only,
      // so this value is not what SyncProps2 compares against.
      this.Action = ActionType.FullUpdate;
      this.CurCallsWaiting = s["CurCallsWaiting"];
      this.CurCallsPolling = s["CurCallsPolling"];
      this.CurCallsRepolling = s["CurCallsRepolling"];
      this.CurCallsServicing = s["CurCallsServicing"];
      this.TotalCallsIn = s["TotalCallsIn"];
      this.TotalCallsServiced = s["TotalCallsServiced"];
      this.TotalCallsAbandoned = s["TotalCallsAbandoned"];
      this.TotalCallsDroppedInWait = s["TotalCallsDroppedInWait"];
      this.TotalCallsDroppedInPoll = s["TotalCallsDroppedInPoll"];
      this.TotalAgentsDialed = s["TotalAgentsDialed"];
      this.TotalAgentsRefused = s["TotalAgentsRefused"];
      this.TotalAgentCallsExpired = s["TotalAgentCallsExpired"];
      this.TotalCallsReachedMaxTime = s["TotalCallsReachedMaxTime"];
      this.TotalUserRequestedEnd = s["TotalUserRequestedEnd"];
      this.TotalNoAgentsEnded = s["TotalNoAgentsEnded"];
      this.TotalTransfersFailed = s["TotalTransfersFailed"];
      this.TotalCallbacksRequested = s["TotalCallbacksRequested"];
      this.TotalCallbacksServiced = s["TotalCallbacksServiced"];
      this.TotalCallbacksFailed = s["TotalCallbacksFailed"];
      this.TotalWaitingTime = s["TotalWaitingTime"];
      this.TotalServicingTime = s["TotalServicingTime"];
      this.LongestWaitingTime = s["LongestWaitingTime"];
      this.TotalCallsEscalated = s["TotalCallsEscalated"];
    }

    /// <summary>
    /// Builds the delta from this snapshot to the stored fullUpdate. The counters are copied into a
    /// new object whose Action stays null, so SyncProps2 compares values only and skips its action
    /// check. fullUpdate is changed in place and must not be null; the result is null when no
    /// counter differs.
    /// </summary>
    public QueueStatistics CompareAndUpdate(QueueStatistics fullUpdate)
    {
      // Id always reads 0, so this guard never returns null and the id passed on is always 0.
      if (!this.Id.HasValue)
      {
        return null;
      }
      // The copy leaves out Action, which stays null from the parameterless constructor, and any
      // extension data; the field order here has no effect because SyncProps2 compares each
      // property by name.
      QueueStatistics queueStatistics = new QueueStatistics
      {
        CurCallsWaiting = this.CurCallsWaiting,
        CurCallsPolling = this.CurCallsPolling,
        CurCallsRepolling = this.CurCallsRepolling,
        CurCallsServicing = this.CurCallsServicing,
        TotalCallsIn = this.TotalCallsIn,
        TotalCallsServiced = this.TotalCallsServiced,
        TotalCallsAbandoned = this.TotalCallsAbandoned,
        TotalCallsDroppedInWait = this.TotalCallsDroppedInWait,
        TotalCallsDroppedInPoll = this.TotalCallsDroppedInPoll,
        TotalAgentsDialed = this.TotalAgentsDialed,
        TotalAgentsRefused = this.TotalAgentsRefused,
        TotalAgentCallsExpired = this.TotalAgentCallsExpired,
        TotalCallsReachedMaxTime = this.TotalCallsReachedMaxTime,
        TotalUserRequestedEnd = this.TotalUserRequestedEnd,
        TotalNoAgentsEnded = this.TotalNoAgentsEnded,
        TotalTransfersFailed = this.TotalTransfersFailed,
        TotalCallbacksRequested = this.TotalCallbacksRequested,
        TotalCallbacksServiced = this.TotalCallbacksServiced,
        TotalCallbacksFailed = this.TotalCallbacksFailed,
        TotalWaitingTime = this.TotalWaitingTime,
        TotalServicingTime = this.TotalServicingTime,
        LongestWaitingTime = this.LongestWaitingTime,
        TotalCallsEscalated = this.TotalCallsEscalated
      };
      // The copy is passed as the incoming values, and this object itself is left unchanged.
      return QueueStatistics.SyncProps2(fullUpdate, queueStatistics, this.Id.Value);
    }

    /// <summary>
    /// Reads always return 0 and writes are discarded, so the Id assignments in SyncProps2 keep
    /// nothing. It has no protobuf tag and so is not serialized.
    /// </summary>
    public int? Id { get => 0; set { } }

    /// <summary>
    /// Merges val into fullUpdate field by field and returns a delta of what changed, or null. A
    /// field counts as changed only when val's value is non-null and not ordinally equal to
    /// fullUpdate's, and both objects then get the new string, so a null in val never clears a
    /// stored value. For example, stored CurCallsWaiting "3" and incoming "4" give a delta with
    /// CurCallsWaiting "4" and Action Updated, and the stored copy becomes "4". Calling again with
    /// "4" returns null.
    /// </summary>
    internal static QueueStatistics SyncProps2(
      QueueStatistics fullUpdate,
      QueueStatistics val,
      int id)
    {
      // Reset before comparing so that an action copied in on an earlier call does not stay on the
      // stored snapshot, and so that the check below compares against FullUpdate.
      fullUpdate.Action = ActionType.FullUpdate;
      // The delta is created only on the first access to Value, so IsValueCreated at the end tells
      // whether any branch found a change; it starts as Updated, and an action change below
      // overwrites that.
      Lazy<QueueStatistics> queueStatistics = new Lazy<QueueStatistics>((Func<QueueStatistics>) (() => new QueueStatistics()
      {
        Action = ActionType.Updated,
        Id = id
      }));
      // An incoming action that differs from FullUpdate is itself a change and goes into both the
      // delta and the stored snapshot. Through CompareAndUpdate val.Action is always null, so this
      // branch is skipped.
      ActionType? action1 = val.Action;
      if (action1.HasValue)
      {
        action1 = val.Action;
        // Nullable Equals compares the enum values, so an incoming FullUpdate produces no delta by
        // itself.
        if (!action1.Equals(fullUpdate.Action))
        {
          queueStatistics.Value.Action = val.Action;
          fullUpdate.Action = val.Action;
          fullUpdate.Id = id;
        }
      }
      // Equals is called on val's string, so the null check must come first. A null stored value
      // against a non-null incoming one counts as a change, and the chained assignment puts the
      // same string into the delta and the stored snapshot.
      if (val.CurCallsWaiting != null && !val.CurCallsWaiting.Equals(fullUpdate.CurCallsWaiting))
        queueStatistics.Value.CurCallsWaiting = fullUpdate.CurCallsWaiting = val.CurCallsWaiting;
      if (val.CurCallsPolling != null && !val.CurCallsPolling.Equals(fullUpdate.CurCallsPolling))
        queueStatistics.Value.CurCallsPolling = fullUpdate.CurCallsPolling = val.CurCallsPolling;
      if (val.CurCallsRepolling != null && !val.CurCallsRepolling.Equals(fullUpdate.CurCallsRepolling))
        queueStatistics.Value.CurCallsRepolling = fullUpdate.CurCallsRepolling = val.CurCallsRepolling;
      if (val.CurCallsServicing != null && !val.CurCallsServicing.Equals(fullUpdate.CurCallsServicing))
        queueStatistics.Value.CurCallsServicing = fullUpdate.CurCallsServicing = val.CurCallsServicing;
      if (val.TotalCallsIn != null && !val.TotalCallsIn.Equals(fullUpdate.TotalCallsIn))
        queueStatistics.Value.TotalCallsIn = fullUpdate.TotalCallsIn = val.TotalCallsIn;
      if (val.TotalCallsServiced != null && !val.TotalCallsServiced.Equals(fullUpdate.TotalCallsServiced))
        queueStatistics.Value.TotalCallsServiced = fullUpdate.TotalCallsServiced = val.TotalCallsServiced;
      if (val.TotalCallsDroppedInWait != null && !val.TotalCallsDroppedInWait.Equals(fullUpdate.TotalCallsDroppedInWait))
        queueStatistics.Value.TotalCallsDroppedInWait = fullUpdate.TotalCallsDroppedInWait = val.TotalCallsDroppedInWait;
      if (val.TotalCallsDroppedInPoll != null && !val.TotalCallsDroppedInPoll.Equals(fullUpdate.TotalCallsDroppedInPoll))
        queueStatistics.Value.TotalCallsDroppedInPoll = fullUpdate.TotalCallsDroppedInPoll = val.TotalCallsDroppedInPoll;
      if (val.TotalAgentsDialed != null && !val.TotalAgentsDialed.Equals(fullUpdate.TotalAgentsDialed))
        queueStatistics.Value.TotalAgentsDialed = fullUpdate.TotalAgentsDialed = val.TotalAgentsDialed;
      if (val.TotalAgentsRefused != null && !val.TotalAgentsRefused.Equals(fullUpdate.TotalAgentsRefused))
        queueStatistics.Value.TotalAgentsRefused = fullUpdate.TotalAgentsRefused = val.TotalAgentsRefused;
      if (val.TotalAgentCallsExpired != null && !val.TotalAgentCallsExpired.Equals(fullUpdate.TotalAgentCallsExpired))
        queueStatistics.Value.TotalAgentCallsExpired = fullUpdate.TotalAgentCallsExpired = val.TotalAgentCallsExpired;
      if (val.TotalCallsReachedMaxTime != null && !val.TotalCallsReachedMaxTime.Equals(fullUpdate.TotalCallsReachedMaxTime))
        queueStatistics.Value.TotalCallsReachedMaxTime = fullUpdate.TotalCallsReachedMaxTime = val.TotalCallsReachedMaxTime;
      if (val.TotalUserRequestedEnd != null && !val.TotalUserRequestedEnd.Equals(fullUpdate.TotalUserRequestedEnd))
        queueStatistics.Value.TotalUserRequestedEnd = fullUpdate.TotalUserRequestedEnd = val.TotalUserRequestedEnd;
      if (val.TotalNoAgentsEnded != null && !val.TotalNoAgentsEnded.Equals(fullUpdate.TotalNoAgentsEnded))
        queueStatistics.Value.TotalNoAgentsEnded = fullUpdate.TotalNoAgentsEnded = val.TotalNoAgentsEnded;
      if (val.TotalTransfersFailed != null && !val.TotalTransfersFailed.Equals(fullUpdate.TotalTransfersFailed))
        queueStatistics.Value.TotalTransfersFailed = fullUpdate.TotalTransfersFailed = val.TotalTransfersFailed;
      if (val.TotalCallbacksRequested != null && !val.TotalCallbacksRequested.Equals(fullUpdate.TotalCallbacksRequested))
        queueStatistics.Value.TotalCallbacksRequested = fullUpdate.TotalCallbacksRequested = val.TotalCallbacksRequested;
      if (val.TotalCallbacksServiced != null && !val.TotalCallbacksServiced.Equals(fullUpdate.TotalCallbacksServiced))
        queueStatistics.Value.TotalCallbacksServiced = fullUpdate.TotalCallbacksServiced = val.TotalCallbacksServiced;
      if (val.TotalCallbacksFailed != null && !val.TotalCallbacksFailed.Equals(fullUpdate.TotalCallbacksFailed))
        queueStatistics.Value.TotalCallbacksFailed = fullUpdate.TotalCallbacksFailed = val.TotalCallbacksFailed;
      if (val.TotalWaitingTime != null && !val.TotalWaitingTime.Equals(fullUpdate.TotalWaitingTime))
        queueStatistics.Value.TotalWaitingTime = fullUpdate.TotalWaitingTime = val.TotalWaitingTime;
      if (val.TotalServicingTime != null && !val.TotalServicingTime.Equals(fullUpdate.TotalServicingTime))
        queueStatistics.Value.TotalServicingTime = fullUpdate.TotalServicingTime = val.TotalServicingTime;
      if (val.LongestWaitingTime != null && !val.LongestWaitingTime.Equals(fullUpdate.LongestWaitingTime))
        queueStatistics.Value.LongestWaitingTime = fullUpdate.LongestWaitingTime = val.LongestWaitingTime;
      if (val.TotalCallsEscalated != null && !val.TotalCallsEscalated.Equals(fullUpdate.TotalCallsEscalated))
        queueStatistics.Value.TotalCallsEscalated = fullUpdate.TotalCallsEscalated = val.TotalCallsEscalated;
      if (val.TotalCallsAbandoned != null && !val.TotalCallsAbandoned.Equals(fullUpdate.TotalCallsAbandoned))
        queueStatistics.Value.TotalCallsAbandoned = fullUpdate.TotalCallsAbandoned = val.TotalCallsAbandoned;
      // Null tells the caller there is nothing to send; otherwise the delta has only the changed
      // fields set and every other field null.
      return queueStatistics.IsValueCreated ? queueStatistics.Value : (QueueStatistics) null;
    }

    /// <summary>
    /// Leaves every field null, including Action; it builds deltas and the copies in
    /// CompareAndUpdate, and protobuf-net uses it when reading.
    /// </summary>
    public QueueStatistics()
    {
    }

    /// <summary>
    /// Tag 1 on the wire, and TwosComplement writes the enum as a plain varint. Renumbering any tag
    /// breaks readers built for the old numbers.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get => this._Action;
      set => this._Action = value;
    }

    /// <summary>
    /// DefaultValue(null) with IsRequired false lets protobuf-net omit null strings, so a delta
    /// carries only the counters SyncProps2 set.
    /// </summary>
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"CurCallsWaiting", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string CurCallsWaiting { get => this._CurCallsWaiting; set => this._CurCallsWaiting = value; }

    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"CurCallsPolling", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string CurCallsPolling { get => this._CurCallsPolling; set => this._CurCallsPolling = value; }

    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"CurCallsRepolling", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string CurCallsRepolling { get => this._CurCallsRepolling; set => this._CurCallsRepolling = value; }

    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"CurCallsServicing", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string CurCallsServicing { get => this._CurCallsServicing; set => this._CurCallsServicing = value; }

    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"TotalCallsIn", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalCallsIn { get => this._TotalCallsIn; set => this._TotalCallsIn = value; }

    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"TotalCallsServiced", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalCallsServiced { get => this._TotalCallsServiced; set => this._TotalCallsServiced = value; }

    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"TotalCallsDroppedInWait", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalCallsDroppedInWait { get => this._TotalCallsDroppedInWait; set => this._TotalCallsDroppedInWait = value; }

    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name=@"TotalCallsDroppedInPoll", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalCallsDroppedInPoll { get => this._TotalCallsDroppedInPoll; set => this._TotalCallsDroppedInPoll = value; }

    [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name=@"TotalAgentsDialed", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalAgentsDialed { get => this._TotalAgentsDialed; set => this._TotalAgentsDialed = value; }

    [global::ProtoBuf.ProtoMember(13, IsRequired = false, Name=@"TotalAgentsRefused", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalAgentsRefused { get => this._TotalAgentsRefused; set => this._TotalAgentsRefused = value; }

    [global::ProtoBuf.ProtoMember(14, IsRequired = false, Name=@"TotalAgentCallsExpired", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalAgentCallsExpired { get => this._TotalAgentCallsExpired; set => this._TotalAgentCallsExpired = value; }

    [global::ProtoBuf.ProtoMember(15, IsRequired = false, Name=@"TotalCallsReachedMaxTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalCallsReachedMaxTime { get => this._TotalCallsReachedMaxTime; set => this._TotalCallsReachedMaxTime = value; }

    [global::ProtoBuf.ProtoMember(16, IsRequired = false, Name=@"TotalUserRequestedEnd", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalUserRequestedEnd { get => this._TotalUserRequestedEnd; set => this._TotalUserRequestedEnd = value; }

    [global::ProtoBuf.ProtoMember(17, IsRequired = false, Name=@"TotalNoAgentsEnded", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalNoAgentsEnded { get => this._TotalNoAgentsEnded; set => this._TotalNoAgentsEnded = value; }

    [global::ProtoBuf.ProtoMember(18, IsRequired = false, Name=@"TotalTransfersFailed", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalTransfersFailed { get => this._TotalTransfersFailed; set => this._TotalTransfersFailed = value; }

    [global::ProtoBuf.ProtoMember(19, IsRequired = false, Name=@"TotalCallbacksRequested", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalCallbacksRequested { get => this._TotalCallbacksRequested; set => this._TotalCallbacksRequested = value; }

    [global::ProtoBuf.ProtoMember(20, IsRequired = false, Name=@"TotalCallbacksServiced", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalCallbacksServiced { get => this._TotalCallbacksServiced; set => this._TotalCallbacksServiced = value; }

    [global::ProtoBuf.ProtoMember(21, IsRequired = false, Name=@"TotalCallbacksFailed", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalCallbacksFailed { get => this._TotalCallbacksFailed; set => this._TotalCallbacksFailed = value; }

    [global::ProtoBuf.ProtoMember(22, IsRequired = false, Name=@"TotalWaitingTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalWaitingTime { get => this._TotalWaitingTime; set => this._TotalWaitingTime = value; }

    [global::ProtoBuf.ProtoMember(23, IsRequired = false, Name=@"TotalServicingTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalServicingTime { get => this._TotalServicingTime; set => this._TotalServicingTime = value; }

    [global::ProtoBuf.ProtoMember(24, IsRequired = false, Name=@"LongestWaitingTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string LongestWaitingTime { get => this._LongestWaitingTime; set => this._LongestWaitingTime = value; }

    [global::ProtoBuf.ProtoMember(25, IsRequired = false, Name=@"TotalCallsEscalated", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalCallsEscalated { get => this._TotalCallsEscalated; set => this._TotalCallsEscalated = value; }

    [global::ProtoBuf.ProtoMember(26, IsRequired = false, Name=@"TotalCallsAbandoned", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalCallsAbandoned { get => this._TotalCallsAbandoned; set => this._TotalCallsAbandoned = value; }

    /// <summary>
    /// Gives protobuf-net the extension store and creates it only when createIfMissing is true,
    /// which is how unknown fields from a read are kept.
    /// </summary>
    ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
    {
      return ProtoBuf.Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
    }
  }
}
