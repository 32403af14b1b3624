/*
 * Keeps the set of group colleagues that a client may see and folds incoming changes into it. Each
 * member is held twice: in the serialized Items list and in TheList, which indexes the same
 * objects by member id. The constructor and Update add to both, and BuildList rebuilds the index
 * from Items. Merge first edits only TheList, then rebuilds Items from it at the end, so deletions
 * and hidden members drop out of the sent list. Visibility is checked against the live
 * configuration through IsShown.
 */
using MyPhoneServer.Common;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace MyPhone.Notifications;

[ProtoContract(Name = "GroupMembers")]
public class GroupMembers : ExtensibleExtListBase<GroupMembers, GroupMember>, IExtensibleExtList<GroupMember>, IExtensibleExt, IExtensible
{
  private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.GroupMembers");

  private ActionType? _Action;
  private IExtension extensionObject;
  /// <summary>
  /// Serialized member list; every add goes to TheList as well, so lookups by id and the sent list
  /// refer to the same GroupMember objects.
  /// </summary>
  private readonly List<GroupMember> _Items = new();

  /// <summary>
  /// A member is visible only if its DN is an extension and its cumulative rights have
  /// showMyPresence exactly true; a null member, a non-extension DN, or a false or missing flag all
  /// hide it.
  /// </summary>
  internal static bool IsShown(SOLLAVEX.Configuration.GroupMember gm)
  {
    if (gm?.DN is not SOLLAVEX.Configuration.Extension)
      return false;
    return gm.CumulativeRights.showMyPresence == true;
  }

  public GroupMembers()
  {
  }

  /// <summary>
  /// Builds a full snapshot from configuration members, keeping only shown extensions, so the
  /// result is marked FullUpdate rather than a delta.
  /// </summary>
  public GroupMembers(IEnumerable<SOLLAVEX.Configuration.GroupMember> members)
  {
    Action = ActionType.FullUpdate;
    foreach (var member in members)
    {
      if (member.DN is not SOLLAVEX.Configuration.Extension ext
        || !IsShown(member))
        continue;

      var newMem = new GroupMember(ext);
      if (newMem == null)
        continue;

      _Items.Add(newMem);
      // Indexed by the configuration DN id, the same key that Update and Merge later look up with
      // GroupMember.Id.
      TheList[member.DN.ID] = newMem;
    }
  }

  /// <summary>
  /// Required on the wire; Merge accepts only a list whose Action is Updated.
  /// </summary>
  [ProtoMember(1, IsRequired = true, Name = "Action", DataFormat = DataFormat.TwosComplement)]
  public ActionType? Action
  {
    get => _Action;
    set => _Action = value;
  }

  [ProtoMember(2, Name = "Items", DataFormat = DataFormat.Default)]
  public List<GroupMember> Items => _Items;

  /// <summary>
  /// Indexes Items into TheList by Id after Items was filled without going through Update. Entries
  /// without an Id are skipped, a later duplicate id overwrites an earlier one, and existing keys
  /// are not cleared first.
  /// </summary>
  public void BuildList()
  {
    foreach (var m in _Items)
    {
      if (!m.Id.HasValue)
        continue;
      TheList[m.Id.Value] = m;
    }
  }

  /// <summary>
  /// Update internal table <see cref="TheList"/> and <see cref="_Items"/> with GroupMember <paramref name="gm"/>.
  /// </summary>
  /// <remarks> For extensions only</remarks>
  /// <param name="gm"><see cref="GroupMember"/> with updated or new info</param>
  public void Update(GroupMember gm)
  {
    // A member without an Id cannot be keyed, so it is dropped without any change.
    if (!gm.Id.HasValue)
      return;
    var key = gm.Id.Value;
    // For a known id, the incoming object's CompareAndUpdate receives the stored one, and the
    // stored object stays in TheList and Items; only an unknown id inserts gm itself.
    if (TheList.TryGetValue(key, out var old))
      gm.CompareAndUpdate(old);
    else
    {
      TheList[key] = gm;
      _Items.Add(gm);
    }
  }

  /// <summary>
  /// Applies the member changes carried by grp to this list, keyed by member id. When fromLocalPbx
  /// is true, members already present are also checked against the current configuration and
  /// removed if no longer shown.
  /// </summary>
  public void Merge(Group grp, bool? fromLocalPbx)
  {
    var members = grp.Members;
    // Only incremental lists can be merged; a FullUpdate or unset Action throws before anything is
    // changed.
    if (members.Action != ActionType.Updated)
      throw new InvalidOperationException("Merge is not supported in this state");
    foreach (var member in members.Items)
    {
      GroupMember exist = null;
      if (member.Id != null)
        TheList.TryGetValue(member.Id.Value, out exist);
      Log.LogDebug("g.Action={Action}, exist={Id}", member.Action, exist?.Id);

      // Deletion removes the entry only from TheList; Items still holds it until the rebuild at
      // the end of the method.
      if (member.Action == ActionType.Deleted)
      {
        if (exist != null)
          TheList.Remove(member.Id.Value);
        continue;
      }
      // The configuration check runs only for members already present, so an id missing here is
      // never looked up and goes straight to Update below.
      if (exist != null && fromLocalPbx == true) // remove all hidden members but don't remove when user (e.g. try to setup/load config)
      {
        using var groups = SOLLAVEX.Configuration.ArrayDisposerExtension.GetDisposer(SOLLAVEX.Configuration.PhoneSystem.Root.GetExtensionGroups());
        var curGroup = groups.FirstOrDefault(x => x.ID.Equals(grp.Id));
        var curMember = curGroup?.GroupMembers?.FirstOrDefault(x => x.DN.ID.Equals(member.Id));
        // If the group or member is not found in configuration, curMember is null and IsShown
        // returns false, so the member is removed.
        if (!IsShown(curMember))
        {
          TheList.Remove(member.Id.Value);
          continue;
        }
      }
      // A FullUpdate entry, or any entry for an unknown id, is handed to Update, which inserts it
      // or lets it compare against the stored object.
      if (member.Action == ActionType.FullUpdate || exist == null)
      {
        Update(member);
        continue;
      }
      // don't touch the stuff below
      if (member.Action == ActionType.Updated)
      {
        // Partial update: a null field in the incoming member means no change, so a value can be
        // replaced but never cleared to null this way.
        if (member.CurrentProfile != null)
          exist.CurrentProfile = member.CurrentProfile;
        if (member.CurrentStatus != null)
          exist.CurrentStatus = member.CurrentStatus;
        if (member.ExtensionNumber != null)
          exist.ExtensionNumber = member.ExtensionNumber;
        if (member.FirstName != null)
          exist.FirstName = member.FirstName;
        if (member.LastName != null)
          exist.LastName = member.LastName;
        if (member.IsBusy != null)
          exist.IsBusy = member.IsBusy;
        if (member.IsRinging != null)
          exist.IsRinging = member.IsRinging;
        if (member.IsDnd != null)
          exist.IsDnd = member.IsDnd;
        if (member.IsRegistered != null)
          exist.IsRegistered = member.IsRegistered;
        if (member.QueueStatus != null)
          exist.QueueStatus = member.QueueStatus;
        if (member.IsQueueAgent != null)
          exist.IsQueueAgent = member.IsQueueAgent;
        if (member.ChatStatus != null)
          exist.ChatStatus = member.ChatStatus;
        if (member.AwayFwdType != null)
          exist.AwayFwdType = member.AwayFwdType;
        if (member.AwayNumber != null)
          exist.AwayNumber = member.AwayNumber;
        if (member.CurrentProfileInternalName != null)
          exist.CurrentProfileInternalName = member.CurrentProfileInternalName;
        if (member.MobileNumber != null)
          exist.MobileNumber = member.MobileNumber;
        if (member.EmailAddress != null)
          exist.EmailAddress = member.EmailAddress;
        if (member.ContactImage != null)
          exist.ContactImage = member.ContactImage;
        if (member.IsInternal != null)
          exist.IsInternal = member.IsInternal;
        if (member.StatusTemporarilyChanged != null)
          exist.StatusTemporarilyChanged = member.StatusTemporarilyChanged;
        if (member.OverrideCurrentProfileInternalName != null)
          exist.OverrideCurrentProfileInternalName = member.OverrideCurrentProfileInternalName;
        if (member.OverrideCurrentProfile != null)
          exist.OverrideCurrentProfile = member.OverrideCurrentProfile;
        if (member.OverrideCurrentStatus != null)
          exist.OverrideCurrentStatus = member.OverrideCurrentStatus;
        if (member.OverrideAttachedData != null)
          exist.OverrideAttachedData = member.OverrideAttachedData;
        if (member.OverrideExpiresAtUTCTime != null)
          exist.OverrideExpiresAtUTCTime = member.OverrideExpiresAtUTCTime;
        if (member.OverrideFwdType != null)
          exist.OverrideFwdType = member.OverrideFwdType;
        if (member.OverrideNumber != null)
          exist.OverrideNumber = member.OverrideNumber;
      }
    }
    // Items is rebuilt from TheList so that removals and insertions made above appear in the sent
    // list; its order follows TheList's enumeration.
    _Items.Clear();
    _Items.AddRange(TheList.Values);
  }

  /// <summary>
  /// Compares current group members with <paramref name="gm"/>, 
  /// adds or updates those members and returns new members as a member of returned object 
  /// or <see langword="null"/> if <paramref name="gm"/> has no new members.
  /// </summary>
  public GroupMembers CompareAndUpdate(GroupMembers gm)
  {
    return JoinTool.CompareAndUpdate<GroupMembers, GroupMember>(this, gm);
  }

  /// <summary>
  /// protobuf-net keeps unknown fields in extensionObject, creating the storage on first use when
  /// createIfMissing is true.
  /// </summary>
  IExtension IExtensible.GetExtensionObject(bool createIfMissing)
  {
    return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
