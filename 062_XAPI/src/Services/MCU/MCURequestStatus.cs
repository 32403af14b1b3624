/*
 * Newtonsoft.Json model for the status of a request sent to an MCU, with explicit JSON names for
 * its id, operation, state, error text and optional expiry.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace XAPI.Services.MCU;

class MCURequestStatus
{
    [JsonProperty(PropertyName = "McuId")]
    [DefaultValue(null)]
    public string McuId { set; get; }

    [JsonProperty(PropertyName = "Operation")]
    [DefaultValue(null)]
    public string Operation { set; get; }

    [JsonProperty(PropertyName = "State")]
    [DefaultValue(null)]
    public string State { set; get; }

    [JsonProperty(PropertyName = "ErrorMessage")]
    [DefaultValue(null)]
    public string ErrorMessage { set; get; }

    /// <summary>
    /// Nullable, so a missing expiry deserializes as null.
    /// </summary>
    [JsonProperty(PropertyName = "RequestExpiration")]
    [DefaultValue(null)]
    public DateTimeOffset? RequestExpiration { set; get; }
}
