/*
 * Defines a generic acknowledgement: a required Success flag plus optional error details, namely a
 * numeric code, an ErrorCodes value, a message, an exception type and message, a list of string
 * parameters and a custom-message flag. protobuf-net maps each member to its numbered field.
 * Optional members left null are omitted from the wire and stay null on the receiving side.
 * ToString builds a one-line text summary from part of these fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using System.ComponentModel;
namespace MyPhone.Notifications {
  [global::ProtoBuf.ProtoContractAttribute(Name=@"ResponseAcknowledge")]
  public class ResponseAcknowledge : global::ProtoBuf.IExtensible {
    /// <summary>
    /// Required, so false is still written.
    /// </summary>
    private bool? _Success;
    [global::ProtoBuf.ProtoMemberAttribute(1, IsRequired = true, Name=@"Success", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public bool? Success {
      get { return _Success; }
      set { _Success = value; }
    }
    /// <summary>
    /// A negative ErrorCode is accepted but costs ten bytes as a TwosComplement varint.
    /// </summary>
    private int? _ErrorCode = null;
    [global::ProtoBuf.ProtoMemberAttribute(2, IsRequired = false, Name=@"ErrorCode", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? ErrorCode {
      get { return _ErrorCode; }
      set { _ErrorCode = value; }
    }
    private string _Message = null;
    [global::ProtoBuf.ProtoMemberAttribute(3, IsRequired = false, Name=@"Message", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Message {
      get { return _Message; }
      set { _Message = value; }
    }
    private string _ExceptionType = null;
    [global::ProtoBuf.ProtoMemberAttribute(4, IsRequired = false, Name=@"ExceptionType", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string ExceptionType {
      get { return _ExceptionType; }
      set { _ExceptionType = value; }
    }
    private string _ExceptionMessage = null;
    [global::ProtoBuf.ProtoMemberAttribute(5, IsRequired = false, Name=@"ExceptionMessage", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string ExceptionMessage {
      get { return _ExceptionMessage; }
      set { _ExceptionMessage = value; }
    }
    /// <summary>
    /// ErrorType and ErrorCode are separate fields; nothing in this class keeps them consistent, so
    /// either may be set without the other.
    /// </summary>
    private ErrorCodes? _ErrorType = null;
    [global::ProtoBuf.ProtoMemberAttribute(6, IsRequired = false, Name=@"ErrorType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ErrorCodes? ErrorType {
      get { return _ErrorType; }
      set { _ErrorType = value; }
    }
    
    /// <summary>
    /// Never null; reading appends each received string in order, and an empty list writes nothing
    /// for tag 7.
    /// </summary>
    private readonly global::System.Collections.Generic.List<string> _Parameters = new global::System.Collections.Generic.List<string>();
    [global::ProtoBuf.ProtoMemberAttribute(7, Name=@"Parameters", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<string> Parameters {
      get { return _Parameters; }
    }
  
    private bool? _IsCustomMessage = null;
    [global::ProtoBuf.ProtoMemberAttribute(8, IsRequired = false, Name=@"IsCustomMessage", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? IsCustomMessage {
      get { return _IsCustomMessage; }
      set { _IsCustomMessage = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

    /// <summary>
    /// ExceptionType, ExceptionMessage and IsCustomMessage are left out of the text; a null
    /// ErrorType or ErrorCode prints as "null", but a null Success or Message prints as empty. For
    /// example, Success=false, ErrorCode=5, no ErrorType, Parameters a and b, and Message x give
    /// "ACK: Success=False, ErrorType=null, ErrorCode=5, Parameter=a, b, Message=x".
    /// </summary>
    public override string ToString()
    {
        return String.Format("ACK: Success={0}, ErrorType={1}, ErrorCode={2}, Parameter={3}, Message={4}",
            Success, 
            ErrorType.HasValue ? ErrorType.Value.ToString() : "null", 
            ErrorCode.HasValue ? ErrorCode.Value.ToString() : "null", 
            String.Join(", ", Parameters), Message);
    }
  }
  
}
