/*
 * Implements ITenant with every property and method throwing NotSupportedException, so any code
 * that reaches a tenant of this type fails at the first access instead of reading or creating
 * configuration. It holds no state and touches no phone system object.
 */
using ExtensionUtils.Tenants;
using System;
using System.Collections.Generic;
using SOLLAVEX.Configuration;

namespace XAPI.Tenants;

internal class InvalidTenant : ITenant
{
    /// <summary>
    /// Reading a property throws just like calling a method, so no member of this tenant can report
    /// its level, group or other settings.
    /// </summary>
    public bool IsStartupFree => throw new NotSupportedException();

    public int TenantLevel => throw new NotSupportedException();

    public bool CanCreateUngrouped => throw new NotSupportedException();

    public Group MyGroup => throw new NotSupportedException();

    /// <summary>
    /// The Create methods build nothing and never read their number or name arguments.
    /// </summary>
    public Extension CreateExtension(string number)
    {
        throw new NotSupportedException();
    }

    public FaxExtension CreateFaxExtension(string number)
    {
        throw new NotSupportedException();
    }

    public IVR CreateIVR(string newDn)
    {
        throw new NotSupportedException();
    }

    public OutboundRule CreateOutboundRule()
    {
        throw new NotSupportedException();
    }

    public ParkExtension CreateParkExtension(string dnName)
    {
        throw new NotSupportedException();
    }

    public PhoneBookEntry CreatePhoneBookEntry()
    {
        throw new NotSupportedException();
    }

    public Queue CreateQueue(string newDn)
    {
        throw new NotSupportedException();
    }

    public RingGroup CreateRingGroup(string newDn)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Lookups throw rather than return an empty array or null, so a caller cannot mistake this
    /// tenant for one with no data.
    /// </summary>
    public PhoneBookEntry[] GetPhoneBookEntries()
    {
        throw new NotSupportedException();
    }

    public DN GetDNByNumber(string number)
    {
        throw new NotSupportedException();
    }


    public ExternalLine[] GetExternalLines()
    {
        throw new NotSupportedException();
    }

    public Parameter GetParameterByName(string name)
    {
        throw new NotSupportedException();
    }

    public DN GetPeerByNumber(string number)
    {
        throw new NotSupportedException();
    }

    public IEnumerable<DN> GetPeers()
    {
        throw new NotSupportedException();
    }

    public IEnumerable<DN> GetReportPeers()
    {
        throw new NotSupportedException();
    }

    public DN GetSelf()
    {
        throw new NotSupportedException();
    }

    public bool IsGroupOwnedObjectAccessible(string groupNumber)
    {
        throw new NotSupportedException();
    }

    public bool IsSetRoleAllowed(DN dn, string role)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The generic members are implemented explicitly, so they are reachable only through an
    /// ITenant reference; they throw like the rest.
    /// </summary>
    T[] ITenant.GetAll<T>()
    {
        throw new NotSupportedException();
    }

    T ITenant.GetByID<T>(int id)
    {
        throw new NotSupportedException();
    }

    T[] ITenant.GetOnly<T>(int[] ids)
    {
        throw new NotSupportedException();
    }
}
