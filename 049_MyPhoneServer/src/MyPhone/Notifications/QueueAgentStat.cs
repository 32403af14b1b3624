/*
 * Does for one agent's queue counters what the queue-wide message does for the whole queue. The
 * Statistics constructor takes a full snapshot, and CompareAndUpdate copies a newer snapshot's
 * counters. SyncProps2 merges those counters into a stored full update and returns a delta of the
 * changed fields, or null when nothing differs. The stored instance is changed on every call, so
 * it must be kept and passed back each time for the deltas to stay relative to the last values
 * sent.
 */
using System.ComponentModel;

namespace MyPhone.Notifications
{
  using global::System;
  using global::System.Collections;
  using global::System.ComponentModel;
  using global::SOLLAVEX.Configuration;

  [ProtoBuf.ProtoContract(Name=@"QueueAgentStat")]
  public class QueueAgentStat : IExtensibleExtGeneric<QueueAgentStat>, IExtensibleExt, ProtoBuf.IExtensible
  {
    private ActionType? _Action;
    private string _TotalTimesDialed;
    private string _TotalTimesRefused;
    private string _TotalTimesCallExpired;
    private string _TotalCallsServiced;
    private string _TotalTalkTime;
    private string _TotalCallsEscalated;
    private string _TotalLoggedInTime;
    private string _LastLogInUtc;
    private string _LastLogOutUtc;
    /// <summary>
    /// Keeps unknown protobuf fields from a read so they can be written out again.
    /// </summary>
    private ProtoBuf.IExtension extensionObject;

        /// <summary>
        /// Reads nine counters, each by the name of its property, and marks the object as a full
        /// update; adding a counter means touching this constructor, CompareAndUpdate, SyncProps2
        /// and a new tagged property.
        /// </summary>
        public QueueAgentStat(Statistics s)
        {
          this.Action = ActionType.FullUpdate;
          this.TotalTimesDialed = s["TotalTimesDialed"];
          this.TotalTimesRefused = s["TotalTimesRefused"];
          this.TotalTimesCallExpired = s["TotalTimesCallExpired"];
          this.TotalCallsServiced = s["TotalCallsServiced"];
          this.TotalTalkTime = s["TotalTalkTime"];
          this.TotalCallsEscalated = s["TotalCallsEscalated"];
          this.TotalLoggedInTime = s["TotalLoggedInTime"];
          this.LastLogInUtc = s["LastLogInUtc"];
          this.LastLogOutUtc = s["LastLogOutUtc"];
        }

        /// <summary>
        /// fullUpdate is changed in place. Because Id always reads 0, the early return never fires,
        /// and because the copy's Action stays null, only counter values are compared.
        /// </summary>
        public QueueAgentStat CompareAndUpdate(QueueAgentStat fullUpdate)
        {
          if (!this.Id.HasValue)
          {
            return null;
          }
          // Copies counters only; Action and extension data are left out.
          QueueAgentStat queueAgentStat = new QueueAgentStat
          {
            TotalTimesDialed = this.TotalTimesDialed,
            TotalTimesRefused = this.TotalTimesRefused,
            TotalTimesCallExpired = this.TotalTimesCallExpired,
            TotalCallsServiced = this.TotalCallsServiced,
            TotalTalkTime = this.TotalTalkTime,
            TotalCallsEscalated = this.TotalCallsEscalated,
            TotalLoggedInTime = this.TotalLoggedInTime,
            LastLogInUtc = this.LastLogInUtc,
            LastLogOutUtc = this.LastLogOutUtc
          };
          return QueueAgentStat.SyncProps2(fullUpdate, queueAgentStat, this.Id.Value);
        }

    /// <summary>
    /// Always 0, ignores writes and has no tag, so it is not serialized to clients.
    /// </summary>
    public int? Id { get => 0; set { } }

    internal static QueueAgentStat SyncProps2(
      QueueAgentStat fullUpdate,
      QueueAgentStat val,
      int id)
    {
      // Reset so that the stored snapshot compares as a full update even if an earlier call copied
      // in another action.
      fullUpdate.Action = ActionType.FullUpdate;
      // Created only when some field differs, starting as Updated, so its existence at the end is
      // the change flag.
      Lazy<QueueAgentStat> queueAgentStat = new Lazy<QueueAgentStat>((Func<QueueAgentStat>) (() => new QueueAgentStat()
      {
        Action = ActionType.Updated,
        Id = id
      }));
      ActionType? action1 = val.Action;
      if (action1.HasValue)
      {
        action1 = val.Action;
        if (!action1.Equals(fullUpdate.Action))
        {
          queueAgentStat.Value.Action = val.Action;
          fullUpdate.Action = val.Action;
          fullUpdate.Id = id;
        }
      }
      // An incoming value that is non-null and differs by ordinal string comparison from the
      // stored one is written to both objects; a null incoming value leaves the stored one as it
      // is.
      if (val.TotalTimesDialed != null && !val.TotalTimesDialed.Equals(fullUpdate.TotalTimesDialed))
        queueAgentStat.Value.TotalTimesDialed = fullUpdate.TotalTimesDialed = val.TotalTimesDialed;
      if (val.TotalTimesRefused != null && !val.TotalTimesRefused.Equals(fullUpdate.TotalTimesRefused))
        queueAgentStat.Value.TotalTimesRefused = fullUpdate.TotalTimesRefused = val.TotalTimesRefused;
      if (val.TotalTimesCallExpired != null && !val.TotalTimesCallExpired.Equals(fullUpdate.TotalTimesCallExpired))
        queueAgentStat.Value.TotalTimesCallExpired = fullUpdate.TotalTimesCallExpired = val.TotalTimesCallExpired;
      if (val.TotalCallsServiced != null && !val.TotalCallsServiced.Equals(fullUpdate.TotalCallsServiced))
        queueAgentStat.Value.TotalCallsServiced = fullUpdate.TotalCallsServiced = val.TotalCallsServiced;
      if (val.TotalTalkTime != null && !val.TotalTalkTime.Equals(fullUpdate.TotalTalkTime))
        queueAgentStat.Value.TotalTalkTime = fullUpdate.TotalTalkTime = val.TotalTalkTime;
      if (val.TotalCallsEscalated != null && !val.TotalCallsEscalated.Equals(fullUpdate.TotalCallsEscalated))
        queueAgentStat.Value.TotalCallsEscalated = fullUpdate.TotalCallsEscalated = val.TotalCallsEscalated;
      if (val.TotalLoggedInTime != null && !val.TotalLoggedInTime.Equals(fullUpdate.TotalLoggedInTime))
        queueAgentStat.Value.TotalLoggedInTime = fullUpdate.TotalLoggedInTime = val.TotalLoggedInTime;
      // Timestamps are compared as text, so the same moment written in a different format still
      // counts as a change.
      if (val.LastLogInUtc != null && !val.LastLogInUtc.Equals(fullUpdate.LastLogInUtc))
        queueAgentStat.Value.LastLogInUtc = fullUpdate.LastLogInUtc = val.LastLogInUtc;
      if (val.LastLogOutUtc != null && !val.LastLogOutUtc.Equals(fullUpdate.LastLogOutUtc))
        queueAgentStat.Value.LastLogOutUtc = fullUpdate.LastLogOutUtc = val.LastLogOutUtc;
      // Null means no field changed; for example, stored TotalCallsServiced "12" and incoming
      // "12", with every other field equal or null, gives null.
      return queueAgentStat.IsValueCreated ? queueAgentStat.Value : (QueueAgentStat) null;
    }

    public QueueAgentStat()
    {
    }

    /// <summary>
    /// Tag 1, written as a varint.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get => this._Action;
      set => this._Action = value;
    }

    /// <summary>
    /// Field tags here run from 3 to 11, and changing any number breaks readers built for the old
    /// one; null values are left off the wire.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"TotalTimesDialed", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalTimesDialed { get => this._TotalTimesDialed; set => this._TotalTimesDialed = value; }

    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"TotalTimesRefused", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalTimesRefused { get => this._TotalTimesRefused; set => this._TotalTimesRefused = value; }

    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"TotalTimesCallExpired", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalTimesCallExpired { get => this._TotalTimesCallExpired; set => this._TotalTimesCallExpired = value; }

    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"TotalCallsServiced", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalCallsServiced { get => this._TotalCallsServiced; set => this._TotalCallsServiced = value; }

    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"TotalTalkTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalTalkTime { get => this._TotalTalkTime; set => this._TotalTalkTime = value; }

    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"TotalCallsEscalated", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalCallsEscalated { get => this._TotalCallsEscalated; set => this._TotalCallsEscalated = value; }

    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"TotalLoggedInTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string TotalLoggedInTime { get => this._TotalLoggedInTime; set => this._TotalLoggedInTime = value; }

    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"LastLogInUtc", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string LastLogInUtc { get => this._LastLogInUtc; set => this._LastLogInUtc = value; }

    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name=@"LastLogOutUtc", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [DefaultValue(null)]
    public string LastLogOutUtc { get => this._LastLogOutUtc; set => this._LastLogOutUtc = value; }

    /// <summary>
    /// protobuf-net calls this to reach the extension store, which is created only when asked for.
    /// </summary>
    ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
    {
      return ProtoBuf.Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
    }
  }
}
