/*
 * Asks for web meeting details for an organizer's extension within a start and end time, and
 * answers with a list of RequestPutWebMeetingReports2 messages, one per record. The request's
 * three fields are optional on the wire, and the response list is allocated up front and filled as
 * it is decoded.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name = @"RequestGetMeetingDetails")]
  public class RequestGetMeetingDetails : global::ProtoBuf.IExtensible
  {
    private string _OrganizerExtension;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name = @"OrganizerExtension", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string OrganizerExtension
    {
      get {
        return _OrganizerExtension;
      }
      set {
        _OrganizerExtension = value;
      }
    }

    /// <summary>
    /// StartDate and EndDate are non-nullable DateTime values, so a request decoded without field 2
    /// or 3 holds DateTime.MinValue there rather than null. Nothing in this type checks that the
    /// start comes before the end.
    /// </summary>
    private System.DateTime _StartDate;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"StartDate", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public System.DateTime StartDate
    {
      get {
        return _StartDate;
      }
      set {
        _StartDate = value;
      }
    }

    private System.DateTime _EndDate;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"EndDate", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public System.DateTime EndDate
    {
      get {
        return _EndDate;
      }
      set {
        _EndDate = value;
      }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"Mode")]
    public Wm.Statistics.PortalConstants.WmHistoryTimeMode? Mode { get; set; }

    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"Time")]
    public DateTime Time { get; set; }

    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name = @"RecCount")]
    public int RecCount { get; set; }

    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name = @"RecOffset")]
    public long RecOffset { get; set; }

    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name = @"LastModified")]
    public System.DateTime? LastModified { get; set; }
  }

  [global::ProtoBuf.ProtoContract(Name = @"ResponseMeetingDetails")]
  public class ResponseMeetingDetails : global::ProtoBuf.IExtensible
  {

    /// <summary>
    /// Uses the RequestPutWebMeetingReports2 contract as its element type, so any change to that
    /// message's fields also changes this reply's wire shape.
    /// </summary>
    private readonly global::System.Collections.Generic.List<RequestPutWebMeetingReports2> _MeetingDetails = new global::System.Collections.Generic.List<RequestPutWebMeetingReports2>();
    [global::ProtoBuf.ProtoMember(1, Name = @"MeetingDetails", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<RequestPutWebMeetingReports2> MeetingDetails
    {
      get { return _MeetingDetails; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"LastModified")]
    public System.DateTime? LastModified { get; set; }

    [global::ProtoBuf.ProtoMember(3, Name = @"MeetingDetail")]
    public List<ResponseMeetingDetail> MeetingDetail { get; set; } = new List<ResponseMeetingDetail>();
  }
}
