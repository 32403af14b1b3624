/*
 * Defines two contact lookups against the customer database. In the paged listing,
 * RequestGetCrmContacts names a page number and size, and ResponseCrmContacts returns the same two
 * values with that page's Contact entries. In the free-text search, RequestSearchCrmContacts sends
 * the input string with an optional cap, and ResponseSearchCrmContacts returns the matches. Each
 * response's Entries list is created once and filled during decoding, so it is empty rather than
 * null when no entries are sent.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name = @"RequestGetCrmContacts")]
  public class RequestGetCrmContacts : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// PageNumber and PageSize are both optional int? fields. This type does not say whether pages
    /// count from zero or from one, and it does not check for zero or negative sizes.
    /// </summary>
    private int? _PageNumber;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name = @"PageNumber", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? PageNumber
    {
      get {
        return _PageNumber;
      }
      set {
        _PageNumber = value;
      }
    }

    private int? _PageSize;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"PageSize", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? PageSize
    {
      get {
        return _PageSize;
      }
      set {
        _PageSize = value;
      }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name = @"ResponseCrmContacts")]
  public class ResponseCrmContacts : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Fields 1 and 2 use the same numbers and encoding as in the request, so the reply can state
    /// which page and size its entries belong to. Nothing here ties Entries.Count to PageSize.
    /// </summary>
    private int? _PageNumber;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name = @"PageNumber", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? PageNumber
    {
      get {
        return _PageNumber;
      }
      set {
        _PageNumber = value;
      }
    }

    private int? _PageSize;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"PageSize", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? PageSize
    {
      get {
        return _PageSize;
      }
      set {
        _PageSize = value;
      }
    }

    /// <summary>
    /// Entries is field 3, after the paging fields; protobuf-net reads fields in any order, so
    /// their placement in the class does not affect decoding.
    /// </summary>
    private readonly global::System.Collections.Generic.List<Contact> _Entries = new global::System.Collections.Generic.List<Contact>();
    [global::ProtoBuf.ProtoMember(3, Name = @"Entries", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<Contact> Entries
    {
      get { return _Entries; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name = @"RequestSearchCrmContacts")]
  public class RequestSearchCrmContacts : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// InputString is sent as given: an empty string is written while null is left off, so the
    /// receiver sees the two as different values.
    /// </summary>
    private string _InputString;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name = @"InputString", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string InputString
    {
      get {
        return _InputString;
      }
      set {
        _InputString = value;
      }
    }

    /// <summary>
    /// MaxContactCount is an optional cap; null omits field 2, and this type applies no range check
    /// to the value.
    /// </summary>
    private int? _MaxContactCount;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"MaxContactCount", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? MaxContactCount
    {
      get {
        return _MaxContactCount;
      }
      set {
        _MaxContactCount = value;
      }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name = @"ResponseSearchCrmContacts")]
  public class ResponseSearchCrmContacts : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Search results are field 1 here rather than field 3 as in ResponseCrmContacts, because each
    /// message numbers its own fields.
    /// </summary>
    private readonly global::System.Collections.Generic.List<Contact> _Entries = new global::System.Collections.Generic.List<Contact>();
    [global::ProtoBuf.ProtoMember(1, Name = @"Entries", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<Contact> Entries
    {
      get { return _Entries; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

}
