/*
 * Models one recording participant read from a recording_participant row, with equality based on
 * endpoint type, dn and caller number.
 */
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using _BRIVOLIA.CallHistory;
using Microsoft.Extensions.Logging;
using _BRIVOLIA.Filesystem;
using Npgsql;

namespace _BRIVOLIA.Recordings;

public class RecParticipant
{
    public RecParticipant()
    { }

    /// <summary>
    /// When hasId is false, Id stays 0. A text column holding a non-string, such as a database
    /// null, leaves its property unset, so Dn, CallerNumber, DisplayName and DidNumber can be null
    /// despite their declarations.
    /// </summary>
    internal RecParticipant(DbDataReader reader, bool hasId)
    {
        if (hasId)
        {
            Id = (int)reader["id_participant"];
        }

        DnType = (EndpointType)(int)reader["dn_type"];
        if (reader["dn"] is string dn)
        {
            Dn = dn;
        }

        if (reader["caller_number"] is string caller)
        {
            CallerNumber = caller;
        }

        if (reader["display_name"] is string display)
        {
            DisplayName = display;
        }

        if (reader["did_number"] is string did)
        {
            DidNumber = did;
        }

        IsFrom = (bool)reader["is_from"];
        var buff = reader["crm_contact"] as string;
        if (buff != null)
        {
            CrmContact = buff;
        }
    }

    public int Id { get; }
    public EndpointType DnType { get; init; }
    public string Dn { get; init; } = null!;
    public string CallerNumber { get; init; } = null!;
    public string DisplayName { get; init; } = null!;
    public string DidNumber { get; init; } = null!;
    public bool IsFrom { get; init; }
    public string? CrmContact { get; init; }

    /// <summary>
    /// Id, display name, DID, direction and CRM contact are ignored, so the same endpoint on both
    /// sides compares equal; GetHashCode uses the same three fields.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj == this)
        {
            return true;
        }

        return obj is RecParticipant other 
               && DnType == other.DnType 
               && Dn == other.Dn
               && CallerNumber == other.CallerNumber;
    }

    public override int GetHashCode() => DnType.GetHashCode() ^ (Dn?.GetHashCode() ?? 0) ^ (CallerNumber?.GetHashCode() ?? 0);

    /// <summary>
    /// For example, DisplayName Ann, Dn 101 and DidNumber 555 give "Ann (101):555"; without a
    /// display name the caller number comes first instead.
    /// </summary>
    public override string ToString()
    {
        var s = !string.IsNullOrEmpty(DisplayName) ? DisplayName : CallerNumber;
        s += " (" + Dn + ")";
        if (!string.IsNullOrEmpty(DidNumber))
        {
            s += ":" + DidNumber;
        }

        return s;
    }
}
