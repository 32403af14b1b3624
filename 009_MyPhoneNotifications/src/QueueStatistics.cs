/*
 * Reports one call queue's statistics as a protobuf-net message. Action, at tag 1, is the only
 * required member and the only one that is not a string. Every count and time after it, tags 4 to
 * 26, travels as an optional string that is null when not sent. Numbers therefore reach the client
 * as text: a total of 12 arrives as "12" and must be parsed before any arithmetic. Unknown fields
 * are kept in the extension object and written back when the message is serialised.
 */
using System;
using ProtoBuf;
using System.ComponentModel;

namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"QueueStatistics")]
  public class QueueStatistics : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// IsRequired = true makes protobuf-net write tag 1 even when Action holds the enum's default
    /// value, instead of skipping it. TwosComplement writes the enum's underlying number as a
    /// varint.
    /// </summary>
    private ActionType? _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    /// <summary>
    /// No member uses tags 2 and 3, so such fields from a peer go to the extension object; the
    /// current counts start at tag 4.
    /// </summary>
    private string _CurCallsWaiting;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"CurCallsWaiting", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string CurCallsWaiting
    {
      get { return _CurCallsWaiting; }
      set { _CurCallsWaiting = value; }
    }

    private string _CurCallsPolling;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"CurCallsPolling", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string CurCallsPolling
    {
      get { return _CurCallsPolling; }
      set { _CurCallsPolling = value; }
    }

    private string _CurCallsRepolling;
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"CurCallsRepolling", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string CurCallsRepolling
    {
      get { return _CurCallsRepolling; }
      set { _CurCallsRepolling = value; }
    }

    private string _CurCallsServicing;
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"CurCallsServicing", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string CurCallsServicing
    {
      get { return _CurCallsServicing; }
      set { _CurCallsServicing = value; }
    }

    /// <summary>
    /// The Total fields are separate strings, and the message does not keep them consistent. For
    /// example, TotalCallsServiced is not checked against TotalCallsIn, so a client that compares
    /// or sums them must handle null and non-numeric text.
    /// </summary>
    private string _TotalCallsIn;
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"TotalCallsIn", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalCallsIn
    {
      get { return _TotalCallsIn; }
      set { _TotalCallsIn = value; }
    }

    private string _TotalCallsServiced;
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"TotalCallsServiced", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalCallsServiced
    {
      get { return _TotalCallsServiced; }
      set { _TotalCallsServiced = value; }
    }

    /// <summary>
    /// TotalCallsDroppedInWait (tag 10), TotalCallsDroppedInPoll (tag 11) and TotalCallsAbandoned
    /// (tag 26) are three separate fields; none is computed from the others here.
    /// </summary>
    private string _TotalCallsDroppedInWait;
    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"TotalCallsDroppedInWait", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalCallsDroppedInWait
    {
      get { return _TotalCallsDroppedInWait; }
      set { _TotalCallsDroppedInWait = value; }
    }

    private string _TotalCallsDroppedInPoll;
    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name=@"TotalCallsDroppedInPoll", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalCallsDroppedInPoll
    {
      get { return _TotalCallsDroppedInPoll; }
      set { _TotalCallsDroppedInPoll = value; }
    }

    /// <summary>
    /// TotalAgentsDialed, TotalAgentsRefused and TotalAgentCallsExpired are sent independently; no
    /// relation between them is enforced here.
    /// </summary>
    private string _TotalAgentsDialed;
    [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name=@"TotalAgentsDialed", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalAgentsDialed
    {
      get { return _TotalAgentsDialed; }
      set { _TotalAgentsDialed = value; }
    }

    private string _TotalAgentsRefused;
    [global::ProtoBuf.ProtoMember(13, IsRequired = false, Name=@"TotalAgentsRefused", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalAgentsRefused
    {
      get { return _TotalAgentsRefused; }
      set { _TotalAgentsRefused = value; }
    }

    private string _TotalAgentCallsExpired;
    [global::ProtoBuf.ProtoMember(14, IsRequired = false, Name=@"TotalAgentCallsExpired", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalAgentCallsExpired
    {
      get { return _TotalAgentCallsExpired; }
      set { _TotalAgentCallsExpired = value; }
    }

    private string _TotalCallsReachedMaxTime;
    [global::ProtoBuf.ProtoMember(15, IsRequired = false, Name=@"TotalCallsReachedMaxTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalCallsReachedMaxTime
    {
      get { return _TotalCallsReachedMaxTime; }
      set { _TotalCallsReachedMaxTime = value; }
    }

    private string _TotalUserRequestedEnd;
    [global::ProtoBuf.ProtoMember(16, IsRequired = false, Name=@"TotalUserRequestedEnd", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalUserRequestedEnd
    {
      get { return _TotalUserRequestedEnd; }
      set { _TotalUserRequestedEnd = value; }
    }

    private string _TotalNoAgentsEnded;
    [global::ProtoBuf.ProtoMember(17, IsRequired = false, Name=@"TotalNoAgentsEnded", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalNoAgentsEnded
    {
      get { return _TotalNoAgentsEnded; }
      set { _TotalNoAgentsEnded = value; }
    }

    private string _TotalTransfersFailed;
    [global::ProtoBuf.ProtoMember(18, IsRequired = false, Name=@"TotalTransfersFailed", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalTransfersFailed
    {
      get { return _TotalTransfersFailed; }
      set { _TotalTransfersFailed = value; }
    }

    /// <summary>
    /// The three callback counts (tags 19 to 21) are independent. Nothing here requires
    /// TotalCallbacksServiced plus TotalCallbacksFailed to equal TotalCallbacksRequested.
    /// </summary>
    private string _TotalCallbacksRequested;
    [global::ProtoBuf.ProtoMember(19, IsRequired = false, Name=@"TotalCallbacksRequested", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalCallbacksRequested
    {
      get { return _TotalCallbacksRequested; }
      set { _TotalCallbacksRequested = value; }
    }

    private string _TotalCallbacksServiced;
    [global::ProtoBuf.ProtoMember(20, IsRequired = false, Name=@"TotalCallbacksServiced", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalCallbacksServiced
    {
      get { return _TotalCallbacksServiced; }
      set { _TotalCallbacksServiced = value; }
    }

    private string _TotalCallbacksFailed;
    [global::ProtoBuf.ProtoMember(21, IsRequired = false, Name=@"TotalCallbacksFailed", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalCallbacksFailed
    {
      get { return _TotalCallbacksFailed; }
      set { _TotalCallbacksFailed = value; }
    }

    /// <summary>
    /// Times are strings too, and this class does not define their unit or format.
    /// LongestWaitingTime is a separate value, not derived from TotalWaitingTime.
    /// </summary>
    private string _TotalWaitingTime;
    [global::ProtoBuf.ProtoMember(22, IsRequired = false, Name=@"TotalWaitingTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalWaitingTime
    {
      get { return _TotalWaitingTime; }
      set { _TotalWaitingTime = value; }
    }

    private string _TotalServicingTime;
    [global::ProtoBuf.ProtoMember(23, IsRequired = false, Name=@"TotalServicingTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalServicingTime
    {
      get { return _TotalServicingTime; }
      set { _TotalServicingTime = value; }
    }

    private string _LongestWaitingTime;
    [global::ProtoBuf.ProtoMember(24, IsRequired = false, Name=@"LongestWaitingTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string LongestWaitingTime
    {
      get { return _LongestWaitingTime; }
      set { _LongestWaitingTime = value; }
    }

    private string _TotalCallsEscalated;
    [global::ProtoBuf.ProtoMember(25, IsRequired = false, Name=@"TotalCallsEscalated", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalCallsEscalated
    {
      get { return _TotalCallsEscalated; }
      set { _TotalCallsEscalated = value; }
    }

    /// <summary>
    /// Highest tag in the class. A new statistic needs an unused tag number, because a reused one
    /// would make a peer that still has the old contract read the new value as the old field.
    /// </summary>
    private string _TotalCallsAbandoned;
    [global::ProtoBuf.ProtoMember(26, IsRequired = false, Name=@"TotalCallsAbandoned", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TotalCallsAbandoned
    {
      get { return _TotalCallsAbandoned; }
      set { _TotalCallsAbandoned = value; }
    }

    /// <summary>
    /// protobuf-net calls this with createIfMissing true when it meets a field with no matching
    /// member, so extensionObject stays null until such a field is read or an extension is added.
    /// </summary>
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
    {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
    private global::ProtoBuf.IExtension extensionObject;
  }

}
