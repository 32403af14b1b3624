/*
 * Defines the request and response messages for reading and editing chat reply templates, their
 * categories and their languages. A client asks for categories by owner, for the language list
 * with an empty request, and for templates with optional category and language ids; the responses
 * return lists of ChatTemplateCategory, ChatTemplateLanguage and ChatTemplate. Changes go the
 * other way as RequestUpdateCategory or RequestUpdateChatTemplate, each pairing a required
 * ActionType with the item it applies to, and RequestBulkUpdateCategory batches several category
 * updates in one message. All types keep unknown fields through IExtensible, so a newer peer's
 * additions survive a round trip.
 */
namespace MyPhone.Notifications
{

  /// <summary>
  /// OwnerDn is the only field; when it is left null it is not written, and the message then
  /// carries no fields at all.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name = @"RequestGetChatTemplateCategories")]
  public class RequestGetChatTemplateCategories : global::ProtoBuf.IExtensible
  {

    private string _OwnerDn;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name = @"OwnerDn", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string OwnerDn
    {
      get {
        return _OwnerDn;
      }
      set {
        _OwnerDn = value;
      }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name = @"ResponseGetChatTemplateCategories")]
  public class ResponseGetChatTemplateCategories : global::ProtoBuf.IExtensible
  {

    /// <summary>
    /// Read-only and allocated up front, so decoding adds into it and callers never see null; an
    /// empty reply and an absent field 1 decode the same way.
    /// </summary>
    private readonly global::System.Collections.Generic.List<ChatTemplateCategory> _Categories = new global::System.Collections.Generic.List<ChatTemplateCategory>();

    [global::ProtoBuf.ProtoMember(1, Name = @"Categories", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<ChatTemplateCategory> Categories
    {
      get { return _Categories; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  /// <summary>
  /// One category record, used both in the list reply and inside RequestUpdateCategory. All four
  /// fields are optional, so an update can carry only the fields it sets.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name = @"ChatTemplateCategory")]
  public class ChatTemplateCategory : global::ProtoBuf.IExtensible
  {

    /// <summary>
    /// TwosComplement is the int32 varint encoding, in which a negative id costs ten bytes; a null
    /// Id leaves field 1 out.
    /// </summary>
    private int? _Id;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name = @"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? Id
    {
      get {
        return _Id;
      }
      set {
        _Id = value;
      }
    }

    private string _Name;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"Name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Name
    {
      get {
        return _Name;
      }
      set {
        _Name = value;
      }
    }

    /// <summary>
    /// OwnerDn appears here as field 3 and in RequestGetChatTemplateCategories as field 1. Numbers
    /// are scoped to each message, so the two never clash.
    /// </summary>
    private string _OwnerDn;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"OwnerDn", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string OwnerDn
    {
      get {
        return _OwnerDn;
      }
      set {
        _OwnerDn = value;
      }
    }

    /// <summary>
    /// OrderIndex travels as a plain int varint in field 4. This type neither sorts the list by it
    /// nor checks the values for gaps or duplicates.
    /// </summary>
    private int? _OrderIndex;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"OrderIndex", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? OrderIndex
    {
      get {
        return _OrderIndex;
      }
      set {
        _OrderIndex = value;
      }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  /// <summary>
  /// Pairs an operation with the category it targets. The same ChatTemplateCategory shape is used
  /// for every ActionType, so the contract does not say which fields matter for each action.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name = @"RequestUpdateCategory")]
  public class RequestUpdateCategory : global::ProtoBuf.IExtensible
  {

    private ActionType? _Action;
    /// <summary>
    /// Because the field is required, protobuf-net writes the enum's integer value even when it is
    /// zero, so a first enum member with value zero still reaches the receiver. A null Action still
    /// writes nothing.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get {
        return _Action;
      }
      set {
        _Action = value;
      }
    }

    /// <summary>
    /// A nested message in field 2; when it is left null, the request carries only the action.
    /// </summary>
    private ChatTemplateCategory _Category;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"Category", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ChatTemplateCategory Category
    {
      get {
        return _Category;
      }
      set {
        _Category = value;
      }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  /// <summary>
  /// Batches updates as a repeated field 1 of whole RequestUpdateCategory messages, each with its
  /// own Action, so one batch can mix different actions. Entries are written and read back in list
  /// order.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name = @"RequestBulkUpdateCategory")]
  public class RequestBulkUpdateCategory : global::ProtoBuf.IExtensible
  {

    private readonly global::System.Collections.Generic.List<RequestUpdateCategory> _Categories = new global::System.Collections.Generic.List<RequestUpdateCategory>();

    [global::ProtoBuf.ProtoMember(1, Name = @"Categories", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<RequestUpdateCategory> Categories
    {
      get { return _Categories; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  /// <summary>
  /// Has no fields: sending the message is the whole request, and its encoded body is empty.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name = @"RequestGetChatTemplateLanguages")]
  public class RequestGetChatTemplateLanguages : global::ProtoBuf.IExtensible
  {

    /// <summary>
    /// Even an empty message keeps the extension slot, so fields added by a newer sender are
    /// preserved rather than dropped.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name = @"ResponseGetChatTemplateLanguages")]
  public class ResponseGetChatTemplateLanguages : global::ProtoBuf.IExtensible
  {

    /// <summary>
    /// Same read-only list pattern as the other responses; decoding appends each
    /// ChatTemplateLanguage in wire order.
    /// </summary>
    private readonly global::System.Collections.Generic.List<ChatTemplateLanguage> _Languages = new global::System.Collections.Generic.List<ChatTemplateLanguage>();

    [global::ProtoBuf.ProtoMember(1, Name = @"Languages", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<ChatTemplateLanguage> Languages
    {
      get { return _Languages; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  /// <summary>
  /// All four fields are optional, and Locale and Icon are plain strings whose format this type
  /// does not check.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name = @"ChatTemplateLanguage")]
  public class ChatTemplateLanguage : global::ProtoBuf.IExtensible
  {

    private int? _Id;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name = @"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? Id
    {
      get {
        return _Id;
      }
      set {
        _Id = value;
      }
    }

    private string _Name;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"Name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Name
    {
      get {
        return _Name;
      }
      set {
        _Name = value;
      }
    }

    private string _Locale;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"Locale", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Locale
    {
      get {
        return _Locale;
      }
      set {
        _Locale = value;
      }
    }

    private string _Icon;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"Icon", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Icon
    {
      get {
        return _Icon;
      }
      set {
        _Icon = value;
      }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  /// <summary>
  /// IdCategory and IdLanguage are plain int fields, and the contract itself does not tie them to
  /// any ChatTemplateCategory or ChatTemplateLanguage record.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name = @"ChatTemplate")]
  public class ChatTemplate : global::ProtoBuf.IExtensible
  {

    private int? _Id;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name = @"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? Id
    {
      get {
        return _Id;
      }
      set {
        _Id = value;
      }
    }

    private int? _IdCategory;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"IdCategory", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? IdCategory
    {
      get {
        return _IdCategory;
      }
      set {
        _IdCategory = value;
      }
    }

    private int? _IdLanguage;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"IdLanguage", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? IdLanguage
    {
      get {
        return _IdLanguage;
      }
      set {
        _IdLanguage = value;
      }
    }

    /// <summary>
    /// Name (field 4) and Template (field 5) are separate strings; the field numbers, not the order
    /// of the properties, decide how they are matched when decoding.
    /// </summary>
    private string _Name;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"Name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Name
    {
      get {
        return _Name;
      }
      set {
        _Name = value;
      }
    }

    /// <summary>
    /// The template text travels as a length-prefixed UTF-8 string in field 5, and the contract
    /// puts no limit on its length.
    /// </summary>
    private string _Template;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"Template", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Template
    {
      get {
        return _Template;
      }
      set {
        _Template = value;
      }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  /// <summary>
  /// Both filter ids are optional int? fields. One left null is not written, so the receiver sees
  /// the same bytes as for a request that never set it.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name = @"RequestGetChatTemplates")]
  public class RequestGetChatTemplates : global::ProtoBuf.IExtensible
  {

    private int? _IdCategory;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name = @"IdCategory", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? IdCategory
    {
      get {
        return _IdCategory;
      }
      set {
        _IdCategory = value;
      }
    }

    private int? _IdLanguage;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"IdLanguage", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? IdLanguage
    {
      get {
        return _IdLanguage;
      }
      set {
        _IdLanguage = value;
      }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  /// <summary>
  /// Same shape as RequestUpdateCategory, but carrying a ChatTemplate; none of these types batches
  /// template updates the way RequestBulkUpdateCategory batches categories.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name = @"RequestUpdateChatTemplate")]
  public class RequestUpdateChatTemplate : global::ProtoBuf.IExtensible
  {

    private ActionType? _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get {
        return _Action;
      }
      set {
        _Action = value;
      }
    }

    private ChatTemplate _Template;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"Template", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ChatTemplate Template
    {
      get {
        return _Template;
      }
      set {
        _Template = value;
      }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name = @"ResponseGetChatTemplates")]
  public class ResponseGetChatTemplates : global::ProtoBuf.IExtensible
  {

    /// <summary>
    /// Templates decode in wire order into this list, which is never null.
    /// </summary>
    private readonly global::System.Collections.Generic.List<ChatTemplate> _Templates = new global::System.Collections.Generic.List<ChatTemplate>();

    [global::ProtoBuf.ProtoMember(1, Name = @"Templates", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<ChatTemplate> Templates
    {
      get { return _Templates; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
