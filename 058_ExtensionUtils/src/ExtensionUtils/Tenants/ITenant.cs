/*
 * Contract for one tenant's view of the configuration. It covers access checks on group-owned
 * objects and role changes, and lookups of its own DN, peers, report peers, external lines,
 * parameters and phone book. It also holds factories for new queues, IVRs, ring groups,
 * extensions, park and fax extensions, phone book entries and outbound rules.
 */
using System.Collections.Generic;

namespace ExtensionUtils.Tenants;

public interface ITenant
{
    int TenantLevel { get; }

    bool CanCreateUngrouped { get; }

    bool IsGroupOwnedObjectAccessible(string groupNumber);

    bool IsSetRoleAllowed(SOLLAVEX.Configuration.DN dn, string role);

    SOLLAVEX.Configuration.Group MyGroup { get; }

    SOLLAVEX.Configuration.PhoneBookEntry[] GetPhoneBookEntries();

    /// <summary>
    /// T must be a reference type implementing IOMSnapshot, so any other type fails at compile
    /// time; the same limit holds for GetOnly with an id array and GetByID with one id.
    /// </summary>
    T[] GetAll<T>() where T : class, SOLLAVEX.Configuration.IOMSnapshot;

    T[] GetOnly<T>(int[] ids) where T : class, SOLLAVEX.Configuration.IOMSnapshot;

    T GetByID<T>(int id) where T : class, SOLLAVEX.Configuration.IOMSnapshot;

    SOLLAVEX.Configuration.DN GetDNByNumber(string number);

    SOLLAVEX.Configuration.DN GetPeerByNumber(string number);

    SOLLAVEX.Configuration.DN GetSelf();

    IEnumerable<SOLLAVEX.Configuration.DN> GetPeers();

    IEnumerable<SOLLAVEX.Configuration.DN> GetReportPeers();

    SOLLAVEX.Configuration.ExternalLine[] GetExternalLines();

    SOLLAVEX.Configuration.Parameter GetParameterByName(string name);

    SOLLAVEX.Configuration.Queue CreateQueue(string newDn);

    SOLLAVEX.Configuration.IVR CreateIVR(string newDn);

    SOLLAVEX.Configuration.RingGroup CreateRingGroup(string newDn);

    SOLLAVEX.Configuration.Extension CreateExtension(string number);

    SOLLAVEX.Configuration.ParkExtension CreateParkExtension(string dnName);

    SOLLAVEX.Configuration.PhoneBookEntry CreatePhoneBookEntry();

    SOLLAVEX.Configuration.OutboundRule CreateOutboundRule();

    SOLLAVEX.Configuration.FaxExtension CreateFaxExtension(string number);
}
