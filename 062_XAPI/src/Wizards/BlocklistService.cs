/*
 * Maps blocked IP entries between the stored BlackListEntry and the API XBlocklistAddr, and lists
 * all entries. Writing copies only the fields the model supplies and splits CIDR text into
 * separate address and mask strings, recording a model error on the stack when the CIDR cannot be
 * parsed. Reading does the reverse: it rebuilds CIDR text from address and mask and maps the
 * stored AddedBy code string to the enum.
 */
using ExtensionUtils;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Net;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Validators;

namespace XAPI.Wizards;

internal class BlocklistService : IReaderService<BlackListEntry, XBlocklistAddr>,
    IWriterService<BlackListEntry, XBlocklistAddr>
{
    private readonly IPhoneSystem _phoneSystem;

    public BlocklistService(IPhoneSystem phoneSystem)
    {
        _phoneSystem = phoneSystem;
    }

    /// <summary>
    /// A null model field leaves the entry's current value unchanged, so this works as a partial
    /// update; the method always returns null.
    /// </summary>
    public Action ToPhoneSystem(ModelStack stack, BlackListEntry entry, XBlocklistAddr model)
    {
        if (model.AddedBy is { } addedBy)
            entry.AddedBy = ToPhoneSystem(addedBy);
        if (model.ExpiresAt is { } expiresAt)
            entry.ExpiresAt = expiresAt.UtcDateTime;
        if (model.Description is { } description)
            entry.Description = description;
        if (model.BlockType is { } blockType)
            entry.BlockType = (int)blockType;
        if (model.IPAddrMask is { } ipCidr)
        {
            (IPAddress address, IPAddress mask) address = default;
            // On a parse failure IPAddr and IPMask keep their previous values and only the error
            // is recorded.
            if (IpAddressFuncs.TryConvertCidrToIpMask(ipCidr, out address))
            {
                entry.IPAddr = address.address.ToString();
                entry.IPMask = address.mask.ToString();
            }
            else
            {
                stack.AddModelError(nameof(XBlocklistAddr.IPAddrMask), "WARNINGS.XAPI.INVALID");
            }
        }

        return null;
    }

    /// <summary>
    /// Writes the stored code strings; Manual and any unlisted enum value become "0".
    /// </summary>
    private static string ToPhoneSystem(XAddedBy addedBy)
    {
        return addedBy switch
        {
            XAddedBy.Mcu => "1",
            XAddedBy.Webmeeting => "2",
            XAddedBy.AutoBlacklist => "3",
            XAddedBy.Whitelist => "4",
            _ => "0"
        };
    }

    /// <summary>
    /// Inverse of the mapping above; any string other than "1" to "4", including "0" or null, reads
    /// as Manual.
    /// </summary>
    private static XAddedBy ToXAPI(string addedBy)
    {
        return addedBy switch
        {
            "1" => XAddedBy.Mcu,
            "2" => XAddedBy.Webmeeting,
            "3" => XAddedBy.AutoBlacklist,
            "4" => XAddedBy.Whitelist,
            _ => XAddedBy.Manual
        };
    }

    public XBlocklistAddr ToXAPI(BlackListEntry entry, SelectExpandClause selectExpand = null)
    {
        // An address and mask that do not form valid CIDR produce the literal "invalid" instead of
        // failing the read.
        if (!IpAddressFuncs.TryConvertIpMaskToCidr(entry.IPAddr, entry.GetFixedIpMask(), out string mask))
            mask = "invalid";
        // The stored expiry is tagged as UTC without conversion, matching the UtcDateTime written
        // on save; BlockType 1 maps to Gateway and every other value to Normal.
        return new XBlocklistAddr
        {
            AddedBy = ToXAPI(entry.AddedBy),
            Description = entry.Description,
            ExpiresAt = DateTime.SpecifyKind(entry.ExpiresAt, DateTimeKind.Utc),
            Id = entry.ID,
            IPAddrMask = mask,
            BlockType = entry.BlockType == 1 ? XBlockType.Gateway : XBlockType.Normal
        };
    }

    public IEnumerable<XBlocklistAddr> Get(ODataQueryOptions<XBlocklistAddr> queryOptions)
    {
        // The disposer is released when the iterator finishes or when the consumer stops
        // enumerating early.
        using var blackListEntries = _phoneSystem.GetBlackListEntries().GetDisposer();
        foreach (var entry in blackListEntries)
            yield return ToXAPI(entry);
    }
}
