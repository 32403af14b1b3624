/*
 * Base shape of a notification's resourceData: the changed item's id plus its OData etag, id and
 * type annotations, which subclasses extend.
 */
#region

using System.Text.Json.Serialization;

#endregion

namespace Integration.Microsoft365.Notifications.Models;

public class PlainResourceData
{
    [JsonPropertyName("id")] public string? Id { get; set; }

    [JsonPropertyName("@odata.etag")] public string? ODataEtag { get; set; }

    [JsonPropertyName("@odata.id")] public string? ODataId { get; set; }

    [JsonPropertyName("@odata.type")] public string? ODataType { get; set; }
}
