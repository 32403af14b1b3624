/*
 * Gives the JSON shape of one IP block-list item, read by the block-list import. Fields equal to
 * their declared DefaultValue are left out when writing. The ip text is checked by the importer as
 * an address or CIDR mask.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace XAPI.Services.ImportExport.BlockListIp;

public class BlackListEntryViewModel
{
    [JsonProperty("ip")] 
    public string? IpAddress { get; set; }

    [JsonProperty("blockType", DefaultValueHandling = DefaultValueHandling.Ignore)]
    [DefaultValue(BlockType.Blocked)]
    public BlockType BlockType { get; set; }

    [JsonProperty("expirationDate", DefaultValueHandling = DefaultValueHandling.Ignore)]
    [DefaultValue(null)]
    public DateTimeOffset? ExpirationDate { get; set; }

    [JsonProperty("description", DefaultValueHandling = DefaultValueHandling.Ignore)]
    [DefaultValue("")]
    public string? Description { get; set; }
}
