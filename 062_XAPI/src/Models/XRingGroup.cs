/*
 * Describes a ring group as a record that extends XClickToCall and implements IRouter, with
 * validation attributes checking each value when it is supplied. Name, registration, strategy,
 * members, ring time, no-answer forwarding and greeting are init-only, so they are fixed once the
 * object is built or copied with a with expression. The multicast paging settings and the four
 * time-period routes stay settable afterwards.
 */
using System.ComponentModel.DataAnnotations;
using XAPI.Serialization;
using System.Runtime.Serialization;
using XAPI.Validators;
using SOLLAVEX.Configuration;

namespace XAPI.Models;

/// <summary>
/// Nullable properties let a payload leave a setting out, and DataAnnotations range checks treat
/// null as valid, so only supplied values are checked.
/// </summary>
[DataContract(Name = "RingGroup")]
public record XRingGroup : XClickToCall, IRouter
{
    /// <summary>
    /// Extension name without number
    /// </summary>
    [DataMember]
    [NotEmptyString, ShortString]
    public string Name
    {
        get;
        init;
    }

    /// <summary>
    /// If false ring group record is not visible to client and call extension
    /// </summary>
    [DataMember, ConverterIgnore]
    public bool? IsRegistered
    {
        get;
        init;
    }

    /// <summary>
    /// Ring type method
    /// </summary>
    [DataMember]
    public StrategyType? RingStrategy
    {
        get;
        init;
    }

    /// <summary>
    /// Membership
    /// </summary>
    [DataMember, ConverterIgnore]
    public XRingGroupMember[]? Members
    {
        get;
        init;
    }

    /// <summary>
    /// Time to call each group member before to try next member
    /// </summary>
    [DataMember, Range(1, 65535)]
    public ushort? RingTime
    {
        // The upper bound equals the ushort maximum, so the Range check in practice only rejects
        // 0; for example 20 passes and 0 fails.
        get;
        init;
    }

    /// <summary>
    /// Forward destination on No Answer
    /// </summary>
    [DataMember, ConverterIgnore]
    public XDestination? ForwardNoAnswer
    {
        get;
        init;
    }

    /// <summary>
    /// IP multicast address to send to members within office working time
    /// </summary>
    [DataMember, ConverterIgnore, IpAddress]
    public string MulticastAddress
    {
        // Unlike the init-only properties, this is settable. It is checked by the IpAddress
        // validator and, together with MulticastPort, MulticastCodec and MulticastPacketTime,
        // forms the multicast paging settings.
        get;
        set;
    }

    /// <summary>
    /// IP multicast address destination port
    /// </summary>
    [DataMember, ConverterIgnore, Port]
    public int? MulticastPort
    {
        get;
        set;
    }

    /// <summary>
    /// Multicast encoding type
    /// </summary>
    [DataMember, ConverterIgnore, ShortString]
    public string MulticastCodec
    {
        get;
        set;
    }

    /// <summary>
    /// Multicast encoding packet time
    /// </summary>
    [DataMember, ConverterIgnore, Range(20, 60)]
    public int? MulticastPacketTime
    {
        // When given, the packet time must lie between 20 and 60 inclusive: 30 passes, 10 fails,
        // and null is not checked.
        get;
        set;
    }

    /// <summary>
    /// Destination for Office Hours
    /// </summary>
    [DataMember, ConverterIgnore]
    public XRoute? OfficeRoute
    {
        // This is one of four independent routes, one per time period (office, out of office,
        // break and holidays), and each may be null.
        get;
        set;
    }

    /// <summary>
    /// Destination for Out Of Office Hours
    /// </summary>
    [DataMember, ConverterIgnore]
    public XRoute? OutOfOfficeRoute
    {
        get;
        set;
    }

    /// <summary>
    /// Destination for Break Hours
    /// </summary>
    [DataMember, ConverterIgnore]
    public XRoute? BreakRoute
    {
        get;
        set;
    }

    /// <summary>
    /// Destination for Holidays Hours
    /// </summary>
    [DataMember, ConverterIgnore]
    public XRoute? HolidaysRoute
    {
        get;
        set;
    }

    /// <summary>
    /// Call message path
    /// </summary>
    [DataMember, ValidPath, ConverterIgnore]
    public string? GreetingFile
    {
        // Nullable, unlike Name, so a ring group may carry no greeting file.
        get;
        init;
    }
}
