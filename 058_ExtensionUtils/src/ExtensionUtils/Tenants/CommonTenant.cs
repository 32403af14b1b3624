/*
 * Wraps a phone system and its tenant so that callers see the whole configuration, narrowed only
 * by a few visibility rules. Reads go straight to the phone system and then drop system DNs,
 * hidden IVRs and, unless the instance was built without a caller DN, hidden parameters. Objects
 * fetched singly and then rejected are disposed before null is returned. Creation calls go through
 * the tenant obtained once in the constructor, which Dispose releases.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using SOLLAVEX.Configuration;
using ExtensionUtils.Parameters;
using ExtensionUtils.Ivr;

namespace ExtensionUtils.Tenants
{
    public sealed class CommonTenant : ITenant, IDisposable
    {
        private readonly IPhoneSystem _phoneSystem;
        private readonly DN mySelf;
        private readonly Tenant _tenant;
        private readonly bool _hosted3CX;
        /// <summary>
        /// True when no caller DN was given; IsAllowedParam then lets every parameter through,
        /// including hidden ones.
        /// </summary>
        private readonly bool _unrestricted;

        /// <summary>
        /// Null because this view is not scoped to a group, which also fits CanCreateUngrouped
        /// being true and the access checks below always passing.
        /// </summary>
        public Group MyGroup => null;

        public bool CanCreateUngrouped => true;

        public int TenantLevel => GroupHelper.SysOwnersIndex;

        public bool IsStartupFree => false;

        public CommonTenant(IPhoneSystem phoneSystem, DN mySelf = null)
        {
            _unrestricted = mySelf == null;
            // Read once here, so the hidden-parameter test uses the same flag for the whole life
            // of the object.
            _hosted3CX = phoneSystem.IsHosted3CX();
            _phoneSystem = phoneSystem;
            this.mySelf = mySelf;
            // This tenant is owned by the object and released in Dispose.
            _tenant = _phoneSystem.GetTenant();
        }

        private bool IsAllowedParam(string name)
        {
            // For example, when a caller DN was given and ParamsConfiguration reports a name as
            // hidden, this returns false and that parameter is dropped from every lookup.
            return _unrestricted || !ParamsConfiguration.IsHiddenParam(name, _hosted3CX);
        }

        public T[] GetAll<T>() where T : class, IOMSnapshot
        {
            if (typeof(T) == typeof(Parameter))
                return _phoneSystem.GetAll<Parameter>().Where(param => IsAllowedParam(param.Name)).OfType<T>().ToArray();
            if (typeof(T) == typeof(IVR))
                return _phoneSystem.GetAll<IVR>().Where(ivr => !IvrUtils.IsHiddenIVR(ivr)).OfType<T>().ToArray();
            // Line rules are not fetched on their own; they are gathered from every external
            // line's RoutingRules, with no visibility filter.
            if (typeof(T) == typeof(ExternalLineRule))
                return _phoneSystem.GetAll<ExternalLine>().SelectMany(item => item.RoutingRules).OfType<T>().ToArray();
            T[] collection = _phoneSystem.GetAll<T>();
            // Array covariance makes this match any DN-derived snapshot type, so system DNs are
            // removed from extensions, queues and similar collections.
            if (collection is IEnumerable<DN>)
                return collection.Where(t => t is not DN { SystemDN: true }).OfType<T>().ToArray();
            return collection.ToArray();
        }

        /// <summary>
        /// Applies the same filters as GetAll, but has no line rule branch, so rules are requested
        /// from the phone system by id directly.
        /// </summary>
        public T[] GetOnly<T>(params int[] ids) where T : class, IOMSnapshot
        {
            if (typeof(T) == typeof(Parameter))
                return _phoneSystem.GetOnly<Parameter>(ids).Where(param => IsAllowedParam(param.Name)).OfType<T>().ToArray();
            if (typeof(T) == typeof(IVR))
                return _phoneSystem.GetOnly<IVR>(ids).Where(ivr => !IvrUtils.IsHiddenIVR(ivr)).OfType<T>().ToArray();
            T[] collection = _phoneSystem.GetOnly<T>(ids);
            if (collection is IEnumerable<DN>)
                return collection.Where(t => t is not DN { SystemDN: true }).OfType<T>().ToArray();
            return collection.ToArray();
        }

        public T GetByID<T>(int id) where T : class, IOMSnapshot
        {
            T connectable = _phoneSystem.GetByID<T>(id);
            // Rejected objects are disposed here because the caller never receives them and could
            // not release them.
            if (connectable is Parameter prm && !IsAllowedParam(prm.Name))
            {
                prm.Dispose();
                return default;
            }
            if (connectable is IVR ivr && IvrUtils.IsHiddenIVR(ivr))
            {
                ivr.Dispose();
                return default;
            }
            if (connectable is DN dn && dn.SystemDN)
            {
                dn.Dispose();
                return default;
            }
            return connectable;
        }

        public OutboundRule CreateOutboundRule()
        {
            return _tenant.CreateOutboundRule();
        }

        public DN GetDNByNumber(string number)
        {
            DN dn = _phoneSystem.GetDNByNumber(number);
            // A null result from the lookup passes through unchanged, and only a system DN is
            // disposed and hidden.
            if (dn is { SystemDN: true })
            {
                dn.Dispose();
                return null;
            }
            return dn;
        }

        public Queue CreateQueue(string number)
        {
            return QueueHelper.CreateQueue(number, _tenant);
        }

        public IVR CreateIVR(string number)
        {
            return IVRHelper.CreateIVR(number, _tenant);
        }

        public RingGroup CreateRingGroup(string number)
        {
            return RingGroupHelper.CreateRingGroup(number, _tenant);
        }

        public Extension CreateExtension(string number)
        {
            var extension = ExtensionHelper.CreateExtension(number, _tenant, null);
            // A new extension starts with no group membership, since this view has no group to put
            // it in.
            extension.GroupMembership = Array.Empty<GroupMember>();
            extension.Groups = Array.Empty<Group>();
            return extension;
        }

        public PhoneBookEntry CreatePhoneBookEntry()
        {
            return _tenant.CreatePhoneBookEntry();
        }

        /// <summary>
        /// Releases only the tenant; the phone system passed to the constructor is not disposed.
        /// </summary>
        public void Dispose()
        {
            _tenant.Dispose();
        }

        public ExternalLine[] GetExternalLines()
        {
            return _phoneSystem.GetExternalLines();
        }

        public ParkExtension CreateParkExtension(string dnName)
        {
            var parkExtension = _tenant.CreateParkExtension(dnName);
            // Every park extension made through this view is limited to LAN use from the moment it
            // is created.
            parkExtension.SetProperty(ExtensionExtensions.ExtensionAllowLanOnly, true);
            return parkExtension;
        }

        public FaxExtension CreateFaxExtension(string number)
        {
            return FaxHelper.CreateFax(_tenant, number);
        }

        public DN GetPeerByNumber(string number)
        {
            // Unlike GetDNByNumber, this returns system DNs as well and disposes nothing.
            return _phoneSystem.GetDNByNumber(number);
        }

        public IEnumerable<DN> GetPeers()
        {
            // Only the list-hidden check applies here, so system DNs are not removed from peers or
            // report peers.
            return _phoneSystem.GetDN().Where(dn => !dn.IsListHiddenPeer());
        }

        public IEnumerable<DN> GetReportPeers()
        {
            return GetPeers();
        }

        public Parameter GetParameterByName(string name)
        {
            // The name is checked before the lookup, so a hidden parameter is never fetched at
            // all.
            if (!IsAllowedParam(name))
                return null;
            return _phoneSystem.GetParameterByName(name);
        }

        public bool IsGroupOwnedObjectAccessible(string groupNumber)
        {
            return true;
        }

        public bool IsSetRoleAllowed(DN dn, string role)
        {
            return true;
        }

        public DN GetSelf()
        {
            return mySelf;
        }

        public PhoneBookEntry[] GetPhoneBookEntries()
        {
            return _tenant.GetPhoneBookEntries();
        }
    }
}
