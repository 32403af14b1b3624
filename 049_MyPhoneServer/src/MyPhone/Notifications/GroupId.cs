/*
 * Describes one group that a user belongs to, together with that user's cumulative rights in it,
 * as a protobuf message. One constructor fills it from a configuration group membership, and the
 * other is used for deserialization. CompareAndUpdate treats this instance as the fresh values and
 * a caller's stored copy as the last full state. It passes both to SyncProps2, which writes every
 * changed field into the stored copy and gathers only those changes into a new Updated message.
 * That message is null when nothing differs, so callers can skip sending.
 */
using ExtensionUtils;
using ProtoBuf;
using System;
using System.ComponentModel;
using System.Text;

namespace MyPhone.Notifications;

[ProtoContract(Name = "GroupId")]
public class GroupId : IExtensibleExt, IExtensibleExtGeneric<GroupId>, IExtensible
{
  /// <summary>
  /// Backing fields for the protobuf members; null means the field is absent from the message, and
  /// for a delta, unchanged.
  /// </summary>
  private ActionType? _Action;
  private int? _Id;
  private string _Name;
  private bool? _AllowChangePresence;
  private bool? _ShowGroupMembers;
  private bool? _ShowGroupCalls;
  private bool? _ShowMyPresence;
  private bool? _ShowMyCalls;
  private bool? _PerformOperations;
  private bool? _AssignClearOperations;
  private bool? _AllowToManageCompanyBook;
  private string _RoleName;
  private string _Number;
  private bool? _IsPrimaryGroup;
  private bool? _CanSeeGroupRecordings;
  private IExtension extensionObject;

  public GroupId()
  {
  }

  /// <summary>
  /// Builds a full snapshot of one membership, copying the rights flags one to one from the
  /// cumulative rights.
  /// </summary>
  public GroupId(SOLLAVEX.Configuration.GroupMember gm)
  {
    Action = ActionType.FullUpdate;
    // The id is the group object's hash code, so it matches only other GroupIds whose id was
    // produced the same way.
    Id = gm.Group.GetHashCode();
    Name = gm.Group.GetDisplayName();
    var rights = gm.CumulativeRights;
    AllowChangePresence = rights.allowToChangePresence;
    ShowGroupMembers = rights.canSeeGroupMembers;
    ShowGroupCalls = rights.canSeeGroupCalls;
    ShowMyPresence = rights.showMyPresence;
    ShowMyCalls = rights.showMyCalls;
    PerformOperations = rights.performOperations;
    AssignClearOperations = rights.assignClearOperations;
    // In single-group mode the company book right is always reported as false, whatever the role
    // grants.
    AllowToManageCompanyBook = (MyPhoneServer.Common.ClientManager.IsSingleGroupMode ? false : rights.allowToManageCompanyBook);
    CanSeeGroupRecordings = rights.canSeeGroupRecordings;
    RoleName = rights.rolename;
    Number = gm.Group.Number;
    IsPrimaryGroup = gm.IsPrimary;
  }

  /// <summary>
  /// Required on the wire: every message says whether it is a full snapshot or a delta.
  /// </summary>
  [ProtoMember(1, IsRequired = true, Name = "Action", DataFormat = DataFormat.TwosComplement)]
  public ActionType? Action
  {
    get => _Action;
    set => _Action = value;
  }

  /// <summary>
  /// Also required, since a delta without Id could not be matched to a stored group.
  /// </summary>
  [ProtoMember(2, IsRequired = true, Name = "Id", DataFormat = DataFormat.TwosComplement)]
  public int? Id
  {
    get => _Id;
    set => _Id = value;
  }

  /// <summary>
  /// Optional fields from here to 15 default to null, so a delta carries only the fields it sets.
  /// </summary>
  [ProtoMember(3, IsRequired = false, Name = "Name", DataFormat = DataFormat.Default)]
  [DefaultValue(null)]
  public string Name
  {
    get => _Name;
    set => _Name = value;
  }

  [ProtoMember(4, IsRequired = false, Name = "AllowChangePresence", DataFormat = DataFormat.Default)]
  [DefaultValue(null)]
  public bool? AllowChangePresence
  {
    get => _AllowChangePresence;
    set => _AllowChangePresence = value;
  }

  [ProtoMember(5, IsRequired = false, Name = "ShowGroupMembers", DataFormat = DataFormat.Default)]
  [DefaultValue(null)]
  public bool? ShowGroupMembers
  {
    get => _ShowGroupMembers;
    set => _ShowGroupMembers = value;
  }

  [ProtoMember(6, IsRequired = false, Name = "ShowGroupCalls", DataFormat = DataFormat.Default)]
  [DefaultValue(null)]
  public bool? ShowGroupCalls
  {
    get => _ShowGroupCalls;
    set => _ShowGroupCalls = value;
  }

  [ProtoMember(7, IsRequired = false, Name = "ShowMyPresence", DataFormat = DataFormat.Default)]
  [DefaultValue(null)]
  public bool? ShowMyPresence
  {
    get => _ShowMyPresence;
    set => _ShowMyPresence = value;
  }

  [ProtoMember(8, IsRequired = false, Name = "ShowMyCalls", DataFormat = DataFormat.Default)]
  [DefaultValue(null)]
  public bool? ShowMyCalls
  {
    get => _ShowMyCalls;
    set => _ShowMyCalls = value;
  }

  [ProtoMember(9, IsRequired = false, Name = "PerformOperations", DataFormat = DataFormat.Default)]
  [DefaultValue(null)]
  public bool? PerformOperations
  {
    get => _PerformOperations;
    set => _PerformOperations = value;
  }

  [ProtoMember(10, IsRequired = false, Name = "AssignClearOperations", DataFormat = DataFormat.Default)]
  [DefaultValue(null)]
  public bool? AssignClearOperations
  {
    get => _AssignClearOperations;
    set => _AssignClearOperations = value;
  }

  [ProtoMember(11, IsRequired = false, Name = "AllowToManageCompanyBook", DataFormat = DataFormat.Default)]
  [DefaultValue(null)]
  public bool? AllowToManageCompanyBook
  {
    get => _AllowToManageCompanyBook;
    set => _AllowToManageCompanyBook = value;
  }

  [ProtoMember(12, IsRequired = false, Name = "RoleName", DataFormat = DataFormat.Default)]
  [DefaultValue(null)]
  public string RoleName
  {
    get => _RoleName;
    set => _RoleName = value;
  }

  [ProtoMember(13, IsRequired = false, Name = "Number", DataFormat = DataFormat.Default)]
  [DefaultValue(null)]
  public string Number
  {
    get => _Number;
    set => _Number = value;
  }

  [ProtoMember(14, IsRequired = false, Name = "IsPrimaryGroup", DataFormat = DataFormat.Default)]
  [DefaultValue(null)]
  public bool? IsPrimaryGroup
  {
    get => _IsPrimaryGroup;
    set => _IsPrimaryGroup = value;
  }

  [ProtoMember(15, IsRequired = false, Name = "CanSeeGroupRecordings", DataFormat = DataFormat.Default)]
  [DefaultValue(null)]
  public bool? CanSeeGroupRecordings
  {
    get => _CanSeeGroupRecordings;
    set => _CanSeeGroupRecordings = value;
  }

  /// <summary>
  /// Compares this instance with the stored fullUpdate, updates fullUpdate, and returns the delta,
  /// or null when there is no Id or nothing changed. For example, with this.Name "Sales" and
  /// fullUpdate.Name "Support", fullUpdate.Name becomes "Sales" and the result is {Action=Updated,
  /// Id=this.Id, Name="Sales"}.
  /// </summary>
  public GroupId CompareAndUpdate(GroupId fullUpdate)
  {
    if (!Id.HasValue)
      return null;

    // The copy leaves out Action and Id; the id is passed separately, and a null Action makes
    // SyncProps2 skip its Action branch.
    var val = new GroupId // data to update
    {
      Name = this.Name,
      AllowChangePresence = this.AllowChangePresence,
      ShowGroupMembers = this.ShowGroupMembers,
      ShowGroupCalls = this.ShowGroupCalls,
      ShowMyPresence = this.ShowMyPresence,
      ShowMyCalls = this.ShowMyCalls,
      PerformOperations = this.PerformOperations,
      AssignClearOperations = this.AssignClearOperations,
      AllowToManageCompanyBook = this.AllowToManageCompanyBook,
      CanSeeGroupRecordings = this.CanSeeGroupRecordings,
      RoleName = this.RoleName,
      Number = Number,
      IsPrimaryGroup = this.IsPrimaryGroup,
    };

    return SyncProps2(fullUpdate, val, this.Id.Value);
  }

  /// <summary>
  /// Multi-line text for logs with each line indented by four spaces; null fields are left out,
  /// Number is printed only with Name and IsPrimaryGroup only with RoleName.
  /// </summary>
  public override string ToString()
  {
    StringBuilder sb = new($"    Id={Id}\n");
    sb.Append($"    Action={Action}\n");
    if (Name != null)
      sb.Append($"    Name={Name}({Number})\n");
    if (RoleName != null)
      sb.Append($"    Role={RoleName};primary={IsPrimaryGroup}\n");
    if (AllowChangePresence != null)
      sb.Append($"    AllowChangePresence={AllowChangePresence}\n");
    if (ShowGroupMembers != null)
      sb.Append($"    ShowGroupMembers={ShowGroupMembers}\n");
    if (ShowGroupCalls != null)
      sb.Append($"    ShowGroupCalls={ShowGroupCalls}\n");
    if (ShowMyPresence != null)
      sb.Append($"    ShowMyPresence={ShowMyPresence}\n");
    if (ShowMyCalls != null)
      sb.Append($"    ShowMyCalls={ShowMyCalls}\n");
    if (PerformOperations != null)
      sb.Append($"    PerformOperations={PerformOperations}\n");
    if (AssignClearOperations != null)
      sb.Append($"    AssignClearOperations={AssignClearOperations}\n");
    if (AllowToManageCompanyBook != null)
      sb.Append($"    AllowToManageCompanyBook={AllowToManageCompanyBook}\n");
    return sb.ToString();
  }

  /// <summary>
  /// Copies each non-null field of val that differs from fullUpdate into fullUpdate and into a
  /// delta stamped Updated with the given id. A null in val means no information, so it never
  /// overwrites a stored value. fullUpdate is marked FullUpdate on every call, even when no field
  /// changes.
  /// </summary>
  internal static GroupId SyncProps2(GroupId fullUpdate, GroupId val, int id)
  {
    fullUpdate.Action = ActionType.FullUpdate;
    // The delta is created only on the first difference, so IsValueCreated at the end tells
    // whether anything changed at all.
    Lazy<GroupId> updated = new(() => new GroupId
    {
      Action = ActionType.Updated,
      Id = id,
    });

    // A non-null Action in val other than FullUpdate is carried into both objects, and fullUpdate
    // also takes the given id here; otherwise fullUpdate keeps its own Id.
    if (val.Action != null && !val.Action.Equals(fullUpdate.Action))
    {
      updated.Value.Action = val.Action;
      fullUpdate.Action = val.Action;
      fullUpdate.Id = id;
    }
    // Strings are compared with string.Equals, which is ordinal and case-sensitive, so "sales"
    // versus "Sales" counts as a change.
    if (val.Name != null && !val.Name.Equals(fullUpdate.Name))
      fullUpdate.Name = updated.Value.Name = val.Name;

    if (val.Number != null && !val.Number.Equals(fullUpdate.Number))
      fullUpdate.Number = updated.Value.Number = val.Number;

    if (val.RoleName != null && !val.RoleName.Equals(fullUpdate.RoleName))
      fullUpdate.RoleName = updated.Value.RoleName = val.RoleName;

    // A nullable bool compares equal only to the same value, so val true against a stored null or
    // false is copied, while true against true is skipped.
    if (val.AllowChangePresence != null && !val.AllowChangePresence.Equals(fullUpdate.AllowChangePresence))
      fullUpdate.AllowChangePresence = updated.Value.AllowChangePresence = val.AllowChangePresence;
    if (val.ShowGroupMembers != null && !val.ShowGroupMembers.Equals(fullUpdate.ShowGroupMembers))
      fullUpdate.ShowGroupMembers = updated.Value.ShowGroupMembers = val.ShowGroupMembers;
    if (val.ShowGroupCalls != null && !val.ShowGroupCalls.Equals(fullUpdate.ShowGroupCalls))
      fullUpdate.ShowGroupCalls = updated.Value.ShowGroupCalls = val.ShowGroupCalls;
    if (val.ShowMyPresence != null && !val.ShowMyPresence.Equals(fullUpdate.ShowMyPresence))
      fullUpdate.ShowMyPresence = updated.Value.ShowMyPresence = val.ShowMyPresence;
    if (val.ShowMyCalls != null && !val.ShowMyCalls.Equals(fullUpdate.ShowMyCalls))
      fullUpdate.ShowMyCalls = updated.Value.ShowMyCalls = val.ShowMyCalls;
    if (val.PerformOperations != null && !val.PerformOperations.Equals(fullUpdate.PerformOperations))
      fullUpdate.PerformOperations = updated.Value.PerformOperations = val.PerformOperations;
    if (val.AssignClearOperations != null && !val.AssignClearOperations.Equals(fullUpdate.AssignClearOperations))
      fullUpdate.AssignClearOperations = updated.Value.AssignClearOperations = val.AssignClearOperations;
    if (val.AllowToManageCompanyBook != null && !val.AllowToManageCompanyBook.Equals(fullUpdate.AllowToManageCompanyBook))
      fullUpdate.AllowToManageCompanyBook = updated.Value.AllowToManageCompanyBook = val.AllowToManageCompanyBook;
    if (val.IsPrimaryGroup != null && !val.IsPrimaryGroup.Equals(fullUpdate.IsPrimaryGroup))
      fullUpdate.IsPrimaryGroup = updated.Value.IsPrimaryGroup = val.IsPrimaryGroup;
    if (val.CanSeeGroupRecordings != null && !val.CanSeeGroupRecordings.Equals(fullUpdate.CanSeeGroupRecordings))
      fullUpdate.CanSeeGroupRecordings = updated.Value.CanSeeGroupRecordings = val.CanSeeGroupRecordings;

    // Returns null when all fields matched, which tells the caller there is nothing to send for
    // this group.
    return updated.IsValueCreated ? updated.Value : null;
  }

  /// <summary>
  /// Stores unknown protobuf fields in extensionObject, which is created on demand when
  /// createIfMissing is true.
  /// </summary>
  IExtension IExtensible.GetExtensionObject(bool createIfMissing)
  {
    return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
