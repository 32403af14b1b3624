/*
 * Wraps a phone system connection so that every lookup, listing and creation stays within one
 * administrator's reach. Each constructor fixes the scope once: a role level with its allowed role
 * list, the visible and managed group IDs, and the group that new objects join. GetAll, GetOnly,
 * GetByID and GetDNByNumber apply the same rules. Hidden parameters and system DNs are dropped for
 * everyone. System admins see the rest except extensions whose role is outside the allowed list
 * and hidden groups, while group owners see only items tied to their managed groups. The tenant
 * opened in the constructor backs every Create method and is released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ExtensionUtils.Tenants
{
    /// <inheritdoc cref="ITenant" />
    public sealed class GroupTenant : ITenant, IDisposable
    {
        /// <summary>
        /// Group system role id.
        /// </summary>
        public const string SystemRole = "<role name=\"system\"/>";

        /// <summary>
        /// Group user role id.
        /// </summary>
        public const string UserRole = "<role name=\"users\"/>";
        /// <summary>
        /// The phone system instance.
        /// </summary>
        private readonly IPhoneSystem _phoneSystem;

        /// <summary>
        /// The openned tenant.
        /// </summary>
        private readonly Tenant _tenant;

        /// <summary>
        /// List of all visible DN indexed by number.
        /// </summary>
        private readonly Lazy<Dictionary<string, DN>> _dnByNumber;

        /// <summary>
        /// Defines if the instance operates in multi company mode, group owners are considered as system admins in multi company mode.
        /// </summary>
        private readonly bool _multicompanyMode;

        /// <summary>
        /// Contains the list of all visible group IDs.
        /// </summary>
        private readonly int[] _visibleGroupIds;

        /// <summary>
        /// Contains the list of all managed group IDs.
        /// </summary>
        private readonly int[] _managedGroupIds;

        /// <summary>
        /// Contains the list of all managed group numbers.
        /// </summary>
        private readonly string[] _managedGroupNumbers;

        /// <summary>
        /// User level cache.
        /// </summary>
        private readonly IUserGroupRolesService _userLevelCache;

        /// <summary>
        /// Alloed roles for the tenant.
        /// </summary>
        private readonly int[] _allowedRoles;

        /// <summary>
        /// Contains the tenant's associated extension user ID.
        /// </summary>
        private readonly int? selfID;

        /// <summary>
        /// Instance extension.
        /// </summary>
        private readonly DN _self;

        /// <summary>
        /// Defines whether the tenant has system access.
        /// </summary>
        private readonly bool _isSystemAdmin;

        /// <summary>
        /// Hosted BRIVOLIA flag.
        /// </summary>
        private readonly bool _hosted3CX;

        /// <summary>
        /// Access level of the tenant.
        /// </summary>
        public int TenantLevel { get; }

        /// <summary>
        /// Group to which entities created by default are linked to.
        /// </summary>
        public Group MyGroup { get; }

        /// <summary>
        /// Defines if the instance can create entity without linked group.
        /// </summary>
        public bool CanCreateUngrouped { get; }

        /// <summary>
        /// initiates a new instance of <see cref="GroupTenant" /> class from the extension connexion.
        /// <seealso cref="IPhoneSystem.Connect(string, object)" />
        /// </summary>
        /// <param name="phoneSystem">
        /// The <see cref="IPhoneSystem" /> instance.
        /// </param>
        /// <param name="userLevelCache">
        /// The extensions roles cache.
        /// </param>
        /// <param name="extension">
        /// The extension to which the tenant is related to.
        /// </param>
        public GroupTenant(IPhoneSystem phoneSystem, IUserGroupRolesService userLevelCache, DN extension)
        {
            // The hosted flag is read once here and passed to every hidden-parameter check, so
            // parameter visibility stays fixed for this instance's life.
            _hosted3CX = phoneSystem.IsHosted3CX();
            // selfID lets IsAllowedRoleLevel always accept the tenant's own extension, whatever
            // role that extension has.
            selfID = extension.ID;
            _self = extension;

            _userLevelCache = userLevelCache;
            // Only Item1 of the role tuple is used as the level. A level of -1 gives an empty
            // allowed-role list, so IsSetRoleAllowed has nothing in the list to match, while
            // IsAllowedRoleLevel still accepts extensions whose own level is -1.
            TenantLevel = _userLevelCache.GetExtensionRole(extension).Item1;
            _allowedRoles = (TenantLevel == -1) ? [] : GroupHelper.RoleMatrix[TenantLevel];
            
            // Hidden memberships are dropped before any group list is built, so a hidden group
            // never counts as visible or managed.
            var members = extension.GroupMembership.Where(member => !member.IsHidden()).ToArray();
            // CanCreateUngrouped mirrors admin status. A level below SysAdminsIndex makes the
            // instance a group owner, and every owner filter below then applies.
            _isSystemAdmin = TenantLevel >= GroupHelper.SysAdminsIndex;
            CanCreateUngrouped = _isSystemAdmin;
            _visibleGroupIds = members.Select(member => member.Group.ID).ToArray();
            // Managed groups are the visible ones for which IsManagedMember holds. Their IDs drive
            // the filters, and their numbers drive IsGroupOwnedObjectAccessible.
            var managedGroups = members.Where(member => member.IsManagedMember(phoneSystem)).Select(member => member.Group).ToArray();
            _managedGroupIds = managedGroups.Select(gr => gr.ID).ToArray();
            _managedGroupNumbers = managedGroups.Select(gr => gr.Number).ToArray();

            _multicompanyMode = phoneSystem.IsMultiCompanyMode();
            // MyGroup stays null for system admins and outside multi company mode, so the Create
            // methods then add no group membership.
            if (_multicompanyMode && !_isSystemAdmin)
            {
                MyGroup = extension.GetMyManagedGroup(phoneSystem);
            }

            // The number map is built on first use only, from the members of every group in
            // extension.Groups. When several members share a number, the first DN seen is kept, so
            // ToDictionary never meets a duplicate key.
            _dnByNumber = new Lazy<Dictionary<string, DN>>(() => extension.Groups.SelectMany(group => group.GroupMembers).GroupBy(member => member.DN.Number).ToDictionary(g => g.Key, g => g.First().DN));

            _phoneSystem = phoneSystem;
            // The tenant is opened last and held until Dispose.
            _tenant = _phoneSystem.GetTenant();
        }

        /// <summary>
        /// initiates a new instance of <see cref="GroupTenant" /> class for a specific group.
        /// <seealso cref="IPhoneSystem.Connect(string, string)" />
        /// </summary>
        /// <param name="phoneSystem">
        /// The <see cref="IPhoneSystem" /> instance.
        /// </param>
        /// <param name="userLevelCache">
        /// The extensions roles cache.
        /// </param>
        /// <param name="group">
        /// The group to which the tenant is related to.
        /// </param>
        public GroupTenant(IPhoneSystem phoneSystem, IUserGroupRolesService userLevelCache, Group group)
        {
            _hosted3CX = phoneSystem.IsHosted3CX();
            _userLevelCache = userLevelCache;
            // A group-bound instance is always a group owner, and the owner row of the role matrix
            // is its allowed role list.
            TenantLevel = GroupHelper.GroupOwnersIndex;
            _allowedRoles = GroupHelper.RoleMatrix[TenantLevel];
            
            _isSystemAdmin = false;
            // Ungrouped creation is refused, matching the owner-only filtering used in every
            // lookup.
            CanCreateUngrouped = false;
            // The single group is both the only visible and the only managed group, and the same
            // array serves both fields.
            _managedGroupIds = [group.ID];
            _visibleGroupIds = _managedGroupIds;
            _managedGroupNumbers = [group.Number];

            _multicompanyMode = phoneSystem.IsMultiCompanyMode();

            // MyGroup is set here whatever the multi company mode, unlike in the extension
            // constructor, so creations always join this group. selfID and _self stay null, so no
            // extension gets the self shortcut and GetSelf returns null.
            MyGroup = group;

            // Only this group's members feed the lazy number map, again keeping the first DN per
            // number.
            _dnByNumber = new Lazy<Dictionary<string, DN>>(() => group.GroupMembers.GroupBy(member => member.DN.Number).ToDictionary(g => g.Key, g => g.First().DN));

            _phoneSystem = phoneSystem;
            _tenant = _phoneSystem.GetTenant();
        }

        /// <summary>
        /// Gets the peers in the instance. The scope of visible peers depends on the instance management range.
        /// </summary>
        /// <returns>
        /// The collection of peers in the instance.
        /// </returns>
        public IEnumerable<DN> GetPeers()
        {
            // In multi company mode the list is the members of the tenant's groups plus the global
            // peers. Union merges them, so a DN found both ways appears once under default
            // equality. Otherwise every DN in the system is returned. List-hidden peers are
            // removed in both cases.
            var merged = _multicompanyMode ? _dnByNumber.Value.Values.Union(_phoneSystem.GetDN().Where(IsGlobalPeer)) : _phoneSystem.GetDN();
            return merged.Where(peer => !peer.IsListHiddenPeer());
        }

        /// <summary>
        /// Gets the report scaled DNs for the instance. The scope of visible peers depends on the instance management range.
        /// </summary>
        /// <returns>
        /// The collection of peers in the instance.
        /// </returns>
        public IEnumerable<DN> GetReportPeers()
        {
            // Outside multi company mode this list, unlike GetPeers, is narrowed by IsManagedPeer.
            // A group owner's reports then cover only managed DNs, while a system admin still gets
            // all of them.
            var merged = _multicompanyMode ? _dnByNumber.Value.Values.Union(_phoneSystem.GetDN().Where(IsGlobalPeer)) : _phoneSystem.GetDN().Where(IsManagedPeer);
            return merged.Where(peer => !peer.IsListHiddenPeer());
        }

        /// <summary>
        /// Predicate of global peers.
        /// </summary>
        /// <param name="item"> The instance to test. </param>
        /// <returns> <c>True</c> when the instance is a global peer. </returns>
        private bool IsGlobalPeer(DN item) => _visibleGroupIds.Contains(item.ID) || (!(_multicompanyMode && item is FaxExtension) && item is not Group && !item.GroupMembership.Any(member => !member.IsHidden()));

        /// <summary>
        /// Predicate of managed peers.
        /// </summary>
        /// <param name="peer"> The instance to test. </param>
        /// <returns> <c>True</c> when the instance is a managed peer. </returns>
        private bool IsManagedPeer(DN peer) => _isSystemAdmin || peer.IsAllowed(_managedGroupIds);

        /// <summary>
        /// Gets the external lines in the instance. The scope of visible peers depends on the instance management range.
        /// </summary>
        /// <returns>
        /// The collection of external lines in the instance.
        /// </returns>
        public ExternalLine[] GetExternalLines() => GetAll<ExternalLine>();

        /// <summary>
        /// Predicate that tests whether the extension is in the management range of the tenant.
        /// </summary>
        /// <param name="ext"> The extension to test. </param>
        /// <returns> <c>True</c> when the extension is in the management range of the tenant. </returns>
        private bool IsAllowedRoleLevel(Extension ext)
        {
            // The tenant's own extension always passes, even when its role is not in its own
            // allowed list.
            if (ext.ID == selfID)
            {
                return true;
            }

            // The target's role is read from the shared cache on every call. Example: with allowed
            // roles {0, 1}, an extension with level 1 or -1 passes, and one with level 3 is
            // filtered out.
            var auth = _userLevelCache.GetExtensionRole(ext).Item1;
            return auth == -1 || _allowedRoles.Contains(auth);
        }

        /// <summary>
        /// Gets the list of entities in the instance.
        /// </summary>
        /// <typeparam name="T">
        /// An entity type implementing <see cref="IOMSnapshot" />.
        /// </typeparam>
        /// <returns>
        /// The list of entities in the instance.
        /// </returns>
        public T[] GetAll<T>() where T : class, IOMSnapshot
        {
            // Parameters are checked before the role split, so system admins and group owners get
            // the same list with hidden names removed.
            if (typeof(T) == typeof(Parameter))
            {
                return _phoneSystem.GetAll<Parameter>().Where(param => !Parameters.ParamsConfiguration.IsHiddenParam(param.Name, _hosted3CX)).OfType<T>().ToArray();
            }
            // System admins get every item of the type except group-hidden IVRs, extensions
            // outside the allowed roles, hidden groups and system DNs.
            if (_isSystemAdmin)
            {
                if (typeof(T) == typeof(IVR))
                {
                    return _phoneSystem.GetAll<IVR>().Where(item => !item.IsGroupHiddenIVR(_multicompanyMode)).OfType<T>().ToArray();
                }
                if (typeof(T) == typeof(Extension))
                {
                    return _phoneSystem.GetAll<Extension>().Where(item => IsAllowedRoleLevel(item)).OfType<T>().ToArray();
                }
                if (typeof(T) == typeof(Group))
                {
                    return _phoneSystem.GetAll<Group>().Where(item => !item.IsHidden()).OfType<T>().ToArray();
                }
                var items = _phoneSystem.GetAll<T>();
                // This runtime test catches any type whose returned collection is enumerable as
                // DN, so system DNs are removed from every DN kind not handled above. Other
                // snapshot types come back unfiltered.
                if (items is IEnumerable<DN>)
                {
                    return items.Where(t => t is DN { SystemDN: false }).OfType<T>().ToArray();
                }
                return items.ToArray();
            }
            // From here on the caller is a group owner, and every branch keeps only items tied to
            // a managed group.
            if (typeof(T) == typeof(IVR))
            {
                return _phoneSystem.GetAll<IVR>().Where(item => !item.IsGroupHiddenIVR(_multicompanyMode) && item.IsAllowed(_managedGroupIds)).OfType<T>().ToArray();
            }
            if (typeof(T) == typeof(RingGroup) || typeof(T) == typeof(Queue))
            {
                // RingGroup and Queue share one path: items are viewed as DN to call IsAllowed,
                // then cast back to T.
                return _phoneSystem.GetAll<T>().OfType<DN>().Where(item => item.IsAllowed(_managedGroupIds)).OfType<T>().ToArray();
            }
            if (typeof(T) == typeof(ExternalLine))
            {
                // Bridge and web meeting bridge lines are removed before the group check, so an
                // owner never lists them, even when they belong to a managed group.
                return _phoneSystem.GetAll<ExternalLine>().Where(item => !item.IsWebmeetingBridge() && !item.IsBridge()).Where(item => item.IsAllowed(_managedGroupIds)).OfType<T>().ToArray();
            }
            if (typeof(T) == typeof(ExternalLineRule))
            {
                // Owners reach inbound rules only through the lines they may see, so rules of
                // filtered-out lines are never returned.
                return _phoneSystem.GetAll<ExternalLine>().Where(item => !item.IsWebmeetingBridge() && !item.IsBridge()).Where(item => item.IsAllowed(_managedGroupIds)).SelectMany(item => item.RoutingRules).OfType<T>().ToArray();
            }
            if (typeof(T) == typeof(Extension))
            {
                // An extension must both sit in a managed group and have an allowed role level.
                return _phoneSystem.GetAll<Extension>().Where(item => item.IsAllowed(_managedGroupIds) && IsAllowedRoleLevel(item)).OfType<T>().ToArray();
            }
            if (typeof(T) == typeof(Group))
            {
                return _phoneSystem.GetAll<Group>().Where(item => item.IsAllowed(_managedGroupIds)).OfType<T>().ToArray();
            }
            if (typeof(T) == typeof(OutboundRule))
            {
                // A rule is shown only when it names at least one group and every one of its
                // groups is managed. Example: with managed {4, 7}, groups {4} pass, {4, 9} fail,
                // and a rule with no groups fails.
                return _phoneSystem.GetAll<OutboundRule>().Where(rule => rule.DNGroups.Length > 0 && rule.DNGroups.All(group => _managedGroupIds.Contains(group.ID))).OfType<T>().ToArray();
            }
            // Any other type yields an empty array for group owners, so owners cannot list
            // entities that have no branch here.
            return [];
        }

        /// <summary>
        /// Gets specific entities.
        /// </summary>
        /// <typeparam name="T"> An entity type implementing <see cref="IOMSnapshot" />. </typeparam>
        /// <param name="ids"> The IDs of the entities to get. </param>
        /// <returns> The entities with the specified IDs or empty list when the entity doesn't exists or isn't in the management scope of the instance. </returns>
        public T[] GetOnly<T>(params int[] ids) where T : class, IOMSnapshot
        {
            // GetOnly follows GetAll branch for branch but starts from the requested IDs. IDs that
            // do not exist or fall outside the scope are missing from the result, and no error is
            // raised.
            if (typeof(T) == typeof(Parameter))
            {
                return _phoneSystem.GetOnly<Parameter>(ids).Where(param => !Parameters.ParamsConfiguration.IsHiddenParam(param.Name, _hosted3CX)).OfType<T>().ToArray();
            }
            if (_isSystemAdmin)
            {
                if (typeof(T) == typeof(IVR))
                {
                    return _phoneSystem.GetOnly<IVR>(ids).Where(item => !item.IsGroupHiddenIVR(_multicompanyMode)).OfType<T>().ToArray();
                }
                if (typeof(T) == typeof(Extension))
                {
                    return _phoneSystem.GetOnly<Extension>(ids).Where(item => IsAllowedRoleLevel(item)).OfType<T>().ToArray();
                }
                if (typeof(T) == typeof(Group))
                {
                    return _phoneSystem.GetOnly<Group>(ids).Where(item => !item.IsHidden()).OfType<T>().ToArray();
                }
                var items = _phoneSystem.GetOnly<T>(ids);
                if (items is IEnumerable<DN>)
                {
                    return items.Where(t => t is DN { SystemDN: false }).OfType<T>().ToArray();
                }
                return items.ToArray();
            }
            if (typeof(T) == typeof(IVR))
            {
                return _phoneSystem.GetOnly<IVR>(ids).Where(item => !item.IsGroupHiddenIVR(_multicompanyMode) && item.IsAllowed(_managedGroupIds)).OfType<T>().ToArray();
            }
            if (typeof(T) == typeof(RingGroup) || typeof(T) == typeof(Queue))
            {
                return _phoneSystem.GetOnly<T>(ids).OfType<DN>().Where(item => item.IsAllowed(_managedGroupIds)).OfType<T>().ToArray();
            }
            if (typeof(T) == typeof(ExternalLine))
            {
                return _phoneSystem.GetOnly<ExternalLine>(ids).Where(item => !item.IsWebmeetingBridge() && !item.IsBridge()).Where(item => item.IsAllowed(_managedGroupIds)).OfType<T>().ToArray();
            }
            if (typeof(T) == typeof(ExternalLineRule))
            {
                // Rules are fetched directly by ID here and judged by their Line, with the same
                // bridge and group tests that GetAll applies to lines.
                return _phoneSystem.GetOnly<ExternalLineRule>(ids).Where(item => !item.Line.IsWebmeetingBridge() && !item.Line.IsBridge()).Where(item => item.Line.IsAllowed(_managedGroupIds)).OfType<T>().ToArray();
            }
            if (typeof(T) == typeof(Extension))
            {
                return _phoneSystem.GetOnly<Extension>(ids).Where(item => item.IsAllowed(_managedGroupIds) && IsAllowedRoleLevel(item)).OfType<T>().ToArray();
            }
            if (typeof(T) == typeof(Group))
            {
                return _phoneSystem.GetOnly<Group>(ids).Where(item => item.IsAllowed(_managedGroupIds)).OfType<T>().ToArray();
            }
            if (typeof(T) == typeof(OutboundRule))
            {
                return _phoneSystem.GetOnly<OutboundRule>(ids).Where(rule => rule.DNGroups.Length > 0 && rule.DNGroups.All(group => _managedGroupIds.Contains(group.ID))).OfType<T>().ToArray();
            }
            return [];
        }

        /// <summary>
        /// Gets a DN in the instance scope from its network ID.
        /// </summary>
        /// <typeparam name="T"> The DN type. </typeparam>
        /// <param name="id"> The DN ID. </param>
        /// <returns> The DN <c>null</c> when the DN isn't in the instance scope. </returns>
        public T GetByID<T>(int id) where T : class, IOMSnapshot
        {
            // The item is fetched first and then judged by IsAllowed. A rejected item is disposed
            // when it is disposable, so the caller owns only what it receives.
            var item = _phoneSystem.GetByID<T>(id);
            if (IsAllowed(item))
            {
                return item;
            }
            (item as IDisposable)?.Dispose();
            return null;
        }

        /// <summary>
        /// Gets a DN in the instance scope from its number.
        /// </summary>
        /// <param name="number">
        /// The DN number.
        /// </param>
        /// <returns>
        /// The DN <c>null</c> when the DN isn't in the instance scope.
        /// </returns>
        public DN GetDNByNumber(string number)
        {
            var item = _phoneSystem.GetDNByNumber(number);
            if (IsAllowed(item))
            {
                return item;
            }
            // A null lookup result also ends here, and the null-conditional Dispose skips it.
            item?.Dispose();
            return null;
        }

        /// <summary>
        /// Gets whether the entity is in the instance scope.
        /// </summary>
        /// <param name="item"> The item to test. </param>
        /// <returns> <c>True</c> when the entity is in the instance scope. </returns>
        private bool IsAllowed(IOMSnapshot item)
        {
            // These exclusions apply to every role: system DNs, group-hidden IVRs and hidden
            // parameters are refused before the admin test.
            if (item is DN { SystemDN: true } _
                || (item as IVR)?.IsGroupHiddenIVR(_multicompanyMode) is true
                || (item as Parameter) is Parameter param && Parameters.ParamsConfiguration.IsHiddenParam(param.Name, _hosted3CX))
            {
                return false;
            }

            // A null item passes every test above and reaches true for admins, but the callers
            // then return that same null.
            if (_isSystemAdmin)
            {
                if (item is Extension itemExt)
                {
                    return IsAllowedRoleLevel(itemExt);
                }
                if (item is Group {  } itemGr && itemGr.IsHidden())
                {
                    return false;
                }
                return true;
            }
            // For group owners, DN kinds are matched one by one, and any DN kind not listed falls
            // through to false.
            if (item is DN itemDn)
            {
                if (itemDn is RingGroup || itemDn is Queue || itemDn is IVR || itemDn is ExternalLine)
                {
                    return itemDn.IsAllowed(_managedGroupIds);
                }
                if (itemDn is Extension tenantExt)
                {
                    return (itemDn.IsAllowed(_managedGroupIds) && IsAllowedRoleLevel(tenantExt));
                }
                if (itemDn is Group && itemDn.IsAllowed(_managedGroupIds))
                {
                    return true;
                }
            }
            else
            {
                // A non-DN item is allowed only when it is a rule tied to managed scope.
                // Parameters and other snapshots end at false for owners, even though GetAll lists
                // non-hidden parameters.
                if (item is ExternalLineRule rule)
                {
                    return rule.Line.IsAllowed(_managedGroupIds);
                }
                if (item is OutboundRule obRule)
                {
                    return obRule.DNGroups.Length > 0 && obRule.DNGroups.All(group => _managedGroupIds.Contains(group.ID));
                }
            }
            return false;
        }

        /// <summary>
        /// Creates a new <see cref="OutboundRule" /> instance in the instance scope.
        /// </summary>
        /// <returns>
        /// The <see cref="OutboundRule" />
        /// </returns>
        public OutboundRule CreateOutboundRule()
        {
            var rule = _tenant.CreateOutboundRule();
            // When MyGroup is null, as for system admins, the rule keeps whatever group list the
            // tenant gave it.
            if (MyGroup is not null)
            {
                rule.DNGroups = [MyGroup];
            }
            return rule;
        }

        /// <summary>
        /// Creates a new <see cref="Queue" /> in the instance scope with the specified number.
        /// </summary>
        /// <param name="number">
        /// The number.
        /// </param>
        /// <returns>
        /// The <see cref="Queue" />
        /// </returns>
        public Queue CreateQueue(string number)
        {
            var queue = QueueHelper.CreateQueue(number, _tenant);
            if (MyGroup != null)
            {
                // The new queue becomes a member of MyGroup with the SystemRole fragment, which
                // ties it to the owner's group.
                queue.GroupMembership = [MyGroup.CreateGroupMember(queue, SystemRole)];
            }
            return queue;
        }

        /// <summary>
        /// Creates a new <see cref="IVR" /> instance in the instance scope with the specified number.
        /// </summary>
        /// <param name="number">
        /// The number.
        /// </param>
        /// <returns>
        /// The <see cref="IVR" />
        /// </returns>
        public IVR CreateIVR(string number)
        {
            var ivr = IVRHelper.CreateIVR(number, _tenant);
            if (MyGroup is not null)
            {
                ivr.GroupMembership = [MyGroup.CreateGroupMember(ivr, SystemRole)];
            }
            return ivr;
        }

        /// <summary>
        /// Creates a new <see cref="RingGroup" /> instance in the instance scope with the specified number.
        /// </summary>
        /// <param name="number">
        /// The number.
        /// </param>
        /// <returns>
        /// The <see cref="RingGroup" />
        /// </returns>
        public RingGroup CreateRingGroup(string number)
        {
            var rg = RingGroupHelper.CreateRingGroup(number, _tenant);
            if (MyGroup is not null)
            {
                rg.GroupMembership = [MyGroup.CreateGroupMember(rg, SystemRole)];
            }
            return rg;
        }

        /// <summary>
        /// Creates a new <see cref="Extension" /> instance in the instance scope with the specified number.
        /// </summary>
        /// <param name="number">
        /// The number.
        /// </param>
        /// <returns>
        /// The <see cref="Extension" />
        /// </returns>
        public Extension CreateExtension(string number)
        {
            // MyGroup, which may be null, is passed to the helper instead of being attached here.
            return ExtensionHelper.CreateExtension(number, _tenant, MyGroup);
        }

        /// <summary>
        /// Creates a new <see cref="PhoneBookEntry" /> instance in the instance scope.
        /// </summary>
        /// <exception cref="System.NotImplementedException">
        /// Thrown when the instance has no system access.
        /// </exception>
        public PhoneBookEntry CreatePhoneBookEntry()
        {
            // Non-admins are refused with NotImplementedException before the tenant is used.
            if (!_isSystemAdmin)
            {
                throw new NotImplementedException();
            }
            return _tenant.CreatePhoneBookEntry();
        }

        /// <summary>
        /// Dispose all the held object.
        /// </summary>
        public void Dispose()
        {
            // Only the tenant opened in the constructor is released. The phone system and any
            // snapshots handed to callers are not disposed here.
            _tenant.Dispose();
        }

        /// <summary>
        /// Gets the peer with the specified number.
        /// </summary>
        /// <param name="number"> The peer number. </param>
        /// <returns> The <see cref="DN" /> with the specified number. </returns>
        public DN GetPeerByNumber(string number)
        {
            var item = _phoneSystem.GetDNByNumber(number);
            if (item is not null)
            {
                // The peer is returned for admins, outside multi company mode, when its number is
                // in the tenant's group map, or when it is a global peer. Any other peer is
                // disposed before null is returned.
                if (_isSystemAdmin || !_multicompanyMode || _dnByNumber.Value.ContainsKey(item.Number) || IsGlobalPeer(item))
                {
                    return item;
                }
                item.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Creates a new <see cref="ParkExtension" /> instance.
        /// </summary>
        /// <param name="dnName"> The DN name. </param>
        /// <returns> The <see cref="ParkExtension" />. </returns>
        /// <exception cref="System.NotImplementedException">
        /// Thrown when the instance has no system access.
        /// </exception>
        public ParkExtension CreateParkExtension(string dnName)
        {
            if (!_isSystemAdmin)
            {
                throw new NotImplementedException();
            }
            var park = _tenant.CreateParkExtension(dnName);
            // New park extensions are set to LAN-only access through the ExtensionAllowLanOnly
            // parameter.
            park.SetProperty<bool>((ParameterObj<bool>)ExtensionExtensions.ExtensionAllowLanOnly, true);
            return park;
        }

        /// <summary>
        /// Gets the system param with the specified name in the instance scope.
        /// </summary>
        /// <param name="name"> The parameter name. </param>
        /// <returns> The <see cref="Parameter" />. </returns>
        public Parameter GetParameterByName(string name)
        {
            // The hidden-name check runs before the admin test, so a hidden parameter is never
            // fetched, even for admins, and owners always get null without a lookup.
            if (Parameters.ParamsConfiguration.IsHiddenParam(name, _hosted3CX) || !_isSystemAdmin)
            {
                return null;
            }
            return _phoneSystem.GetParameterByName(name);
        }

        /// <summary>
        /// Creates a new <see cref="FaxExtension" /> instance in the instance scope.
        /// </summary>
        /// <param name="number"> The DN number. </param>
        /// <returns> The <see cref="FaxExtension" />. </returns>
        public FaxExtension CreateFaxExtension(string number) => _isSystemAdmin ? FaxHelper.CreateFax(_tenant, number) : throw new NotImplementedException();

        /// <summary>
        /// Determines whether an object with the specified group number information is contained within the instance scope definition.
        /// </summary>
        /// <param name="groupNumber"> The group number. </param>
        /// <returns> <c>True</c> when the instance is allowed to interract with the specified group number. </returns>
        public bool IsGroupOwnedObjectAccessible(string groupNumber) => _isSystemAdmin || _managedGroupNumbers.Contains(groupNumber);

        /// <summary>
        /// Determines whether the instance is allowed to set the specified role to the DN.
        /// </summary>
        /// <param name="dn"> The affected DN. </param>
        /// <param name="role"> The role. </param>
        /// <returns> <c>True</c> when the instance is allowed to set the specified permissions to the DN instance. </returns>
        public bool IsSetRoleAllowed(DN dn, string role)
        {
            // The role string is first turned into its index. Example: with tenant level 2 and
            // allowed roles {0, 1}, role 2 passes only on the tenant's own extension, role 1
            // passes on any DN, and role 3 passes nowhere.
            var targetRole = GroupHelper.RoleIndex(role);
            return (dn.Equals(_self) && TenantLevel == targetRole) || _allowedRoles.Contains(targetRole);
        }

        /// <summary>
        /// Gets the instance extension.
        /// </summary>
        /// <returns> The <see cref="DN" />. </returns>
        public DN GetSelf() => _self;

        /// <summary>
        /// Gets the phonebook entries in the instance.
        /// </summary>
        /// <returns> The collection of phonebook entries. </returns>
        public PhoneBookEntry[] GetPhoneBookEntries() => _tenant.GetPhoneBookEntries();
    }
}
